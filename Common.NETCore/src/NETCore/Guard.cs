namespace Common.NETCore;

/// <summary>
/// Argument guards.
/// </summary>
public static class Guard
{
    /// <summary>
    /// Returns the value, or throws ArgumentNullException when it is null.
    /// </summary>
    public static T NotNull<T>(T? value, string? name = null) where T : class
        => value ?? throw new ArgumentNullException(name ?? nameof(value));
}
