using EPiServer.ServiceLocation;

namespace Brariren.Optimizely.Plugin.Interfaces
{
    public static class IBrarirenSettingsExtension
    {
        /// <summary>
        /// Returns the settings the manager resolves for the current site, or the instance it was
        /// called on when that lookup yields null.
        /// </summary>
        public static IBrarirenSettings GetCurrentInstance(this IBrarirenSettings brarirenSettings)
        {
            var siteSettings = ServiceLocator.Current.GetInstance<IBrarirenSettingsManager>().GetConfigBySite();
            return siteSettings ?? brarirenSettings;
        }
    }
}
