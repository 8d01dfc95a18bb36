/*
 * Exercises a room system's connection lifecycle against an in-process test room: joining and
 * reaching Live, the ordered status steps and lifecycle hook calls, shutdown, refusal of a second
 * connect, a dropped connection and an unknown room id. Calls into the room system mostly run
 * through room.OnScheduler so they execute on the scheduler thread, and awaits on room-system
 * tasks are started there by the Await extension at the end of the file. LifecycleLog turns each
 * hook callback into a string, so tests can compare exact call order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.RestApi;
using Xunit;

namespace Velletra.LiveRoomSystem.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public async Task Connects_and_reaches_live()
        {
            using var room = new TestRoom();
            var rs = await room.Join("ann");
            Assert.Equal("ann", rs.Comm.LocalCommUser.Value.Id);
            // Without an environment a default one is filled in.
            Assert.NotNull((await room.OnScheduler(() => new RoomSystem(null, null, null, null, journalRequestInfo: null))).NetworkImpl);
        }

        [Fact]
        public async Task Connects_through_the_statuses_with_lifecycle_hooks_and_shuts_down()
        {
            using var room = new TestRoom();
            var engine = new RecordingEngine();
            var rs = room.Build(engine: engine);
            var log = new LifecycleLog();
            var statuses = new List<RoomSystemStatusEnum>();
            await room.OnScheduler(() =>
            {
                statuses.Add(rs.SystemStatus.Value.Status);
                // The list is seeded with the current status before hooking, and the check against
                // the last entry drops repeat notifications of the same status, so only real
                // transitions are recorded.
                rs.SystemStatus.Hook(s => { if (statuses[^1] != s.Status) statuses.Add(s.Status); });
                rs.RegisterLifecycleHook(log);
                // The status hook and lifecycle hook are registered in the same scheduler callback
                // as InitializeConnection and before it, so no early transition or callback can be
                // missed.
                rs.InitializeConnection(new RestApiEndpoint(room.Prefix, "ann"), TestRoom.RoomId);
            });

            await room.Await(rs.AwaitConnected);
            await room.Await(rs.AwaitJournalProcessed);
            Assert.Equal("ann", (await rs.AwaitLocalUser()).Id);
            // The list is read on the scheduler thread because the status hook appends to it there
            // and List is not thread-safe.
            Assert.Equal(new[] { RoomSystemStatusEnum.ReadyToConnect, RoomSystemStatusEnum.Connecting,
                RoomSystemStatusEnum.ProcessingInitialState, RoomSystemStatusEnum.Live }, await room.OnScheduler(() => statuses.ToArray()));
            // On the success path the order is connect, local user info, journal begin, journal
            // received, with no Error or Closed entries.
            Assert.Equal(new[] { "Connected", "LocalUser ann", "Begin", "Journal" }, log.Calls);
            Assert.Equal("Test Room", rs.ConnectedRoom.Value.V1.Name);

            await room.OnScheduler(() => rs.Shutdown());
            // After Shutdown the local user await resolves to null, as it also does after an
            // error.
            Assert.Null(await rs.AwaitLocalUser());
            Assert.Contains("DisposeRoot", engine.Calls);
            // Removal of the server-side connection happens asynchronously, so it is polled rather
            // than asserted at once.
            await room.Eventually(() => room.Server.GetConnectionIds(TestRoom.RoomId).Length == 0);
        }

        [Fact]
        public async Task Connects_only_once_and_a_dropped_connection_stays_in_error()
        {
            using var room = new TestRoom();
            var rs = await room.Join("ann");
            var log = new LifecycleLog();
            var again = new RestApiEndpoint(room.Prefix, "ann");
            // InitializeConnection on a system that is already connected throws
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => room.OnScheduler(() => rs.InitializeConnection(again, TestRoom.RoomId)));
            // The hook is registered only after connecting, so the log holds just what follows the
            // drop.
            await room.OnScheduler(() => rs.RegisterLifecycleHook(log));

            // Single() also asserts that exactly one server connection exists for the room before
            // it is dropped.
            room.Server.DropConnection(room.Server.GetConnectionIds(TestRoom.RoomId).Single());
            await room.Eventually(() => rs.Comm.ServerConnectionStatus.Value == ConnectionStatusEnum.Closed);

            var status = await room.OnScheduler(() => rs.SystemStatus.Value);
            Assert.Equal(RoomSystemStatusEnum.Error, status.Status);
            Assert.Equal("Communications Failure", status.ErrorMessage);
            // A dropped connection produces exactly one OnError with "Communications Failure" and
            // no OnClosed call.
            Assert.Equal(new[] { "Error Communications Failure" }, log.Calls);
            Assert.Null(await rs.AwaitLocalUser());
            // Even in the Error state a new InitializeConnection is refused; reconnecting takes a
            // new RoomSystem.
            await Assert.ThrowsAsync<InvalidOperationException>(() => room.OnScheduler(() => rs.InitializeConnection(again, TestRoom.RoomId)));
        }

        [Fact]
        public async Task Unknown_room_ends_in_error()
        {
            using var room = new TestRoom();
            var rs = room.Build();
            var log = new LifecycleLog();
            await room.OnScheduler(() =>
            {
                rs.RegisterLifecycleHook(log);
                rs.InitializeConnection(new RestApiEndpoint(room.Prefix, "ann"), "nowhere");
            });

            // For an unknown room the journal-processed await still completes, so it is safe to
            // await before checking the error.
            await room.Await(rs.AwaitJournalProcessed);
            await room.Eventually(() => rs.Comm.ServerConnectionStatus.Value == ConnectionStatusEnum.Closed);
            Assert.Equal(RoomSystemStatusEnum.Error, rs.SystemStatus.Value.Status);
            Assert.Equal("Unknown room 'nowhere'.", rs.SystemStatus.Value.ErrorMessage);
            Assert.Single(log.Calls, c => c.StartsWith("Error"));
            // With an unknown room the journal is never processed, and the later socket close is
            // not reported through OnClosed.
            Assert.DoesNotContain("Begin", log.Calls);
            Assert.DoesNotContain("Closed", log.Calls);
            Assert.Null(await rs.AwaitLocalUser());
        }
    }

    /// <summary>Records lifecycle callbacks; Received runs inside OnJournalReceived.</summary>
    public class LifecycleLog : IRoomSystemLifecycleHook
    {
        /// <summary>
        /// A ConcurrentQueue lets the test enumerate Calls, which works on a snapshot, while
        /// callbacks keep enqueuing.
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        /// <summary>
        /// Invoked right after "Journal" is enqueued, so a test can sample room state at the moment
        /// the journal is received.
        /// </summary>
        public Action Received;

        public void OnConnected() => Calls.Enqueue("Connected");
        /// <summary>
        /// With a null user this records "LocalUser " followed by nothing, rather than throwing.
        /// </summary>
        public void OnLocalUserInfo(ISessionCommunicationLocalUser lu) => Calls.Enqueue("LocalUser " + lu?.Id);
        public void OnJournalBeginningProcessing() => Calls.Enqueue("Begin");
        public void OnError(string msg) => Calls.Enqueue("Error " + msg);
        public void OnClosed() => Calls.Enqueue("Closed");

        public void OnJournalReceived()
        {
            Calls.Enqueue("Journal");
            Received?.Invoke();
        }
    }

    public static class TestRoomAwait
    {
        /// <summary>Starts an await on the scheduler thread and waits for it (10 s at most).</summary>
        public static Task Await(this TestRoom room, Func<Task> start) =>
            room.OnScheduler(start).Unwrap().WaitAsync(TimeSpan.FromSeconds(10));
    }
}
