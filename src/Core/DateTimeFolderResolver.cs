/*
 * Picks the folder an imported asset is saved in: the asset folder of the given content when a
 * content id is passed, else a folder named after today's date under the configured root folder.
 * Missing folders are created.
 */
using System;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using Brariren.Optimizely.Plugin.Interfaces;
using Brariren.Optimizely.Plugin.Models;

namespace Brariren.Optimizely.Plugin.Core
{
    public class DateTimeFolderResolver : IFolderResolver
    {
        private readonly ContentAssetHelper _contentAssetHelper;
        private readonly IContentRepository _contentRepository;
        private readonly IBrarirenSettings _brarirenSettings;

        public DateTimeFolderResolver(ContentAssetHelper contentAssetHelper, IContentRepository contentRepository, IBrarirenSettings brarirenSettings)
        {
            _contentAssetHelper = contentAssetHelper;
            _contentRepository = contentRepository;
            _brarirenSettings = brarirenSettings;
        }

        public ContentReference GetAssetFolder(BrarirenAsset asset, string contentid = null)
        {
            if (!string.IsNullOrEmpty(contentid))
            {
                return _contentAssetHelper.GetOrCreateAssetFolder(new ContentReference(contentid).ToReferenceWithoutVersion()).ContentLink;
            }

            var root = _brarirenSettings.GetCurrentInstance().RootFolderId;
            var name = DateTime.Now.ToString("yyyy-MM-dd");
            var folder = _contentRepository.GetChildren<ContentFolder>(root).FirstOrDefault(f => f.Name == name);
            if (folder != null)
            {
                return folder.ContentLink;
            }

            return _contentRepository.Save(new ContentFolder { Name = name, ParentLink = root }, SaveAction.Publish, AccessLevel.NoAccess);
        }
    }
}
