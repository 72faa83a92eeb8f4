/*
 * Imports assets from the external library as CMS media and keeps them in step with later changes.
 * AddOrUpdateAssetAsync turns the asset id into an external identity, optionally per site, and
 * looks up its mapping. A new asset goes through SaveAssetAsync, which picks a matching media
 * type, fills the Brariren properties and downloads the file via SaveFileAsync; it is then mapped
 * and announced with the downloaded event. A mapped asset is reloaded, cloned and refreshed. Every
 * download first raises the downloading event, which can cancel it.
 */
using System.IO;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Shell.Configuration;
using EPiServer.Web;
using Brariren.Optimizely.Plugin.Events;
using Brariren.Optimizely.Plugin.Extensions;
using Brariren.Optimizely.Plugin.Interfaces;
using Brariren.Optimizely.Plugin.Models;
using Microsoft.Extensions.Logging;

namespace Brariren.Optimizely.Plugin.Services;

public class BrarirenAssetService : IBrarirenAssetService
{
    private readonly ILogger _logger;
    private readonly IdentityMappingService _identityMappingService;
    private readonly BrarirenEvents _brarirenEvents;
    private readonly IContentLoader _contentLoader;
    private readonly IContentRepository _contentRepository;
    private readonly UIOptions _uiOptions;
    private readonly ContentMediaResolver _contentMediaResolver;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IFolderResolver _folderResolver;
    private readonly IUrlSegmentCreator _urlSegmentCreator;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IBlobFactory _blobFactory;
    /// <summary>
    /// Holds the instance returned by GetCurrentInstance at construction, so a service instance
    /// keeps the same settings for its whole lifetime.
    /// </summary>
    private readonly IBrarirenSettings _brarirenSettings;

    public BrarirenAssetService(
        IdentityMappingService identityMappingService,
        BrarirenEvents brarirenEvents,
        IContentLoader contentLoader,
        IContentRepository contentRepository,
        UIOptions uiOptions,
        ContentMediaResolver contentMediaResolver,
        IContentTypeRepository contentTypeRepository,
        IFolderResolver folderResolver,
        IUrlSegmentCreator urlSegmentCreator,
        IHttpClientFactory httpClientFactory,
        IBlobFactory blobFactory,
        IBrarirenSettings brarirenSettings,
        ILogger<BrarirenAssetService> logger)
    {
        _identityMappingService = identityMappingService;
        _brarirenEvents = brarirenEvents;
        _contentLoader = contentLoader;
        _contentRepository = contentRepository;
        _uiOptions = uiOptions;
        _contentMediaResolver = contentMediaResolver;
        _contentTypeRepository = contentTypeRepository;
        _folderResolver = folderResolver;
        _urlSegmentCreator = urlSegmentCreator;
        _httpClientFactory = httpClientFactory;
        _blobFactory = blobFactory;
        _logger = logger;
        _brarirenSettings = brarirenSettings.GetCurrentInstance();
    }

    public async Task<ContentReference> AddOrUpdateAssetAsync(BrarirenAsset asset, string jsonAsset, string parent = null)
    {
        if (asset == null)
            throw new ArgumentNullException(nameof(asset));

        // Without SharedAssets, the site id is appended to the 'Brariren' provider name, so the
        // same asset picked on two sites gets two identities and two media items; with
        // SharedAssets, all sites share one.
        var customIdentity =
            MappedIdentity.ConstructExternalIdentifier(
                "Brariren" + (_brarirenSettings.SharedAssets ? "" : SiteDefinition.Current.Id.ToString()),
                asset.id.ToString());

        var existingMapping = _identityMappingService.Get(customIdentity);

        if (existingMapping == null)
        {
            return await AddAssetAsync(asset, jsonAsset, customIdentity, parent);
        }

        // A mapped asset is downloaded and saved again each time it is found, not only when it has
        // changed.
        await UpdateAssetAsync(asset, jsonAsset, existingMapping);
        return existingMapping.ContentLink;
    }

    /// <summary>
    /// Refreshes the given media directly, bypassing the identity lookup. The returned link is that
    /// of the passed item, even when it is not Brariren media and nothing was saved.
    /// </summary>
    public async Task<ContentReference> UpdateAssetAsync(BrarirenAsset asset, string jsonAsset, MediaData mediaData)
    {
        await UpdateAssetInternalAsync(asset, jsonAsset, mediaData);

        return mediaData.ContentLink;
    }

    /// <summary>
    /// Saves the given <see cref="BrarirenAsset"/> in Episerver. The given <see cref="customIdentity"/> will be used as a key for mapping the
    /// asset to an episerver asset and it also contains the image url.
    /// </summary>
    /// <exception cref="OperationCanceledException">Thrown if the saving is canceled by a BrarirenImageEvent</exception>
    /// <exception cref="MissingConfigurationException">Thrown if no Brariren compatible ContentType could be found</exception>
    private async Task<ContentReference> AddAssetAsync(BrarirenAsset asset, string jsonAsset, Uri customIdentity, string parent)
    {
        var mediaData = await SaveAssetAsync(asset, jsonAsset, parent);

        // The mapping is created only after the media has been saved, so an exception in
        // SaveAssetAsync leaves no identity mapped.
        _identityMappingService.MapContent(customIdentity, mediaData);

        // ImageUrl here carries the path and query of the identity URI, not the URL used for the
        // download.
        var brarirenImageEventArgs = new BrarirenImageEventArgs { ContentLink = mediaData.ContentLink, ImageUrl = customIdentity.PathAndQuery };

        _brarirenEvents.RaiseBrarirenEvent(BrarirenEvents.ImageDownloadedEvent, this, brarirenImageEventArgs);

        return mediaData.ContentLink;
    }

    private async Task<MediaData> SaveAssetAsync(BrarirenAsset asset, string jsonAsset, string parent)
    {
        // see if we can find an IBrarirenMedia content type compatible for the given asset
        // scan for Media against given extension from Brariren
        var fileInfo = new FileInfo((asset.title ?? asset.filename) + "." + asset.extension);
        // The name comes from the title (or the filename when the title is null) plus the
        // extension; for example, 'Logo' and 'png' give 'Logo.png' and '.png'. The first matching
        // type that implements IBrarirenMedia wins, in the order the resolver lists them.
        var mediaTypes = _contentMediaResolver.ListAllMatching(fileInfo.Extension);
        Type type = null;

        foreach (var mediaType in mediaTypes)
        {
            if (mediaType.GetInterfaces().Contains(typeof(IBrarirenMedia)))
            {
                type = mediaType;
                break;
            }
        }

        if (type == null)
        {
            var message = "Brariren - Could not find any ContentType associated to " + fileInfo.Extension + " - check IBrarirenMedia implementation";

            _logger.LogError(message);

            throw new MissingConfigurationException(message);
        }

        // Load returns null when the type is not registered as a content type, which raises the
        // same error as finding no matching type.
        var contentType = _contentTypeRepository.Load(type);
        if (contentType == null)
        {
            var message = "Brariren - Could not find any ContentType associated to " + fileInfo.Extension + " - check IBrarirenMedia implementation ";

            _logger.LogError(message);

            throw new MissingConfigurationException(message);
        }


        // fileInfo.Name always ends with fileInfo.Extension, so this stores the file name, such as
        // 'Logo.png', on the asset before the folder resolver sees it.
        asset.filename = ChangeExtension(fileInfo.Name, fileInfo.Extension);

        var assetFolder = _folderResolver.GetAssetFolder(asset, parent);
        // GetDefault creates an unsaved item of the chosen type under the resolved folder.
        var mediaData = _contentRepository.GetDefault<MediaData>(assetFolder, contentType.ID);
        mediaData.Name = fileInfo.Name;

        // set proper route segment
        mediaData.RouteSegment = _urlSegmentCreator.Create(mediaData);

        // add brariren asset
        if (mediaData is not IBrarirenMedia brarirenMedia)
        {
            var message = $"Brariren configuration error: Asset of file type '{fileInfo.Extension}' is mapped to {contentType.ModelType.FullName} " +
                          $"which do not implement interface {typeof(IBrarirenMedia).FullName}";

            _logger.LogError(message);

            throw new MissingConfigurationException(message);
        }

        brarirenMedia.BrarirenAltText = asset.AltText();
        brarirenMedia.BrarirenUrl = asset.downloadUrl ?? asset.previewUrl;
        // UseDynamicUrl prefers dynamicPreviewUrl and falls back to previewUrl; otherwise the
        // order is reversed.
        brarirenMedia.BrarirenPreviewUrl = _brarirenSettings.UseDynamicUrl ? asset.dynamicPreviewUrl ?? asset.previewUrl : asset.previewUrl ?? asset.dynamicPreviewUrl;
        brarirenMedia.BrarirenDescription = asset.description ?? "";
        brarirenMedia.BrarirenJson = jsonAsset;
        // A missing modification date is replaced by the local server time.
        brarirenMedia.BrarirenModifiedDate = asset.modifiedAt ?? DateTime.Now;

        // SaveFileAsync stores the blob and saves the item once; the save below stores it again
        // with the same action and access level.
        await SaveFileAsync(asset, mediaData);

        // AccessLevel.NoAccess makes the save run without checking the current user's access
        // rights.
        _contentRepository.Save(mediaData, GetSaveAction(), EPiServer.Security.AccessLevel.NoAccess);

        return mediaData;
    }

    private async Task SaveFileAsync(BrarirenAsset asset, MediaData mediaData)
    {
        var brarirenImageEventArgs = new BrarirenImageEventArgs
        {
            ImageUrl = asset.downloadUrl ?? asset.previewUrl,
            BrarirenAsset = asset
        };

        // A false result means a handler cancelled, and nothing has been downloaded yet. The
        // handler's CancelReason becomes the message of the OperationCanceledException, which
        // stops both the add and the update path before their saves.
        if (!_brarirenEvents.RaiseBrarirenEvent(BrarirenEvents.ImageDownloadingEvent, this, brarirenImageEventArgs))
        {
            _logger.LogWarning($"AddAssetAsync: OperationCanceled by ImageDownloadingEvent {brarirenImageEventArgs.CancelReason}");
            throw new OperationCanceledException(brarirenImageEventArgs.CancelReason);
        }

        // The blob is created in the item's own binary container, with the extension taken from
        // the media name.
        var blob = _blobFactory.CreateBlob(mediaData.BinaryDataContainer, Path.GetExtension(mediaData.Name));
        
        // Only image media use GetDownloadUrl, which can request a resized preview; other files
        // use the original download URL, falling back to the preview URL.
        var downloadUrl = mediaData is ImageData ? GetDownloadUrl(asset) : asset.downloadUrl ?? asset.previewUrl;
        
        using var fileStream = await GetMediaDataStreamAsync(downloadUrl)
            ?? throw new HttpRequestException($"Could not download {downloadUrl}");
        blob.Write(fileStream);
        mediaData.BinaryData = blob;

        _contentRepository.Save(mediaData, GetSaveAction(), EPiServer.Security.AccessLevel.NoAccess);
    }

    private string GetDownloadUrl(BrarirenAsset asset)
    {
        var url = asset.previewUrl;
        // A PreferredDownloadWidth of 0 means no resizing, and an asset without a preview URL has
        // nothing to resize, so the original download URL is used.
        if (_brarirenSettings.PreferredDownloadWidth == 0 || url is null)
        {
            return asset.downloadUrl ?? asset.previewUrl;
        }

        // With PreferredDownloadWidth 800, a '{width}' placeholder becomes '800'. Otherwise
        // '&width=800' is appended when the URL already has a query, and '?width=800' when it has
        // none.
        if (url.Contains("{width}"))
        {
            return url.Replace("{width}", _brarirenSettings.PreferredDownloadWidth.ToString());
        }

        if (url.Contains('?'))
        {
            return $"{url}&width={_brarirenSettings.PreferredDownloadWidth}";
        }

        return $"{url}?width={_brarirenSettings.PreferredDownloadWidth}";
    }

    /// <summary>
    /// Gets the content stream found at the given url
    /// </summary>
    /// <param name="url">The url to download the file content from</param>
    /// <returns>A stream if any exists, or else <c>null</c>, with the failure logged</returns>
    private async Task<Stream> GetMediaDataStreamAsync(string url)
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient();
            // Any failure, including a non-success status raised by EnsureSuccessStatusCode, ends
            // in the catch, so the caller gets null instead of an exception.
            using var response = await httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"GetMediaDataStreamAsync: {url} {e.Message}");
            return null;
        }
    }

    private static string ChangeExtension(string filename, string extension)
    {
        // Returns the name unchanged when it already ends with the extension; otherwise it
        // replaces the current extension text with the new one.
        if (filename.EndsWith(extension))
        {
            return filename;
        }

        var fileinfo = new FileInfo(filename);
        return filename.Replace(fileinfo.Extension, extension);
    }

    private async Task UpdateAssetAsync(BrarirenAsset asset, string jsonAsset, MappedIdentity mappedIdentity)
    {
        // its save to assume the following try will always pass since we based our search on the mapped identity
        if (_contentLoader.TryGet<MediaData>(mappedIdentity.ContentLink, out var mediaData))
        {
            // If the mapped content cannot be loaded as media, the update is skipped without
            // error.
            await UpdateAssetInternalAsync(asset, jsonAsset, mediaData);
        }
    }

    /// <summary>
    /// Update entity from the given asset
    /// </summary>
    private async Task UpdateAssetInternalAsync(BrarirenAsset asset, string jsonAsset, MediaData mediaData)
    {
        // Loaded content is read-only, so all changes go to a writable clone, which is then saved.
        var mediaDataClone = (MediaData)mediaData.CreateWritableClone();

        if (mediaDataClone is not IBrarirenMedia brarirenMedia)
        {
            // Media that does not implement IBrarirenMedia is left untouched, and nothing is
            // saved.
            return;
        }

        // The file is downloaded and saved before the name and Brariren properties are refreshed,
        // so a cancelled download leaves them as they were.
        await SaveFileAsync(asset, mediaDataClone);

        var fileInfo = new FileInfo((asset.title ?? asset.filename) + "." + asset.extension);
        // Name and route segment follow the asset's current title, so renaming the asset renames
        // the media item and can change its URL.
        mediaDataClone.Name = fileInfo.Name;
        mediaDataClone.RouteSegment = fileInfo.Name;
        // set proper route segment
        mediaDataClone.RouteSegment = _urlSegmentCreator.Create(mediaDataClone);

        brarirenMedia.BrarirenAltText = asset.AltText();
        brarirenMedia.BrarirenUrl = asset.downloadUrl ?? asset.previewUrl;
        brarirenMedia.BrarirenPreviewUrl = _brarirenSettings.UseDynamicUrl ? asset.dynamicPreviewUrl ?? asset.previewUrl : asset.previewUrl ?? asset.dynamicPreviewUrl;
        brarirenMedia.BrarirenDescription = asset.description ?? "";
        brarirenMedia.BrarirenJson = jsonAsset;
        brarirenMedia.BrarirenModifiedDate = asset.modifiedAt ?? DateTime.Now;

        _contentRepository.Save(mediaDataClone, GetSaveAction(), EPiServer.Security.AccessLevel.NoAccess);
    }

    /// <summary>
    /// Decides how media gets saved.
    /// </summary>
    /// <returns>
    /// Returns <see cref="EPiServer.DataAccess.SaveAction.Publish"/> if the <see cref="UIOptions.AutoPublishMediaOnUpload"/> option is enabled or else 
    /// <see cref="EPiServer.DataAccess.SaveAction.Save"/>.
    /// </returns>
    private EPiServer.DataAccess.SaveAction GetSaveAction()
    {
        if (!_uiOptions.AutoPublishMediaOnUpload)
        {
            return EPiServer.DataAccess.SaveAction.Save;
        }

        return EPiServer.DataAccess.SaveAction.Publish;
    }


}
