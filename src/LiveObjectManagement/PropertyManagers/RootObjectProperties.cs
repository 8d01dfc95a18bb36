using Velletra.Comm;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.ContainerContext;
using Velletra.Comm.Prop.JournalInterop;
using Velletra.Comm.Prop.Path;
using Velletra.Comm.Prop.TransformProp;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers
{
    /// <summary>
    /// Gives every room object its default type, object type, name, visibility and transform
    /// properties. It also adds a container context that carries the container's absolute id; the
    /// properties and the context are all released with this component.
    /// </summary>
    public class RootObjectProperties: APropertyBoundComponent
    {
        public RootObjectProperties(PropertySetManager objectProps)
        {
            objectProps.DefineStringProperty("type", "object", PropertyDefs.PropertyContext_Type_Meta).DisposeOnDestroy(this);
            objectProps.DefineStringProperty("objecttype", "unknown", PropertyDefs.PropertyContext_ObjectType_Meta).DisposeOnDestroy(this);
            objectProps.DefineStringProperty("name", "Object", PropertyDefs.Objects_Name_Meta).DisposeOnDestroy(this);
            objectProps.DefineBooleanProperty("vis", true, PropertyDefs.Objects_Visibility_Meta).DisposeOnDestroy(this);
            // Starts from an empty scale-rotation-translation transform rather than leaving the
            // transform unset.
            objectProps.DefineTransformProperty("transform", new TransformComplete() { startData = new TransformDataSRT() }, PropertyDefs.Objects_Transform_Meta).DisposeOnDestroy(this);

            // The context is built from the container's absolute id and removed again when this
            // component is disposed.
            this.DisposeAlso(objectProps.AddContext(new RootObjectPropertyContainerContext(objectProps.AbsoluteId)));
        }
    }
}
