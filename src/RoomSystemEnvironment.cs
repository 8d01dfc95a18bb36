/*
 * Holds, as plain settable properties, the services a live room system works with and exposes them
 * through three environment interfaces at once. These include the scheduler, notification, network
 * request, policy, UI, roles, trigger, ray-test, link, loading, debug, content cache and game
 * engine connectors. The class has no logic of its own, and nothing here checks or fills any
 * property.
 */
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.Comm;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.HoloScript.Environment;
using Velletra.LiveRoomSystem.GameEngineConnector;
using Velletra.LiveRoomSystem.LiveObjectManagement;
using System;
using Velletra.Comm.Content;

namespace Velletra.LiveRoomSystem
{
    public class RoomSystemEnvironment : IRoomSystemEnvironment, IScriptingEnvironment, IRoomObjectsEnvironment
    {
        public IScheduler Scheduler { get; set; }

        public INotifyCommunicationData NotifySystem { get; set; }
        public INetworkRequestImplementation NetworkRequestImpl { get; set; }
        public IPolicyEvaluator PolicyEvaluator { get; set; }

        public IUiConnector UiConnector { get; set; }

        public LiveContextualRolesMaintainer RolesMaintainer { get; set; }

        public ITriggerFactory TriggerFactory { get; set; }
        public IRayTesting RayTest { get; set; }

        public ILinkFollower LinkFollower { get; set; }

        public ILoadingStatus LoadingStatus { get; set; }

        public IDebugVisualizer DebugVisualizer { get; set; }

        public ServerContentCacheManager ServerContentManager { get; set; }

        public IGameEngineConnector EngineConnector { get; set; }
        public IReadonlySetting<bool> AllLoadsComplete { get; set; }
    }
}
