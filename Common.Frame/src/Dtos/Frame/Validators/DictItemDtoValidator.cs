/*
 * Validates DictItemDto, requiring non-null DictId, Code and Name under both the Add and Update
 * rule sets, each failure carrying the localized field name. These checks run only when the caller
 * selects one of those rule sets.
 */
using FluentValidation;
using Common.Service.Dtos.Validators;
using Common.Frame.Resources;
namespace Common.Frame.Dtos.Frame.Validators;


/// <summary>
/// 字典项验证器
/// </summary>
public class DictItemDtoValidator : AuditDtoValidator<DictItemDto>
{
    // 构造
    public DictItemDtoValidator()
    {
        // 新增数据校验
        RuleSet("Add", () =>
        {
            // Empty strings pass NotNull, so an empty DictId is accepted.
            RuleFor(x => x.DictId).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.DictItem.DictId"));
            RuleFor(x => x.Code).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.DictItem.Code"));
            // Value and Param have no rules, while Name is checked even though the DTO declares it
            // nullable.
            RuleFor(x => x.Name).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.DictItem.Name"));
        });
        // 修改数据校验
        RuleSet("Update", () =>
        {
            RuleFor(x => x.DictId).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.DictItem.DictId"));
            RuleFor(x => x.Code).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.DictItem.Code"));
            RuleFor(x => x.Name).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.DictItem.Name"));
        });
    }
}
