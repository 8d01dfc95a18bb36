/*
 * Turns the journal's live creation ops into LiveRoomObject instances, one per object context
 * path. A JournalledObjectCreationWatcher tracks the current op for each path. Its add, change and
 * remove events each enqueue a ProcessTask on one shared pipeline, and that task builds, updates
 * or disposes the matching object. An object enters liveObjectsInRoom only after its first
 * UpdateCreation. The disposed flag, plus a re-check against the watcher, keeps late tasks from
 * registering anything. The engine connector is set up with the property root before any object is
 * made.
 */
using Velletra.Base.ProcessSys;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.LiveRoomSystem.GameEngineConnector;
using Velletra.LiveRoomSystem.LiveObjectManagement;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers;
using Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velletra.LiveRoomSystem.Systems
{
    public class RoomObjectsSystem : IDisposedElement
    {
        private Velletra.Comm.LiveJournal.LiveJournal journal;
        private PropertySetManager propsRoot;

        private JournalledObjectCreationWatcher dictMaintainer;

        private RoomSystem roomSystem;
        private IRoomObjectsEnvironment env;

        public IReadonlyNotifyDictionary<PropertyId, LiveRoomObject> LiveObjectsInRoom => liveObjectsInRoom;
        /// <summary>
        /// Holds only objects whose build finished while their op was still current, keyed by
        /// ObjectContextPath, the same key the watcher uses.
        /// </summary>
        private NotifyDictionary<PropertyId, LiveRoomObject> liveObjectsInRoom = new NotifyDictionary<PropertyId, LiveRoomObject>();

        public RoomObjectsByType Objects { get; private set; } = new RoomObjectsByType();
        private UnityAppRoomProperties unityAppRoomProperties;

        private ProcessPipeline<bool> objectMgmtPipeline;

        public List<Task<bool>> LoadTasks = new List<Task<bool>>();

        public RoomObjectsSystem(LiveJournal journal,
                                 PropertySetManager propsRoot,
                                 RoomSystem rs)
        {
            this.journal = journal;
            this.roomSystem = rs;
            
            this.propsRoot = propsRoot;
            // Setup runs before the watcher exists, so the connector already has the root when a
            // LiveRoomObject constructor calls MakeTransform on it.
            roomSystem.Environment.EngineConnector.Setup(propsRoot);

            this.ExecOnDestroy(() => roomSystem.Environment.EngineConnector.DisposeOfPropsRoot());

            if (rs.Options.SetupRoomUnityAppProperties)
            {
                unityAppRoomProperties = new UnityAppRoomProperties(propsRoot);
                this.DisposeAlso(unityAppRoomProperties);
            }

            // Build, update and remove tasks all share this pipeline, so its IncompleteTasks count
            // covers every pending object operation.
            objectMgmtPipeline = new ProcessPipeline<bool>(4, false, "Object Creation Pipeline");
            objectMgmtPipeline.BeginIssuing();

            dictMaintainer = new JournalledObjectCreationWatcher(journal);
            dictMaintainer.LiveObjectsInRoom.ItemAddedEvent += LiveObjectsInRoomOnItemAddedEvent;
            dictMaintainer.LiveObjectsInRoom.ItemChangedEvent += LiveObjectsInRoomOnItemChangedEvent;
            dictMaintainer.LiveObjectsInRoom.ItemRemovedEvent += LiveObjectsInRoomOnItemRemovedEvent;
            // Entries the watcher already holds are queued for building here; the handlers
            // subscribed above cover later additions, changes and removals.
            foreach(var kvp in dictMaintainer.LiveObjectsInRoom)
                BeginBuildNewObject(kvp.Value);
        }

        public async Task AwaitRoomObjectsLoaded()
        {
            // Completes once the pipeline's incomplete-task count reaches zero or below; tasks
            // queued after it has returned do not affect it.
            await objectMgmtPipeline.IncompleteTasks.AwaitPredicate(count => count <= 0);
        }

        private void BeginBuildNewObject(OpInfo<Comm.Comm.LocalTypes.OpCreateObjectLive> createCommand)
        {
            var newTask = new ProcessTask<bool>($"Construct {createCommand.Op.ObjectContextPath}");
            // The task returns true only after the build and a further 16 ms delay, so it stays
            // running through that pause too.
            newTask.Setup((async (pf) =>
            {
                await BuildNewObject(createCommand, pf);
                await Task.Delay(16);
                return true;
            }), new ProgressStep($"Setup Object {createCommand.Op.ObjectContextPath}", "Initializing Journalled Object"));
            objectMgmtPipeline.Enqueue(newTask);
        }

        private void LiveObjectsInRoomOnItemAddedEvent(PropertyId key, OpInfo<Comm.Comm.LocalTypes.OpCreateObjectLive> val)
        {
            BeginBuildNewObject(val);
        }

        private void LiveObjectsInRoomOnItemChangedEvent(PropertyId key, OpInfo<Comm.Comm.LocalTypes.OpCreateObjectLive> val, OpInfo<Comm.Comm.LocalTypes.OpCreateObjectLive> old)
        {
            BeginUpdateNewObject(val);
        }

        private void BeginUpdateNewObject(OpInfo<Comm.Comm.LocalTypes.OpCreateObjectLive> createCommand)
        {
            var newTask = new ProcessTask<bool>($"Update Object Creation {createCommand.Op.ObjectContextPath}");
            newTask.Setup((async (pf) =>
            {
                LiveRoomObject objMgmt;
                // After Dispose no object is updated again.
                if (disposed) return true;
                // If no object is registered for the path, because its first build is still
                // pending or was discarded, a fresh build starts; BuildNewObject keeps it only if
                // this op is still current.
                if (liveObjectsInRoom.TryGetValue(createCommand.Op.ObjectContextPath, out objMgmt))
                {
                    // The registered object handles the change itself, either passing it to its
                    // type manager or swapping the manager, so it stays under the same key.
                    await objMgmt.UpdateCreation(createCommand);
                }
                else
                {
                    await BuildNewObject(createCommand, pf);
                }
                
                return true;
            }), new ProgressStep($"Setup Object {createCommand.Op.ObjectContextPath}", $"Updating Journalled Object"));
            objectMgmtPipeline.Enqueue(newTask);
        }

        private void LiveObjectsInRoomOnItemRemovedEvent(PropertyId key, OpInfo<Comm.Comm.LocalTypes.OpCreateObjectLive> val)
        {
            var newTask = new ProcessTask<bool>($"Remove Object Creation {val.Op.ObjectContextPath}");
            newTask.Setup((async (pf) =>
            {
                LiveRoomObject objMgmt;
                // Only a registered object is removed here; a build still in flight for this path
                // finds its op gone from the watcher when it finishes and disposes its own object.
                if (liveObjectsInRoom.TryGetValue(val.Op.ObjectContextPath, out objMgmt))
                {
                    liveObjectsInRoom.Remove(val.Op.ObjectContextPath);
                    objMgmt.Dispose();
                }
                
                return true;
            }), new ProgressStep($"Remove Object {val.Op.ObjectContextPath}", $"Removing Journalled Object"));
            objectMgmtPipeline.Enqueue(newTask);
        }

        /// <summary>
        /// The object is registered only after its first UpdateCreation finishes, and only while its
        /// creation op is still the journal's current one for the path. A build that ends after its
        /// op was removed or replaced (the later op's own task builds or removes), or after Dispose,
        /// is disposed instead.
        /// </summary>
        private async Task BuildNewObject(OpInfo<Comm.Comm.LocalTypes.OpCreateObjectLive> createCommand, IProcessFeedback pf = null)
        {
            // The LiveRoomObject constructor already asks the engine connector for a transform, so
            // a build discarded below still creates engine state before it is disposed.
            LiveRoomObject newObMgr = new LiveRoomObject(roomSystem, createCommand.Op.ObjectContextPath);
            await newObMgr.UpdateCreation(createCommand);

            // Example: op A starts building, and while it awaits, the watcher replaces it with op
            // B. A's check then fails and its object is disposed, and B's queued update task finds
            // nothing registered, so it builds B.
            if (disposed || !dictMaintainer.LiveObjectsInRoom.TryGetValue(createCommand.Op.ObjectContextPath, out var current) || current != createCommand)
            {
                newObMgr.Dispose();
                return;
            }
            liveObjectsInRoom[createCommand.Op.ObjectContextPath] = newObMgr;
        }

        public event Action Disposed;
        private bool disposed;
        /// <summary>
        /// Disposed is raised first. The handlers are then detached so no new tasks are queued, and
        /// every built object is disposed before the watcher. Tasks still queued or running build
        /// and update nothing that stays.
        /// </summary>
        public void Dispose()
        {
            Disposed?.Invoke();
            disposed = true;

            dictMaintainer.LiveObjectsInRoom.ItemAddedEvent -= LiveObjectsInRoomOnItemAddedEvent;
            dictMaintainer.LiveObjectsInRoom.ItemChangedEvent -= LiveObjectsInRoomOnItemChangedEvent;
            dictMaintainer.LiveObjectsInRoom.ItemRemovedEvent -= LiveObjectsInRoomOnItemRemovedEvent;
            foreach (var kvp in liveObjectsInRoom)
                kvp.Value?.Dispose();

            dictMaintainer.Dispose();
        }
    }
}
