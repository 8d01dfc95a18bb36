using Velletra.Base.ProcessSys;
using Velletra.Comm;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using System.Threading.Tasks;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers;

namespace Velletra.LiveRoomSystem.LiveObjectManagement
{
    /// <summary>
    /// Owns one room object's property container, its engine transform, and the type manager that
    /// matches its latest creation op.
    /// </summary>
    public class LiveRoomObject : ADisposedElement
    {
        // Each type needs a custom type manager for effectively handling changes.
        private IObjectTypeManager currentTypeManager;

        private RoomSystem rs;

        PropertyId objectRootId;
        PropertySetManager objectProps;

        private TaskSequence seq;

        public LiveRoomObject(RoomSystem rs, PropertyId objectContextPath)
        {
            this.rs = rs;
            // UpdateCreation runs its work through this sequence, keyed "update".
            this.seq = new TaskSequence(rs.Scheduler);
            this.objectRootId = objectContextPath;
            this.objectProps = rs.PropertiesRoot.SearchForContainer(objectRootId);
            rs.Environment.EngineConnector.MakeTransform(objectProps);

            // On destroy, releases the engine transform made for this object's absolute id,
            // pairing MakeTransform above.
            this.ExecOnDestroy(() => rs.Environment.EngineConnector.DisposeOfId(objectProps.AbsoluteId));
        }

        /// <summary>
        /// LiveObjectMgmt must be constructed before this method is called
        /// </summary>
        /// <param name="createOp"></param>
        /// <returns></returns>
        public async Task<bool> UpdateCreation(OpInfo<OpCreateObjectLive> createOp, IProcessFeedback pf = null)
        {
            await seq.NextAwaitable("update", async () =>
            {
                // Does the current type in use immediately admit
                if (currentTypeManager != null)
                {
                    if (ObjectTypeManagerFactory.DoesImplementCreationOf(currentTypeManager, createOp.Op))
                    {
                        //A change is possibly required- type manager will determine if it's definitely required
                        await currentTypeManager.UpdateCreation(createOp, pf);
                    }
                    else
                    {
                        // An entirely different type is required - remove old type manager, create a new one
                        currentTypeManager.Dispose();
                        // Clearing the manager lets the block below construct one for the new type
                        // in the same pass.
                        currentTypeManager = null;
                    }

                }

                // Didn't immediately admit a known type - attempt to construct one based on op definition
                if (currentTypeManager == null)
                {
                    // ConstructFor may return null. The object then has no type manager until a
                    // later creation op yields one.
                    currentTypeManager = ObjectTypeManagerFactory.ConstructFor(createOp, objectProps, rs);
                    if(currentTypeManager != null)
                        await currentTypeManager.UpdateCreation(createOp, pf);
                }
            });

            return false;
        }

        public override void Dispose()
        {
            // The type manager is disposed before base disposal runs.
            currentTypeManager?.Dispose();
            currentTypeManager = null;
            base.Dispose();
        }
    }
}
