// Stand-in for the product's session client library (Velletra.Comm.Comm.LiveApi): the client that connects a room system to the room server.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Protobuf;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;
using Velletra.Comm.Comm.LiveApi.Wire;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.LiveJournal;
using Velletra.RtcCommon;

namespace Velletra.Comm.Comm.LiveApi
{
    public interface ISessionCommunication
    {
        event Action<string> ErrorEvent;
        event Action<BeginReceiveFullJournal.Types.V1> BeginReceiveJournalEvent;
        event Action<ReceiveJournalSectionEvent> ContinueReceiveJournalEvent;
        event Action<JournalEntry> JournalOperationEvent;
        event Action<TransientEntry> TransientEvent;
        event Action JournalClearEvent;
        event Action<GenericMessage.Types.V1.Types.Category, string> GenericMessageEvent;
        event Action SocketDeadEvent;
        event Action<string, UserToUserMessage> PeerRequestEvent;

        IReadonlySetting<ISessionCommunicationLocalUser> LocalCommUser { get; }
        IReadonlyNotifyList<ISessionCommunicationRemoteUser> ConnectedUsers { get; }
        IReadonlyNotifyList<ISessionCommunicationRemoteUser> NotYetConnectedUsers { get; }
        IReadonlySetting<ConnectionStatusEnum> ServerConnectionStatus { get; }
        string SessionId { get; }

        void Initialize(RestApiEndpoint endpoint, string sessionId, JournalRequestInfo journalRequest);
        void Shutdown();
        void SendPeerMessage(UserToUserMessage message, string toConnectionId);
        void SendRequestTranslation(RequestTranslation.Types.V1 request);
        ISessionCommunicationRemoteUser FindUserByConnectionId(string connectionId);
    }

    // Reads the socket on a thread-pool task and raises every event, and changes every setting and
    // list, on the scheduler thread (status changes by Initialize and Shutdown happen on the
    // caller's thread). Sends may come from any thread: they are queued and written in order by
    // one writer task.
    public class SessionCommunication : ISessionCommunication
    {
        private readonly Func<ISessionWebsocketRaw> websocketFactory;
        private readonly IScheduler scheduler;

        private readonly Setting<ISessionCommunicationLocalUser> localCommUser = new Setting<ISessionCommunicationLocalUser>(null);
        private readonly Setting<ConnectionStatusEnum> serverConnectionStatus = new Setting<ConnectionStatusEnum>(ConnectionStatusEnum.Closed);
        private readonly NotifyList<ISessionCommunicationRemoteUser> connectedUsers = new NotifyList<ISessionCommunicationRemoteUser>();
        private readonly NotifyList<ISessionCommunicationRemoteUser> notYetConnectedUsers = new NotifyList<ISessionCommunicationRemoteUser>();
        // Connection id -> remote user, readable from any thread.
        private readonly ConcurrentDictionary<string, RemoteSessionUser> usersByConnection = new ConcurrentDictionary<string, RemoteSessionUser>();

        private readonly Channel<byte[]> outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private ISessionWebsocketRaw socket;
        private volatile Task writerTask = Task.CompletedTask;
        private volatile bool shutDown;

        public SessionCommunication(Func<ISessionWebsocketRaw> websocketFactory, IScheduler scheduler, IRtcContext rtcContext,
            UserAudioLevelAssignmentMemory audioLevelsMemory)
        {
            this.websocketFactory = websocketFactory;
            this.scheduler = scheduler;
        }

        public event Action<string> ErrorEvent;
        public event Action<BeginReceiveFullJournal.Types.V1> BeginReceiveJournalEvent;
        public event Action<ReceiveJournalSectionEvent> ContinueReceiveJournalEvent;
        public event Action<JournalEntry> JournalOperationEvent;
        public event Action<TransientEntry> TransientEvent;
        public event Action JournalClearEvent;
        public event Action<GenericMessage.Types.V1.Types.Category, string> GenericMessageEvent;
        public event Action SocketDeadEvent;
        public event Action<string, UserToUserMessage> PeerRequestEvent;

        public IReadonlySetting<ISessionCommunicationLocalUser> LocalCommUser => localCommUser;
        public IReadonlyNotifyList<ISessionCommunicationRemoteUser> ConnectedUsers => connectedUsers;
        public IReadonlyNotifyList<ISessionCommunicationRemoteUser> NotYetConnectedUsers => notYetConnectedUsers;
        public IReadonlySetting<ConnectionStatusEnum> ServerConnectionStatus => serverConnectionStatus;
        public string SessionId { get; private set; }

        public void Initialize(RestApiEndpoint endpoint, string sessionId, JournalRequestInfo journalRequest)
        {
            if (socket != null || shutDown)
            {
                throw new InvalidOperationException("A session communication connects only once.");
            }

            SessionId = sessionId;
            var hello = new WireHello
            {
                SessionId = sessionId,
                UserId = endpoint.UserId,
                JournalRequest = journalRequest ?? new JournalRequestInfo()
            };
            // The hello is queued first, so it is the first frame the writer sends.
            outgoing.Writer.TryWrite(new ClientEnvelope { Hello = hello }.ToByteArray());

            var builder = new UriBuilder(endpoint.ServerUrl);
            builder.Scheme = (builder.Scheme == "https" || builder.Scheme == "wss") ? "wss" : "ws";
            socket = websocketFactory?.Invoke() ?? new ClientWebSocketRaw();
            serverConnectionStatus.Value = ConnectionStatusEnum.Connecting;
            var uri = builder.Uri;
            _ = Task.Run(() => RunAsync(uri));
        }

        public void Shutdown()
        {
            if (shutDown)
            {
                return;
            }
            shutDown = true;
            outgoing.Writer.TryComplete();
            serverConnectionStatus.Value = ConnectionStatusEnum.Closed;
            var s = socket;
            if (s != null)
            {
                _ = Task.Run(async () =>
                {
                    // Queued messages are flushed (briefly) before the socket is closed.
                    await Task.WhenAny(writerTask, Task.Delay(1000));
                    try
                    {
                        await s.CloseAsync();
                    }
                    catch (Exception)
                    {
                    }
                    cancel.Cancel();
                    s.Dispose();
                });
            }
        }

        public void SendPeerMessage(UserToUserMessage message, string toConnectionId)
        {
            Enqueue(new ClientEnvelope { Peer = new WirePeerMessage { ConnectionId = toConnectionId, Message = message } });
        }

        public void SendRequestTranslation(RequestTranslation.Types.V1 request)
        {
            Enqueue(new ClientEnvelope { RequestTranslation = request });
        }

        public ISessionCommunicationRemoteUser FindUserByConnectionId(string connectionId)
        {
            return (connectionId != null && usersByConnection.TryGetValue(connectionId, out var u)) ? u : null;
        }

        private void Enqueue(ClientEnvelope envelope)
        {
            if (!shutDown)
            {
                outgoing.Writer.TryWrite(envelope.ToByteArray());
            }
        }

        // Runs the action on the scheduler thread unless this client was shut down meanwhile.
        private void Post(Action action)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                if (!shutDown)
                {
                    action();
                }
            });
        }

        private async Task RunAsync(Uri uri)
        {
            try
            {
                await socket.ConnectAsync(uri, cancel.Token);
            }
            catch (Exception ex)
            {
                Post(() =>
                {
                    ErrorEvent?.Invoke($"Could not connect to {uri}: {ex.Message}");
                    serverConnectionStatus.Value = ConnectionStatusEnum.Closed;
                });
                return;
            }

            Post(() => serverConnectionStatus.Value = ConnectionStatusEnum.Connected);
            writerTask = Task.Run(WriteLoopAsync);

            bool closedByServer = false;
            try
            {
                while (true)
                {
                    var frame = await socket.ReceiveAsync(cancel.Token);
                    if (frame == null)
                    {
                        closedByServer = true;
                        break;
                    }
                    var envelope = ServerEnvelope.Parser.ParseFrom(frame);
                    Post(() => Handle(envelope));
                }
            }
            catch (Exception)
            {
                // A dropped socket or a cancelled read; told apart by shutDown below.
            }

            if (!shutDown)
            {
                Post(() =>
                {
                    // A close the server asked for is no dead socket.
                    if (!closedByServer) SocketDeadEvent?.Invoke();
                    serverConnectionStatus.Value = ConnectionStatusEnum.Closed;
                });
                try
                {
                    await socket.CloseAsync();
                }
                catch (Exception)
                {
                }
            }
        }

        private async Task WriteLoopAsync()
        {
            try
            {
                await foreach (var frame in outgoing.Reader.ReadAllAsync(cancel.Token))
                {
                    await socket.SendAsync(frame, cancel.Token);
                }
            }
            catch (Exception)
            {
                // A failed send ends the connection; the read loop reports it.
                cancel.Cancel();
            }
        }

        private void Handle(ServerEnvelope envelope)
        {
            switch (envelope.KindCase)
            {
                case ServerEnvelope.KindOneofCase.Welcome:
                    var lu = envelope.Welcome.LocalUser;
                    localCommUser.Value = new LocalSessionUser(lu.UserId, lu.ConnectionId, lu.Metadata.ToDictionary(kv => kv.Key, kv => kv.Value));
                    break;
                case ServerEnvelope.KindOneofCase.UserPresence:
                    HandlePresence(envelope.UserPresence);
                    break;
                case ServerEnvelope.KindOneofCase.UserLeft:
                    if (usersByConnection.TryRemove(envelope.UserLeft.ConnectionId, out var left))
                    {
                        connectedUsers.Remove(left);
                        notYetConnectedUsers.Remove(left);
                    }
                    break;
                case ServerEnvelope.KindOneofCase.BeginJournal:
                    BeginReceiveJournalEvent?.Invoke(envelope.BeginJournal);
                    break;
                case ServerEnvelope.KindOneofCase.JournalSection:
                    ContinueReceiveJournalEvent?.Invoke(new ReceiveJournalSectionEvent
                    {
                        partialJournal = envelope.JournalSection.Section ?? new JournalSection(),
                        removals = envelope.JournalSection.Removals.ToArray(),
                        isComplete = envelope.JournalSection.IsComplete
                    });
                    break;
                case ServerEnvelope.KindOneofCase.Operation:
                    JournalOperationEvent?.Invoke(envelope.Operation);
                    break;
                case ServerEnvelope.KindOneofCase.Transient:
                    TransientEvent?.Invoke(envelope.Transient);
                    break;
                case ServerEnvelope.KindOneofCase.JournalClear:
                    JournalClearEvent?.Invoke();
                    break;
                case ServerEnvelope.KindOneofCase.GenericMessage:
                    GenericMessageEvent?.Invoke(envelope.GenericMessage.Category, envelope.GenericMessage.Text);
                    break;
                case ServerEnvelope.KindOneofCase.Peer:
                    PeerRequestEvent?.Invoke(envelope.Peer.ConnectionId, envelope.Peer.Message);
                    break;
                case ServerEnvelope.KindOneofCase.Error:
                    ErrorEvent?.Invoke(envelope.Error.Message);
                    break;
            }
        }

        // A new user goes to NotYetConnectedUsers until the server says it finished joining; a
        // known user only gets its metadata updated.
        private void HandlePresence(WireUserPresence presence)
        {
            var wu = presence.User;
            var metadata = wu.Metadata.ToDictionary(kv => kv.Key, kv => kv.Value);
            if (localCommUser.Value is LocalSessionUser local && local.ConnectionId == wu.ConnectionId)
            {
                local.User.UpdateMetadata(metadata);
                return;
            }

            if (usersByConnection.TryGetValue(wu.ConnectionId, out var known))
            {
                known.User.UpdateMetadata(metadata);
                if (presence.Connected && notYetConnectedUsers.Contains(known))
                {
                    notYetConnectedUsers.Remove(known);
                    connectedUsers.Add(known);
                }
                return;
            }

            var user = new RemoteSessionUser(wu.UserId, wu.ConnectionId, metadata);
            usersByConnection[wu.ConnectionId] = user;
            (presence.Connected ? connectedUsers : notYetConnectedUsers).Add(user);
        }
    }
}
