/*
 * Stand-in for Optimizely CMS: the content model (references, pages, folders, media), the
 * in-memory content store behind IContentLoader/IContentRepository, content asset folders and
 * the identity mapping of external items. Only what the add-on and its example host call.
 */
using System.Collections.Concurrent;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.Web;
using Microsoft.AspNetCore.StaticFiles;

namespace EPiServer
{
    public class Url { }

    public interface IContentLoader
    {
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
        IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LanguageSelector selector);
    }

    public interface IContentRepository : IContentLoader
    {
        T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData;
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
    }

    /// <summary>
    /// The content store, seeded with the root page (1), the folder for all sites (2) and the
    /// current site's folder (3). Save gives new content the next id.
    /// </summary>
    public class InMemoryContentRepository : IContentRepository
    {
        /// <summary>
        /// Content lives only in this dictionary and is lost when the process stops, unlike the
        /// CMS, which keeps it in a database.
        /// </summary>
        private readonly ConcurrentDictionary<int, IContent> _items = new();
        private readonly IContentTypeRepository _contentTypes;
        private int _lastId;

        public InMemoryContentRepository(IContentTypeRepository contentTypes)
        {
            _contentTypes = contentTypes;
            Save(new PageData { Name = "Root" }, SaveAction.Publish, AccessLevel.NoAccess);
            Save(new ContentFolder { Name = "For All Sites", ParentLink = ContentReference.RootPage }, SaveAction.Publish, AccessLevel.NoAccess);
            Save(new ContentFolder { Name = "For This Site", ParentLink = ContentReference.RootPage }, SaveAction.Publish, AccessLevel.NoAccess);
        }

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData
        {
            content = default;
            // Looks up by ID alone, so a reference carrying a WorkID still gives the single stored
            // item, whereas the CMS loads that specific version.
            if (ContentReference.IsNullOrEmpty(contentLink) || !_items.TryGetValue(contentLink.ID, out var item) || item is not T found)
                return false;
            content = found;
            return true;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData =>
            _items.Values.Where(c => c.ParentLink.ID == contentLink.ID).OrderBy(c => c.ContentLink.ID).OfType<T>().ToList();

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink) =>
            GetChildren<IContent>(contentLink).SelectMany(c => GetDescendents(c.ContentLink).Prepend(c.ContentLink)).ToList();

        public IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LanguageSelector selector) =>
            contentLinks.Select(l => TryGet(l, out IContent c) ? c : null).Where(c => c != null).ToList();

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData
        {
            var content = (IContent)Activator.CreateInstance(_contentTypes.Load(contentTypeID).ModelType);
            content.ParentLink = parentLink;
            content.ContentTypeID = contentTypeID;
            return (T)content;
        }

        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            if (ContentReference.IsNullOrEmpty(content.ContentLink))
                content.ContentLink = new ContentReference(Interlocked.Increment(ref _lastId));
            // Stores the passed instance itself and returns a reference without a WorkID, whereas
            // the CMS saves a new version, returns its versioned reference and hands out read-only
            // copies that must be cloned before changing.
            _items[content.ContentLink.ID] = content;
            return content.ContentLink;
        }
    }
}

namespace EPiServer.Core
{
    public class ContentReference
    {
        public static readonly ContentReference EmptyReference = new(0);
        /// <summary>
        /// Fixed ids here, matching the items the constructor seeds; in the CMS these roots come
        /// from the stored system definition.
        /// </summary>
        public static ContentReference RootPage { get; } = new(1);
        public static ContentReference GlobalBlockFolder { get; } = new(2);
        public static ContentReference SiteBlockFolder => SiteDefinition.Current.SiteAssetsRoot;

        public ContentReference(int contentID, int workID = 0)
        {
            ID = contentID;
            WorkID = workID;
        }

        /// <summary>Parses "ID" or "ID_WorkID".</summary>
        public ContentReference(string complexReference)
        {
            var parts = complexReference.Split('_');
            ID = int.Parse(parts[0]);
            WorkID = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        }

        public int ID { get; }
        public int WorkID { get; }

        public ContentReference ToReferenceWithoutVersion() => new(ID);
        public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink is null || contentLink.ID == 0;
        public override bool Equals(object obj) => obj is ContentReference other && other.ID == ID && other.WorkID == WorkID;
        public override int GetHashCode() => HashCode.Combine(ID, WorkID);
        public override string ToString() => WorkID == 0 ? ID.ToString() : $"{ID}_{WorkID}";
    }

    public interface IContentData { }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        int ContentTypeID { get; set; }
    }

    public abstract class BasicContent : IContent
    {
        public virtual string Name { get; set; }
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public int ContentTypeID { get; set; }
        public virtual object CreateWritableClone() => MemberwiseClone();
    }

    public class PageData : BasicContent { }

    public class ContentFolder : BasicContent { }

    public class ContentAssetFolder : ContentFolder { }

    public class MediaData : BasicContent
    {
        private readonly Guid _containerId = Guid.NewGuid();
        public virtual string RouteSegment { get; set; }
        public virtual Blob BinaryData { get; set; }
        public virtual Uri BinaryDataContainer => new($"epi.fx.blob://default/{_containerId:N}");
        public virtual string MimeType =>
            new FileExtensionContentTypeProvider().TryGetContentType(Name ?? "", out var mimeType) ? mimeType : "application/octet-stream";
    }

    public class ImageData : MediaData { }

    public class XhtmlString { }

    public class LanguageSelector
    {
        public static LanguageSelector AutoDetect() => new();
    }

    /// <summary>
    /// Keeps each content item's asset folder as a child of the item.
    /// </summary>
    public class ContentAssetHelper(IContentRepository contentRepository)
    {
        public virtual ContentAssetFolder GetAssetFolder(ContentReference contentLink) =>
            contentRepository.GetChildren<ContentAssetFolder>(contentLink.ToReferenceWithoutVersion()).FirstOrDefault();

        public virtual ContentAssetFolder GetOrCreateAssetFolder(ContentReference contentLink)
        {
            var folder = GetAssetFolder(contentLink);
            if (folder != null)
                return folder;
            // The asset folder becomes a child of the content item here, whereas the CMS keeps
            // asset folders under a separate content-assets root and links them to their owner by
            // id.
            folder = new ContentAssetFolder { Name = "Assets", ParentLink = contentLink.ToReferenceWithoutVersion() };
            contentRepository.Save(folder, SaveAction.Publish, AccessLevel.NoAccess);
            return folder;
        }
    }

    public class MappedIdentity
    {
        public Uri ExternalIdentifier { get; init; }
        public ContentReference ContentLink { get; init; }

        public static Uri ConstructExternalIdentifier(string providerName, string providerUniqueId) =>
            new($"epi.cms.identity://{providerName}/{Uri.EscapeDataString(providerUniqueId)}");
    }

    public class IdentityMappingService
    {
        private readonly ConcurrentDictionary<Uri, MappedIdentity> _mappings = new();

        public virtual MappedIdentity Get(Uri externalIdentifier) => _mappings.GetValueOrDefault(externalIdentifier);

        public virtual MappedIdentity MapContent(Uri externalIdentifier, IContent content) =>
            _mappings[externalIdentifier] = new MappedIdentity { ExternalIdentifier = externalIdentifier, ContentLink = content.ContentLink };
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction { Save, Publish }
}

namespace EPiServer.Security
{
    public enum AccessLevel { NoAccess }
}
