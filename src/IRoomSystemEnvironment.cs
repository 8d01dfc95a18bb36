/*
 * Gathers in one interface what a room system needs from outside: the engine connector of
 * IRoomObjectsEnvironment, the members of IScriptingEnvironment, and six more services, of which
 * the roles maintainer and server content cache are concrete classes rather than interfaces.
 */
using Velletra.Base.Scheduler;
using Velletra.Comm;
using Velletra.Comm.Comm;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Content;
using Velletra.HoloScript.Environment;
using Velletra.LiveRoomSystem.LiveObjectManagement;

namespace Velletra.LiveRoomSystem
{
    /// <summary>
    /// The services a room system reads from its environment; RoomSystemEnvironment fills them in.
    /// </summary>
    public interface IRoomSystemEnvironment : IRoomObjectsEnvironment, IScriptingEnvironment
    {
        IScheduler Scheduler { get; }
        INetworkRequestImplementation NetworkRequestImpl { get; }
        IPolicyEvaluator PolicyEvaluator { get; }
        LiveContextualRolesMaintainer RolesMaintainer { get; }
        ServerContentCacheManager ServerContentManager { get; }
        INotifyCommunicationData NotifySystem { get; }
    }
}
