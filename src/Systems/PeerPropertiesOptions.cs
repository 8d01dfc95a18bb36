/*
 * Plain data: an assign id and priority, plus extra paths to ignore.
 */
namespace Velletra.LiveRoomSystem.Systems
{
    public class PeerPropertiesOptions
    {
        public string assignId;
        public int assignPriority;

        public string[] extraIgnorePaths;
    }
}
