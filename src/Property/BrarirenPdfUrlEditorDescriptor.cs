/*
 * Gives Url properties with the brarirenpdfurl UI hint the Brariren URL thumbnail selector, or the
 * stock URL thumbnail selector when the shared helper returns false. The media URL base descriptor
 * then finishes the metadata. It matches the image URL descriptor except for its base class.
 */
using EPiServer.Applications;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors;
using EPiServer.Cms.Shell.UI.ObjectEditing.InternalMetadata;
using EPiServer.Core;
using EPiServer.Shell;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Brariren.Optimizely.Plugin.Property;

/// <summary>
/// EditorDescriptor that associates the Brariren URL thumbnail selector with the Url type.
/// </summary>
[EditorDescriptorRegistration(TargetType = typeof(Url), UIHint = BrarirenUiHint.BrarirenPdfUrl)]
public class BrarirenPdfUrlEditorDescriptor : MediaUrlEditorDescriptor
{
    /// <summary>
    /// Unlike the image URL descriptor, the media URL base takes no file extension resolver, so
    /// none is requested here.
    /// </summary>
    public BrarirenPdfUrlEditorDescriptor(
            LinkableTypesAssembler linkableTypesAssembler,
            IContentRepositoryDescriptorRegistry contentRepositoryDescriptorRegistry,
            ListLengthSettingsProvider listLengthSettingsProvider,
            IApplicationResolver applicationResolver,
            ServiceAccessor<SystemDefinition> systemDefinition) : base(
            linkableTypesAssembler,
            contentRepositoryDescriptorRegistry,
            listLengthSettingsProvider,
            applicationResolver,
            systemDefinition)
    {
    }
    public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
    {
        var attList = attributes.ToList();
        // On false the helper has written nothing, or only the keys set before an
        // ArgumentException.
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
