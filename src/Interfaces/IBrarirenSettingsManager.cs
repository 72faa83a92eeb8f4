/*
 * Exposes configurations keyed by string in a settable lookup, with getters by guid string or with
 * no argument.
 */
using System.Linq;

namespace Brariren.Optimizely.Plugin.Interfaces
{
    public interface IBrarirenSettingsManager
    {
        ILookup<string, IBrarirenConfig> BrarirenConfigs { get; set; }
        IBrarirenConfig GetConfigBySite(string guid);
        IBrarirenSettings GetConfigBySite(); 
    }
}
