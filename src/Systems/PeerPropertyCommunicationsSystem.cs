/*
 * Answers other peers' live-property messages. A capability request is answered with the local
 * LivePropertiesPermissiveness option. A property info request is first checked against that
 * option, then handled in a scheduler task that creates or updates one PeerPropertyResponder per
 * request id and sends its first result. Continuous requests are then polled by DoPollResponder,
 * which reschedules itself. Responders and their polling tasks are removed when the requesting
 * user leaves either user list, and all of them are removed on Dispose.
 */
using Velletra.Base.Scheduler;
using Velletra.Comm;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.LiveTypes;
using System.Collections.Generic;
using System.Linq;
using Velletra.Base.Core;
using Velletra.Base.Settings;
using static Velletra.Comm.Comm.LiveTypes.ResponseLivePropertyCapabilities.Types.V1.Types;

namespace Velletra.LiveRoomSystem.Systems
{
    public class PeerPropertyCommunicationsSystem : ADisposedElement
    {
        /// <summary>
        /// Per-request state: the responder, the connection that answers go to, and the pending
        /// polling task, which is null when none is scheduled.
        /// </summary>
        private class ResponderEntry
        {
            public PeerPropertyResponder responder;
            public string fromConnectionId;
            public IScheduledHandle pollingHandle;
        }

        private RoomSystem rs;

        /// <summary>
        /// Keyed by the request id sent by the peer, so a repeated id updates the existing
        /// responder instead of creating a second one.
        /// </summary>
        Dictionary<string, ResponderEntry> responderMap = new Dictionary<string, ResponderEntry>();

        public PeerPropertyCommunicationsSystem(RoomSystem rs)
        {
            this.rs = rs;
            rs.Comm.PeerRequestEvent += CommOnPeerRequestEvent;

            // The same handler is bound to both lists, so a user who leaves before being fully
            // connected also has its responders removed.
            rs.Comm.ConnectedUsers.ItemRemovingEvent += ConnectedUsersOnItemRemovingEvent;
            rs.Comm.NotYetConnectedUsers.ItemRemovingEvent += ConnectedUsersOnItemRemovingEvent;
        }

        private void ConnectedUsersOnItemRemovingEvent(IReadonlyNotifyList<ISessionCommunicationRemoteUser> list,
            ISessionCommunicationRemoteUser item, int index)
        {
            // ToList copies the matches first because entries are removed from responderMap inside
            // the loop. Each polling task is removed before the responder is disposed, and its
            // handle is cleared.
            foreach (var kvp in responderMap.Where(kvp => kvp.Value.fromConnectionId == item.ConnectionId).ToList())
            {
                if (kvp.Value.pollingHandle != null)
                {
                    rs.Scheduler.RemoveTask(kvp.Value.pollingHandle);
                    kvp.Value.pollingHandle = null;
                }

                kvp.Value.responder.Dispose();
                responderMap.Remove(kvp.Key);
            }
        }

        /// <summary>
        /// Unsubscribes from all three events, then cancels every polling task, disposes every
        /// responder and empties the map.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            rs.Comm.ConnectedUsers.ItemRemovingEvent -= ConnectedUsersOnItemRemovingEvent;
            rs.Comm.NotYetConnectedUsers.ItemRemovingEvent -= ConnectedUsersOnItemRemovingEvent;

            rs.Comm.PeerRequestEvent -= CommOnPeerRequestEvent;
            foreach (var entry in responderMap)
            {
                if (entry.Value.pollingHandle != null)
                {
                    rs.Scheduler.RemoveTask(entry.Value.pollingHandle);
                    entry.Value.pollingHandle = null;
                }

                entry.Value.responder.Dispose();
            }
            responderMap.Clear();
        }

        private void CommOnPeerRequestEvent(string fromConnectionId, UserToUserMessage msg)
        {
            // Capability requests are answered whatever the permissiveness, so a requester can
            // learn that this peer reports None.
            if (msg.V1?.MessageCase == UserToUserMessage.Types.V1.MessageOneofCase.RequestLivePropertyCapabilities)
            {
                var capabilities = new ResponseLivePropertyCapabilities()
                {
                    V1 = new ResponseLivePropertyCapabilities.Types.V1()
                    {
                        Capability = rs.Options.LivePropertiesPermissiveness
                    }
                };

                rs.Comm.SendPeerMessage(new UserToUserMessage()
                {
                    V1 = new UserToUserMessage.Types.V1()
                    {
                        ResponseLivePropertyCapabilities = capabilities
                    }
                }, fromConnectionId);
            }
            else if (msg.V1?.MessageCase == UserToUserMessage.Types.V1.MessageOneofCase.RequestLivePropertyInfo)
            {
                var req = msg.V1.RequestLivePropertyInfo.V1;
                // A request without a V1 payload is dropped without a reply.
                if (req == null) return;

                // None refuses every info request. The two restricted modes admit only a
                // connection whose user id equals the local user's, and an unknown connection is
                // refused. Passive, Eager and any other value pass both checks.
                if (rs.Options.LivePropertiesPermissiveness == LivePropertyCapabilityEnum.None)
                {
                    DebugOutput.Log("LivePropertiesRequest denied because of capabilities options (set to None).");
                    return;
                }

                if (rs.Options.LivePropertiesPermissiveness == LivePropertyCapabilityEnum.RestrictedNonPermissiveReadWrite
                    || rs.Options.LivePropertiesPermissiveness ==
                    LivePropertyCapabilityEnum.RestrictedPermissiveRead)
                {
                    var user = rs.Comm.FindUserByConnectionId(fromConnectionId);
                    //if the user is null assume error. Or if user id does not MATCH.
                    if (user == null || user.User.Id != rs.Comm.LocalCommUser.Value?.Id)
                    {
                        DebugOutput.Log($"LivePropertiesRequest denied because of capabilities options (set to {rs.Options.LivePropertiesPermissiveness}, user id does not match.).");
                        return;
                    }
                }

                // The rest runs as a scheduler task, so responderMap and the responders are
                // changed there rather than inside the message event.
                rs.Scheduler.InsertTaskImmediate(() =>
                {
                    if (!responderMap.TryGetValue(req.RequestId, out var r))
                    {
                        r = new ResponderEntry
                        {
                            fromConnectionId = fromConnectionId,
                            responder = new PeerPropertyResponder(rs.PropertiesRoot, rs.Scheduler, req.RequestId)
                        };
                        responderMap[req.RequestId] = r;
                    }

                    // A repeated request id cancels the pending poll first, so each entry has at
                    // most one polling chain. A later non-continuous request with the same id
                    // therefore stops polling.
                    if (r.pollingHandle != null)
                    {
                        rs.Scheduler.RemoveTask(r.pollingHandle);
                        r.pollingHandle = null;
                    }

                    // Missing lists become empty lists, and the fourth argument is always a fixed
                    // list holding "chat". Continuous mode is on only when the field is present
                    // and true.
                    r.responder.UpdateRequest(
                        req.IncludeNodes?.ToList() ?? Enumerable.Empty<string>().ToList(),
                        req.ExcludeNodes?.ToList() ?? Enumerable.Empty<string>().ToList(),
                        req.IncludeProperties?.ToList() ?? Enumerable.Empty<string>().ToList(),
                        new List<string>() { "chat" },
                        req.HasContinuousMode && req.ContinuousMode);

                    // The first poll's result is sent at once as the direct answer to this
                    // request.
                    var polled = r.responder.PollForUpdate();

                    rs.Comm.SendPeerMessage(new UserToUserMessage()
                    {
                        V1 = new UserToUserMessage.Types.V1()
                        {
                            ResponseLivePropertyInfo = new ResponseLivePropertyInfo()
                            {
                                V1 = polled
                            }
                        }
                    }, fromConnectionId);

                    // Only continuous requests schedule a follow-up poll, passing 1 to InsertTask.
                    if (req.HasContinuousMode && req.ContinuousMode)
                    {
                        r.pollingHandle = rs.Scheduler.InsertTask(1, () =>
                        {
                            DoPollResponder(r);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Returns early when the handle is null, because cancellation clears it. Each run clears
        /// the handle, sends a response only when PollForUpdate returns one, then schedules the
        /// next run. Polling therefore continues until the entry is cancelled, its user leaves or
        /// the system is disposed.
        /// </summary>
        void DoPollResponder(ResponderEntry r)
        {
            if (r.pollingHandle == null)
                return;

            r.pollingHandle = null;

            var resp = r.responder.PollForUpdate();

            if (resp != null)
            {
                rs.Comm.SendPeerMessage(new UserToUserMessage()
                {
                    V1 = new UserToUserMessage.Types.V1()
                    {
                        ResponseLivePropertyInfo = new ResponseLivePropertyInfo()
                        {
                            V1 = resp
                        }
                    }
                }, r.fromConnectionId);
            }

            r.pollingHandle = rs.Scheduler.InsertTask(1, () =>
            {
                DoPollResponder(r);
            });
        }

    }
}
