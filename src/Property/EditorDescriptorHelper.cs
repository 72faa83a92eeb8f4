/*
 * Writes the asset library's settings into a property editor's client configuration and reports
 * whether the Brariren widget can be used. The editor descriptors choose their client widget from
 * the result. Values from a BrarirenConfigurationAttribute take precedence over the site-wide
 * settings.
 */
using System.Net.Http.Json;
using EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.Shell;
using EPiServer.Shell.ObjectEditing;
using Brariren.Optimizely.Plugin.Interfaces;

namespace Brariren.Optimizely.Plugin.Property;

public static class EditorDescriptorHelper
{
    public static bool ModifyMetadata(IBrarirenSettings settings,
        ExtendedMetadata metadata,
        IEnumerable<Attribute> attributes)
    {
        var attList = attributes.ToList();

        // The settings passed in are replaced by GetCurrentInstance before any check, so every
        // value below comes from that instance.
        settings = settings.GetCurrentInstance();
        if (!settings.EnableOnAllImages && !attList.OfType<BrarirenConfigurationAttribute>().Any())
        {
            return false;
        }

        try
        {
            var resourcePath = Paths.ToResource(typeof(EditorDescriptorHelper), string.Empty);

            metadata.EditorConfiguration["pluginclientid"] = settings.ClientId!;
            metadata.EditorConfiguration["plugindomain"] = settings.Domain!;
            // The plugin path is the resource path, then the resolved version, then a slash; the
            // icon path below is built from it, so this key must be written first.
            metadata.EditorConfiguration["pluginpath"] = resourcePath + VersionResolver.Resolve(false)! + "/";
            metadata.EditorConfiguration["pluginversion"] = VersionResolver.Resolve(true)!;
            metadata.EditorConfiguration["pluginiconpath"] = metadata.EditorConfiguration["pluginpath"] + "ClientResources/plugin/favicon.ico";
            metadata.EditorConfiguration["pluginallowedfiletypes"] = settings.AllowedTypes;
            metadata.EditorConfiguration.Add("disableMediaSelector", GetConfiguration(attList, p => p.DisableDefaultOptimizelyMedia.ToString(), settings.DisableOptimizelyDefaultMediaSelector.ToString()));
            metadata.EditorConfiguration.Add("imagewidth", GetConfiguration(attList, p => p.ImageWidth.ToString(), settings.DefaultTinyMceImageWidth.ToString()));

            return true;
        }
        catch (ArgumentException ex)
        {
            // Any ArgumentException raised in the block is logged and returns false. Keys written
            // before the failure stay in the metadata.
            LogManager.GetLogger().Error("Is Brariren really configured? " + ex.Message, ex);
            //Fail back to default imageselector, if brariren is not configured.
            return false;
        }
    }

    /// <summary>
    /// When the attribute is present its value is used even if left at its default: an unset
    /// ImageWidth gives "0", not the site default.
    /// </summary>
    private static string GetConfiguration(IEnumerable<Attribute> att,
        Func<BrarirenConfigurationAttribute, string> selector,
        string defaultValue)
    {
        return ConfigurationRetrieve(att, selector) ?? defaultValue;
    }

    public static string? ConfigurationRetrieve(
        IEnumerable<Attribute> att,
        Func<BrarirenConfigurationAttribute, string> selector)
    {
        return att.OfType<BrarirenConfigurationAttribute>().Select(selector).FirstOrDefault();
    }
}
