using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace Common.EntityFramework.Utility;

/// <summary>
/// Expression and value building helpers
/// </summary>
public static class Build
{
	/// <summary>
	/// The generic method definition of EF.Property&lt;T&gt;
	/// </summary>
	public static MethodInfo EfPropertyMethod { get; } = typeof(EF).GetMethod(nameof(EF.Property))!;

	/// <summary>
	/// The value converted to the given type; null is kept for reference and nullable types
	/// </summary>
	public static object? EnsureValueAssignable(object? value, Type type)
	{
		var target = Nullable.GetUnderlyingType(type) ?? type;
		if (value == null)
			return !type.IsValueType || target != type
				? null
				: throw new ArgumentException($"Null cannot be assigned to '{type.Name}'.", nameof(value));
		if (target.IsInstanceOfType(value))
			return value;

		try
		{
			if (target.IsEnum)
				return value is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, value);
			if (target == typeof(Guid))
				return Guid.Parse(value.ToString()!);
			return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}
		catch (Exception exception) when (exception is InvalidCastException or FormatException or OverflowException or ArgumentException)
		{
			throw new ArgumentException($"Value of type '{value.GetType().Name}' cannot be assigned to '{type.Name}'.", nameof(value), exception);
		}
	}

	/// <summary>
	/// The member access of a property lambda body, with any Convert unwrapped
	/// </summary>
	public static MemberExpression ExtractMemberExpression(Expression body, string parameterName)
	{
		while (body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } unary)
			body = unary.Operand;
		return body as MemberExpression
			?? throw new ArgumentException("Expression must be a member access.", parameterName);
	}
}
