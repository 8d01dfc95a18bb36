/*
 * Defines the room's "name" property under a "room" container. Construction starts an asynchronous
 * room lookup through the notify system. If the room is found, the name follows that room's live
 * name. If it is absent or the lookup throws, the name stays at the value from the initial
 * metadata. Dispose clears the room id, and the lookup checks it after resuming so nothing is
 * defined once disposed.
 */
using System;
using System.Threading.Tasks;
using Velletra.Comm;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.JournalInterop;
using Velletra.Comm.Prop.Meta;
using Velletra.Comm.Prop.StringProp;
using RoomMetadata = Velletra.Comm.Comm.LiveTypes.RoomMetadata;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers
{
    public class RoomMetadataProperties: APropertyBoundComponent
    {
        private PropertySetManager roomNode;

        private INotifyCommunicationData notify;

        private RoomMetadata.Types.V1 initialMetadata;
        private string roomid;

        public RoomMetadataProperties(PropertySetManager root, RoomMetadata.Types.V1 initialRoomData, INotifyCommunicationData notify)
        {
            this.notify = notify;
            initialMetadata = initialRoomData;
            roomid = initialRoomData.Id;
            roomNode = root.GetContainer("room");
            
            // The returned task is not awaited, so the "name" property does not exist until the
            // lookup completes.
            DoAsyncInit();
        }

        public override void Dispose()
        {
            base.Dispose();

            // Clearing the id is the signal DoAsyncInit checks after its await to skip defining
            // properties on a disposed component.
            roomid = null;
        }

        private async Task DoAsyncInit()
        {
            try
            {
                var roomNotify = await notify.RoomsSystem.StartListeningSpecificAsync(this.roomid);
                // The lookup may finish after Dispose, so the id is checked again before anything
                // is defined.
                if (roomid == null) return;

                if (roomNotify == null)
                {
                    DoInitDefaultOnlyProps();
                }
                else
                {
                    DoInitNotifyProps(roomNotify);
                }
            }
            catch(Exception)
            {
                if (roomid == null) return;
                // A failed lookup falls back to the initial metadata name, as a missing room does.
                DoInitDefaultOnlyProps();
            }
        }

        private void DoInitNotifyProps(INotifyDataRoom nro)
        {
            // Defined dynamically, so the name keeps tracking the notify room's name setting.
            this.DisposeAlso(roomNode.DefineStringPropertyDynamic("name", nro.Name, RoomPropertyDefs.Room_Name_Meta));
        }

        private void DoInitDefaultOnlyProps()
        {
            this.DisposeAlso(roomNode.DefineStringProperty("name", initialMetadata.Name, RoomPropertyDefs.Room_Name_Meta));
        }
    }
}
