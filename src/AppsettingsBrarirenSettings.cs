/*
 * Reads the add-on's settings from the "Brariren" configuration section each time a property is
 * read, with nothing cached in this class. String settings return the raw value, so they are null
 * when the key is missing, except AllowedTypes, which falls back to a fixed list of image
 * extensions. Numeric and boolean settings are parsed and fall back to a default when the value is
 * missing or cannot be parsed, except RootFolderId, which throws. All members except ScriptUrl are
 * virtual, so a subclass can override single settings.
 */
using System;
using EPiServer.Core;
using Brariren.Optimizely.Plugin.Interfaces;
using Microsoft.Extensions.Configuration;

namespace Brariren.Optimizely.Plugin
{
    public class AppsettingsBrarirenSettings : IBrarirenSettings
    {
        private readonly IConfiguration _configuration;

        public AppsettingsBrarirenSettings(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The fallback list applies only when the key is absent, not when it is present with some
        /// other value.
        /// </summary>
        public virtual string AllowedTypes => _configuration["Brariren:AllowedTypes"] ?? ".jpg,.jpeg,.jpe,.gif,.bmp,.png";
        public virtual string ClientId => _configuration["Brariren:ClientId"];
        public virtual string Domain => _configuration["Brariren:Domain"];
        public virtual string ApiToken => _configuration["Brariren:ApiToken"];

        public virtual int PreferredDownloadWidth
        {
            get
            {
                // int.TryParse fails on a missing value or text like "800px", which gives 0; "800"
                // gives 800.
                if (!int.TryParse(_configuration["Brariren:PreferredDownloadWidth"], out var retVal))
                {
                    retVal = 0;
                }

                return retVal;
            }
        }

        public virtual ContentReference RootFolderId
        {
            get
            {
                // This numeric setting has no default: every read throws while the key is missing
                // or not an integer.
                if (!int.TryParse(_configuration["Brariren:RootFolderId"], out var retVal))
                {
                    throw new Exception("Brariren configuration not complete, Brariren:RootFolderId in appsettings  not set to a valid folder id");
                }

                // The parsed integer becomes the content id of the returned reference.
                return new ContentReference(retVal);
            }
        }

        public virtual int DefaultTinyMceImageWidth
        {
            get
            {
                if (!int.TryParse(_configuration["Brariren:DefaultTinyMceImageWidth"], out var retVal))
                {
                    retVal = 0;
                }

                return retVal;
            }
        }

        public string ScriptUrl => _configuration["Brariren:ScriptUrl"];

        public virtual bool DisableOptimizelyDefaultMediaSelector
        {
            get
            {
                // bool.TryParse accepts "true" or "false" in any letter case, so values like "1"
                // or "yes" fall back to false.
                if (!bool.TryParse(_configuration["Brariren:DisableOptimizelyDefaultMediaSelector"], out var disableOptimizelyDefaultMediaSelector))
                {
                    disableOptimizelyDefaultMediaSelector = false;
                }

                return disableOptimizelyDefaultMediaSelector;
            }
        }

        public virtual bool EnableOnAllImages
        {
            get
            {
                if (!bool.TryParse(_configuration["Brariren:EnableOnAllImages"], out var enableOnAllImages))
                {
                    // This defaults to true, unlike the other switches, so it stays on unless
                    // configured as "false".
                    enableOnAllImages = true;
                }

                return enableOnAllImages;
            }
        }

        public virtual bool SharedAssets
        {
            get
            {
                if (!bool.TryParse(_configuration["Brariren:SharedAssets"], out var sharedAssets))
                {
                    // This also defaults to true when the key is missing or unparsable.
                    sharedAssets = true;
                }

                return sharedAssets;
            }
        }

        public virtual bool DisableAssetPane
        {
            get
            {
                if (!bool.TryParse(_configuration["Brariren:DisableAssetPane"], out var disableAssetPane))
                {
                    disableAssetPane = false;
                }

                return disableAssetPane;
            }
        }

        public virtual bool UseDynamicUrl
        {
            get
            {
                // A missing or unparsable value leaves this off.
                if (!bool.TryParse(_configuration["Brariren:UseDynamicUrl"], out var useDynamicUrl))
                {
                    useDynamicUrl = false;
                }

                return useDynamicUrl;
            }
        }
    }
}
