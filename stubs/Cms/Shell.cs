/*
 * Stand-in for Optimizely CMS's shell: module options, shell modules, resource paths, TinyMCE
 * settings, editor descriptors and the edit-mode metadata that runs them. Only what the add-on and
 * its example host call.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>
        /// Always roots the path at /EPiServer/ plus the assembly's name and ignores
        /// ProtectedModuleOptions.RootPath; the CMS takes the resource path from the registered
        /// shell module.
        /// </summary>
        public static string ToResource(Type type, string moduleRelativeResourcePath) =>
            $"/EPiServer/{type.Assembly.GetName().Name}/{moduleRelativeResourcePath}";
    }

    public interface IContentRepositoryDescriptorRegistry { }
}

namespace EPiServer.Shell.Configuration
{
    public class UIOptions
    {
        public bool AutoPublishMediaOnUpload { get; set; } = true;
    }
}

namespace EPiServer.Shell.ViewComposition
{
    // The add-on imports this namespace without using anything from it.
    internal static class Namespace { }
}

namespace EPiServer.Framework.Web.Resources
{
    public interface IClientResourceService { }
}

namespace EPiServer.Applications
{
    public interface IApplicationResolver { }
}

namespace EPiServer.Shell.Modules
{
    public class ModuleDetails
    {
        public string Name { get; set; }
        public string ResourcePath { get; set; }
    }

    public class ProtectedModuleOptions
    {
        public string RootPath { get; set; } = "~/EPiServer/";
        public IList<ModuleDetails> Items { get; } = new List<ModuleDetails>();
    }

    public class ModuleTable { }

    public class ShellModule
    {
        public ShellModule(ILogger<ShellModule> logger) { }

        public virtual ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService) =>
            new(this, clientResourceService);
    }

    public class ModuleViewModel
    {
        public ModuleViewModel(ShellModule shellModule, IClientResourceService clientResourceService) { }
    }
}

namespace EPiServer.Cms.TinyMce.Core
{
    public class TinyMceConfiguration
    {
        private readonly TinyMceSettings _default = new();
        public TinyMceSettings Default() => _default;
    }

    public class TinyMceSettings
    {
        private readonly Dictionary<string, object> _settings = new();
        private readonly Dictionary<string, string> _externalPlugins = new();
        private readonly List<Action<IDictionary<string, object>, IContent, string>> _transforms = new();

        public TinyMceSettings AddSetting(string key, object value)
        {
            _settings[key] = value;
            return this;
        }

        public TinyMceSettings AddExternalPlugin(string name, string url, Action<IDictionary<string, object>, IContent, string> settingsTransform)
        {
            _externalPlugins[name] = url;
            _transforms.Add(settingsTransform);
            return this;
        }

        /// <summary>The settings handed to the editor of one property, after each plugin's transform.</summary>
        public Dictionary<string, object> ForEditor(IContent content, string propertyName)
        {
            var settings = new Dictionary<string, object>(_settings) { ["external_plugins"] = new Dictionary<string, string>(_externalPlugins) };
            _transforms.ForEach(transform => transform(settings, content, propertyName));
            return settings;
        }
    }
}

namespace EPiServer.Shell.ObjectEditing
{
    public class ExtendedMetadata
    {
        public string DisplayName { get; set; }
        public string ClientEditingClass { get; set; }
        public IDictionary<string, object> EditorConfiguration { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Builds the edit-mode metadata of one property: an XhtmlString gets the TinyMCE settings,
    /// then the editor descriptor registered for the property's type and UI hint modifies it.
    /// </summary>
    public class ExtendedMetadataProvider(IServiceProvider services, IOptions<TinyMceConfiguration> tinyMceConfiguration)
    {
        public ExtendedMetadata GetMetadata(IContent content, string propertyName)
        {
            var property = content.GetType().GetProperty(propertyName);
            var attributes = property.GetCustomAttributes().ToList();
            var uiHint = attributes.OfType<UIHintAttribute>().FirstOrDefault()?.UIHint;
            var metadata = new ExtendedMetadata { DisplayName = propertyName };
            if (property.PropertyType == typeof(XhtmlString))
                metadata.EditorConfiguration["settings"] = tinyMceConfiguration.Value.Default().ForEditor(content, propertyName);

            // Uses only the first loaded type registered for exactly this property type and UI
            // hint and never reads EditorDescriptorBehavior, whereas the CMS applies every
            // matching descriptor and uses that behavior to decide whether one extends or replaces
            // the defaults.
            var descriptorType = LoadedTypes.All().FirstOrDefault(t => t.GetCustomAttributes<EditorDescriptorRegistrationAttribute>()
                .Any(r => r.TargetType == property.PropertyType && r.UIHint == uiHint));
            if (descriptorType != null)
                ((EditorDescriptor)ActivatorUtilities.CreateInstance(services, descriptorType)).ModifyMetadata(metadata, attributes);
            return metadata;
        }
    }
}

namespace EPiServer.Shell.ObjectEditing.EditorDescriptors
{
    public enum EditorDescriptorBehavior { ExtendBase, OverrideDefault }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EditorDescriptorRegistrationAttribute : Attribute
    {
        public Type TargetType { get; set; }
        public string UIHint { get; set; }
        public EditorDescriptorBehavior EditorDescriptorBehavior { get; set; }
    }

    public class EditorDescriptor
    {
        public string ClientEditingClass { get; set; }

        public virtual void ModifyMetadata(ObjectEditing.ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            // Copies only ClientEditingClass, keeping the earlier value when it is null; the CMS
            // base class also carries the descriptor's other settings, such as its editor
            // configuration, into the metadata.
            metadata.ClientEditingClass = ClientEditingClass ?? metadata.ClientEditingClass;
        }
    }
}

namespace EPiServer.Cms.Shell
{
    public class ListLengthSettingsProvider { }
}

namespace EPiServer.Cms.Shell.UI.ObjectEditing.Internal
{
    public class FileExtensionsResolver { }
}

namespace EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata
{
    public class LinkableTypesAssembler { }
}

namespace EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors
{
    using EPiServer.Applications;
    using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
    using EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata;
    using EPiServer.ServiceLocation;
    using EPiServer.Shell;
    using EPiServer.Web;

    public class MediaReferenceEditorDescriptor : EditorDescriptor { }

    public class VideoReferenceEditorDescriptor : EditorDescriptor { }

    public class VideoUrlEditorDescriptor : EditorDescriptor { }

    public class ImageReferenceEditorDescriptor : EditorDescriptor
    {
        public ImageReferenceEditorDescriptor(FileExtensionsResolver fileExtensionsResolver) { }
    }

    public class MediaUrlEditorDescriptor : EditorDescriptor
    {
        public MediaUrlEditorDescriptor(LinkableTypesAssembler linkableTypesAssembler,
            IContentRepositoryDescriptorRegistry contentRepositoryDescriptorRegistry,
            ListLengthSettingsProvider listLengthSettingsProvider,
            IApplicationResolver applicationResolver,
            ServiceAccessor<SystemDefinition> systemDefinition) { }
    }

    public class ImageUrlEditorDescriptor : MediaUrlEditorDescriptor
    {
        public ImageUrlEditorDescriptor(LinkableTypesAssembler linkableTypesAssembler,
            IContentRepositoryDescriptorRegistry contentRepositoryDescriptorRegistry,
            ListLengthSettingsProvider listLengthSettingsProvider,
            FileExtensionsResolver fileExtensionsResolver,
            IApplicationResolver applicationResolver,
            ServiceAccessor<SystemDefinition> systemDefinition)
            : base(linkableTypesAssembler, contentRepositoryDescriptorRegistry, listLengthSettingsProvider, applicationResolver, systemDefinition) { }
    }
}
