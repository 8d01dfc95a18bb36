/*
 * Sets up the default properties of a board and of the board's nested "frame" container.
 * BoardObjectProperties creates that child container and builds a BoardFrameObjectProperties on
 * it. It then defines the frame's name and visibility defaults, so disposing the board also tears
 * down the frame component.
 */
using Velletra.Comm;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.JournalInterop;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers
{
    public class BoardFrameObjectProperties : APropertyBoundComponent
    {
        public BoardFrameObjectProperties(PropertySetManager props)
        {
            props.DefineStringProperty("name", "Frame", PropertyDefs.Objects_Name_Meta).DisposeOnDestroy(this);
            props.DefineBooleanProperty("vis", true, PropertyDefs.Objects_Visibility_Meta).DisposeOnDestroy(this);
        }
    }

    public class BoardObjectProperties: APropertyBoundComponent
    {
        BoardFrameObjectProperties frame;
        
        public BoardObjectProperties(PropertySetManager props)
        {
            // The frame's properties live in a child container named "frame" under the board's own
            // set, not on the board itself.
            var frameContainer = props.GetContainer("frame");
            
            frame = new BoardFrameObjectProperties(frameContainer);
            // Ties the frame component's lifetime to the board, so disposing the board disposes
            // the frame too.
            this.DisposeAlso(frame);

            frameContainer.DefineStringProperty("name", "Frame", PropertyDefs.Objects_Name_Meta).DisposeOnDestroy(this);
            frameContainer.DefineBooleanProperty("vis", true, PropertyDefs.Objects_Visibility_Meta).DisposeOnDestroy(this);
        }
    }
}
