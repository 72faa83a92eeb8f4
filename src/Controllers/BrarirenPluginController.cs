/*
 * Renders the Brariren picker page for authorized editors and passes the view a script URL, a
 * permanent-download flag and an options string built from configuration. GetConfigurationValue
 * walks the Brariren:options section recursively into dictionaries, arrays and typed scalar
 * values. The result is serialized as compact JSON and wrapped for the view.
 */
using Brariren.Optimizely.Plugin.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Brariren.Optimizely.Plugin.Controllers
{
    public class BrarirenPluginController : Controller
    {
        private readonly IConfiguration _configuration;

        // Define default constants for configuration values
        private const string BrarirenScriptUrlDefault = "https://unpkg.com/@brariren/brariren-finder@2.2.0/dist/index.js";
        
        public BrarirenPluginController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [HttpGet("/plugin/brariren/index")]
        [Authorize(Roles = "BrarirenUsers,WebEditors,WebAdmins,CmsAdmins,CmsEditors")]
        public IActionResult Index()
        {
            BrarirenPluginViewModel model = new();

            string brarirenScriptUrl = _configuration["Brariren:ScriptUrl"];
            string downloadsPermanentUrls = _configuration["Brariren:PermanentDownloadUrls"]; // Get value or null if key not found


            // An empty or missing setting falls back to the default script constant.
            model.BrarirenScriptUrl = string.IsNullOrEmpty(brarirenScriptUrl)
                ? BrarirenScriptUrlDefault // Use the constant default
                : brarirenScriptUrl;

            // bool.TryParse accepts true or false in any letter case; a missing or unparsable
            // value leaves the flag false.
            model.PermanentDownloadUrls = bool.TryParse(downloadsPermanentUrls, out var result) && result;

            var brarirenSection = _configuration.GetSection("Brariren:options"); // Get the section

            if (brarirenSection.Exists())
            {
                var optionsDict = new Dictionary<string, object>();
                foreach (var child in brarirenSection.GetChildren())
                {
                    optionsDict[child.Key] = GetConfigurationValue(child);
                }

                // Options stays unset unless the section has at least one child. The wrapper text
                // leaves the options key unquoted, so the string is a script object literal rather
                // than strict JSON.
                if (optionsDict.Count > 0)
                {
                    var jsonString = JsonSerializer.Serialize(optionsDict,
                        new JsonSerializerOptions { WriteIndented = false });

                    model.Options = $"{{options: {jsonString}}}";
                }
            }
            return View("/Views/Shared/DisplayTemplates/BrarirenPlugin.cshtml", model);
        }

        /// <summary>
        /// Turns a section into plain values. Children that all have integer keys become an array
        /// and other children become a dictionary. A leaf value is tried as bool, then int, then
        /// invariant decimal, and otherwise stays a string. Example: "true" gives a bool, "1" an
        /// int rather than true, "2.5" a decimal, "3000000000" a decimal because it is too large
        /// for int, and "abc" a string.
        /// </summary>
        private static object GetConfigurationValue(IConfigurationSection section)
        {
            // If this section has child sections, it's a complex object
            if (section.GetChildren().Any())
            {
                // Check if all children are numeric keys (array indices)
                var children = section.GetChildren().ToList();
                // Keys 0 and 1 give an array; keys 0 and name give a dictionary.
                bool isArray = children.All(child => int.TryParse(child.Key, out _));

                if (isArray)
                {
                    return children.Select(child => GetConfigurationValue(child)).ToArray();
                }
                else
                {
                    var obj = new Dictionary<string, object>();
                    foreach (var child in children)
                    {
                        obj[child.Key] = GetConfigurationValue(child);
                    }

                    return obj;
                }
            }

            var value = section.Value;

            if (value is null)
                return null;

            // Try to parse as boolean
            if (bool.TryParse(value, out var boolVal))
                return boolVal;

            // Try to parse as integer
            if (int.TryParse(value, out var intVal))
                return intVal;

            // Try to parse as decimal/double, written with a dot whatever the server's culture
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var decVal))
                return decVal;

            return value;
        }
    }
}
