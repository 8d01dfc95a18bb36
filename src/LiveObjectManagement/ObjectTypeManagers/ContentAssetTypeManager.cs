/*
 * Manages a content asset object. It records the asset's content id and, when the room options
 * allow it, starts listening to that content's metadata through the notify system. From that
 * metadata, ContentAssetTypeManagerFactory picks an asset-specific manager. The constructor sets
 * type to "asset" and defines an empty assettype property; the property helpers and that
 * definition are disposed together with this manager. Once metadata is found, a hook on its
 * category queues rebuilds of the specific manager through a TaskSequence on the room scheduler.
 * Dispose tears down the specific manager first.
 */
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentAssetTypeManagers;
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
    public class ContentAssetTypeManager : AObjectTypeManager
    {
        private ContentObjectProperties contentProps;
        private AssetProperties assetProps;
        private INotifyDataObject ndo;

        /// <summary>
        /// Null when there is no metadata or when the factory builds nothing for it; it is replaced
        /// whenever the factory no longer accepts it for the current metadata.
        /// </summary>
        public IContentAssetTypeManager contentSpecificTypeManager;
        private TaskSequence seq;
        private IHook categoryHook;

        public ContentAssetTypeManager(PropertySetManager objectProps, RoomSystem rs) : base(objectProps, rs)
        {
            seq = new TaskSequence(rs.Scheduler);

            contentProps = new ContentObjectProperties(ObjectProps);
            DisposeAlso(contentProps);

            assetProps = new AssetProperties(ObjectProps);
            DisposeAlso(assetProps);

            ObjectProps
                .GetStringProperty("type")
                .UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority,
                    new StringGeneratorConst("asset"));

            DisposeAlso(ObjectProps.DefineStringProperty("assettype", "", PropertyDefs.PropertyContext_AssetType_Meta));
        }

        public override async Task UpdateCreation(OpInfo<OpCreateObjectLive> op, IProcessFeedback pf)
        {
            // Precondition: the op's object type must be a ContentTypeId, because ctid is
            // dereferenced immediately.
            var ctid = op.Op.ObjectType as ContentTypeId;
            contentProps.SetContentId(ctid.ContentId);

            // Metadata is fetched only when asset metadata loading is enabled and a notify system
            // exists; otherwise only the content id is recorded.
            if (RoomSystem.Options.LoadContentAssetsMetadata && RoomSystem.Environment.NotifySystem != null)
            {
                try
                {
                    ndo = await RoomSystem.Environment.NotifySystem.ObjectsSystem.StartListeningSpecificAsync(
                        ctid.ContentId);
                }
                catch (ErrorInfo e)
                {
                    // A 404 means there is no metadata object for this content. It is treated as
                    // absent, so creation succeeds with no specific manager and no category hook.
                    if (e.status == 404)
                    {
                        ndo = null;
                    }
                    else
                    {
                        // Any other status is logged together with the content id and rethrown, so
                        // the creation fails.
                        DebugOutput.Error(
                            $"ErrorInfo ({e.status}) while fetching specific object '{ctid.ContentId}' metadata: {e}");
                        throw;
                    }
                }
                catch (System.Exception e)
                {
                    DebugOutput.Error($"Error while fetching specific object '{ctid.ContentId}' metadata: {e}");
                    throw;
                }

                // Checked after the awaited fetch, so a cancelled creation stops before building a
                // specific manager or hooking category changes.
                pf?.CancelToken.ThrowIfCancellationRequested();
                if (ndo != null)
                {
                    contentProps.SetNotifyDataObject(ndo);
                    await UpdateContentTypeManager(pf);
                    // Hooked after the first handler is built so category changes replace it
                    // later; a later creation op replaces the earlier hook instead of adding one.
                    categoryHook?.Dispose();
                    this.DisposeAlso(categoryHook = ndo.Category.Hook(DoHandleCategoryChanged));
                }
            }
        }

        private void DoHandleCategoryChanged(ObjectCategoryEnum obj)
        {
            // Only queues the rebuild. The queued call passes no process feedback, so a creation's
            // cancel token cannot stop it.
            seq.Next(async () => { await UpdateContentTypeManager(); });
        }

        /// <summary>
        /// Example: the category changes and DoesImplementCreationOf now returns false. The old
        /// manager is disposed, the factory builds a new one, and Setup runs against the same ndo.
        /// If the current manager still fits, nothing happens. If the factory returns null, the
        /// field stays null and the next call tries again.
        /// </summary>
        private async Task UpdateContentTypeManager(IProcessFeedback pf = null)
        {
            if (contentSpecificTypeManager != null &&
                !ContentAssetTypeManagerFactory.DoesImplementCreationOf(contentSpecificTypeManager, ndo))
            {
                contentSpecificTypeManager.Dispose();
                contentSpecificTypeManager = null;
            }

            if (contentSpecificTypeManager == null)
            {
                contentSpecificTypeManager = ContentAssetTypeManagerFactory.ConstructFor(ndo, ObjectProps, RoomSystem);
                if (contentSpecificTypeManager != null)
                {
                    await contentSpecificTypeManager.Setup(ndo, pf);
                }
            }
        }

        public override void Dispose()
        {
            // The specific manager is created outside the constructor's DisposeAlso registrations,
            // so it is disposed here.
            contentSpecificTypeManager?.Dispose();
            contentSpecificTypeManager = null;
            base.Dispose();
        }
    }
}
