/*
 * Sizes a preview URL for the editor: QueryParameters, when given, are appended as they are;
 * otherwise a positive width fills a '{width}' placeholder or is appended as 'width='.
 */
using Microsoft.AspNetCore.Routing;

namespace Brariren.Optimizely.Plugin.Tinymce
{
    public static class BrarirenImageExtensions
    {
        public static string BrarirenImage(this string url, object parameters)
        {
            var values = new RouteValueDictionary(parameters);
            var queryParameters = values["QueryParameters"] as string;
            var separator = url.Contains('?') ? "&" : "?";

            if (!string.IsNullOrEmpty(queryParameters))
            {
                return url + separator + queryParameters.TrimStart('?', '&');
            }

            if (values["width"] is int width && width > 0)
            {
                return url.Contains("{width}") ? url.Replace("{width}", width.ToString()) : $"{url}{separator}width={width}";
            }

            return url;
        }
    }
}
