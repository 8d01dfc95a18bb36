/*
 * Pairs a room-system status value with an error message text.
 */
namespace Velletra.LiveRoomSystem
{
    public class RoomSystemStatus
    {
        public RoomSystemStatusEnum Status;
        public string ErrorMessage;
    }
}
