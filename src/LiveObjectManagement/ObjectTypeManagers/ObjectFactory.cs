/*
 * Holds the shared base for per-object-type managers and the factory that picks a manager from a
 * live creation op. AObjectTypeManager stores the room system and the object's property set, which
 * subclasses use to register in room sets and to assign properties; each subclass implements
 * UpdateCreation. ObjectTypeManagerFactory maps the op's object type to a manager class.
 * DoesImplementCreationOf reports whether an existing manager still matches an op, and
 * ConstructFor builds a fresh manager.
 */
using Velletra.Base.ProcessSys;
using Velletra.Comm;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentAssetTypeManagers;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentObjectTypeManagers;
using System.Threading.Tasks;
using Velletra.Base;
using Velletra.Base.Core;
using Velletra.Base.Settings;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers
{
    public abstract class AObjectTypeManager : ADisposedElement, IObjectTypeManager
    {
        /// <summary>
        /// The setter is private, so both references are fixed at construction for the manager's
        /// lifetime.
        /// </summary>
        protected RoomSystem RoomSystem { get; private set; }
        public PropertySetManager ObjectProps { get; private set; }
        
        protected AObjectTypeManager(PropertySetManager objectProps, RoomSystem rs)
        {
            RoomSystem = rs;
            ObjectProps = objectProps;
        }

        public abstract Task UpdateCreation(OpInfo<OpCreateObjectLive> op, IProcessFeedback pf);
    }
}

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers
{
    public static class ObjectTypeManagerFactory
    {
        /// <summary>
        /// Tests run in a fixed order and the first object type that matches decides. For example,
        /// a chat entry op checked against a WhiteboardTypeManager gives false, and an unrecognised
        /// object type also gives false.
        /// </summary>
        public static bool DoesImplementCreationOf(IObjectTypeManager otm, OpCreateObjectLive op)
        {
            if (op.ObjectType is ContentTypeArTracker) return otm is ArTrackerTypeManager;
            if (op.ObjectType is ContentTypeAsset) return otm is ContentAssetTypeManager;
            if (op.ObjectType is ContentTypeId) return otm is ContentObjectTypeManager;
            if (op.ObjectType is ContentTypeWhiteboard) return otm is WhiteboardTypeManager;
            if (op.ObjectType is ContentTypeChatEntry) return otm is ChatTypeManager;

            return false;
        }
        
        /// <summary>
        /// Uses the same order as DoesImplementCreationOf, so a manager built here passes that
        /// check for the same op. Returns null for an unrecognised type. The manager is only
        /// constructed here; UpdateCreation is not called.
        /// </summary>
        public static IObjectTypeManager ConstructFor(OpInfo<OpCreateObjectLive> op, PropertySetManager objectProps, RoomSystem rs)
        {
            if (op.Op.ObjectType is ContentTypeArTracker) return new ArTrackerTypeManager(objectProps, rs);
            if (op.Op.ObjectType is ContentTypeAsset) return new ContentAssetTypeManager(objectProps, rs);
            if (op.Op.ObjectType is ContentTypeId) return new ContentObjectTypeManager(objectProps, rs);
            if (op.Op.ObjectType is ContentTypeWhiteboard) return new WhiteboardTypeManager(objectProps, rs);
            if (op.Op.ObjectType is ContentTypeChatEntry) return new ChatTypeManager(objectProps, rs);

            return null;
        }
    }
}
