/*
 * Exposes the room's live object-creation operations as an observable dictionary taken from a live
 * journal.
 */
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.Comm;
using Velletra.Base.Settings;

namespace Velletra.LiveRoomSystem.Systems
{
    internal class JournalledObjectCreationWatcher : System.IDisposable
    {
        /// <summary>
        /// Starts as an empty dictionary, but the constructor replaces it, so consumers see the
        /// watcher's set of active creation ops.
        /// </summary>
        public IReadonlyNotifyDictionary<
                PropertyId,
                OpInfo<OpCreateObjectLive>> LiveObjectsInRoom = new NotifyDictionary<
                    PropertyId,
                    OpInfo<OpCreateObjectLive>>();

        public JournalledObjectCreationWatcher(LiveJournal journal)
        {
            var objCreationReceiver = journal.GetObjectCreationReciever();

            // Entries are keyed by each op's ObjectContextPath.
            LiveObjectsInRoom = objCreationReceiver.GetMultiEntryWatcher(
                (OpCreateObjectLive op) => op.ObjectContextPath).ActiveOps;
        }

        public void Dispose() { }
    }
}
