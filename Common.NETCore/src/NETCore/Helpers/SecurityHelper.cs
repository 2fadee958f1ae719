using System.Security.Cryptography;
using System.Text;

namespace Common.NETCore.Helpers;

/// <summary>
/// Hashing helpers.
/// </summary>
public static class SecurityHelper
{
    /// <summary>
    /// SHA-256 of the UTF-8 text as lowercase hex.
    /// </summary>
    public static string HashSHA256(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
