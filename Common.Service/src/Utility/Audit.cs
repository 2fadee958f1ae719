/*
 * Supplies the local clock time and current session user Id that audit updates stamp onto rows.
 */
using Common.NETCore.Utility.Session;

namespace Common.Service.Utility;

internal static class Audit
{
    internal static DateTime Now => DateTime.Now;
    internal static string UserId => Config.User().Id;
}
