/*
 * Validates UserActionDto for add and update, requiring non-null UserId and Controller in both
 * rule sets; the request fields and the User navigation are left unchecked.
 */
using FluentValidation;
using Common.Service.Dtos.Validators;
using Common.Frame.Resources;
namespace Common.Frame.Dtos.Trace.Validators;

/// <summary>
/// 用户行为验证器
/// </summary>
public class UserActionDtoValidator : AuditDtoValidator<UserActionDto>
{
    // 构造
    public UserActionDtoValidator()
    {
        // 新增数据校验
        RuleSet("Add", () =>
        {
            // Each rule pairs the shared Localized.Required message with the field's display name,
            // which is looked up by key through Cache.Lang.
            RuleFor(x => x.UserId).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Trace.UserAction.UserId"));
            RuleFor(x => x.Controller).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Trace.UserAction.Controller"));
        });
        // 修改数据校验
        RuleSet("Update", () =>
        {
            RuleFor(x => x.UserId).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Trace.UserAction.UserId"));
            RuleFor(x => x.Controller).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Trace.UserAction.Controller"));
        });
    }
}
