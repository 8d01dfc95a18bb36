/*
 * Tests the peer-to-peer exchange of live properties between room systems joined to one TestRoom.
 * With sets how willing a responder is to answer. The asker sends capability and property-info
 * requests as peer messages built by AskCapabilities and AskInfo. Inbox collects the replies, and
 * NextInfo reads them while skipping non-info messages. Later tests drive
 * PeerPropertiesRequestSystem, which picks a peer on its own, and PeerPropertiesRequestConnection,
 * which mirrors a chosen peer's properties into the asker's PropertiesRoot. Property reads and
 * writes go through room.OnScheduler, and waits go through room.Eventually, so both run on the
 * scheduler thread.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Velletra.Base.Math;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.BoolProp;
using Velletra.Comm.Prop.ColorProp;
using Velletra.Comm.Prop.JsonProp;
using Velletra.Comm.Prop.LinkProp;
using Velletra.Comm.Prop.ScalarProp;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.TransformProp;
using Velletra.Comm.Prop.VectorProp;
using Velletra.LiveRoomSystem.Systems;
using Xunit;
using Cap = Velletra.Comm.Comm.LiveTypes.ResponseLivePropertyCapabilities.Types.V1.Types.LivePropertyCapabilityEnum;

namespace Velletra.LiveRoomSystem.Tests
{
    public class PeerPropertyTests
    {
        /// <summary>
        /// Only the permissiveness is set; every other option keeps the value RoomSystemOptions
        /// starts with.
        /// </summary>
        private static RoomSystemOptions With(Cap cap) => new RoomSystemOptions { LivePropertiesPermissiveness = cap };

        /// <summary>
        /// Connection id of the system's local user, used as the target of peer messages. Join
        /// waits for the local user, so Value is set for any joined system.
        /// </summary>
        private static string Conn(RoomSystem rs) => rs.Comm.LocalCommUser.Value.ConnectionId;

        /// <summary>
        /// Defines one property of each kind under /shared on the responder, plus /shared/sub/y so
        /// requests can be checked for recursion and exclusion. The values here are the ones
        /// SharedValues and the assertions expect to see.
        /// </summary>
        private static void DefineShared(RoomSystem rs)
        {
            var c = rs.PropertiesRoot.GetContainer("shared");
            c.DefineScalarProperty("x", 1.5, new ScalarPropertyMetadata("X", 0, 10));
            c.DefineStringProperty("s", "hi", new StringPropertyMetadata("S"));
            // The link points at /shared/x, so the mirrored value is compared against new
            // PropertyId("/shared/x").
            c.DefineLinkProperty("l", new PropertyId("/shared/x"), new LinkPropertyMetadata("L"));
            c.DefineBooleanProperty("b", true, new BooleanPropertyMetadata("B"));
            c.DefineVectorProperty("v", new Float4(1, 2, 3, 4), new VectorPropertyMetadata("V"));
            c.DefineColorProperty("c", new Color4F(0.5f, 0.25f, 1, 1), new ColorPropertyMetadata("C"));
            // Only the start translation is set, and only that translation is compared later.
            var t = new TransformComplete { startData = new TransformDataSRT { translation = new Float3(1, 2, 3) } };
            c.DefineTransformProperty("t", t, new TransformPropertyMetadata("T"));
            c.DefineJsonProperty("j", (JsonObject)JsonNode.Parse("{\"k\":1}"), new JsonPropertyMetadata("J"));
            c.GetContainer("sub").DefineScalarProperty("y", 2, new ScalarPropertyMetadata("Y"));
        }

        /// <summary>
        /// Shortcut to /shared/x, the property the polling and mirroring tests read and update.
        /// </summary>
        private static IScalarProperty X(RoomSystem rs) => rs.PropertiesRoot.GetContainer("shared").GetScalarProperty("x");

        /// <summary>
        /// Reads each /shared value in DefineShared's order so a test can compare the whole set
        /// with SequenceEqual. The transform is cut down to its translation and the JSON to its
        /// text, so equality compares values rather than instances. The ?. keeps a null value from
        /// throwing.
        /// </summary>
        private static object[] SharedValues(RoomSystem rs)
        {
            var c = rs.PropertiesRoot.GetContainer("shared");
            return new object[]
            {
                c.GetScalarProperty("x").Current.Value.Value, c.GetStringProperty("s").Current.Value.Value,
                c.GetLinkProperty("l").Current.Value.Value, c.GetBooleanProperty("b").Current.Value.Value,
                c.GetVectorProperty("v").Current.Value.Value, c.GetColorProperty("c").Current.Value.Value,
                c.GetTransformProperty("t").Current.Value.Value?.startData.translation,
                c.GetJsonProperty("j").Current.Value.Value?.ToJsonString(),
            };
        }

        /// <summary>Peer messages a room system receives, in order.</summary>
        private static async Task<ConcurrentQueue<UserToUserMessage.Types.V1>> Inbox(TestRoom room, RoomSystem rs)
        {
            // A concurrent queue, because the handler adds messages while the test reads them from
            // its own thread.
            var q = new ConcurrentQueue<UserToUserMessage.Types.V1>();
            // The handler is attached on the scheduler, and messages that arrive before this runs
            // are not captured, so each test calls Inbox before sending its requests.
            await room.OnScheduler(() => rs.Comm.PeerRequestEvent += (_, m) => q.Enqueue(m.V1));
            return q;
        }

        /// <summary>
        /// Sends a capability request from one system to the other; the reply comes back to the
        /// sender and appears in its Inbox queue.
        /// </summary>
        private static void AskCapabilities(RoomSystem from, RoomSystem to) =>
            from.Comm.SendPeerMessage(new UserToUserMessage { V1 = new UserToUserMessage.Types.V1
            {
                RequestLivePropertyCapabilities = new RequestLivePropertyCapabilities { V1 = new RequestLivePropertyCapabilities.Types.V1() }
            } }, Conn(to));

        /// <summary>
        /// Builds a property-info request. include lists node paths, exclude defaults to none, and
        /// props defaults to "*", which the first test shows returns every property of a node. id
        /// comes back as RequestId so replies can be told apart, and continuous asks the responder
        /// to keep sending replies.
        /// </summary>
        private static void AskInfo(RoomSystem from, RoomSystem to, string id, bool continuous, string[] include,
            string[] exclude = null, string[] props = null)
        {
            var req = new RequestLivePropertyInfo.Types.V1 { RequestId = id, ContinuousMode = continuous };
            req.IncludeNodes.Add(include);
            req.ExcludeNodes.Add(exclude ?? new string[0]);
            req.IncludeProperties.Add(props ?? new[] { "*" });
            from.Comm.SendPeerMessage(new UserToUserMessage { V1 = new UserToUserMessage.Types.V1
            {
                RequestLivePropertyInfo = new RequestLivePropertyInfo { V1 = req }
            } }, Conn(to));
        }

        /// <summary>
        /// Walks the reply tree from Root, taking at each step the child whose Id matches. A null
        /// reply or any missing step gives null, and an empty path gives the root itself; for
        /// example Node(r, "shared", "sub") returns the node that holds y.
        /// </summary>
        private static PropertyInfoNode Node(ResponseLivePropertyInfo.Types.V1 r, params string[] path)
        {
            var n = r?.Root;
            foreach (var id in path)
                n = n?.Children.FirstOrDefault(c => c.Id == id);
            return n;
        }

        /// <summary>
        /// Sorted so assertions don't depend on the order in which the responder lists properties.
        /// </summary>
        private static string[] PropIds(PropertyInfoNode n) => n.Properties.Select(p => p.Id).OrderBy(s => s).ToArray();

        /// <summary>
        /// Constant scalar value of one property in a node, or null when the node, the property or
        /// its scalar part is missing; ScalarIn(info, "y", "shared", "sub") gives 2 for
        /// DefineShared's tree.
        /// </summary>
        private static float? ScalarIn(ResponseLivePropertyInfo.Types.V1 r, string prop, params string[] path) =>
            Node(r, path)?.Properties.FirstOrDefault(p => p.Id == prop)?.Value?.Scalar?.Constant;

        /// <summary>
        /// Dequeues until it finds a property-info reply, dropping capability replies and other
        /// messages on the way. Messages after the match stay queued for the next call.
        /// </summary>
        private static async Task<ResponseLivePropertyInfo.Types.V1> NextInfo(TestRoom room, ConcurrentQueue<UserToUserMessage.Types.V1> q)
        {
            UserToUserMessage.Types.V1 m = null;
            await room.Eventually(() =>
            {
                while (q.TryDequeue(out m))
                    if (m?.ResponseLivePropertyInfo != null)
                        return true;
                return false;
            });
            // m holds the matched message here, because Eventually returns only once the loop has
            // returned true, and on timeout Eventually fails the test first.
            return m.ResponseLivePropertyInfo.V1;
        }

        /// <summary>
        /// Ann answers eagerly; bob asks for her capabilities and for a one-off snapshot of /shared
        /// and everything below it.
        /// </summary>
        [Fact]
        public async Task Responder_answers_capabilities_and_one_off_property_info()
        {
            using var room = new TestRoom();
            var ann = await room.Join("ann", With(Cap.Eager));
            var bob = await room.Join("bob");
            await room.OnScheduler(() => DefineShared(ann));
            var inbox = await Inbox(room, bob);
            AskCapabilities(bob, ann);
            AskInfo(bob, ann, "r1", false, new[] { "/shared/*" });
            // Waits for both replies; the capability reply is dequeued first because its request
            // was sent first.
            await room.Eventually(() => inbox.Count >= 2);
            inbox.TryDequeue(out var caps);
            Assert.Equal(Cap.Eager, caps.ResponseLivePropertyCapabilities.V1.Capability);
            var info = await NextInfo(room, inbox);
            Assert.Equal("r1", info.RequestId);
            Assert.Equal(1.5f, ScalarIn(info, "x", "shared"));
            // y sits in the child node sub, so the "*" suffix made the reply recurse.
            Assert.Equal(2f, ScalarIn(info, "y", "shared", "sub"));
            // Only the eight properties defined directly on /shared are listed here; y belongs to
            // the sub node.
            Assert.Equal(new[] { "b", "c", "j", "l", "s", "t", "v", "x" }, PropIds(Node(info, "shared")));
            // Nine metas: one for each of the eight /shared properties plus one for y.
            Assert.Equal(9, info.Metas.Count);
        }

        /// <summary>
        /// Checks how the form of the include path, the property filter and the exclude list shape
        /// the reply.
        /// </summary>
        [Fact]
        public async Task Responder_includes_recurses_and_excludes_as_asked()
        {
            using var room = new TestRoom();
            var ann = await room.Join("ann", With(Cap.Eager));
            var bob = await room.Join("bob");
            await room.OnScheduler(() =>
            {
                DefineShared(ann);
                var chat = ann.PropertiesRoot.GetContainer("shared").GetContainer("chat1");
                chat.DefineStringProperty("type", "chat", new StringPropertyMetadata("Type"));
                chat.DefineStringProperty("text", "secret", new StringPropertyMetadata("Text"));
            });
            var inbox = await Inbox(room, bob);

            // A path without "*" returns just that node with no children, and the property filter
            // keeps only x and s.
            AskInfo(bob, ann, "flat", false, new[] { "/shared" }, props: new[] { "x", "s" });
            var flat = await NextInfo(room, inbox);
            Assert.Equal(new[] { "s", "x" }, PropIds(Node(flat, "shared")));
            Assert.Empty(Node(flat, "shared").Children);

            AskInfo(bob, ann, "deep", false, new[] { "/*" }, exclude: new[] { "/users", "sub" });
            var deep = await NextInfo(room, inbox);
            Assert.NotNull(Node(deep, "shared"));
            Assert.Null(Node(deep, "shared", "sub"));
            // chat1 holds a type property of "chat" and is expected to be left out even though no
            // exclusion names it.
            Assert.Null(Node(deep, "shared", "chat1"));
            Assert.Null(Node(deep, "users"));
            Assert.Equal(1.5f, ScalarIn(deep, "x", "shared"));
        }

        /// <summary>
        /// A continuous request keeps producing replies that follow later changes, until the same
        /// request id is sent again with nothing included.
        /// </summary>
        [Fact]
        public async Task Responder_polls_continuous_requests_until_released()
        {
            using var room = new TestRoom();
            var ann = await room.Join("ann", With(Cap.Eager));
            var bob = await room.Join("bob");
            await room.OnScheduler(() => DefineShared(ann));
            var inbox = await Inbox(room, bob);
            AskInfo(bob, ann, "live", true, new[] { "/shared" });
            ResponseLivePropertyInfo.Types.V1 r;
            // Loops because a continuous request yields several replies, and any reply without the
            // wanted value is skipped.
            do r = await NextInfo(room, inbox); while (ScalarIn(r, "x", "shared") != 1.5f);
            await room.OnScheduler(() => X(ann).UpdateValue("test", 1, new ScalarGeneratorConst(7)));
            // Replies sent before the update reached the responder still carry 1.5 and are skipped
            // until 7 shows up.
            do r = await NextInfo(room, inbox); while (ScalarIn(r, "x", "shared") != 7f);

            // Sent under the same id "live" with no include nodes and every node excluded; after
            // this the test expects no reply to show the next change.
            AskInfo(bob, ann, "live", true, new string[0], exclude: new[] { "*" });
            await room.OnScheduler(() => X(ann).UpdateValue("test", 1, new ScalarGeneratorConst(8)));
            // Leaves time for any further reply to pick up the value 8 before checking.
            await Task.Delay(1500);
            // The capability reply marks a point by which earlier replies have already been
            // queued.
            AskCapabilities(bob, ann);
            await room.Eventually(() => inbox.Any(m => m?.ResponseLivePropertyCapabilities != null));
            Assert.DoesNotContain(inbox, m => ScalarIn(m?.ResponseLivePropertyInfo?.V1, "x", "shared") == 8f);
        }

        /// <summary>
        /// Each asker sends every responder a request whose id is that responder's connection id,
        /// so the ids in the replies show who answered.
        /// </summary>
        [Fact]
        public async Task Responder_refuses_property_info_for_none_and_for_other_users_when_restricted()
        {
            using var room = new TestRoom();
            var none = await room.Join("ann", With(Cap.None));
            var readOnly = await room.Join("ann", With(Cap.RestrictedPermissiveRead));
            // Expected: the None system answers no one, and each restricted system answers only
            // its own user: readOnly belongs to ann and readWrite to bob.
            var readWrite = await room.Join("bob", With(Cap.RestrictedNonPermissiveReadWrite));
            var ann = await room.Join("ann");
            var bob = await room.Join("bob");
            var annInbox = await Inbox(room, ann);
            var bobInbox = await Inbox(room, bob);
            foreach (var asker in new[] { ann, bob })
            {
                foreach (var peer in new[] { none, readOnly, readWrite })
                    AskInfo(asker, peer, Conn(peer), false, new[] { "/system" });
                // The capability answers come after any property reply.
                foreach (var peer in new[] { none, readOnly, readWrite })
                    AskCapabilities(asker, peer);
            }
            // Three capability replies per asker mean every responder has handled both of that
            // asker's request kinds.
            await room.Eventually(() => annInbox.Count(m => m.ResponseLivePropertyCapabilities != null) == 3
                                        && bobInbox.Count(m => m.ResponseLivePropertyCapabilities != null) == 3);
            // ann hears only from her own readOnly system, not from her None system or from bob's
            // readWrite one.
            Assert.Equal(new[] { Conn(readOnly) }, annInbox.Where(m => m.ResponseLivePropertyInfo != null).Select(m => m.ResponseLivePropertyInfo.V1.RequestId));
            Assert.Equal(new[] { Conn(readWrite) }, bobInbox.Where(m => m.ResponseLivePropertyInfo != null).Select(m => m.ResponseLivePropertyInfo.V1.RequestId));
        }

        /// <summary>
        /// Creates the request system on the scheduler thread. From then on it chooses a peer by
        /// itself, which the tests observe through LiveConnection.
        /// </summary>
        private static Task<PeerPropertiesRequestSystem> Requester(TestRoom room, RoomSystem rs) =>
            room.OnScheduler(() => new PeerPropertiesRequestSystem(rs.Comm, rs.PropertiesRoot,
                new PeerPropertiesOptions { assignId = "peer", assignPriority = 5 }));

        [Fact]
        public async Task Request_system_connects_to_the_eager_peer_and_mirrors_a_path()
        {
            using var room = new TestRoom();
            var ann = await room.Join("ann", With(Cap.Eager));
            var bob = await room.Join("bob");
            await room.OnScheduler(() => DefineShared(ann));
            var sys = await Requester(room, bob);
            // With ann as the only eager peer, the system is expected to connect to her without
            // being told to.
            await room.Eventually(() => sys.LiveConnection.Value != null);
            var conn = sys.LiveConnection.Value;
            Assert.Equal(Conn(ann), conn.ConnectionId);
            // RequestPath's task comes out of OnScheduler as a Task<Task>. The inner task
            // completes on the peer's reply and is awaited with a five-second limit.
            await (await room.OnScheduler(() => conn.RequestPath("p", "/shared/*"))).WaitAsync(TimeSpan.FromSeconds(5));
            await room.Eventually(() => X(bob).Current.Value.Value == 1.5
                && bob.PropertiesRoot.GetContainer("shared").GetContainer("sub").GetScalarProperty("y").Current.Value.Value == 2);
            await room.OnScheduler(() =>
            {
                sys.Dispose();
                Assert.Null(sys.LiveConnection.Value);
                // Disposing clears the connection and resets mirrored values, so x falls back to
                // 0.
                Assert.Equal(0, X(bob).Current.Value.Value);
            });
            // A capability reply after Dispose connects nothing.
            var inbox = await Inbox(room, bob);
            AskCapabilities(bob, ann);
            await room.Eventually(() => inbox.Any(m => m.ResponseLivePropertyCapabilities != null));
            Assert.Null(await room.OnScheduler(() => sys.LiveConnection.Value));
        }

        /// <summary>
        /// Ann's request system should prefer a restricted peer of her own user, then fall back to
        /// the eager peer, and never choose carl's restricted peer or dave's passive one.
        /// </summary>
        [Fact]
        public async Task Best_peer_is_same_user_restricted_then_eager_and_never_another()
        {
            using var room = new TestRoom();
            var eager = await room.Join("bob", With(Cap.Eager));
            var same = await room.Join("ann", With(Cap.RestrictedPermissiveRead));
            await room.Join("carl", With(Cap.RestrictedPermissiveRead));
            await room.Join("dave", With(Cap.Passive));
            var sys = await Requester(room, await room.Join("ann"));
            string e = Conn(eager), s = Conn(same);
            await room.Eventually(() => sys.LiveConnection.Value != null);
            Assert.Equal(s, sys.LiveConnection.Value.ConnectionId);
            // Dropping the chosen connection makes the system pick again.
            room.Server.DropConnection(s);
            await room.Eventually(() => sys.LiveConnection.Value?.ConnectionId == e);
            room.Server.DropConnection(e);
            // Two users remain known after both drops, carl and dave, so the requester's own
            // connection is not counted among them.
            await room.Eventually(() => sys.allUserInfo.Count == 2);
            // Neither remaining peer qualifies, so the connection stays null.
            Assert.Null(sys.LiveConnection.Value);
        }

        /// <summary>
        /// Manual connection throws for an unknown id, for a None peer and for another user's
        /// restricted peer. It accepts the user's own restricted peer and a passive one.
        /// </summary>
        [Fact]
        public async Task Manual_connect_refuses_unknown_none_and_other_users_restricted_peers()
        {
            using var room = new TestRoom();
            var none = await room.Join("bob", With(Cap.None));
            var other = await room.Join("carl", With(Cap.RestrictedNonPermissiveReadWrite));
            var own = await room.Join("ann", With(Cap.RestrictedNonPermissiveReadWrite));
            var passive = await room.Join("dave", With(Cap.Passive));
            var sys = await Requester(room, await room.Join("ann"));
            // Waits until all four other peers are known; the requester's own connection is not
            // among them.
            await room.Eventually(() => sys.allUserInfo.Count == 4);
            await room.OnScheduler(() =>
            {
                foreach (var id in new[] { "unknown", Conn(none), Conn(other) })
                    Assert.Throws<ApplicationException>(() => sys.ConnectToPeerIfAvailable(id));
                Assert.Null(sys.LiveConnection.Value);
                sys.ConnectToPeerIfAvailable(Conn(own));
                Assert.Equal(Conn(own), sys.LiveConnection.Value.ConnectionId);
                // Connecting to a second peer replaces the first as LiveConnection.
                sys.ConnectToPeerIfAvailable(Conn(passive));
                Assert.Equal(Conn(passive), sys.LiveConnection.Value.ConnectionId);
            });
        }

        /// <summary>
        /// Drives a request connection to ann directly. It checks a tree-and-types request, then a
        /// full request across every property kind, then that Dispose resets each kind.
        /// </summary>
        [Fact]
        public async Task Request_connection_applies_every_property_kind_and_clears_them_on_dispose()
        {
            using var room = new TestRoom();
            var ann = await room.Join("ann", With(Cap.Eager));
            var bob = await room.Join("bob");
            await room.OnScheduler(() =>
            {
                DefineShared(ann);
                var named = ann.PropertiesRoot.GetContainer("named");
                named.DefineStringProperty("name", "N1", new StringPropertyMetadata("Name"));
                named.DefineScalarProperty("other", 3, new ScalarPropertyMetadata("Other"));
            });
            var conn = await room.OnScheduler(() => new PeerPropertiesRequestConnection(bob.Comm, bob.PropertiesRoot, Conn(ann),
                new PeerPropertiesOptions { assignId = "peer", assignPriority = 5 }));
            // Taken before any request; the mirrored properties are expected to appear in this
            // container as replies arrive.
            var named = bob.PropertiesRoot.GetContainer("named");
            await room.OnScheduler(() => conn.RequestTreeAndTypes("tree"));
            await room.Eventually(() => named.GetStringProperty("name").Current.Value.Value == "N1");
            // The tree-and-types request is expected to bring only the name property, not the
            // scalar named other.
            await room.OnScheduler(() => Assert.Equal(new[] { "name" }, named.AllProperties.Select(p => p.Key)));

            await room.OnScheduler(() => conn.RequestAll("all"));
            // The order matches SharedValues: scalar, string, link, boolean, vector, color,
            // transform translation, then JSON text.
            var expected = new object[] { 1.5, "hi", new PropertyId("/shared/x"), true, new Float4(1, 2, 3, 4),
                new Color4F(0.5f, 0.25f, 1, 1), new Float3(1, 2, 3), "{\"k\":1}" };
            await room.Eventually(() => SharedValues(bob).SequenceEqual(expected));
            // The peer answers a release with an empty reply; handlers after the connection's still get it.
            var inbox = await Inbox(room, bob);
            await room.OnScheduler(() => conn.Release("all"));
            // A release reply is the one whose V1 is null.
            await room.Eventually(() => inbox.Any(m => m.ResponseLivePropertyInfo is { V1: null }));
            await room.OnScheduler(() =>
            {
                conn.Dispose();
                // After Dispose each kind falls back to an empty value: 0, null, PropertyId.Empty,
                // false, Float4.Origin, Color4F.Black, a zero translation and an empty JSON
                // object.
                Assert.Equal(new object[] { 0.0, null, PropertyId.Empty, false, Float4.Origin, Color4F.Black, new Float3(0, 0, 0), "{}" },
                    SharedValues(bob));
                Assert.Null(named.GetStringProperty("name").Current.Value.Value);
            });
        }

        [Fact]
        public async Task Request_completes_only_on_the_peers_reply_and_dispose_cancels_it()
        {
            using var room = new TestRoom();
            // Ann is set to None, so no genuine reply comes and the request stays pending unless
            // something else ends it.
            var ann = await room.Join("ann", With(Cap.None));
            var bob = await room.Join("bob");
            var conn = await room.OnScheduler(() => new PeerPropertiesRequestConnection(bob.Comm, bob.PropertiesRoot, Conn(ann),
                new PeerPropertiesOptions { assignId = "peer" }));
            var pending = await room.OnScheduler(() => conn.RequestAll("all"));
            // Replies for another instance's "all" or with a short id are not this request's.
            foreach (var id in new[] { "otherall", "al" })
                ann.Comm.SendPeerMessage(new UserToUserMessage { V1 = new UserToUserMessage.Types.V1
                {
                    ResponseLivePropertyInfo = new ResponseLivePropertyInfo { V1 = new ResponseLivePropertyInfo.Types.V1 { RequestId = id } }
                } }, Conn(bob));
            // Gives the two sent replies time to arrive before checking that the task is still
            // open.
            await Task.Delay(300);
            Assert.False(pending.IsCompleted);
            await room.OnScheduler(() => conn.Dispose());
            // Dispose ends the pending task with a cancellation.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending);
        }
    }
}
