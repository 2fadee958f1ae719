// Stand-in for the activation-code check that AddFrame calls (the licence service is not part of
// this repository). It always refuses: no key, setting or date passes it.
using System.Security.Cryptography;
using System.Text;

namespace Common.NETCore;

/// <summary>
/// The outcome of an activation-code check; Value is the request code of this app and machine.
/// </summary>
public sealed record LicenseResult(bool Success, string Message, string Value);

/// <summary>
/// Activation-code check stand-in: every code is refused.
/// </summary>
public static class License
{
    public static LicenseResult ValidateApp(string appName, string activationCode)
        => new(false, "The activation code is not valid for this application and machine.", RequestCode(appName));

    public static DateTime? GetActivationCodeExpireTime(string activationCode) => null;

    private static string RequestCode(string appName)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{appName}|{Environment.MachineName}")))[..20];
}
