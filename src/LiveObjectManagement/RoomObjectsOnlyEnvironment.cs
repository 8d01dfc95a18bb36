/*
 * Bundles the services a room's live objects draw on, such as the scheduler, content cache, engine
 * connector, notifications, ray tests, UI and policy hooks, into one holder that implements
 * IRoomObjectsEnvironment. Apart from the two get-only properties, every member is assigned by
 * whoever builds the holder.
 */
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.Comm;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Content;
using Velletra.Comm.Prop;
using Velletra.HoloScript.Environment;
using Velletra.LiveRoomSystem.GameEngineConnector;

namespace Velletra.LiveRoomSystem.LiveObjectManagement
{
    public class RoomObjectsOnlyEnvironment : IRoomObjectsEnvironment
    {
        /// <summary>
        /// AllLoadsComplete is created here and exposed only as a read-only setting, so consumers
        /// can watch it but cannot assign it through this property.
        /// </summary>
        public IReadonlySetting<bool> AllLoadsComplete { get; } = new Setting<bool>();
        public IScheduler Scheduler { get; set; }
        public ServerContentCacheManager ServerContentManager { get; set; }
        public IGameEngineConnector EngineConnector { get; set; }
        public ITriggerFactory TriggerFactory { get; set; }
        public INotifyCommunicationData NotifySystem { get; set; }
        public INetworkRequestImplementation NetworkRequestImpl { get; }
        public IRayTesting RayTest { get; set; }
        public ILinkFollower LinkFollower { get; set; }
        public ILoadingStatus LoadingStatus { get; set; }
        public IDebugVisualizer DebugVisualizer { get; set; }
        public IPolicyEvaluator PolicyEvaluator { get; set; }
        public IUiConnector UiConnector { get; set; }

        public LiveContextualRolesMaintainer RolesMaintainer { get; set; }
    }
}
