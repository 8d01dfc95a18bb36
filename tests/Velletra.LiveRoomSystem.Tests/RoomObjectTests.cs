/*
 * Tests how creation and removal ops added to the room journal turn into live room objects in the
 * ObjectManager, filed under per-kind dictionaries of ObjectManager.Objects. RecordingEngine's
 * call log shows which transforms were made and which ids were disposed. GatedNotify holds every
 * object lookup on a gate, so a test can remove, replace or dispose objects while their builds are
 * still waiting. The last test checks chat view models and the ChatStreamView built from chat
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Velletra.Base.Settings;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.Gen;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers;
using Velletra.LiveRoomSystem.Views;
using Xunit;

namespace Velletra.LiveRoomSystem.Tests
{
    public class RoomObjectTests
    {
        /// <summary>
        /// Finds the key by enumerating the pairs.
        /// </summary>
        internal static bool Has<T>(IReadonlyNotifyDictionary<string, T> d, string key) => d.Any(kv => kv.Key == key);

        internal static ContentIdType Id(string contentId) => new ContentIdType { ContentId = contentId };

        /// <summary>
        /// Returns a mutation that makes the op a chat entry; the tests expect type 0 to be filed
        /// as a chat and type 1 as a transcription. Timestamp.FromDateTime accepts only UTC
        /// DateTime values, so callers pass times based on DateTime.UtcNow.
        /// </summary>
        private static Action<CreateObjectOp> Chat(int type, string creator, string text, DateTime created) =>
            op => op.ChatEntry = new ChatEntryType
            {
                ChatType = type, CreatorId = creator, ChatText = text, TimeCreated = Timestamp.FromDateTime(created)
            };

        [Fact]
        public async Task Creation_ops_become_room_objects_listed_by_kind_and_removal_disposes_them()
        {
            using var room = new TestRoom();
            // Notify objects are registered before the ops so that asset and content ids resolve
            // to a category. tex, holo and script each land in a different dictionary according to
            // that category.
            room.Notify.AddObject("tex", ObjectCategoryEnum.HoloWorldAssetCategory, "t.png");
            room.Notify.AddObject("holo", ObjectCategoryEnum.HoloWorldContentCategory, "h.holo");
            room.Notify.AddObject("script", ObjectCategoryEnum.HoloWorldScriptCategory, "s.js");
            var now = DateTime.UtcNow;
            room.Create("/objects/wb", op => op.Whiteboard = new WhiteboardType());
            room.Create("/objects/ar", op => op.ArTracker = Id("tracker"));
            room.Create("/objects/tex", op => op.Asset = Id("tex"));
            room.Create("/objects/holo", op => op.ContentId = Id("holo"));
            room.Create("/objects/script", op => op.ContentId = Id("script"));
            room.Create("/objects/chat", Chat(0, "ann", "hi", now));
            room.Create("/objects/talk", Chat(1, "ann", "spoken", now));
            var engine = new RecordingEngine();
            var rs = await room.Join("ann", new RoomSystemOptions { LoadObjectsArTrackers = true }, engine);
            var objs = rs.ObjectManager.Objects;

            // Seven creation ops give seven live objects; the category-based dictionaries are also
            // waited for, since they are filled after the notify lookups.
            await room.Eventually(() => rs.ObjectManager.LiveObjectsInRoom.Count() == 7 && Has(objs.TextureAssets, "/objects/tex")
                && Has(objs.HoloContents, "/objects/holo") && Has(objs.ScriptContents, "/objects/script"));
            await room.OnScheduler(() =>
            {
                Assert.True(Has(objs.Whiteboards, "/objects/wb"));
                Assert.True(Has(objs.ArTrackers, "/objects/ar"));
                // Only the type-0 chat is listed as a chat, and only the type-1 one as a
                // transcription.
                Assert.Equal(new[] { "/objects/chat" }, objs.Chats.Select(kv => kv.Key));
                Assert.Equal(new[] { "/objects/talk" }, objs.Transcriptions.Select(kv => kv.Key));
            });
            // The whiteboard asks the engine for a transform named after its path.
            Assert.Contains("Transform /objects/wb", engine.Calls);

            room.Server.AddJournalEntry(TestRoom.RoomId, new JournalEntry { RemoveObject = new RemoveObjectOp { Path = "/objects/wb" } });
            room.Server.AddJournalEntry(TestRoom.RoomId, new JournalEntry { RemoveObject = new RemoveObjectOp { Path = "/objects/script" } });
            room.Server.AddJournalEntry(TestRoom.RoomId, new JournalEntry { RemoveObject = new RemoveObjectOp { Path = "/objects/tex" } });
            // Three removals leave four of the seven objects.
            await room.Eventually(() => rs.ObjectManager.LiveObjectsInRoom.Count() == 4);
            await room.OnScheduler(() =>
            {
                Assert.False(Has(objs.Whiteboards, "/objects/wb"));
                Assert.False(Has(objs.ScriptContents, "/objects/script"));
                Assert.False(Has(objs.TextureAssets, "/objects/tex"));
            });
            // Removing the whiteboard also disposes its engine id.
            Assert.Contains("Dispose /objects/wb", engine.Calls);
        }

        /// <summary>Notify data whose object lookups wait for the gate, so builds can be held in flight.</summary>
        private class GatedNotify : INotifyCommunicationData, INotifySubsystem<INotifyDataObject>
        {
            /// <summary>
            /// Notify data that answers rooms and users, and answers the held object lookups once
            /// the gate opens.
            /// </summary>
            private readonly InMemoryNotifyData inner;
            /// <summary>
            /// Public and replaceable so a test can re-arm it. RunContinuationsAsynchronously keeps
            /// SetResult from running the held lookups on the test's own thread inside that call.
            /// </summary>
            public TaskCompletionSource Gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            public GatedNotify(InMemoryNotifyData inner) { this.inner = inner; }
            /// <summary>
            /// Returns itself so object lookups go through the gated method, while rooms and users
            /// pass straight to the inner data.
            /// </summary>
            public INotifySubsystem<INotifyDataObject> ObjectsSystem => this;
            public INotifySubsystem<INotifyDataRoom> RoomsSystem => inner.RoomsSystem;
            public INotifyUsersSystem UsersSystem => inner.UsersSystem;

            public async Task<INotifyDataObject> StartListeningSpecificAsync(string id)
            {
                // Every object lookup waits here until the test completes the gate.
                await Gate.Task;
                return await inner.ObjectsSystem.StartListeningSpecificAsync(id);
            }
        }

        /// <summary>
        /// Checks three ways a build can become stale while its notify lookup is held: the object
        /// is removed, a newer op replaces it, or the manager is disposed.
        /// </summary>
        [Fact]
        public async Task Builds_still_running_at_a_removal_a_newer_op_or_dispose_leave_no_stale_object()
        {
            using var room = new TestRoom();
            var notify = new GatedNotify(room.Notify);
            var engine = new RecordingEngine();
            // Built and connected by hand because Join has no parameter for custom notify data.
            var rs = room.Build(engine: engine, notify: notify);
            await room.OnScheduler(() => rs.InitializeConnection(new RestApiEndpoint(room.Prefix, "ann"), TestRoom.RoomId));
            await rs.AwaitJournalProcessed().WaitAsync(TimeSpan.FromSeconds(10));
            int Calls(string call) => engine.Calls.Count(c => c == call);

            room.Create("/objects/a", op => op.ContentId = Id("a"));
            room.Create("/objects/b", op => op.ContentId = Id("b"));
            // The transform for b is made while b's lookup is held, so this marks the first build
            // as in flight.
            await room.Eventually(() => Calls("Transform /objects/b") == 1);
            // With both builds held, a is removed and b is re-created with content b2, which gives
            // b a second build.
            room.Server.AddJournalEntry(TestRoom.RoomId, new JournalEntry { RemoveObject = new RemoveObjectOp { Path = "/objects/a" } });
            room.Create("/objects/b", op => op.ContentId = Id("b2"));
            await room.Eventually(() => Calls("Transform /objects/b") == 2);
            // Opening the gate lets all three held lookups finish.
            notify.Gate.SetResult();
            // The stale builds are each disposed once: a's after its removal, and b's first build
            // after the newer op.
            await room.Eventually(() => Calls("Dispose /objects/a") == 1 && Calls("Dispose /objects/b") == 1);
            await rs.ObjectManager.AwaitRoomObjectsLoaded();
            await room.OnScheduler(() =>
            {
                // Only b remains, and its contentId comes from the newer op.
                Assert.Equal(new[] { "/objects/b" }, rs.ObjectManager.LiveObjectsInRoom.Select(kv => kv.Key.ToString()));
                Assert.Equal("b2", rs.PropertiesRoot.SearchForStringProperty(new PropertyId("/objects/b/contentId")).Current.Value.Value);
            });

            // A fresh gate holds the next build for the dispose case.
            notify.Gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            room.Create("/objects/c", op => op.ContentId = Id("c"));
            await room.Eventually(() => Calls("Transform /objects/c") == 1);
            // The manager is disposed while c's lookup is still held.
            await room.OnScheduler(() => rs.ObjectManager.Dispose());
            notify.Gate.SetResult();
            // c's build finishes after the dispose and is disposed rather than kept.
            await room.Eventually(() => Calls("Dispose /objects/c") == 1);
            await room.OnScheduler(() => Assert.DoesNotContain(rs.ObjectManager.LiveObjectsInRoom, kv => kv.Key.ToString() == "/objects/c"));
        }

        /// <summary>
        /// Re-creating a path with another kind is expected to move it to the new kind's dictionary
        /// while keeping the same live object.
        /// </summary>
        [Fact]
        public async Task Changed_kind_swaps_the_type_manager_on_the_same_object()
        {
            using var room = new TestRoom();
            room.Create("/objects/x", op => op.ArTracker = Id("tracker"));
            room.Create("/objects/c", Chat(0, "ann", "typed", DateTime.UtcNow));
            var rs = await room.Join("ann");
            var objs = rs.ObjectManager.Objects;
            await room.Eventually(() => Has(objs.ArTrackers, "/objects/x") && Has(objs.Chats, "/objects/c"));
            // Kept so Assert.Same can check that the object instance survives the kind change.
            var before = await room.OnScheduler(() => rs.ObjectManager.LiveObjectsInRoom.First(kv => kv.Key.ToString() == "/objects/x").Value);

            room.Create("/objects/x", op => op.Whiteboard = new WhiteboardType());
            // Changing a chat from type 0 to type 1 moves it from Chats to Transcriptions.
            room.Create("/objects/c", Chat(1, "ann", "spoken", DateTime.UtcNow));

            await room.Eventually(() => Has(objs.Whiteboards, "/objects/x") && Has(objs.Transcriptions, "/objects/c"));
            await room.OnScheduler(() =>
            {
                Assert.False(Has(objs.ArTrackers, "/objects/x"));
                Assert.False(Has(objs.Chats, "/objects/c"));
                Assert.Same(before, rs.ObjectManager.LiveObjectsInRoom.First(kv => kv.Key.ToString() == "/objects/x").Value);
                // The objecttype property follows the new kind.
                Assert.Equal("whiteboard", rs.PropertiesRoot.SearchForStringProperty(new PropertyId("/objects/x/objecttype")).Current.Value.Value);
            });
        }

        /// <summary>
        /// Checks chat view models for creator, time, completeness and translation. Also checks
        /// that the chat stream orders messages by creation time and leaves out messages that
        /// aren't complete.
        /// </summary>
        [Fact]
        public async Task Chats_give_view_models_and_a_stream_ordered_by_creation_time_without_unfinished_messages()
        {
            using var room = new TestRoom();
            // Ann's profile supplies the creator name and picture that her chat view should show.
            room.Notify.AddUser("ann", "Ann Lee", "http://pic/ann");
            var t0 = DateTime.UtcNow;
            // Creation times run opposite to journal order: c3 at t0, c2 at t0 + 1 s, c1 at t0 + 2
            // s.
            room.Create("/objects/c1", Chat(0, "ann", "hello", t0.AddSeconds(2)));
            room.Create("/objects/c2", Chat(1, "bob", "typing…", t0.AddSeconds(1)));
            room.Create("/objects/c3", Chat(0, "bob", "first", t0));
            // German is the translation language, and the view's translation then comes from the
            // text-de property.
            var rs = await room.Join("ann", new RoomSystemOptions { TranslationLanguage = new Setting<string>("de") });
            var objs = rs.ObjectManager.Objects;
            await room.Eventually(() => objs.Chats.Count() == 2 && objs.Transcriptions.Count() == 1);
            var stream = await room.OnScheduler(() => new ChatStreamView(rs, new ChatStreamViewOptions()));
            var c1 = await room.OnScheduler(() => objs.Chats.First(kv => kv.Key == "/objects/c1").Value.View);

            // Waits until the view has resolved ann as the local user before checking its values.
            await room.Eventually(() => c1.CreatorIsLocalUser.Value);
            await room.OnScheduler(() =>
            {
                // c3 comes before c1 by creation time, and the unfinished transcription c2 is left
                // out.
                Assert.Equal(new[] { "first", "hello" }, stream.Messages.Select(m => m.TextSource.Value));
                Assert.Equal(("ann", "Ann Lee", "http://pic/ann"), (c1.CreatorId.Value, c1.CreatorName.Value, c1.CreatorProfilePicUrl.Value));
                Assert.Equal(t0.AddSeconds(2), c1.CreateTime.Value);
                Assert.True(c1.MessageComplete.Value);
                Assert.False(objs.Transcriptions.Single().Value.View.MessageComplete.Value);
                // No translation exists until text-de is written.
                Assert.Null(c1.CurrentLanguageTranslatedText.Value.text);
                // Writing a JSON value with the source text and its translation under text-de
                // gives the view a German translation, which the test expects to be up to date.
                rs.PropertiesRoot.SearchForContainer(new PropertyId("/objects/c1")).GetJsonProperty("text-de").UpdateValue("tr", 1,
                    new ConstGenerator<JsonObject>(new JsonObject { ["src"] = "hello", ["translation"] = "hallo" }));
                var de = c1.CurrentLanguageTranslatedText.Value;
                Assert.Equal(("de", "hallo", true), (de.language, de.text, de.isUpToDate));
            });

            // Re-creating c2 with new text, still as type 1, is expected to bring it into the
            // stream at its creation time, between first and hello.
            room.Create("/objects/c2", Chat(1, "bob", "typing done", t0.AddSeconds(1)));
            await room.Eventually(() => stream.Messages.Count() == 3);
            await room.OnScheduler(() => Assert.Equal(new[] { "first", "typing done", "hello" }, stream.Messages.Select(m => m.TextSource.Value)));
        }
    }
}
