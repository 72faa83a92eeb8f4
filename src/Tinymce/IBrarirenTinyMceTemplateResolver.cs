/*
 * Builds editor HTML for stored content. The fetch endpoint passes the content reference, the
 * property name and the width.
 */
using EPiServer.Core;

namespace Brariren.Optimizely.Plugin.Tinymce
{
    public interface IBrarirenTinyMceTemplateResolver
    {
        string GetHtml(ContentReference contentReference, string insertingToContentReference = null, string propname = null, int? width = 0);
    }
}
