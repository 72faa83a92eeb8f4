/*
 * Stores Brariren assets as content. The controller adds or updates with a picker's parent string,
 * and updates the existing media that the webhook mapping finds.
 */
using EPiServer.Core;
using Brariren.Optimizely.Plugin.Models;
using System.Threading.Tasks;

namespace Brariren.Optimizely.Plugin.Services
{
    public interface IBrarirenAssetService
    {
        Task<ContentReference> AddOrUpdateAssetAsync(BrarirenAsset asset, string jsonAsset, string parent);
        Task<ContentReference> UpdateAssetAsync(BrarirenAsset asset, string jsonAsset, MediaData mediaData);
    }
}
