/*
 * Maps an object's category to its asset type manager. Only HoloWorldAssetCategory is handled, and
 * it yields a ContentAssetTextureTypeManager. DoesImplementCreationOf reports whether an existing
 * manager already has the type that ConstructFor would build for the same data.
 */
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Prop;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentAssetTypeManagers
{
    public static class ContentAssetTypeManagerFactory
    {
        public static bool DoesImplementCreationOf(IContentAssetTypeManager otm, INotifyDataObject ndo)
        {
            if (ndo.Category.Value == Comm.Comm.LiveTypes.ObjectCategoryEnum.HoloWorldAssetCategory)
            {
                return otm is ContentAssetTextureTypeManager;
            }

            return false;
        }

        public static IContentAssetTypeManager ConstructFor(INotifyDataObject ndo, PropertySetManager objectProps, RoomSystem rs)
        {
            if (ndo.Category.Value == Comm.Comm.LiveTypes.ObjectCategoryEnum.HoloWorldAssetCategory)
            {
                return new ContentAssetTextureTypeManager(objectProps, rs);
            }

            // Any other category gets null, so callers must handle the case where no manager
            // exists.
            return null;
        }
    }
}
