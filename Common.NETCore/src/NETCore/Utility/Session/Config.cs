using System.Security.Claims;
using Common.AspNetCore.Helpers;
using Common.AspNetCore.Models;

namespace Common.NETCore.Utility.Session;

/// <summary>
/// Session settings of the current flow.
/// </summary>
public static class Config
{
    /// <summary>
    /// The current user, read from the ambient principal's claims; with no principal, a user with
    /// no Id.
    /// </summary>
    public static UserIdentity User() => Thread.CurrentPrincipal is ClaimsPrincipal principal
        ? IdentityHelper.ToUserIdentity(principal)
        : new UserIdentity();
}
