using EPiServer.Core;

namespace Brariren.Optimizely.Plugin.Interfaces
{
    public interface IBrarirenSettings
    {
        /// <summary>
        /// Gets the RootFolderId to filter media items
        /// </summary>
        public ContentReference RootFolderId { get; }

        /// <summary>
        /// Gets the Allwoed Types to identify extension, common extensions are jpg,png,pdf,csv,svg
        /// </summary>
        public string AllowedTypes { get; }

        /// <summary>
        /// Gets the ClientId to access Brariren data
        /// </summary>
        public string ClientId { get; }
        /// <summary>
        /// Gets the Domain to access Brariren data
        /// </summary>
        public string Domain { get; }

        /// <summary>
        /// Gets the ApiToken to access Brariren data
        /// </summary>
        public string ApiToken { get; }

        /// <summary>
        /// Gets the preferred width used when downloading assets
        /// </summary>
        public int PreferredDownloadWidth { get; }
        
        /// <summary>
        /// Gets a value indicating whether the default Opimizely TinyMce mediaselector should be disabled 
        /// </summary>
        public bool DisableOptimizelyDefaultMediaSelector { get; }
        
        /// <summary>
        /// Gets a value indicating whether Optimizely TinyMce should only display images from Brariren 
        /// </summary>
        public bool EnableOnAllImages { get; }

        /// <summary>
        /// Gets a value indicating whether the assets are shared across optimizely websites
        /// </summary>
        public bool SharedAssets { get; }

        /// <summary>
        /// Gets a value indicating the default width image will use when added through Optimizely's internal TinyMce Tool
        /// </summary>
        public int DefaultTinyMceImageWidth { get; }
        
        /// <summary>
        /// Get the ScriptUrl used to fetch the react based javascript .min file from brariren repo
        /// </summary>
        public string ScriptUrl { get; }

        /// <summary>
        /// Gets a value indicating whether the readonly view sidepane is disabled for brariren assets
        /// </summary>
        bool DisableAssetPane { get; }
        
        /// <summary>
        /// Gets a value indicating whether to use dynamic download link (based on hash token and expires timestamp) or default download link
        /// </summary>
        bool UseDynamicUrl { get; }
    }
}
