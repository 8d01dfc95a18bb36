/*
 * TestRoom starts a StandInLiveServer on a free loopback port with one room, keeps in-memory
 * notify data and a ThreadScheduler, and builds or joins RoomSystems against them. OnScheduler
 * runs work on the scheduler thread and hands the result or exception back as a task, and
 * Eventually polls a condition through it. Dispose shuts down every system built, then the server,
 * then the scheduler. RecordingEngine answers engine requests by logging each one as a string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Velletra.Base.Graphics;
using Velletra.Base.Scheduler;
using Velletra.Comm;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.Content;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.LiveRoomSystem.GameEngineConnector;
using Xunit;

namespace Velletra.LiveRoomSystem.Tests
{
    /// <summary>
    /// One stand-in room server with one room, the in-memory notify data and a scheduler, joined by
    /// room systems the way a caller joins them.
    /// </summary>
    public sealed class TestRoom : IDisposable
    {
        public const string RoomId = "room1";
        public StandInLiveServer Server { get; }
        public InMemoryNotifyData Notify { get; } = new InMemoryNotifyData();
        public ThreadScheduler Scheduler { get; } = new ThreadScheduler();
        public string Prefix { get; }
        /// <summary>
        /// Every system Build creates; Dispose shuts each one down.
        /// </summary>
        private readonly List<RoomSystem> joined = new List<RoomSystem>();

        public TestRoom(string roomName = "Test Room")
        {
            // Sets static integration info, shared by every room system in the process, before any
            // is built.
            IntegrationInfo.Info = new ClientProvidedIntegrationInfo { AppName = "tests", AppVersion = "1" };
            // Binding port 0 makes the OS pick a free port; the probe is stopped so the server can
            // bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Server = new StandInLiveServer(Prefix);
            Server.Start();
            Server.AddRoom(RoomId, roomName);
        }

        /// <summary>
        /// The kind callback fills in which object variant the op is; the entry is added to the
        /// single room's journal and returned.
        /// </summary>
        public JournalEntry Create(string path, Action<CreateObjectOp> kind)
        {
            var op = new CreateObjectOp { Path = path };
            kind(op);
            return Server.AddJournalEntry(RoomId, new JournalEntry { CreateObject = op });
        }

        /// <summary>
        /// Unset arguments fall back to the room's notify data and a new RecordingEngine; the rest
        /// stay null.
        /// </summary>
        public RoomSystem Build(RoomSystemOptions options = null, IGameEngineConnector engine = null,
            ServerContentCacheManager cache = null, IPolicyEvaluator policy = null, LiveContextualRolesMaintainer roles = null,
            INotifyCommunicationData notify = null)
        {
            var env = new RoomSystemEnvironment
            {
                Scheduler = Scheduler, NotifySystem = notify ?? Notify, EngineConnector = engine ?? new RecordingEngine(),
                ServerContentManager = cache, PolicyEvaluator = policy, RolesMaintainer = roles
            };
            // .Result blocks until the scheduler has run the constructor, so Build must not be
            // called from the scheduler thread.
            var rs = OnScheduler(() => new RoomSystem(null, env, options, null, journalRequestInfo: null)).Result;
            // The lock guards the list against Build calls from several threads.
            lock (joined) joined.Add(rs);
            return rs;
        }

        /// <summary>Builds a room system, connects it as userId and waits for the journal.</summary>
        public async Task<RoomSystem> Join(string userId, RoomSystemOptions options = null, IGameEngineConnector engine = null,
            ServerContentCacheManager cache = null, IPolicyEvaluator policy = null, LiveContextualRolesMaintainer roles = null)
        {
            var rs = Build(options, engine, cache, policy, roles);
            // Connects on the scheduler as userId to the only room.
            await OnScheduler(() => rs.InitializeConnection(new RestApiEndpoint(Prefix, userId), RoomId));
            await rs.AwaitJournalProcessed().WaitAsync(TimeSpan.FromSeconds(10));
            // A join that didn't reach Live fails here rather than in a later wait.
            Assert.Equal(RoomSystemStatusEnum.Live, rs.SystemStatus.Value.Status);
            // Waiting for the local user lets tests read its connection id right away.
            await rs.AwaitLocalUser();
            return rs;
        }

        /// <summary>
        /// The true return only lets the action reuse the generic path.
        /// </summary>
        public Task OnScheduler(Action a) => OnScheduler(() => { a(); return true; });

        public Task<T> OnScheduler<T>(Func<T> f)
        {
            // RunContinuationsAsynchronously keeps the awaiting test code from continuing on the
            // scheduler thread.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Scheduler.InsertTaskImmediate(() =>
            {
                // An exception, such as a failed assertion inside f, is passed to the task so that
                // it fails the awaiting test.
                try { tcs.SetResult(f()); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }

        /// <summary>Waits until the condition, read on the scheduler thread, holds.</summary>
        public async Task Eventually(Func<bool> condition, int timeoutMs = 8000)
        {
            // With the default 8000 ms and 20 ms pauses, the condition is checked at most about
            // 400 times, plus the time spent on the scheduler.
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!await OnScheduler(condition))
            {
                // Fails the test once the deadline has passed and the condition is still false.
                Assert.True(DateTime.UtcNow < until, "condition not reached in time");
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Returns a unique path under the temp folder without creating it.
        /// </summary>
        public static string TempFolder() => Path.Combine(Path.GetTempPath(), "lrs-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            lock (joined)
            {
                // Each system is shut down on the scheduler, with up to 5 s allowed for each. The
                // scheduler is disposed last because these shutdowns run on it.
                foreach (var rs in joined)
                    OnScheduler(() => rs.Shutdown()).Wait(5000);
            }
            Server.Dispose();
            Scheduler.Dispose();
        }
    }

    /// <summary>An engine connector that records what it is asked to make.</summary>
    public class RecordingEngine : IGameEngineConnector
    {
        /// <summary>
        /// Each entry is a call name followed by the path or id it was for, such as "Transform
        /// /objects/wb".
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<CreateTextureRequest> Textures = new ConcurrentQueue<CreateTextureRequest>();
        public byte[] LastTextureBytes;

        public void Setup(PropertySetManager propsRoot) => Calls.Enqueue("Setup");
        public void MakeTransform(PropertySetManager props, PropertyId parent = null) => Calls.Enqueue($"Transform {props.AbsoluteId}");
        public void MakeObject(PropertySetManager props, PropertyId mesh, List<PropertyId> materials, PropertyId parent = null) => Calls.Enqueue($"Object {props.AbsoluteId}");
        public void MakeMesh(PropertySetManager props, Mesh mesh) => Calls.Enqueue($"Mesh {props.AbsoluteId}");
        public void MakeMaterial(PropertySetManager props) => Calls.Enqueue($"Material {props.AbsoluteId}");
        public void MakeLight(PropertySetManager props, PropertyId parent) => Calls.Enqueue($"Light {props.AbsoluteId}");
        public void MakeAnimationClip(PropertySetManager props, PropertyId parent, CreateAnimationClipRequest req) => Calls.Enqueue($"Animation {props.AbsoluteId}");
        public void DisposeOfPropsRoot() => Calls.Enqueue("DisposeRoot");
        public void DisposeOfId(PropertyId disp) => Calls.Enqueue($"Dispose {disp}");

        public void MakeTexture(PropertySetManager props, CreateTextureRequest texReq)
        {
            // Texture data is copied into a byte array so a test can check it; the copy reads the
            // stream from its current position to the end.
            if (texReq.Data != null)
            {
                var ms = new MemoryStream();
                texReq.Data.CopyTo(ms);
                LastTextureBytes = ms.ToArray();
            }
            Textures.Enqueue(texReq);
            Calls.Enqueue($"Texture {props.AbsoluteId}");
        }
    }
}
