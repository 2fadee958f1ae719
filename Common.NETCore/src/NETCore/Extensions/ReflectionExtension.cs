using System.Linq.Expressions;
using System.Reflection;

namespace Common.NETCore.Extensions;

/// <summary>
/// Reflection and expression extensions.
/// </summary>
public static class ReflectionExtension
{
    /// <summary>
    /// A compiled setter that converts the value to the property type; null when the property has
    /// no setter.
    /// </summary>
    public static Action<T, object?>? GetValueSetter<T>(this PropertyInfo propertyInfo)
    {
        var setter = propertyInfo.GetSetMethod();
        if (setter == null)
            return null;

        var instance = Expression.Parameter(typeof(T), "instance");
        var value = Expression.Parameter(typeof(object), "value");
        var call = Expression.Call(Expression.Convert(instance, propertyInfo.DeclaringType!), setter, Expression.Convert(value, propertyInfo.PropertyType));
        return Expression.Lambda<Action<T, object?>>(call, instance, value).Compile();
    }

    /// <summary>
    /// The name of the member a lambda points to, e.g. x =&gt; x.Name gives "Name"; a boxing
    /// Convert is unwrapped.
    /// </summary>
    public static string GetMemberName(this Expression expression)
    {
        var body = expression is LambdaExpression lambda ? lambda.Body : expression;
        while (body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } unary)
            body = unary.Operand;
        return body is MemberExpression member
            ? member.Member.Name
            : throw new ArgumentException("Expression must point to a member.", nameof(expression));
    }
}
