/*
 * Name helpers for mapping setup: they parse dotted source paths, turn member-access lambdas into
 * paths, and make collection names singular. Names are compared case-insensitively, optionally
 * after a caller-supplied normalize function; a null normalize always means plain ordinal
 * ignore-case comparison.
 */
using System.Linq.Expressions;

namespace Common.Mapping;

internal static class Names {
    public static SourcePath Parse(string sourcePath) {
        // Empty and whitespace segments are dropped, so " a. .b " becomes ["a","b"] and is
        // rejoined as "a.b"; only a path with no segments left throws.
        string[] parts = sourcePath.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || parts.Any(string.IsNullOrWhiteSpace)) {
            throw new ArgumentException("Source path cannot be empty.", nameof(sourcePath));
        }
        return new(string.Join('.', parts), parts);
    }

    public static string Require(string name) => string.IsNullOrWhiteSpace(name) ? throw new ArgumentException("Member name cannot be empty.", nameof(name)) : name.Trim();

    /// <summary>
    /// Trims each name, rejects blanks and drops case-insensitive duplicates, keeping the first
    /// spelling seen.
    /// </summary>
    public static string[] Normalize(string[] names) => [.. names.Select(Require).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Last segment of the member path, so x =&gt; x.Address.City gives City.
    /// </summary>
    public static string MemberName(LambdaExpression expression) {
        string path = MemberPath(expression);
        int dot = path.LastIndexOf('.');
        return dot >= 0 ? path[(dot + 1)..] : path;
    }

    public static string MemberPath(LambdaExpression expression) => TryMemberPath(expression, out string path) ? path : throw new ArgumentException("Expression must point to a member.", nameof(expression));

    public static bool TryMemberPath(LambdaExpression expression, out string path) {
        Stack<string> parts = [];
        Expression? body = Strip(expression.Body);
        // Walks the member chain from the outermost access inward, pushing names onto a stack so
        // they pop out root-first; casts are stripped at each step.
        while (body is MemberExpression { Expression: not null } member) {
            parts.Push(member.Member.Name);
            body = Strip(member.Expression);
        }
        // Rejects bodies that do not end at the lambda's single parameter, such as static members,
        // method calls or captured variables.
        if (parts.Count == 0 || expression.Parameters.Count != 1 || !ReferenceEquals(body, expression.Parameters[0])) {
            path = string.Empty;
            return false;
        }
        path = string.Join('.', parts);
        return true;
    }

    /// <summary>
    /// Rough English singular: Categories gives Category and Items gives Item, while a lone "s" is
    /// kept.
    /// </summary>
    public static string Singular(string name) => name.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && name.Length > 3 ? name[..^3] + "y" : name.EndsWith("s", StringComparison.OrdinalIgnoreCase) && name.Length > 1 ? name[..^1] : name;

    public static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A normalize that returns null yields an empty string; without normalize the value passes
    /// through as is.
    /// </summary>
    public static string Apply(Func<string, string>? normalize, string? value) => normalize is null ? value! : normalize.Invoke(value!) ?? string.Empty;

    /// <summary>
    /// Keeps only letters and digits, lowercased, so First_Name and first-name both become
    /// firstname.
    /// </summary>
    public static string Flexible(string? name) =>
        string.IsNullOrWhiteSpace(name) ? string.Empty : new([.. name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

    public static bool Match(string? left, string? right, Func<string, string>? normalize) => normalize is null ? Same(left, right) : Same(Apply(normalize, left), Apply(normalize, right));

    /// <summary>
    /// Without normalize this uses the set's own comparer; with one it scans every name.
    /// </summary>
    public static bool Contains(IReadOnlySet<string> names, string? value, Func<string, string>? normalize) => normalize is null ? names.Contains(value!) : names.Any(name => Match(name, value, normalize));

    /// <summary>
    /// Source "CustomerId", target "Name", item "Customer": the source is longer than the item and
    /// does not end with "Name", but it starts with "Customer", so the score is 2. Ending with the
    /// target scores 3, and a source no longer than the item scores 0.
    /// </summary>
    public static int BridgeScore(string sourceName, string targetName, string itemName, Func<string, string>? normalize) {
        string source = Apply(normalize, sourceName);
        string target = Apply(normalize, targetName);
        string item = Apply(normalize, itemName);
        if (source.Length <= item.Length) return 0;
        if (source.EndsWith(target, StringComparison.OrdinalIgnoreCase)) return 3;
        return source.StartsWith(item, StringComparison.OrdinalIgnoreCase) ? 2 : 0;
    }

    /// <summary>
    /// Removes casts such as the boxing the compiler inserts for x =&gt; (object)x.Age, so the
    /// member access underneath is still found.
    /// </summary>
    static Expression Strip(Expression expression) {
        while (expression.NodeType is ExpressionType.Convert or ExpressionType.ConvertChecked) expression = ((UnaryExpression)expression).Operand;
        return expression;
    }
}
