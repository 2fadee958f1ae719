using FluentValidation;
namespace Common.Service.Dtos.Validators;

/// <summary>
/// 审计数据传输对象验证器, 各验证器的基类
/// </summary>
public class AuditDtoValidator<T> : AbstractValidator<T> where T : AuditDto
{
}

/// <summary>
/// 验证器扩展
/// </summary>
public static class ValidatorExtension
{
    /// <summary>
    /// 以格式和参数生成错误消息
    /// </summary>
    public static IRuleBuilderOptions<T, TProperty> WithMessage<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, string format, params object[] args)
        => DefaultValidatorOptions.WithMessage(rule, string.Format(format, args));
}
