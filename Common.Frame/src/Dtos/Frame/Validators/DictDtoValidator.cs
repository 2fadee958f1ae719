/*
 * Validates DictDto through separate Add and Update rule sets that hold the same checks: Code and
 * Name must not be null, and each failure carries the field's localized display name.
 */
using FluentValidation;
using Common.Service.Dtos.Validators;
using Common.Frame.Resources;
namespace Common.Frame.Dtos.Frame.Validators;


/// <summary>
/// 字典类型验证器
/// </summary>
public class DictDtoValidator : AuditDtoValidator<DictDto>
{
    // 构造
    public DictDtoValidator()
    {
        // 新增数据校验
        RuleSet("Add", () =>
        {
            RuleFor(x => x.Code).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.Dict.Code"));
            // Name is nullable on the DTO, so this rule is what makes it mandatory whenever one of
            // these rule sets runs.
            RuleFor(x => x.Name).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.Dict.Name"));
        });
        // 修改数据校验
        RuleSet("Update", () =>
        {
            RuleFor(x => x.Code).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.Dict.Code"));
            RuleFor(x => x.Name).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.Dict.Name"));
        });
    }
}
