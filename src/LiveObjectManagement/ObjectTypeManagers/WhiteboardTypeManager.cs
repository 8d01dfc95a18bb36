/*
 * Keeps a whiteboard object's manager listed in the room's shared WhiteboardsSet under its
 * absolute id while it exists. The constructor creates the board property helper and sets
 * objecttype to "whiteboard". UpdateCreation only registers the manager and completes
 * synchronously. Dispose unregisters the manager and disposes the helper before the base cleanup.
 */
using Velletra.Base.ProcessSys;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.StringProp;
using Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers;
using System.Threading.Tasks;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers
{
    public class WhiteboardTypeManager : AObjectTypeManager
    {
        private BoardObjectProperties boardProps;
        
        public WhiteboardTypeManager(PropertySetManager objectProps, RoomSystem rs) : base(objectProps, rs)
        {
            boardProps = new BoardObjectProperties(ObjectProps);

            ObjectProps
                .GetStringProperty("objecttype")
                .UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority,
                    new StringGeneratorConst("whiteboard"))
                ;
        }

        public override Task UpdateCreation(OpInfo<OpCreateObjectLive> op, IProcessFeedback pf)
        {
            // Assigning by key means a repeated creation op overwrites the same entry instead of
            // adding a second one.
            RoomSystem.ObjectManager.Objects.WhiteboardsSet[ObjectProps.AbsoluteId.ToString()] = this;
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            RoomSystem.ObjectManager.Objects.WhiteboardsSet.Remove(ObjectProps.AbsoluteId.ToString());

            // The board helper is not registered with DisposeAlso, so it is disposed here
            // explicitly.
            boardProps?.Dispose();
            boardProps = null;

            base.Dispose();
        }
    }
}
