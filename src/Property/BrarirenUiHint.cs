namespace Brariren.Optimizely.Plugin.Property;

/// <summary>
/// UiHint associated with the Brariren media types.
/// Allows for more specific assertions when selecting which editor or tag helper to use
/// when working with the editors/taghelpers play and render.
/// </summary>
public class BrarirenUiHint
{
    /// <summary>
    /// Represents an image uploaded to the content managament system.
    /// </summary>
    public const string BrarirenImage = "brarirenimage";

    /// <summary>
    /// Represents an image uploaded to the content managament system.
    /// </summary>
    public const string BrarirenImageUrl = "brarirenimageurl";

    /// <summary>
    /// Represents a pdf uploaded to the content managament system.
    /// </summary>
    public const string BrarirenPdf = "brarirenpdf";

    ///<summary>
    /// Represents a pdf uploaded to the content managament system.
    /// </summary>
    public const string BrarirenPdfUrl = "brarirenpdfurl";

}
