/*
 * Keeps a content object's "contentId" property, which starts empty, and can add a "metadata" JSON
 * property built from a notify data object. SetContentId overrides the id through a content
 * assignment at a fixed priority, and both definitions are disposed with the component.
 */
using Velletra.Comm;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.ContainerContext;
using Velletra.Comm.Prop.JournalInterop;
using Velletra.Comm.Prop.JsonProp;
using Velletra.Comm.Prop.Meta;
using Velletra.Comm.Prop.StringProp;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers
{
    public class ContentObjectProperties: APropertyBoundComponent
    {
        PropertySetManager PropContainer;

        public ContentObjectProperties(PropertySetManager props)
        {
            PropContainer = props;
            
            this.DisposeAlso(PropContainer.DefineStringProperty("contentId", "", PropertyDefs.Objects_ContentId_Meta));
        } 

        public void SetContentId(string contentId)
        {
            // Writes through the content assignment id and its priority, so the given id takes
            // precedence by that priority instead of replacing the empty default definition.
            PropContainer.GetStringProperty("contentId").UpdateValue(WellKnownAssignmentIds.ContentAssigned,
                WellKnownAssignmentIds.ContentAssignedPriority, new StringGeneratorConst(contentId));
        }
        
        public void SetNotifyDataObject(INotifyDataObject indo)
        {
            // A missing metadata collection counts 0.
            var combinedCount = (indo.HoloMetadata.Value?.Metadata?.Count ?? 0) + (indo.Metadata?.Count ?? 0);
            // When both collections are empty or missing, no "metadata" property is defined at
            // all; for example 2 holo entries and 0 others still define it.
            if (combinedCount > 0)
            {
                this.DisposeAlso(PropContainer.DefineJsonProperty("metadata", JsonObjectHelpers.MetadatasToJsonObject(indo.HoloMetadata.Value?.Metadata, indo.Metadata), PropertyDefs.Objects_Metadata_Meta));
            }
        }
        
    }
}
