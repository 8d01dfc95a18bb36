/*
 * Tests how the room journal reaches the property tree and object manager: the initial load, live
 * operations, transients and clears, the on-disk journal cache reused across joins, and operations
 * arriving while the load is held up. Update builds a constant string property update, and Value
 * reads a string property back by container path and name. JoinWithCache connects a fresh room
 * system with a cache folder and records the entry count of each continued journal section. Cache
 * tests join twice on one folder, so the second join starts from what the first wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.Content;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Xunit;

namespace Velletra.LiveRoomSystem.Tests
{
    public class JournalTests
    {
        /// <summary>
        /// The path's last segment is the property name inside its container, so Update("/j/p0",
        /// ...) is read back by Value(rs, "/j", "p0").
        /// </summary>
        private static JournalEntry Update(string path, string value) => new JournalEntry
        {
            PropertyUpdate = new PropertyUpdateOp { PropertyPath = path, Value = new AnyPropertyValue { String = new StringPropertyValue { Constant = value } } }
        };

        /// <summary>
        /// Returns null when the property is unset, which the clear and flush tests rely on.
        /// </summary>
        private static string Value(RoomSystem rs, string container, string name) =>
            rs.PropertiesRoot.SearchForContainer(new PropertyId(container)).GetString(name);

        /// <summary>
        /// Keys are sorted and read on the scheduler thread so the comparison is stable.
        /// </summary>
        private static Task<string[]> Whiteboards(TestRoom room, RoomSystem rs) =>
            room.OnScheduler(() => rs.ObjectManager.Objects.Whiteboards.Select(kv => kv.Key).OrderBy(k => k).ToArray());

        [Fact]
        public async Task Loads_the_journal_sections_into_properties_and_objects()
        {
            using var room = new TestRoom();
            room.Create("/wb1", op => op.Whiteboard = new WhiteboardType());
            for (int i = 0; i < 5; i++)
            {
                // Five updates on distinct paths, all in the journal before the client joins, so
                // they arrive with the initial load.
                room.Server.AddJournalEntry(TestRoom.RoomId, Update($"/j/p{i}", "v" + i));
            }

            var rs = await room.Join("ann");
            await room.Await(rs.ObjectManager.AwaitRoomObjectsLoaded);
            Assert.Equal(new[] { "v0", "v1", "v2", "v3", "v4" }, await room.OnScheduler(() => Enumerable.Range(0, 5).Select(i => Value(rs, "/j", "p" + i)).ToArray()));
            Assert.Equal(new[] { "/wb1" }, await Whiteboards(room, rs));
        }

        [Fact]
        public async Task Live_operations_transients_and_clears_reach_the_journal_and_objects()
        {
            using var room = new TestRoom();
            var rs = await room.Join("ann");
            room.Server.AddJournalEntry(TestRoom.RoomId, Update("/live/a", "op"));
            room.Create("/wb1", op => op.Whiteboard = new WhiteboardType());
            room.Server.SendTransient(TestRoom.RoomId, new TransientEntry { PropertyUpdate = Update("/live/t", "tr").PropertyUpdate });
            // The journal op, the transient and the whiteboard are awaited together because they
            // arrive independently.
            await room.Eventually(() => Value(rs, "/live", "a") == "op" && Value(rs, "/live", "t") == "tr"
                && rs.ObjectManager.Objects.Whiteboards.Any());

            room.Server.ClearJournal(TestRoom.RoomId);
            // Clearing the journal removes journal-backed state: the live objects and /live/a
            // disappear.
            await room.Eventually(() => !rs.ObjectManager.LiveObjectsInRoom.Any() && Value(rs, "/live", "a") == null);
            // The whiteboard created through the journal is gone too.
            Assert.Empty(await Whiteboards(room, rs));
            // The transient survives the clear because it was never a journal entry.
            Assert.Equal("tr", await room.OnScheduler(() => Value(rs, "/live", "t")));
        }

        private static async Task<(RoomSystem, List<int>)> JoinWithCache(TestRoom room, string folder)
        {
            var rs = room.Build(cache: new ServerContentCacheManager(folder));
            var sections = new List<int>();
            await room.OnScheduler(() =>
            {
                // Subscribed before InitializeConnection so no section is missed; the summed
                // counts give how many entries the server sent.
                rs.Comm.ContinueReceiveJournalEvent += e => sections.Add(e.partialJournal.Entries.Count);
                rs.InitializeConnection(new RestApiEndpoint(room.Prefix, "ann"), TestRoom.RoomId);
            });
            await room.Await(rs.AwaitJournalProcessed);
            Assert.Equal(RoomSystemStatusEnum.Live, rs.SystemStatus.Value.Status);
            // The cache is written after processing, so this polls until the cache key has an
            // ident for the next join to use.
            await room.Eventually(() => Cache(rs).LookupCachedIdentAndTimestampForCacheKey(rs.journalCacheKey) != null);
            return (rs, sections);
        }

        private static JournalCache Cache(RoomSystem rs) => rs.Environment.ServerContentManager.JournalCache;

        private static string[] CachedIds(RoomSystem rs) => Cache(rs).ReadJournalCache(rs.journalCacheKey).Entries.Select(e => e.Id).ToArray();

        [Fact]
        public async Task A_matching_cache_is_used_and_only_changes_are_sent()
        {
            using var room = new TestRoom();
            var folder = TestRoom.TempFolder();
            room.Server.AddJournalEntry(TestRoom.RoomId, Update("/c/a", "1"));
            room.Server.AddJournalEntry(TestRoom.RoomId, Update("/c/b", "2"));
            var (first, firstSections) = await JoinWithCache(room, folder);
            // Without a cache both entries come from the server.
            Assert.Equal(2, firstSections.Sum());

            room.Server.AddJournalEntry(TestRoom.RoomId, Update("/c/b", "3"));
            var (second, sections) = await JoinWithCache(room, folder);
            // The second join offers the ident the first wrote, and only the one new entry is
            // sent, yet both values resolve and the cache then holds all three entries.
            Assert.Equal(first.writeCacheIdent, second.CacheIncludedJournalRequestInfo.CacheIdent);
            Assert.Equal(1, sections.Sum());
            Assert.Equal(new[] { "1", "3" }, await room.OnScheduler(() => new[] { Value(second, "/c", "a"), Value(second, "/c", "b") }));
            Assert.Equal(3, CachedIds(second).Length);
        }

        [Fact]
        public async Task A_cache_with_another_ident_is_flushed_and_rebuilt()
        {
            using var room = new TestRoom();
            var folder = TestRoom.TempFolder();
            room.Server.AddJournalEntry(TestRoom.RoomId, Update("/c/a", "1"));
            var (first, _) = await JoinWithCache(room, folder);

            // Clearing and adding entry d leaves the server journal at odds with the cached one.
            room.Server.ClearJournal(TestRoom.RoomId);
            var d = room.Server.AddJournalEntry(TestRoom.RoomId, Update("/c/d", "4"));
            var (second, _) = await JoinWithCache(room, folder);
            // The second join still offers the old ident but receives a new one to write, so the
            // old cache is discarded.
            Assert.Equal(first.writeCacheIdent, second.CacheIncludedJournalRequestInfo.CacheIdent);
            Assert.NotEqual(first.writeCacheIdent, second.writeCacheIdent);
            Assert.Equal(new[] { null, "4" }, await room.OnScheduler(() => new[] { Value(second, "/c", "a"), Value(second, "/c", "d") }));
            // Entry a is gone from both the properties and the cache, which now holds only d.
            Assert.Equal(new[] { d.Id }, CachedIds(second));
            Assert.Equal(second.writeCacheIdent, Cache(second).LookupCachedIdentAndTimestampForCacheKey(second.journalCacheKey).Item1);
        }

        [Fact]
        public async Task Removals_prune_the_cached_entries()
        {
            using var room = new TestRoom();
            var folder = TestRoom.TempFolder();
            var a = room.Create("/wbA", op => op.Whiteboard = new WhiteboardType());
            room.Create("/wbB", op => op.Whiteboard = new WhiteboardType());
            await JoinWithCache(room, folder);

            // Removing wbA's creating entry after the first join means the cache holds an entry
            // the server no longer has.
            room.Server.RemoveJournalEntry(TestRoom.RoomId, a.Id);
            var (second, sections) = await JoinWithCache(room, folder);
            // No entries arrive in sections, yet wbA is missing and pruned from the cache, so the
            // removal is applied without resending data.
            Assert.Equal(0, sections.Sum());
            await room.Await(second.ObjectManager.AwaitRoomObjectsLoaded);
            Assert.Equal(new[] { "/wbB" }, await Whiteboards(room, second));
            Assert.DoesNotContain(a.Id, CachedIds(second));
        }

        [Fact]
        public async Task Operations_arriving_during_the_load_are_held_and_replayed_in_order()
        {
            using var room = new TestRoom();
            // 200 entries make the initial load span several sections.
            for (int i = 0; i < 200; i++)
            {
                room.Server.AddJournalEntry(TestRoom.RoomId, Update("/load/x", "j" + i));
            }
            var socket = new CountingSocket();
            // The environment is built by hand so the socket factory can return the
            // CountingSocket.
            var env = new RoomSystemEnvironment { Scheduler = room.Scheduler, NotifySystem = room.Notify, EngineConnector = new RecordingEngine() };
            var rs = await room.OnScheduler(() => new RoomSystem(null, env, null, () => socket, journalRequestInfo: null));
            var log = new LifecycleLog();
            int opsSeen = 0;
            (string, int) atJournal = default;
            // Samples the property value and the count of operations seen at the moment the
            // journal is received.
            log.Received = () => atJournal = (Value(rs, "/load", "x"), opsSeen);
            // Blocks the scheduler until the sections and live operations have reached the socket.
            using var gate = new ManualResetEventSlim();
            await room.OnScheduler(() =>
            {
                rs.RegisterLifecycleHook(log);
                rs.Comm.JournalOperationEvent += _ => opsSeen++;
                rs.InitializeConnection(new RestApiEndpoint(room.Prefix, "ann"), TestRoom.RoomId);
                // Holds the scheduler so the journal and the ops below queue up behind it.
                room.Scheduler.InsertTaskImmediate(() => gate.Wait(8000));
            });

            // SpinUntil polls from the test thread because OnScheduler would hang while the gate
            // holds the scheduler.
            Assert.True(SpinWait.SpinUntil(() => room.Server.GetConnectionIds(TestRoom.RoomId).Length == 1, 5000));
            // These two operations arrive while the scheduler is still held.
            room.Server.AddJournalEntry(TestRoom.RoomId, Update("/load/x", "first"));
            room.Server.AddJournalEntry(TestRoom.RoomId, Update("/load/x", "second"));
            // Welcome, begin, 3 sections (over 64 entries each, so the load yields) and 2 ops are handed on.
            Assert.True(SpinWait.SpinUntil(() => socket.Receives > 7, 5000));
            // Releasing the gate lets the queued journal and operations run.
            gate.Set();

            await room.Await(rs.AwaitJournalProcessed);
            // When the journal is received both operations have been seen but neither applied,
            // since /load/x still reads j199, the last journal entry.
            Assert.Equal(("j199", 2), atJournal);
            // Afterwards the held operations are replayed in order, so "second" overwrites
            // "first".
            Assert.Equal("second", await room.OnScheduler(() => Value(rs, "/load", "x")));
            await room.OnScheduler(() => rs.Shutdown());
        }
    }

    /// <summary>A client socket that counts ReceiveAsync calls: after n calls, n - 1 frames were handed on.</summary>
    public sealed class CountingSocket : ISessionWebsocketRaw
    {
        private readonly ClientWebSocketRaw inner = new ClientWebSocketRaw();
        private int receives;
        /// <summary>
        /// Volatile.Read lets the polling test thread see increments made on the socket's receive
        /// thread.
        /// </summary>
        public int Receives => Volatile.Read(ref receives);

        public Task ConnectAsync(Uri uri, CancellationToken cancel) => inner.ConnectAsync(uri, cancel);
        public Task SendAsync(byte[] message, CancellationToken cancel) => inner.SendAsync(message, cancel);
        public Task CloseAsync() => inner.CloseAsync();
        public void Dispose() => inner.Dispose();

        public Task<byte[]> ReceiveAsync(CancellationToken cancel)
        {
            // The increment comes before delegating, so the count includes the receive still
            // waiting for its frame.
            Interlocked.Increment(ref receives);
            return inner.ReceiveAsync(cancel);
        }
    }
}
