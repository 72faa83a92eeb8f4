/*
 * Replaces the default editor descriptor for every XhtmlString property and adds the asset
 * library's client id, domain and image width to the rich-text editor settings. Unlike the image
 * and PDF descriptors, it checks neither EnableOnAllImages nor the presence of an attribute.
 */
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Shell.ObjectEditing;
using EPiServer.ServiceLocation;
using Brariren.Optimizely.Plugin.Interfaces;


namespace Brariren.Optimizely.Plugin.Property;

/// <summary>
/// Associates XHtmlString type with the a descriptor
/// </summary>
[EditorDescriptorRegistration(TargetType = typeof(XhtmlString), EditorDescriptorBehavior = EditorDescriptorBehavior.OverrideDefault)]
public class BrarirenXhtmlStringEditorDescriptor : EditorDescriptor
{
    public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
    {
        // The base runs only when no settings entry exists yet, so settings that are already
        // present are kept as they are.
        if (!metadata.EditorConfiguration.ContainsKey("settings"))
        {
            base.ModifyMetadata(metadata, attributes);
        }

        // If the base added no settings either, there is nothing to extend.
        if (!metadata.EditorConfiguration.ContainsKey("settings"))
        {
            return;
        }

        // Only a Dictionary<string, object> is extended; any other settings type is left as it is
        // and logged.
        if (metadata.EditorConfiguration["settings"] is Dictionary<string, object> xhtmlStringEditorDescriptorEditorConfigurationSettings)
        {
            var settings = ServiceLocator.Current.GetInstance<Interfaces.IBrarirenSettings>().GetCurrentInstance();
            xhtmlStringEditorDescriptorEditorConfigurationSettings["pluginclientid"] = settings.ClientId!;
            xhtmlStringEditorDescriptorEditorConfigurationSettings["plugindomain"] = settings.Domain!;

            // The attribute's ImageWidth is used whenever the attribute is present, even when it
            // is 0; otherwise the site default is used.
            xhtmlStringEditorDescriptorEditorConfigurationSettings["imagewidth"] = GetConfiguration(attributes, p => p.ImageWidth.ToString(), settings.DefaultTinyMceImageWidth.ToString());
        }
        else
        {
            LogManager.GetLogger().Information("BrarirenXhtmlStringEditorDescriptor for '" + metadata.DisplayName + "' - EditorConfiguration settings for editor not found");
        }
    }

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
