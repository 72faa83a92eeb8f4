/*
 * Chooses the client-side editor for video Url properties, following the same pattern as the
 * ContentReference variant. The helper's boolean result picks the integration's URL thumbnail
 * selector or the standard one, and the base metadata step then runs with that selection in place.
 */
using EPiServer;
using EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors;

using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using Brariren.Optimizely.Plugin.Extensions;
using Brariren.Optimizely.Plugin.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ServiceLocation;

namespace Brariren.Optimizely.Plugin.Property
{
    /// <summary>
    /// Applies to Url properties marked with the "brarirenvideourl" UI hint.
    /// </summary>
    [EditorDescriptorRegistration(TargetType = typeof(Url), UIHint = "brarirenvideourl")]
    public class BrarirenVideoUrlEditorDescriptor : VideoUrlEditorDescriptor
    {
        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            // The list is materialized so that the helper and the base call receive the same
            // attributes.
            var attributeList = attributes.ToList();
            var brarirenMetadataModified = EditorDescriptorHelper.ModifyMetadata(ServiceLocator.Current.GetInstance<IBrarirenSettings>(), metadata, attributeList);
            if (brarirenMetadataModified)
            {
                ClientEditingClass = "brarirenintegration/editors/BrarirenUrlThumbnailSelector";
            }
            else
            {
                // When the helper leaves the metadata unchanged, the standard URL thumbnail widget
                // is used.
                ClientEditingClass = "epi-cms/widget/UrlThumbnailSelector";
            }
            // The base call comes after the assignment so that it picks up the chosen editing
            // class.
            base.ModifyMetadata(metadata, attributeList);
        }
    }
}
