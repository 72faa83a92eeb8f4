/*
 * Gives the Brariren settings in effect: those of a registered IBrarirenConfig for the current site
 * (a child site may have its own), else the default settings from appsettings.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.Web;
using Brariren.Optimizely.Plugin.Interfaces;

namespace Brariren.Optimizely.Plugin.Core
{
    public class BrarirenSettingsManager : IBrarirenSettingsManager
    {
        private readonly IBrarirenSettings _defaultSettings;

        public BrarirenSettingsManager(IBrarirenSettings defaultSettings, IEnumerable<IBrarirenConfig> configs)
        {
            _defaultSettings = defaultSettings;
            BrarirenConfigs = configs.ToLookup(c => c.SiteId);
        }

        public ILookup<string, IBrarirenConfig> BrarirenConfigs { get; set; }

        public IBrarirenConfig GetConfigBySite(string guid)
        {
            return BrarirenConfigs[guid].FirstOrDefault();
        }

        public IBrarirenSettings GetConfigBySite()
        {
            return GetConfigBySite(SiteDefinition.Current.Id.ToString())?.Settings ?? _defaultSettings;
        }
    }
}
