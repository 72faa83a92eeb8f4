/*
 * Carries an image event: the content item, its image URL and asset, plus a cancel flag and reason
 * that handlers can set.
 */
using System;
using EPiServer.Core;
using Brariren.Optimizely.Plugin.Models;

namespace Brariren.Optimizely.Plugin.Events
{
    public class BrarirenImageEventArgs : EventArgs
    {
        public ContentReference ContentLink { get; set; }
        public string ImageUrl { get; set; }
        public bool CancelAction { get; set; }
        public string CancelReason { get; set; }
        
        public BrarirenAsset BrarirenAsset { get; set; }
    }
}
