/*
 * Gives an asset object its default "type", "assettype" and "name" properties, each removed again
 * when this component is destroyed.
 */
using Velletra.Comm;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.JournalInterop;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers
{
    public class AssetProperties : APropertyBoundComponent
    {
        public AssetProperties(PropertySetManager objectProps)
        {
            // The fixed "asset" value is what sets this container apart from the "object" type
            // that RootObjectProperties defines.
            objectProps.DefineStringProperty("type", "asset", PropertyDefs.PropertyContext_Type_Meta).DisposeOnDestroy(this);
            objectProps.DefineStringProperty("assettype", "Unknown", PropertyDefs.PropertyContext_AssetType_Meta).DisposeOnDestroy(this);
            objectProps.DefineStringProperty("name", "Object", PropertyDefs.Objects_Name_Meta).DisposeOnDestroy(this);
        }
    }
}
