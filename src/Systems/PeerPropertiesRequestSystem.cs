/*
 * Finds a peer that will serve live property data and keeps at most one connection to it. Each
 * user who appears is sent a capability request, and the replies are stored in allUserInfo by
 * CommOnPeerRequestEvent. After the initial delay, DoCheckUsersList scores the stored replies and
 * opens a PeerPropertiesRequestConnection, which is published through LiveConnection. When the
 * connected user leaves, that connection is disposed and another peer is picked.
 * ConnectToPeerIfAvailable lets a caller choose a peer directly, checked against the capability
 * that peer reported.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Velletra.Base.Collections;
using Velletra.Base.Core;
using Velletra.Base.Settings;
using Velletra.Comm.Comm.LiveApi;
using static Velletra.Comm.Comm.LiveTypes.ResponseLivePropertyCapabilities.Types.V1.Types;
using Velletra.Comm.Prop;
using Velletra.Comm.Comm.LiveTypes;
using System.Collections.Generic;

namespace Velletra.LiveRoomSystem.Systems
{
    public class PeerPropertiesRequestSystem : IDisposable
    {
        /// <summary>
        /// Immutable record of one capability reply: the connection that answered and the
        /// capability it reported. Deconstruct lets it be unpacked as a tuple.
        /// </summary>
        public class UserCapPair
        {
            public UserCapPair(string connectionId, LivePropertyCapabilityEnum cap)
            {
                this.connectionId = connectionId;
                this.cap = cap;
            }

            public string connectionId { get; }

            public LivePropertyCapabilityEnum cap { get; }

            public void Deconstruct(out string connectionId, out LivePropertyCapabilityEnum cap)
            {
                connectionId = this.connectionId;
                cap = this.cap;
            }
        }

        /// <summary>
        /// Holds the single active connection, or null when there is none. DoConnectToPeer disposes
        /// the old value before replacing it, so only one connection is live at a time. Outside
        /// code gets only the read-only view below.
        /// </summary>
        private ISetting<PeerPropertiesRequestConnection> liveConnection = new Setting<PeerPropertiesRequestConnection>(null);
        public IReadonlySetting<PeerPropertiesRequestConnection> LiveConnection => liveConnection;

        ISessionCommunication comm;

        PropertySetManager propertiesRoot;

        PeerPropertiesOptions options;

        /// <summary>
        /// Holds one entry per reply received, not one per user, so a user who answers twice has
        /// two entries. UserLeft removes every entry for the departing connection.
        /// </summary>
        public List<UserCapPair> allUserInfo = new List<UserCapPair>();

        private IHook usersHook;

        public PeerPropertiesRequestSystem(ISessionCommunication comm, PropertySetManager propertiesRoot, PeerPropertiesOptions options)
        {
            this.comm = comm;
            this.propertiesRoot = propertiesRoot;
            this.options = options;
            // Routes user arrivals to UserPresent and departures to UserLeft. The returned hook is
            // kept so that Dispose can unbind it.
            usersHook = comm.ConnectedUsers.BindAll(UserPresent, UserLeft);
            comm.PeerRequestEvent += CommOnPeerRequestEvent;
            // Replies that arrive in the first three seconds are only collected; the best peer is
            // picked once after the delay, so an early Passive-only reply cannot win before a
            // better one arrives. The check resumes on the constructing (scheduler) thread, the one
            // that the replies and departures change allUserInfo on.
            _ = new Func<Task>(async () =>
            {
                await Task.Delay(3000);
                DoCheckUsersList();
                stillInitializing = false;
            })();
        }

        /// <summary>
        /// True until the delayed first check has run. While it is true, replies are only stored
        /// and do not trigger a pick.
        /// </summary>
        private bool stillInitializing = true;

        /// <summary>
        /// Does nothing while a connection exists. Otherwise it scores the stored replies with
        /// EagerPeerConnectionScore against a minimum of 0 and connects to the result. If nothing
        /// qualifies, no connection is made, and a later reply or departure runs the check again.
        /// </summary>
        private void DoCheckUsersList()
        {
            if (this.liveConnection.Value != null) return;

            var best = this.allUserInfo.FindBestWithMinimum(0f, EagerPeerConnectionScore);
            if(best != null)
            {
                DoConnectToPeer(best.connectionId);
            }
        }

        /// <summary>
        /// Only capability replies are handled here. After the initial delay, each new reply while
        /// unconnected triggers a fresh pick.
        /// </summary>
        private void CommOnPeerRequestEvent(string fromConnectionId, UserToUserMessage msg)
        {
            if(msg?.V1?.ResponseLivePropertyCapabilities?.V1 != null)
            {
                this.allUserInfo.Add(new UserCapPair(fromConnectionId, msg.V1.ResponseLivePropertyCapabilities.V1.Capability)) ;

                if (!stillInitializing && this.liveConnection.Value == null)
                    DoCheckUsersList();
            }
        }

        /// <summary>
        /// Drops every stored reply from the departing connection so it cannot be picked again.
        /// Only when that connection was the active peer is the connection disposed and cleared,
        /// followed by a new pick from the remaining replies.
        /// </summary>
        private void UserLeft(ISessionCommunicationRemoteUser ru)
        {
            this.allUserInfo.RemoveAll(c => c.connectionId == ru.ConnectionId);

            if(liveConnection.Value?.ConnectionId == ru.ConnectionId)
            {
                liveConnection.Value?.Dispose();
                liveConnection.Value = null;

                DoCheckUsersList();
            }

        }

        private void UserPresent(ISessionCommunicationRemoteUser obj)
        {
            RequestUserCapabilities(obj.ConnectionId);
        }

        /// <summary>
        /// Returns 1 for Eager and 2 for RestrictedPermissiveRead when the peer's user id equals
        /// the local user's. Every other case returns -1, including Passive, None and a restricted
        /// peer belonging to another user.
        /// </summary>
        private float EagerPeerConnectionScore(UserCapPair o)
        {
            //Prefer eager peers.
            if (o.cap == LivePropertyCapabilityEnum.Eager)
                return 1f;

            //Restricted is only eligibl if is same user.
            if (o.cap == LivePropertyCapabilityEnum.RestrictedPermissiveRead)
            {
                if (comm.FindUserByConnectionId(o.connectionId)?.Id == comm.LocalCommUser.Value?.Id)
                    return 2f;
            }

            //Dont connect to.
            return -1f;
        }

        /// <summary>
        /// Returns at once if already connected to this connection. Otherwise the first stored
        /// reply for the connection decides: a missing reply or None throws ApplicationException,
        /// the two restricted modes connect only when the user ids match, Passive and Eager always
        /// connect, and any other value throws NotImplementedException.
        /// </summary>
        public void ConnectToPeerIfAvailable(string connectionId)
        {
            if(this.liveConnection.Value != null && this.liveConnection.Value.ConnectionId == connectionId)
                return;

            var maybeUser = this.allUserInfo.FirstOrDefault(u => u.connectionId == connectionId);

            if (maybeUser == null)
                throw new ApplicationException($"User with connectionid {connectionId} not found");

            if (maybeUser.cap == LivePropertyCapabilityEnum.None)
                throw new ApplicationException($"User with connectionid {connectionId} does not support property connections");

            
            if (maybeUser.cap == LivePropertyCapabilityEnum.RestrictedNonPermissiveReadWrite ||
                maybeUser.cap == LivePropertyCapabilityEnum.RestrictedPermissiveRead)
            {
                var user = comm.FindUserByConnectionId(connectionId);

                if (user?.Id != comm.LocalCommUser.Value?.Id)
                    throw new ApplicationException($"User with connectionid {connectionId} is in restricted mode will only allow connections from the same user.");

                DoConnectToPeer(connectionId);
                return;
            }
            else if (maybeUser.cap == LivePropertyCapabilityEnum.Passive ||
                     maybeUser.cap == LivePropertyCapabilityEnum.Eager)
            {
                DoConnectToPeer(connectionId);
                return;
            }

            throw new NotImplementedException($"Unknown user property connection capabilities {maybeUser.cap}");

        }

        /// <summary>
        /// Disposes the current connection before building the new one, so two connections never
        /// remain live. The new connection receives the same comm, property root and options.
        /// </summary>
        void DoConnectToPeer(string connectionId)
        {
            this.liveConnection.Value?.Dispose();
            this.liveConnection.Value = new PeerPropertiesRequestConnection(
                comm,
                propertiesRoot,
                connectionId,
                options);
        }

        /// <summary>
        /// Sends an empty capability request to one connection. The answer arrives through
        /// CommOnPeerRequestEvent.
        /// </summary>
        void RequestUserCapabilities(string connectionId)
        {
            comm.SendPeerMessage(
            new UserToUserMessage()
            {
                V1 = new UserToUserMessage.Types.V1()
                {
                    RequestLivePropertyCapabilities = new RequestLivePropertyCapabilities()
                    {
                        V1 = new RequestLivePropertyCapabilities.Types.V1()
                        {
                            
                        }
                    }
                }
            }, connectionId);
        }



        public void Dispose()
        {
            // Detached and emptied, so no later reply, departure or the delayed first check
            // connects again.
            usersHook.Dispose();
            comm.PeerRequestEvent -= CommOnPeerRequestEvent;
            allUserInfo.Clear();
            liveConnection.Value?.Dispose();
            liveConnection.Value = null;
        }
    }
}
