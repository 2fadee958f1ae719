namespace Common.AspNetCore.Models;

/// <summary>
/// The identity of a signed-in user.
/// </summary>
public class UserIdentity
{
    public string? Id { get; set; }
    public string? Username { get; set; }
    public string? Name { get; set; }
    public bool IsSystem { get; set; }
    /// <summary>
    /// When the identity was built.
    /// </summary>
    public string? Time { get; set; }
}
