using System;

namespace Brariren.Optimizely.Plugin.Models
{
    public class BrarirenAsset
    {
        public string id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string type { get; set; }
        public string alternativeText { get; set; }
        public Creator creator { get; set; }
        /// <summary>
        /// Not nullable, so a missing value deserializes as DateTime.MinValue, while expiresAt and
        /// modifiedAt stay null.
        /// </summary>
        public DateTime createdAt { get; set; }
        public DateTime? expiresAt { get; set; }
        public DateTime? modifiedAt { get; set; }
        public Tag[] tags { get; set; }
        public CustomMetadata[] customMetadata { get; set; }
        public Metadatavalue[] metadataValues { get; set; }
        public Copyright copyright { get; set; }
        public License[] licenses { get; set; }
        public string author { get; set; }
        public string filename { get; set; }
        public string extension { get; set; }
        /// <summary>
        /// A plain int, so it is 0 when the JSON omits it.
        /// </summary>
        public int size { get; set; }
        public string downloadUrl { get; set; }
        public string previewUrl { get; set; }
        public string dynamicPreviewUrl { get; set; }
        public int? width { get; set; }
        public int? height { get; set; }
        public float[] focalPoint { get; set; }
    }

    public class Creator
    {
        public string name { get; set; }
    }

    public class Copyright
    {
        public string status { get; set; }
        public string notice { get; set; }
    }

    public class Tag
    {
        public string value { get; set; }
        public string source { get; set; }
    }

    public class CustomMetadata
    {
        public Property property { get; set; }
        /// <summary>
        /// Typed as object, so System.Text.Json fills value and values with a JsonElement, and
        /// callers must check its kind, such as string or array.
        /// </summary>
        public object value { get; set; }
        public object values { get; set; }
    }

    public class Property
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Nested object that holds the name of the custom property's type.
        /// </summary>
        public Type1 type { get; set; }
    }

    public class Type1
    {
        public string name { get; set; }
    }

    public class Metadatavalue
    {
        public string value { get; set; }
        public Metadatafield metadataField { get; set; }
    }

    public class Metadatafield
    {
        public string id { get; set; }
        public string label { get; set; }
    }

    public class License
    {
        public string title { get; set; }
        public string text { get; set; }
    }
}
