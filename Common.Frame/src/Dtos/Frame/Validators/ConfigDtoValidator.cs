/*
 * Validates ConfigDto for add and update requests, requiring a non-null Key in both rule sets and
 * attaching the field's localized display name to the failure.
 */
using FluentValidation;
using Common.Service.Dtos.Validators;
using Common.Frame.Resources;
namespace Common.Frame.Dtos.Frame.Validators;

/// <summary>
/// 配置验证器
/// </summary>
public class ConfigDtoValidator : AuditDtoValidator<ConfigDto>
{
    // 构造
    public ConfigDtoValidator()
    {
        // 新增数据校验
        RuleSet("Add", () =>
        {
            // NotNull lets an empty string through, so only a null Key fails here.
            RuleFor(x => x.Key).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.Config.Key"));
        });
        // 修改数据校验
        RuleSet("Update", () =>
        {
            RuleFor(x => x.Key).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Frame.Config.Key"));
        });
    }
}
