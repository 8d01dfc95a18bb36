// Stand-in for the product's live room server: a loopback websocket server holding rooms, users and journals for SessionCommunication clients.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Velletra.Comm.Comm.LiveApi.Wire;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.LiveJournal;

namespace Velletra.Comm.Comm.LiveApi
{
    public class RecordedTranslationRequest
    {
        public string UserId { get; init; }
        public RequestTranslation.Types.V1 Request { get; init; }
    }

    // All state sits behind one lock. Frames for a connection are queued under that lock and
    // written by the connection's own writer task, so every client sees one consistent order
    // (for instance, an operation added while a journal is being sent arrives after its last
    // section). Each socket is read on its own task.
    public sealed class StandInLiveServer : IDisposable
    {
        private const int SectionsPerJournal = 3;

        private class Room
        {
            public string Id;
            public string Name;
            public string CacheId = Guid.NewGuid().ToString("N");
            public readonly List<JournalEntry> Entries = new List<JournalEntry>();
            // Entries removed since the cache id was issued, with the time of removal.
            public readonly List<(string Id, Timestamp Time)> Removals = new List<(string, Timestamp)>();
            public readonly List<Connection> Members = new List<Connection>();
        }

        private class Connection
        {
            public string Id;
            public string UserId;
            public Room Room;
            public bool Joined;
            public WebSocket Socket;
            public readonly CancellationTokenSource Drop = new CancellationTokenSource();
            public readonly Channel<byte[]> Out = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        }

        private readonly object gate = new object();
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        private readonly Dictionary<string, Connection> connections = new Dictionary<string, Connection>();
        private readonly Dictionary<string, Dictionary<string, string>> userMetadata = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<RecordedTranslationRequest> translationRequests = new List<RecordedTranslationRequest>();
        private int connectionCounter;
        private int entryCounter;
        private DateTime lastTime = DateTime.MinValue;

        // prefix: a loopback HttpListener prefix such as "http://127.0.0.1:5123/".
        public StandInLiveServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            _ = Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            lock (gate)
            {
                foreach (var c in connections.Values)
                {
                    c.Drop.Cancel();
                }
            }
            listener.Close();
        }

        public void AddRoom(string roomId, string name)
        {
            lock (gate)
            {
                rooms[roomId] = new Room { Id = roomId, Name = name };
            }
        }

        // Stores a copy with a server id and time, sends it to the room as a live operation and
        // returns the stored copy.
        public JournalEntry AddJournalEntry(string roomId, JournalEntry entry)
        {
            lock (gate)
            {
                var room = rooms[roomId];
                var stored = entry.Clone();
                stored.Id = "e" + (++entryCounter);
                stored.Time = NextTime();
                room.Entries.Add(stored);
                Broadcast(room, new ServerEnvelope { Operation = stored });
                return stored.Clone();
            }
        }

        // Takes an entry out of the journal (not sent live). A client that comes back with the
        // room's cache ident is told of the removal.
        public void RemoveJournalEntry(string roomId, string entryId)
        {
            lock (gate)
            {
                var room = rooms[roomId];
                room.Entries.RemoveAll(e => e.Id == entryId);
                room.Removals.Add((entryId, NextTime()));
            }
        }

        // Empties the journal, issues a new cache id and tells the room.
        public void ClearJournal(string roomId)
        {
            lock (gate)
            {
                var room = rooms[roomId];
                room.Entries.Clear();
                room.Removals.Clear();
                room.CacheId = Guid.NewGuid().ToString("N");
                Broadcast(room, new ServerEnvelope { JournalClear = new WireJournalClear() });
            }
        }

        public void SendTransient(string roomId, TransientEntry transient)
        {
            lock (gate)
            {
                var sent = transient.Clone();
                sent.Time = NextTime();
                Broadcast(rooms[roomId], new ServerEnvelope { Transient = sent });
            }
        }

        public void SendGenericMessage(string roomId, GenericMessage.Types.V1.Types.Category category, string text)
        {
            lock (gate)
            {
                Broadcast(rooms[roomId], new ServerEnvelope { GenericMessage = new GenericMessage.Types.V1 { Category = category, Text = text } });
            }
        }

        // Sets one metadata entry of a user; the user's rooms are told.
        public void SetUserMetadata(string userId, string key, string value)
        {
            lock (gate)
            {
                MetadataOf(userId)[key] = value;
                foreach (var c in connections.Values.Where(c => c.UserId == userId && c.Joined))
                {
                    Broadcast(c.Room, Presence(c, true));
                }
            }
        }

        public string[] GetConnectionIds(string roomId)
        {
            lock (gate)
            {
                return rooms[roomId].Members.Select(c => c.Id).ToArray();
            }
        }

        // Breaks a client's socket off, as a network failure would.
        public void DropConnection(string connectionId)
        {
            lock (gate)
            {
                if (connections.TryGetValue(connectionId, out var c))
                {
                    c.Drop.Cancel();
                }
            }
        }

        public RecordedTranslationRequest[] TranslationRequests
        {
            get
            {
                lock (gate)
                {
                    return translationRequests.ToArray();
                }
            }
        }

        private async Task AcceptLoopAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                if (!ctx.Request.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 400;
                    ctx.Response.Close();
                    continue;
                }
                _ = Task.Run(() => ServeAsync(ctx));
            }
        }

        private async Task ServeAsync(HttpListenerContext ctx)
        {
            var conn = new Connection();
            try
            {
                conn.Socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            }
            catch (Exception)
            {
                return;
            }

            var writer = Task.Run(() => WriteLoopAsync(conn));
            try
            {
                while (true)
                {
                    var frame = await WebSocketFrames.ReceiveMessageAsync(conn.Socket, conn.Drop.Token);
                    if (frame == null)
                    {
                        break;
                    }
                    var envelope = ClientEnvelope.Parser.ParseFrom(frame);
                    lock (gate)
                    {
                        if (!Receive(conn, envelope))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A dropped or broken socket ends the connection.
            }

            lock (gate)
            {
                Leave(conn);
            }
            await writer;
            conn.Socket.Dispose();
        }

        private async Task WriteLoopAsync(Connection conn)
        {
            try
            {
                await foreach (var frame in conn.Out.Reader.ReadAllAsync())
                {
                    await conn.Socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, CancellationToken.None);
                }
                if (conn.Socket.State == WebSocketState.Open || conn.Socket.State == WebSocketState.CloseReceived)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await conn.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", timeout.Token);
                }
            }
            catch (Exception)
            {
                conn.Socket.Abort();
            }
        }

        // Under the lock. Returns false when the connection is to be closed.
        private bool Receive(Connection conn, ClientEnvelope envelope)
        {
            if (conn.Room == null)
            {
                return envelope.KindCase == ClientEnvelope.KindOneofCase.Hello && Join(conn, envelope.Hello);
            }

            switch (envelope.KindCase)
            {
                case ClientEnvelope.KindOneofCase.Peer:
                    // Routed within the room only, carrying the sender's connection id.
                    if (connections.TryGetValue(envelope.Peer.ConnectionId, out var target) && target.Room == conn.Room)
                    {
                        Send(target, new ServerEnvelope { Peer = new WirePeerMessage { ConnectionId = conn.Id, Message = envelope.Peer.Message } });
                    }
                    break;
                case ClientEnvelope.KindOneofCase.RequestTranslation:
                    translationRequests.Add(new RecordedTranslationRequest
                    {
                        UserId = conn.UserId,
                        Request = envelope.RequestTranslation
                    });
                    break;
            }
            return true;
        }

        // Under the lock: welcome, the journal, then the room learns that the user finished
        // joining and the newcomer learns the users already there.
        private bool Join(Connection conn, WireHello hello)
        {
            if (!rooms.TryGetValue(hello.SessionId, out var room))
            {
                Send(conn, new ServerEnvelope { Error = new WireError { Message = $"Unknown room '{hello.SessionId}'." } });
                return false;
            }

            conn.Id = "conn-" + (++connectionCounter);
            conn.UserId = hello.UserId;
            conn.Room = room;
            connections[conn.Id] = conn;

            Send(conn, new ServerEnvelope { Welcome = new WireWelcome { LocalUser = WireUserOf(conn) } });
            Broadcast(room, Presence(conn, false));
            var others = room.Members.ToList();
            room.Members.Add(conn);

            SendJournal(conn, room, hello.JournalRequest);

            conn.Joined = true;
            foreach (var o in others)
            {
                Send(o, Presence(conn, true));
                Send(conn, Presence(o, o.Joined));
            }
            return true;
        }

        // On a matching cache ident only entries newer than the cache time are sent, after a
        // section with the ids removed since then; otherwise the whole journal.
        private void SendJournal(Connection conn, Room room, JournalRequestInfo request)
        {
            var sentTime = NextTime();
            Send(conn, new ServerEnvelope
            {
                BeginJournal = new BeginReceiveFullJournal.Types.V1
                {
                    RoomMetadata = new RoomMetadata { V1 = new RoomMetadata.Types.V1 { Id = room.Id, Name = room.Name } },
                    SentTime = sentTime,
                    JournalCacheId = room.CacheId
                }
            });

            var entries = room.Entries;
            var cacheTime = request?.CacheTime;
            if (!string.IsNullOrEmpty(request?.CacheIdent) && request.CacheIdent == room.CacheId && cacheTime != null)
            {
                entries = entries.Where(e => e.Time.CompareTo(cacheTime) > 0).ToList();
                var removals = room.Removals.Where(r => r.Time.CompareTo(cacheTime) > 0).Select(r => r.Id).ToList();
                if (removals.Count > 0)
                {
                    var removalSection = new WireJournalSection { Section = new JournalSection() };
                    removalSection.Removals.Add(removals);
                    Send(conn, new ServerEnvelope { JournalSection = removalSection });
                }
            }

            int size = Math.Max(1, (entries.Count + SectionsPerJournal - 1) / SectionsPerJournal);
            int offset = 0;
            do
            {
                var section = new WireJournalSection { Section = new JournalSection() };
                section.Section.Entries.Add(entries.Skip(offset).Take(size));
                offset += size;
                section.IsComplete = offset >= entries.Count;
                Send(conn, new ServerEnvelope { JournalSection = section });
            }
            while (offset < entries.Count);
        }

        private void Leave(Connection conn)
        {
            conn.Out.Writer.TryComplete();
            if (conn.Id == null || !connections.Remove(conn.Id))
            {
                return;
            }
            conn.Room.Members.Remove(conn);
            Broadcast(conn.Room, new ServerEnvelope { UserLeft = new WireUserLeft { ConnectionId = conn.Id } });
        }

        private Dictionary<string, string> MetadataOf(string userId)
        {
            if (!userMetadata.TryGetValue(userId, out var md))
            {
                md = new Dictionary<string, string>();
                userMetadata[userId] = md;
            }
            return md;
        }

        private WireUser WireUserOf(Connection c)
        {
            var wu = new WireUser { UserId = c.UserId, ConnectionId = c.Id };
            wu.Metadata.Add(MetadataOf(c.UserId));
            return wu;
        }

        private ServerEnvelope Presence(Connection c, bool connected)
        {
            return new ServerEnvelope { UserPresence = new WireUserPresence { User = WireUserOf(c), Connected = connected } };
        }

        // Strictly increasing server time, so "after the cache time" is exact.
        private Timestamp NextTime()
        {
            var now = DateTime.UtcNow;
            if (now <= lastTime)
            {
                now = lastTime.AddTicks(1);
            }
            lastTime = now;
            return Timestamp.FromDateTime(now);
        }

        private void Broadcast(Room room, ServerEnvelope envelope)
        {
            var bytes = envelope.ToByteArray();
            foreach (var c in room.Members)
            {
                c.Out.Writer.TryWrite(bytes);
            }
        }

        private static void Send(Connection c, ServerEnvelope envelope)
        {
            c.Out.Writer.TryWrite(envelope.ToByteArray());
        }
    }
}
