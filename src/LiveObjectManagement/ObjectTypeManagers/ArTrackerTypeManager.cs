/*
 * Keeps an AR tracker object's manager listed in the room's shared ArTrackersSet, under the text
 * of the object's absolute id, from its creation op until disposal. The constructor sets the
 * objecttype string property to the constant "artracker" at content-assigned priority.
 */
using System;
using System.Threading.Tasks;
using Velletra.Base.ProcessSys;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.StringProp;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers
{
    public class ArTrackerTypeManager : AObjectTypeManager
    {
        public ArTrackerTypeManager(PropertySetManager objectProps, RoomSystem rs) : base(objectProps, rs)
        {
            ObjectProps
                .GetStringProperty("objecttype")
                .UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority,
                    new StringGeneratorConst("artracker"));
        }

        public override async Task UpdateCreation(OpInfo<OpCreateObjectLive> op, IProcessFeedback pf)
        {
            // Assigning by key overwrites any earlier entry, so a repeated creation op still
            // leaves one entry for this object.
            RoomSystem.ObjectManager.Objects.ArTrackersSet[ObjectProps.AbsoluteId.ToString()] = this;

            // Registration happens before this check, so the tracker is listed even when the room
            // options turn tracker loading off.
            if (!RoomSystem.Options.LoadObjectsArTrackers) return;

            await LoadArTrackerObject();
        }

        public override void Dispose()
        {
            RoomSystem.ObjectManager.Objects.ArTrackersSet.Remove(ObjectProps.AbsoluteId.ToString());
            base.Dispose();
        }

        private async Task<bool> LoadArTrackerObject()
        {
            return true;
        }
    }
}
