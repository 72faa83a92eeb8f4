/*
 * Describes an asset as a flat record with snake_case property names, so System.Text.Json with
 * default options maps JSON keys of the same spelling one to one.
 */
using System;
using System.Collections.Generic;

namespace Brariren.Optimizely.Plugin.Models
{
    public class BrarirenAssetOld
    {
        public int id { get; set; }
        public int? project { get; set; }
        public string creator_name { get; set; }
        public DateTime created { get; set; }
        public string modifier_name { get; set; }
        public DateTime? modified { get; set; }
        public string object_type { get; set; }
        public string media_type { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string name { get; set; }
        public int? width { get; set; }
        public int? height { get; set; }
        public int? filesize { get; set; }
        public string asset_status { get; set; }
        public string generic_url { get; set; }
        public string preview_url { get; set; }
        public string download_url { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, so reading it needs no null check.
        /// </summary>
        public string ext { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so tags can be added before any list is assigned.
        /// </summary>
        public List<string> tags { get; set; } = new List<string>();
    }
}
