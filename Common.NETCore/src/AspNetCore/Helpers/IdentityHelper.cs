/*
 * Writes a UserIdentity as five claims and reads them back from a ClaimsPrincipal; both directions
 * use the same claim types.
 */
using System.Security.Claims;
using Common.AspNetCore.Models;

namespace Common.AspNetCore.Helpers;

/// <summary>
/// Turns a user identity into claims and back.
/// </summary>
public static class IdentityHelper
{
    private const string IsSystemClaim = "IsSystem";
    private const string TimeClaim = "Time";

    /// <summary>
    /// Null strings are written as empty, so they read back as "" rather than null; IsSystem is
    /// written as "True" or "False".
    /// </summary>
    public static List<Claim> ToClaims(UserIdentity identity) =>
    [
        new(ClaimTypes.NameIdentifier, identity.Id ?? string.Empty),
        new(ClaimTypes.Name, identity.Username ?? string.Empty),
        new(ClaimTypes.GivenName, identity.Name ?? string.Empty),
        new(IsSystemClaim, identity.IsSystem.ToString()),
        new(TimeClaim, identity.Time ?? string.Empty)
    ];

    /// <summary>
    /// The first claim of each type wins; a missing or unparsable IsSystem claim reads as false.
    /// </summary>
    internal static UserIdentity ToUserIdentity(ClaimsPrincipal principal) => new()
    {
        Id = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value,
        Username = principal.FindFirst(ClaimTypes.Name)?.Value,
        Name = principal.FindFirst(ClaimTypes.GivenName)?.Value,
        IsSystem = bool.TryParse(principal.FindFirst(IsSystemClaim)?.Value, out var isSystem) && isSystem,
        Time = principal.FindFirst(TimeClaim)?.Value
    };
}
