namespace Brariren.Optimizely.Plugin.Models
{
    public class BrarirenPluginViewModel
    {
        public string BrarirenScriptUrl { get; set; } = "";
        /// <summary>
        /// The internal setter lets only code inside this assembly set this flag.
        /// </summary>
        public bool PermanentDownloadUrls { get; internal set; }
        public string Options { get; set; }
    }
}
