/*
 * Base class for managers that give an asset object its behaviour. It keeps the room system and
 * the object's property set from construction, and each subclass implements Setup to fill that set
 * from notify data.
 */
using Velletra.Base.ProcessSys;
using Velletra.Comm;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Prop;
using System.Threading.Tasks;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentAssetTypeManagers
{
    public abstract class AContentAssetTypeManager : ADisposedElement, IContentAssetTypeManager
    {
        protected RoomSystem RoomSystem { get; private set; }

        public PropertySetManager ObjectProps { get; private set; }

        protected AContentAssetTypeManager(PropertySetManager objectProps, RoomSystem rs)
        {
            RoomSystem = rs;
            ObjectProps = objectProps;
        }

        public abstract Task Setup(INotifyDataObject ndo, IProcessFeedback pf);
    }
}
