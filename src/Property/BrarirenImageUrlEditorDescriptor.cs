/*
 * Gives Url properties with the brarirenimageurl UI hint the Brariren URL thumbnail selector. It
 * falls back to the stock URL thumbnail selector when the shared helper returns false: when the
 * plugin is neither enabled for all images nor requested by an attribute, or when the
 * configuration step throws ArgumentException. The base descriptor then runs with the same
 * attribute list.
 */
using EPiServer.Applications;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors;
using EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Core;
using EPiServer.Shell;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Web;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.ServiceLocation;

namespace Brariren.Optimizely.Plugin.Property;

/// <summary>
/// EditorDescriptor that associates the Brariren URL thumbnail selector with the Url type.
/// </summary>
[EditorDescriptorRegistration(TargetType = typeof(Url), UIHint = BrarirenUiHint.BrarirenImageUrl)]
public class BrarirenImageUrlEditorDescriptor : ImageUrlEditorDescriptor
{
    /// <summary>
    /// Takes the base image URL descriptor's dependencies only to pass them through unchanged.
    /// </summary>
    public BrarirenImageUrlEditorDescriptor(
            LinkableTypesAssembler linkableTypesAssembler,
            IContentRepositoryDescriptorRegistry contentRepositoryDescriptorRegistry,
            ListLengthSettingsProvider listLengthSettingsProvider,
            FileExtensionsResolver fileExtensionsResolver,
            IApplicationResolver applicationResolver,
            ServiceAccessor<SystemDefinition> systemDefinitionAccessor)
            : base(
                linkableTypesAssembler,
                contentRepositoryDescriptorRegistry,
                listLengthSettingsProvider,
                fileExtensionsResolver,
                applicationResolver,
                systemDefinitionAccessor)
    {
    }
 
    public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
    {
        var attList = attributes.ToList();
        // A true result means the helper has already written the Brariren keys into the editor
        // configuration.
        if(EditorDescriptorHelper.ModifyMetadata(ServiceLocator.Current.GetInstance<Interfaces.IBrarirenSettings>(), metadata, attList))
        {
            ClientEditingClass = "brarirenintegration/editors/BrarirenUrlThumbnailSelector";
        }
        else
        {
            ClientEditingClass = "epi-cms/widget/UrlThumbnailSelector";
        }
        base.ModifyMetadata(metadata, attList);
    }
}
