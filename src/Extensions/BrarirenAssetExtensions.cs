/*
 * Reads assets back from media items by deserializing their stored BrarirenJson, and picks alt
 * text for an asset.
 */
using System;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Brariren.Optimizely.Plugin.Interfaces;
using Brariren.Optimizely.Plugin.Models;
using System.Text.Json;

namespace Brariren.Optimizely.Plugin.Extensions
{
    public static class BrarirenAssetExtensions
    {
        public static string AltText(this BrarirenAsset asset)
        {
            if (asset == null)
            {
                throw new ArgumentNullException(nameof(asset));
            }

            // Only null falls through, so an empty alternativeText is returned as is; with
            // alternativeText null and description "x", the result is "x".
            return asset.alternativeText ?? asset.description ?? asset.title;
        }

        public static BrarirenAsset BrarirenAsset(this IBrarirenMedia brarirenMedia)
        {
            // Null media and empty JSON both give null; malformed JSON still throws JsonException
            // from Deserialize.
            if (string.IsNullOrEmpty(brarirenMedia?.BrarirenJson))
            {
                return null;
            }

            return JsonSerializer.Deserialize<BrarirenAsset>(brarirenMedia.BrarirenJson);
        }

        public static BrarirenAsset BrarirenAsset(this ContentReference contentReference)
        {
            var contentLoader = ServiceLocator.Current.GetInstance<IContentLoader>();
            // A null reference, a missing item, or an item that isn't IBrarirenMedia each give
            // null.
            if (contentReference != null
                && contentLoader.TryGet<IBrarirenMedia>(contentReference, out var brarirenMedia))
            {
                if (string.IsNullOrEmpty(brarirenMedia?.BrarirenJson))
                {
                    return null;
                }
                return JsonSerializer.Deserialize<BrarirenAsset>(brarirenMedia.BrarirenJson);
            }

            return null;
        }
    }
}
