/*
 * Builds the HTML that the TinyMCE plugin inserts for a picked media item. GetHtml loads the media
 * and reads any width or query-parameter rule from the target property's attribute. It then
 * settles the image width and returns an img tag, or, for non-image files, an img wrapped in a
 * link to the media URL. Items that are not Brariren media produce the text 'Content type not
 * valid' rather than an exception.
 */
using System.Net;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Brariren.Optimizely.Plugin.Interfaces;
using Brariren.Optimizely.Plugin.Property;

namespace Brariren.Optimizely.Plugin.Tinymce
{
    public class BrarirenTinyMceTemplateResolver : IBrarirenTinyMceTemplateResolver
    {
        private readonly IContentLoader _contentLoader;
        private readonly UrlResolver _urlResolver;
        private readonly TemplateResolver _templateResolver;
        private readonly IBrarirenSettings _brarirenSettings;

        public BrarirenTinyMceTemplateResolver(
            IContentLoader contentLoader,
            UrlResolver urlResolver,
            TemplateResolver templateResolver,
            IBrarirenSettings brarirenSettings)
        {
            _contentLoader = contentLoader;
            _urlResolver = urlResolver;
            _templateResolver = templateResolver;
            _brarirenSettings = brarirenSettings;
        }

        public string GetHtml(ContentReference contentReference, string? insertingToContentReference = null, string? propname = null, int? width = 0)
        {
            if (!_contentLoader.TryGet<MediaData>(contentReference, out var media))
            {
                return "Content type not valid";
            }

            // parameters
            var useparameterimages = false;
            string parameters = null;
            if (!string.IsNullOrEmpty(insertingToContentReference))
            {
                // The version part is removed before loading, so the attribute lookup does not
                // target one specific version.
                var cr = new ContentReference(insertingToContentReference).ToReferenceWithoutVersion();
                if (_contentLoader.TryGet<IContent>(cr, out var content))
                {
                    var attribute = BrarirenAttributeHelper.GetPropertyAttributes(content, propname);
                    if (attribute != null)
                    {
                        // Query parameters from the attribute take priority: when they are
                        // present, the passed width is left as is and the width defaulting below
                        // is skipped.
                        if (!string.IsNullOrEmpty(attribute.QueryParameters))
                        {
                            useparameterimages = true;
                            parameters = attribute.QueryParameters;
                        }
                        else
                        {
                            if (attribute.ImageWidth > 0)
                            {
                                useparameterimages = false;
                                width = attribute.ImageWidth;
                            }
                        }
                    }
                }
            }
            if (!useparameterimages)
            {
                // Fallback order is a positive requested or attribute width, then a positive
                // DefaultTinyMceImageWidth, then 1000; for example, width 0 with a setting of 0
                // gives 1000. A null width fails the > 0 test and falls back the same way.
                width = (width > 0) ? width : (_brarirenSettings.GetCurrentInstance().DefaultTinyMceImageWidth > 0) ? _brarirenSettings.GetCurrentInstance().DefaultTinyMceImageWidth : 1000;
            }
            if (media is IBrarirenMedia brarirenMedia)
            {
                // Alt text falls back to the media name and is HTML-encoded, as are the URLs,
                // because they are placed inside single-quoted attributes.
                var alttext = WebUtility.HtmlEncode(String.IsNullOrEmpty(brarirenMedia.BrarirenAltText) ? media.Name : brarirenMedia.BrarirenAltText);
                // no size parameters needed for Svg        
                if (media.Name.ToLower().EndsWith("svg"))
                {
                    return $"<img src='{WebUtility.HtmlEncode(brarirenMedia.BrarirenPreviewUrl)}' class='brariren-img' alt='{alttext}'/>";
                }

                if (media is ImageData)
                {
                    var previewImage = brarirenMedia.BrarirenPreviewUrl.BrarirenImage(new { width, QueryParameters = parameters });
                    return $"<img src='{WebUtility.HtmlEncode(previewImage)}' class='brariren-img' alt='{alttext}'/>";

                }
                // Non-image Brariren media get a preview image linked to the CMS URL of the media
                // item.
                var url = _urlResolver.GetUrl(contentReference);

                var previewImageFileLink = brarirenMedia.BrarirenPreviewUrl.BrarirenImage(new { width, QueryParameters = parameters });

                return $"<a href='{WebUtility.HtmlEncode(url)}'><img src='{WebUtility.HtmlEncode(previewImageFileLink)}' class='brariren-img' alt='{alttext}'/></a>";
            }
            return "Content type not valid";
        }
    }
}
