/*
 * Extension methods classify a media item by the leading segment of its MIME type, and a null item
 * is never classified as either kind.
 */
using EPiServer.Core;

namespace Brariren.Optimizely.Plugin.Extensions
{
    public static class MediaDataExtensions
    {
        public static bool IsFile(this MediaData mediaData)
        {
            if (mediaData is null)
            {
                return false;
            }

            // The match is on a lowercased prefix, so "application/pdf" and "Application/Zip"
            // count as files while "image/png" does not.
            if (mediaData.MimeType.ToLower().StartsWith("application"))
            {
                return true;
            }


            return false;
        }

        public static bool IsVideo(this MediaData mediaData)
        {           
            if (mediaData is null)
            {
                return false;
            }

            // For example "video/mp4" returns true here, while "audio/mpeg" falls through to
            // false.
            if (mediaData.MimeType.ToLower().StartsWith("video"))
            {
                return true;
            }


            return false;
        }
    }
}
