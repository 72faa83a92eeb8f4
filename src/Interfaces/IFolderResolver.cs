/*
 * Resolves the content folder for an asset, optionally given a content id string.
 */
using EPiServer.Core;
using Brariren.Optimizely.Plugin.Models;

namespace Brariren.Optimizely.Plugin.Interfaces
{
    public interface IFolderResolver
    {
        ContentReference GetAssetFolder(BrarirenAsset asset, string contentid = null);
    }
}
