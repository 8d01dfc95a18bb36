/*
 * Defines the room-level fog and skybox properties in the root property set's "room" container and
 * ties each definition's lifetime to this component. The defaults are: fog off, white fog colour,
 * fog density 1; no linked skybox, skybox intensity 1, rotation 0 and a white tint.
 */
using Velletra.Base.Math;
using Velletra.Comm;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.ContainerContext;
using Velletra.Comm.Prop.JournalInterop;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers
{
    public class UnityAppRoomProperties : APropertyBoundComponent
    {
        public UnityAppRoomProperties(PropertySetManager root)
        {
            var roomProps = root.GetContainer("room");

            //fog
            roomProps.DefineBooleanProperty("fog", false, RoomPropertyDefs.Room_Fog_Meta).DisposeOnDestroy(this);
            roomProps.DefineColorProperty("fogColor", Color4F.White, RoomPropertyDefs.Room_Fog_Color_Primary_Meta).DisposeOnDestroy(this);
            roomProps.DefineScalarProperty("fogDensity", 1, RoomPropertyDefs.Room_Fog_Density_Meta).DisposeOnDestroy(this);

            //skybox
            roomProps.DefineLinkProperty("skybox", PropertyId.Empty, RoomPropertyDefs.Room_Skybox_Meta).DisposeOnDestroy(this);
            roomProps.DefineScalarProperty("skyboxIntensity", 1, RoomPropertyDefs.Room_SkyboxIntensity_Meta).DisposeOnDestroy(this);
            roomProps.DefineScalarProperty("skyboxRotation", 0, RoomPropertyDefs.Room_SkyboxRotation_Meta).DisposeOnDestroy(this);
            roomProps.DefineColorProperty("skyboxTint", Color4F.White, RoomPropertyDefs.Room_SkyboxTint_Meta).DisposeOnDestroy(this);
            // Adds a RoomPropertyContainerContext to the same container; the value AddContext
            // returns is disposed along with this component.
            this.DisposeAlso(roomProps.AddContext(new RoomPropertyContainerContext()));
        }
    }
}
