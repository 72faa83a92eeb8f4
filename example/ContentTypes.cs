/*
 * Declares the example host's content types for the add-on: two media types that carry the
 * add-on's asset fields by implementing IBrarirenMedia, and an article page whose body and image
 * properties are set up for the add-on.
 */
using System.ComponentModel.DataAnnotations;
using Brariren.Optimizely.Plugin.Interfaces;
using Brariren.Optimizely.Plugin.Property;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace Brariren.Example;

[MediaDescriptor(ExtensionString = "jpg,jpeg,jpe,gif,bmp,png")]
public class ImageFile : ImageData, IBrarirenMedia
{
    public string BrarirenAltText { get; set; }
    public string BrarirenDescription { get; set; }
    public string BrarirenUrl { get; set; }
    public string BrarirenPreviewUrl { get; set; }
    public string BrarirenJson { get; set; }
    public DateTime BrarirenModifiedDate { get; set; }
}

/// <summary>
/// Only .pdf files map to this type; a file whose extension is listed on neither descriptor gets no
/// media type here.
/// </summary>
[MediaDescriptor(ExtensionString = "pdf")]
public class GenericFile : MediaData, IBrarirenMedia
{
    public string BrarirenAltText { get; set; }
    public string BrarirenDescription { get; set; }
    public string BrarirenUrl { get; set; }
    public string BrarirenPreviewUrl { get; set; }
    public string BrarirenJson { get; set; }
    public DateTime BrarirenModifiedDate { get; set; }
}

public class ArticlePage : PageData
{
    [BrarirenConfiguration(ImageWidth = 600)]
    public XhtmlString MainBody { get; set; }

    [UIHint(BrarirenUiHint.BrarirenImage)]
    public ContentReference Image { get; set; }
}
