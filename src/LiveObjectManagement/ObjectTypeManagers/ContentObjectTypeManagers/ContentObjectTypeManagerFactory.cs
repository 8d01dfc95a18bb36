/*
 * Chooses a content object type manager from the object's category. HoloWorldContentCategory maps
 * to ContentObjectHoloTypeManager, and HoloWorldScriptCategory maps to
 * ContentObjectScriptTypeManager. DoesImplementCreationOf reports whether a given manager already
 * has the type ConstructFor would create for the same data. For any other category, the first
 * method returns false and the second returns null.
 */
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Prop;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentObjectTypeManagers
{
    public static class ContentObjectTypeManagerFactory
    {
        public static bool DoesImplementCreationOf(IContentObjectTypeManager otm, INotifyDataObject ndo)
        {
            if (ndo.Category.Value == Comm.Comm.LiveTypes.ObjectCategoryEnum.HoloWorldContentCategory)
            {
                return otm is ContentObjectHoloTypeManager;
            }
            else if (ndo.Category.Value == Comm.Comm.LiveTypes.ObjectCategoryEnum.HoloWorldScriptCategory)
            {
                return otm is ContentObjectScriptTypeManager;
            }

            return false;
        }

        public static IContentObjectTypeManager ConstructFor(INotifyDataObject ndo, PropertySetManager objectProps, RoomSystem rs)
        {
            if (ndo.Category.Value == Comm.Comm.LiveTypes.ObjectCategoryEnum.HoloWorldContentCategory)
            {
                return new ContentObjectHoloTypeManager(objectProps, rs);
            }
            else if (ndo.Category.Value == Comm.Comm.LiveTypes.ObjectCategoryEnum.HoloWorldScriptCategory)
            {
                return new ContentObjectScriptTypeManager(objectProps, rs);
            }

            // Callers receive null for unhandled categories and must check for it.
            return null;
        }
    }
}
