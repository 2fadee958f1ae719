/*
 * Validates DataAuditDto, requiring non-null TableName and EntityState in both the Add and Update
 * rule sets; OriginalValue, CurrentValue and CurrentAction carry no rules.
 */
using FluentValidation;
using Common.Service.Dtos.Validators;
using Common.Frame.Resources;
namespace Common.Frame.Dtos.Trace.Validators;

/// <summary>
/// 数据审计验证器
/// </summary>
public class DataAuditDtoValidator : AuditDtoValidator<DataAuditDto>
{
    // 构造
    public DataAuditDtoValidator()
    {
        // 新增数据校验
        RuleSet("Add", () =>
        {
            RuleFor(x => x.TableName).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Trace.DataAudit.TableName"));
            // EntityState is checked only for null and not against the state names listed on the
            // DTO, so any string passes.
            RuleFor(x => x.EntityState).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Trace.DataAudit.EntityState"));
        });
        // 修改数据校验
        RuleSet("Update", () =>
        {
            RuleFor(x => x.TableName).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Trace.DataAudit.TableName"));
            RuleFor(x => x.EntityState).NotNull().WithMessage(Localized.Required, Cache.Lang("Common.Trace.DataAudit.EntityState"));
        });
    }
}
