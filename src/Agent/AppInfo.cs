/*
 * Holds the version string reported in the welcome and status page.
 */
namespace CalleRel.Agent;

internal static class AppInfo
{
    public const string Version = "1.0.0";
}
