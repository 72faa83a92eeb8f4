/*
 * Chooses the client-side editor for video ContentReference properties. A shared helper receives
 * the integration settings, the metadata and the property attributes, and its boolean result
 * selects either the integration's thumbnail selector or the standard content reference editor.
 * The editor class is assigned before the base implementation runs, so that call sees the choice.
 */
using Brariren.Optimizely.Plugin.Extensions;
using Brariren.Optimizely.Plugin.Interfaces;
using System;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.Linq;

using EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors;
using EPiServer.Core;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;

namespace Brariren.Optimizely.Plugin.Property
{
    /// <summary>
    /// Applies to ContentReference properties marked with the "brarirenvideo" UI hint; the editor
    /// choice is made per property each time metadata is built.
    /// </summary>
    [EditorDescriptorRegistration(TargetType = typeof(ContentReference), UIHint = "brarirenvideo")]
   

    public class BrarirenVideoReferenceEditorDescriptor : VideoReferenceEditorDescriptor
    {

        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {          
            // The attributes are materialized once because the same list goes both to the helper
            // and to the base call.
            var attributeList = attributes.ToList();
            var brarirenMetadataModified = EditorDescriptorHelper.ModifyMetadata(ServiceLocator.Current.GetInstance<IBrarirenSettings>(), metadata, attributeList);
            if (brarirenMetadataModified)
            {
                // This branch is taken only when the helper reports that it changed the metadata.
                ClientEditingClass = "brarirenintegration/editors/BrarirenThumbnailSelector";
            }
            else
            {
                ClientEditingClass = "epi-cms/contentediting/editors/ContentReferenceEditor";
            }
            // This runs last so that the base processing works with the editing class chosen
            // above.
            base.ModifyMetadata(metadata, attributeList);
        }
    }
}
