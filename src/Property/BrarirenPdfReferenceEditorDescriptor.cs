/*
 * Gives ContentReference properties with the brarirenpdf UI hint the same Brariren thumbnail
 * selector that the image reference descriptor uses. When the shared helper returns false, they
 * get the stock content reference editor instead. It builds on the media reference descriptor
 * rather than the image one, and calls its base last.
 */
using EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors;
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
[EditorDescriptorRegistration(TargetType = typeof(ContentReference), UIHint = BrarirenUiHint.BrarirenPdf)]
public class BrarirenPdfReferenceEditorDescriptor : MediaReferenceEditorDescriptor
{
    public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
    {
        var attList = attributes.ToList();
        if(EditorDescriptorHelper.ModifyMetadata(ServiceLocator.Current.GetInstance<IBrarirenSettings>(), metadata, attList))
        {
            ClientEditingClass = "brarirenintegration/editors/BrarirenThumbnailSelector";
        }
        else
        {
            ClientEditingClass = "epi-cms/contentediting/editors/ContentReferenceEditor";
        }

        base.ModifyMetadata(metadata, attList);
    }
}
