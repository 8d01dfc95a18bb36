/*
 * Manages a content object. It records the object's content id and, when the room options allow
 * it, subscribes to that content's metadata through the notify system. From that metadata,
 * ContentObjectTypeManagerFactory chooses an object-specific manager. The constructor creates root
 * and content property helpers, sets type to "object" and defines an empty objecttype property;
 * all of these are disposed with this manager. After metadata arrives, a category hook queues
 * rebuilds of the specific manager through a TaskSequence on the room scheduler. Dispose releases
 * the specific manager before the base cleanup.
 */
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentObjectTypeManagers;
using Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers;
using System.Threading.Tasks;
using Velletra.Base;
using Velletra.Base.Core;
using Velletra.Base.ProcessSys;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.Prop.JournalInterop;
using Velletra.Comm.Prop.StringProp;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers
{
    public class ContentObjectTypeManager : AObjectTypeManager
    {
        private ContentObjectProperties contentProps;
        private RootObjectProperties rootObjectProps;
        private INotifyDataObject ndo;

        /// <summary>
        /// Null when no metadata was found or the factory built nothing; it is replaced when the
        /// factory stops accepting it for the current metadata.
        /// </summary>
        public IContentObjectTypeManager contentSpecificTypeManager;
        private TaskSequence seq;
        private IHook categoryHook;

        public ContentObjectTypeManager(PropertySetManager objectProps, RoomSystem rs) : base(objectProps, rs)
        {
            seq = new TaskSequence(rs.Scheduler);

            rootObjectProps = new RootObjectProperties(ObjectProps);
            DisposeAlso(rootObjectProps);

            contentProps = new ContentObjectProperties(ObjectProps);
            DisposeAlso(contentProps);

            ObjectProps
                .GetStringProperty("type")
                .UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority,
                    new StringGeneratorConst("object"));
            DisposeAlso(ObjectProps.DefineStringProperty("objecttype", "", PropertyDefs.PropertyContext_ObjectType_Meta));
        }

        public override async Task UpdateCreation(OpInfo<OpCreateObjectLive> op, IProcessFeedback pf)
        {
            // Precondition: the op's object type must be a ContentTypeId, because ctid is used on
            // the next line without a null check.
            var ctid = op.Op.ObjectType as ContentTypeId;
            contentProps.SetContentId(ctid.ContentId);

            // Metadata is loaded only when content object metadata loading is enabled and a notify
            // system is present; otherwise only the content id is set.
            if (RoomSystem.Options.LoadContentObjectsMetadata && RoomSystem.Environment.NotifySystem != null)
            {
                try
                {
                    ndo = await RoomSystem.Environment.NotifySystem.ObjectsSystem.StartListeningSpecificAsync(
                        ctid.ContentId);
                }
                catch (ErrorInfo e)
                {
                    // A 404 means there is no metadata object for this content. Creation then
                    // succeeds without a specific manager or a category hook.
                    if (e.status == 404)
                    {
                        ndo = null;
                    }
                    else
                    {
                        // Other statuses are logged with the content id and rethrown, which fails
                        // the creation.
                        DebugOutput.Error($"ErrorInfo ({e.status}) while fetching specific object '{ctid.ContentId}' metadata: {e}");
                        throw;
                    }
                }
                catch (System.Exception e)
                {
                    DebugOutput.Error($"Error while fetching specific object '{ctid.ContentId}' metadata: {e}");
                    throw;
                }

                // Checked after the awaited fetch, so a cancelled creation builds no specific
                // manager and adds no hook.
                pf?.CancelToken.ThrowIfCancellationRequested();
                if (ndo != null)
                {
                    contentProps.SetNotifyDataObject(ndo);
                    await UpdateContentTypeManager(pf);
                    // Hook after the first build so later category changes swap the handler; a
                    // later creation op replaces the earlier hook instead of adding one.
                    categoryHook?.Dispose();
                    this.DisposeAlso(categoryHook = ndo.Category.Hook(DoHandleCategoryChanged));
                }
            }
        }

        private void DoHandleCategoryChanged(ObjectCategoryEnum obj)
        {
            // Only queues a rebuild. The queued call has no process feedback, so it is not tied to
            // a creation's cancel token.
            seq.Next(async () => { await UpdateContentTypeManager(); });
        }

        /// <summary>
        /// Example: a category change makes DoesImplementCreationOf return false. The old manager
        /// is disposed, a new one is built and Setup runs with the same ndo. A manager that still
        /// fits is kept as is. If the factory returns null, the field stays null until the next
        /// call.
        /// </summary>
        private async Task UpdateContentTypeManager(IProcessFeedback pf = null)
        {
            if (contentSpecificTypeManager != null && !ContentObjectTypeManagerFactory.DoesImplementCreationOf(contentSpecificTypeManager, ndo))
            {
                contentSpecificTypeManager.Dispose();
                contentSpecificTypeManager = null;
            }

            if (contentSpecificTypeManager == null)
            {
                contentSpecificTypeManager = ContentObjectTypeManagerFactory.ConstructFor(ndo, ObjectProps, RoomSystem);
                if (contentSpecificTypeManager != null)
                {
                    await contentSpecificTypeManager.Setup(ndo, pf);
                }
            }
        }

        public override void Dispose()
        {
            // The specific manager is not registered with DisposeAlso, so it must be disposed
            // here.
            contentSpecificTypeManager?.Dispose();
            contentSpecificTypeManager = null;
            base.Dispose();
        }
    }
}
