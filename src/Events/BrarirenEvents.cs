/*
 * The add-on's image events: handlers of ImageDownloading can cancel a download, ImageDownloaded
 * tells of a newly imported asset.
 */
using System;

namespace Brariren.Optimizely.Plugin.Events
{
    public class BrarirenEvents
    {
        public const string ImageDownloadingEvent = "ImageDownloading";
        public const string ImageDownloadedEvent = "ImageDownloaded";

        public event EventHandler<BrarirenImageEventArgs> ImageDownloading;
        public event EventHandler<BrarirenImageEventArgs> ImageDownloaded;

        /// <summary>
        /// Raises the named event; false when a handler set CancelAction.
        /// </summary>
        public bool RaiseBrarirenEvent(string eventName, object sender, BrarirenImageEventArgs args)
        {
            var handler = eventName == ImageDownloadingEvent ? ImageDownloading : ImageDownloaded;
            handler?.Invoke(sender, args);
            return !args.CancelAction;
        }
    }
}
