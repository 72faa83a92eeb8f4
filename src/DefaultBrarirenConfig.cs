using EPiServer.Shell.ViewComposition;
using Brariren.Optimizely.Plugin.Interfaces;

namespace Brariren.Optimizely.Plugin
{
    /// <summary>
    /// Object DefaultBrarirenConfig.
    /// </summary>
    public class DefaultBrarirenConfig : IBrarirenConfig
    {
        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>The settings.</value>
        public IBrarirenSettings Settings { get; set; }

        /// <summary>
        /// Gets or sets the site identifier.
        /// </summary>
        /// <value>The site identifier.</value>
        public string SiteId { get; set; }
    }
}
