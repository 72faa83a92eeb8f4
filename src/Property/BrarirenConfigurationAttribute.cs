/*
 * Per-property settings for the Brariren editors, at most one per property. The editor descriptors
 * read DisableDefaultOptimizelyMedia and ImageWidth from it, and fall back to site settings only
 * when no attribute is present, not when a value is left unset.
 */
using System.ComponentModel;

namespace Brariren.Optimizely.Plugin.Property;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class BrarirenConfigurationAttribute : Attribute
{
    [Description("Additional querystring appended to CDN imageurl import into XHtmlString (TinyMCE) eg width=100&height=300&format=webp&quality=75, this parameter can not be combined with ImageWidth")]
    public string? QueryParameters { get; set; }
    [Description("If you want to turn off default Optimizely Media Selector, default is false")]
    public bool DisableDefaultOptimizelyMedia { get; set; }
    [Description("Default Imagewidth imported into XHtmlString (TinyMCE), QueryParameters will override this value")]
    public int ImageWidth { get; set; }
}
