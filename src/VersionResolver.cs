/*
 * Returns the plugin assembly's four-part version, used in client resource paths.
 */
namespace Brariren.Optimizely.Plugin;

public static class VersionResolver
{
    public static string Resolve(bool realversion = true)
    {
        return typeof(AppsettingsBrarirenSettings).Assembly.GetName().Version.ToString(4);
    }
}
