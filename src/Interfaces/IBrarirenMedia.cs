/*
 * Declares the asset values a media item stores, including the whole asset as raw JSON.
 */
using System;
using System.Text.Json.Serialization;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using Brariren.Optimizely.Plugin.Extensions;
using Brariren.Optimizely.Plugin.Models;

namespace Brariren.Optimizely.Plugin.Interfaces
{
    public interface IBrarirenMedia : IContentData
    {
        string BrarirenAltText { get; set; }
        string BrarirenDescription { get; set; }
        string BrarirenUrl { get; set; }
        string BrarirenPreviewUrl { get; set; }
        string BrarirenJson { get; set; }
        DateTime BrarirenModifiedDate { get; set; }

        /// <summary>
        /// Computed on each read by deserializing BrarirenJson, and kept out of both JSON output
        /// and the CMS property model.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        BrarirenAsset Asset => this.BrarirenAsset();
    }
}
