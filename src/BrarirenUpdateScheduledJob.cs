/*
 * Refreshes media imported from the external asset library. Execute first validates settings, then
 * gathers candidate media from the global and site block folders and from every page's asset
 * folder. For each item with stored library data, it reads the asset id, queries the library's
 * GraphQL service, and hands the returned asset to the asset service when it is newer than the
 * stored modification date or when ForceUpdate is set. Items are handled one at a time, with
 * blocking waits on the async services, and the stop flag is checked between items. Counters and a
 * running text of updated ids and errors make up the progress status and the final result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using EPiServer;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Brariren.Optimizely.Plugin.Core;
using Brariren.Optimizely.Plugin.Interfaces;
using Brariren.Optimizely.Plugin.Models;
using Brariren.Optimizely.Plugin.Services;
using Microsoft.Extensions.Configuration;
using EPiServerScheduledJobBase = EPiServer.Scheduler.ScheduledJobBase;

namespace Brariren.Optimizely.Plugin
{
    [ScheduledJob(DisplayName = "Brariren - Synchronize assets",
        Description = "Synchronizes previously imported assets from Brariren")]
    public class BrarirenUpdateScheduledJob : EPiServerScheduledJobBase
    {
        /// <summary>
        /// Set by Stop and read once per processed item in Execute's loop; once true, Execute
        /// returns before handling the next item and the counts gathered so far are not reported.
        /// </summary>
        private bool _stopSignaled;
        private readonly IContentLoader _contentLoader;
        private readonly IContentRepository _contentRepository;
        private readonly IBrarirenGraphService brarirenGraphService;
        private readonly IConfiguration configuration;
        private readonly IBrarirenSettings brarirenSettings;
        private readonly ContentAssetHelper contentAssetHelper;
        private readonly IBrarirenAssetService brarirenAssetService;
        private static readonly ILogger Logger = LogManager.GetLogger();
        /// <summary>
        /// When true, every asset the library returns is passed to the asset service regardless of
        /// modification dates; the Force subclass sets it in its constructor.
        /// </summary>
        protected bool ForceUpdate = false;
        /// <summary>
        /// Resolves every dependency from the service locator and delegates to the injecting
        /// constructor.
        /// </summary>
        public BrarirenUpdateScheduledJob() : this(
            ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IContentRepository>(),
            ServiceLocator.Current.GetInstance<IBrarirenSettings>(),
            ServiceLocator.Current.GetInstance<IBrarirenGraphService>(),
            ServiceLocator.Current.GetInstance<IConfiguration>(),
            ServiceLocator.Current.GetInstance<ContentAssetHelper>(),
            ServiceLocator.Current.GetInstance<IBrarirenAssetService>()
        )
        {
        }
 
        public BrarirenUpdateScheduledJob(IContentLoader contentLoader, 
            IContentRepository contentRepository,
            IBrarirenSettings brarirenSettings,
            IBrarirenGraphService brarirenGraphService,
            IConfiguration configuration,
            ContentAssetHelper contentAssetHelper,
            IBrarirenAssetService brarirenAssetService)
        {
            // Lets the scheduler offer stopping the job, which reaches Stop below.
            IsStoppable = true;
            _contentLoader = contentLoader;
            _contentRepository = contentRepository;
            
            this.brarirenGraphService = brarirenGraphService;
            this.configuration = configuration;
            // Keeps the result of GetCurrentInstance rather than the injected service, so ApiToken
            // and other settings are those in effect when the job object is built.
            this.brarirenSettings = brarirenSettings.GetCurrentInstance();
            this.contentAssetHelper = contentAssetHelper;
            this.brarirenAssetService = brarirenAssetService;
        }

        public override void Stop()
        {
            _stopSignaled = true;
        }
        
        /// <summary>
        /// Get all IBrarirenMedia from global and site block folders and descendents
        /// </summary>
        public IEnumerable<IBrarirenMedia> GetAllMedia()
        {
            // Either folder reference may be empty, or both may be the same; Distinct and the
            // emptiness filter make each existing root walked once and skip missing ones.
            var assetRoots = new[]
            {
                ContentReference.GlobalBlockFolder,
                ContentReference.SiteBlockFolder
            }
            .Distinct()
            .Where(r => !ContentReference.IsNullOrEmpty(r));

            foreach (var root in assetRoots)
            {
                var descendents = _contentLoader.GetDescendents(root);

                foreach (var r in descendents)
                {
                    // TryGet narrows descendants to library media, so blocks, folders and other
                    // content are passed over.
                    if (_contentLoader.TryGet<IBrarirenMedia>(r, out var media))
                    {
                        // Only media carrying stored library JSON are yielded here, while the page
                        // asset walk leaves that check to Execute.
                        if (!string.IsNullOrEmpty(media?.BrarirenJson)) 
                            yield return media;
                    }
                }
            }
        }

        /// <summary>
        /// Validation failures throw and end the run; per-item errors are caught, counted and
        /// written into the returned result text.
        /// </summary>
        public override string Execute()
        {
            // Validate the job settings first
            ValidateJobSettings();
            
            OnStatusChanged($"Starting execution of {this.GetType()}");
           
            var assetCount = 0;
            var updatedCount = 0;
            var failedCount = 0;
            var assessed = 0;
            var skipped = 0;
            var updated = "";
            // Any casing of "true" enables permanent download URLs; a missing or different value
            // gives false, and the flag goes with every GraphQL query.
            var permanentDownloadUrls =
                configuration["Brariren:PermanentDownloadUrls"]?.ToLower() == "true";
            var mediaAssets = GetAllMedia();
                
            var assets = GetAllAssetsAcrossSite(ContentReference.RootPage);
            // Both sequences are lazy, so the block-folder and page walks run again for the Any
            // check, for Count and for the loop; Union drops items that are equal under their
            // default equality.
            var combinedMedia = mediaAssets.Union(assets);

            if (!combinedMedia.Any())
            {
                return "No files from brariren found";
            }

            string mediaName = null;
            assetCount = combinedMedia.Count();
            
            foreach (var content in combinedMedia)
            {
                assessed++;

                // Media lacking a library URL or stored JSON count as skipped, which the status
                // calls not from the library; the stop check comes after this, so skipped items
                // never trigger it.
                if (string.IsNullOrEmpty(content.BrarirenUrl) || string.IsNullOrEmpty(content.BrarirenJson))
                {
                    skipped++;
                    continue;
                }

                // Reset per item so an error message never carries the previous item's name.
                mediaName = "";
                if (_stopSignaled)
                {
                    return "Stop of job was called";
                }
                
                try
                {
                    // Items that are not MediaData fall through without being counted as updated,
                    // failed or skipped.
                    if (content is MediaData image)
                    {
                        // Use GraphQL to fetch asset information and do update
                        mediaName = image.Name;

                        
                        System.Text.Json.JsonDocument response = null;
                        
                        string brarirenId = null;
                        // The stored JSON is read in the current shape first; if that throws, it
                        // is reread in the older shape and fetched by that id at once, which
                        // leaves response set so the fetch below is not repeated.
                        try
                        {
                            // New migrated meta data structure, id is in the json
                            brarirenId = GetAsset(content.BrarirenJson)?.id;
                        }
                        catch
                        {
                            // Old migrated meta data structure, id and save date is in the json
                            var oldAsset = GetOldAsset(content.BrarirenJson);
                            if (oldAsset == null)
                            {
                                // Not supported migration, no id found
                                failedCount++;
                                // This continue, like the later ones, also skips the progress
                                // update at the end of the loop body.
                                continue;
                            }
                    
                            // Use graphql to get new asset format
                            response = brarirenGraphService
                                .GetAssetsAsync(new[] { oldAsset.id }, permanentDownloadUrls).Result;
                        }

                        if (response == null)
                        {
                            // Use graphql to get new asset format
                            response = brarirenGraphService
                                .GetAssetsAsync(new[]
                                {
                                brarirenId
                                }, permanentDownloadUrls).Result;
                        }
                        
                        // The response must contain data.assets as an array; GetProperty or the
                        // index throws otherwise, and the outer catch then counts the item as
                        // failed.
                        var assetProperty = response.RootElement.GetProperty("data").GetProperty("assets");
                        JsonElement firstAsset = assetProperty[0];
                        
                        // The first element's raw JSON is passed to the asset service together
                        // with the deserialized asset.
                        string rawAsset = firstAsset.GetRawText();
                        BrarirenAsset[] assetData =
                            System.Text.Json.JsonSerializer.Deserialize<BrarirenAsset[]>(assetProperty.GetRawText());
                        if (assetData == null || assetData.Length == 0)
                        {
                            failedCount++;
                            Logger.Error("No asset data returned from Brariren for asset id " + brarirenId);
                            continue;
                        }

                        BrarirenAsset asset = assetData[0];
                        // A null entry means the library returned no asset for this id; the media
                        // name and content id are added to the result text.
                        if (asset == null)
                        {
                            // Asset not found anymore in Brariren
                            failedCount++;
                            updated +=
                                $" - {mediaName} {image.ContentLink.ID}, graphql returned null - ";
                            continue;
                        }

                        // Example: stored modification time T and library modifiedAt T plus one
                        // hour give an update, while equal times or a missing modifiedAt leave the
                        // item unchanged unless ForceUpdate is set.
                        if ((asset.modifiedAt.HasValue &&
                             asset.modifiedAt.Value > content.BrarirenModifiedDate) || ForceUpdate)
                        {
                            // Result blocks the job until the asset service finishes, and any
                            // exception it raises reaches the outer catch.
                            var idResult = brarirenAssetService
                                .UpdateAssetAsync(asset, rawAsset, image).Result;
                            // Updated items add only the content id returned by the asset service
                            // to the result text.
                            updated += $" ({idResult.ID})";
                            updatedCount++;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Records the media name (empty if the item was not yet identified) and the
                    // exception message; the full exception is logged together with the item's
                    // library URL.
                    failedCount++;
                    updated += " Error 1 - " + mediaName + " " + e.Message;
                    Logger.Error("Error during Brariren asset synchronization " + content.BrarirenUrl, e);
                }
                
                // Progress is reported after each item that reaches the end of the loop body,
                // using the running counters.
                OnStatusChanged($"Job in progress: Working on {assessed.ToString()} of {assetCount.ToString()} assets from Brariren, updated {updatedCount.ToString()} of these with {failedCount.ToString()} failed assets. {skipped.ToString()} is not from Brariren.");
            }
            

            return $"Job Complete. Found a total of {assetCount.ToString()} assets from Brariren, updated {updatedCount.ToString()}, {failedCount.ToString()} failed assets. {skipped.ToString()} is not from Brariren. Updated assets and errors: {updated}";
        }

        /// <summary>
        /// An exception from this deserialization is what makes Execute fall back to the older JSON
        /// shape.
        /// </summary>
        private BrarirenAsset GetAsset(string brarirenJson)
        {
            return System.Text.Json.JsonSerializer.Deserialize<BrarirenAsset>(brarirenJson);
        }
        
        private BrarirenAssetOld GetOldAsset(string brarirenJson)
        {
            return System.Text.Json.JsonSerializer.Deserialize<BrarirenAssetOld>(brarirenJson);
        }

        /// <summary>
        /// Yields library media that are direct children of the page's asset folder, or nothing
        /// when the page has no such folder.
        /// </summary>
        public IEnumerable<IBrarirenMedia> GetAssets(ContentReference pageLink)
        {
            var folder = contentAssetHelper.GetAssetFolder(pageLink);
            if (folder == null)
                yield break;

            foreach (var media in _contentLoader.GetChildren<IBrarirenMedia>(folder.ContentLink))
                yield return media;
        }
        
        /// <summary>
        /// Like GetAssets but covers all descendants of the folder, loading them in one GetItems
        /// call with the language chosen automatically.
        /// </summary>
        public IEnumerable<IBrarirenMedia> GetAssetsRecursive(ContentReference pageLink)
        {
            var folder = contentAssetHelper.GetAssetFolder(pageLink);
            if (folder == null)
                yield break;

            var descendents = _contentLoader.GetDescendents(folder.ContentLink);
            var loaderOptions = EPiServer.Core.LanguageSelector.AutoDetect();
            var contents = _contentLoader.GetItems(descendents, loaderOptions);

            foreach (var item in contents)
            {
                if (item is IBrarirenMedia media)
                    yield return media;
            }
        }

        /// <summary>
        /// Lists every page under startRoot first, then walks each page's asset folder and yields
        /// library media from all its descendants, without filtering on stored JSON.
        /// </summary>
        public IEnumerable<IBrarirenMedia> GetAllAssetsAcrossSite(ContentReference startRoot)
        {
            // Walk all page descendants
            var pages = _contentLoader.GetDescendents(startRoot)
                .Where(r => _contentLoader.TryGet<IContent>(r, out var c) && c is PageData)
                .ToList();

            foreach (var pageRef in pages)
            {
                var folder = contentAssetHelper.GetAssetFolder(pageRef);
                if (folder == null) continue;

                var descendents = _contentLoader.GetDescendents(folder.ContentLink);
                var contents = _contentLoader.GetItems(descendents, LanguageSelector.AutoDetect());

                foreach (var item in contents)
                    if (item is IBrarirenMedia media)
                        yield return media;
            }
        }
        
        /// <summary>
        /// Throws, ending the run, when no API token is set or when no loaded assembly has a
        /// concrete type implementing IBrarirenMedia.
        /// </summary>
        private void ValidateJobSettings()
        {
            // Validate required configuration
            if (string.IsNullOrEmpty(brarirenSettings.ApiToken))
                throw new ArgumentException($"ApiToken is not set. Please give it a value in AppSettings.");

            var contentType = typeof(IBrarirenMedia);           
            // Scans the types of all loaded assemblies, an assembly whose types fail to load counting
            // as having none; interfaces and types whose names end in Proxy do not satisfy the check.
            var implementingType = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(s =>
                {
                    try { return s.GetTypes(); }
                    catch (ReflectionTypeLoadException) { return Array.Empty<Type>(); }
                })
                .FirstOrDefault(x => contentType.IsAssignableFrom(x) & !x.IsInterface & !x.Name.EndsWith("Proxy"));

            if (implementingType == null)
            {
                throw new ArgumentException(
                    $"A content type which implements the interface {typeof(IBrarirenMedia).Name} could not be found.");
            }
        }
    }
}
