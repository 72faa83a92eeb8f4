/*
 * Gives ContentReference properties with the brarirenimage UI hint the Brariren thumbnail
 * selector. When the shared helper returns false, they get the stock content reference editor
 * instead. The widget is chosen before the base descriptor finishes the image metadata.
 */
using EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors;
using EPiServer.Cms.Shell.UI.ObjectEditing.Internal;
using EPiServer.Core;
using EPiServer.Shell;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.ServiceLocation;
using Brariren.Optimizely.Plugin.Interfaces;

namespace Brariren.Optimizely.Plugin.Property;

/// <summary>
/// EditorDescriptor that associates the Brariren media picker with the ContentReference type.
/// </summary>
[EditorDescriptorRegistration(TargetType = typeof(ContentReference), UIHint = BrarirenUiHint.BrarirenImage)]
public class BrarirenImageContentReferenceEditorDescriptor : ImageReferenceEditorDescriptor
{
    public BrarirenImageContentReferenceEditorDescriptor(FileExtensionsResolver fileExtensionsResolver)
            : base(fileExtensionsResolver)
    {
    }

    public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
    {
        // Materialized once so that the helper and the base class see the same attribute list.
        var attList = attributes.ToList();
        if (EditorDescriptorHelper.ModifyMetadata(ServiceLocator.Current.GetInstance<IBrarirenSettings>(), metadata, attList))
        {
            ClientEditingClass = "brarirenintegration/editors/BrarirenThumbnailSelector";
        }
        else
        {
            ClientEditingClass = "epi-cms/contentediting/editors/ContentReferenceEditor";
        }

        // Called last, once ClientEditingClass has been chosen.
        base.ModifyMetadata(metadata, attList);
    }
}
