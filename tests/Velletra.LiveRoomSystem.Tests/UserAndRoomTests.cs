/*
 * Tests a room system joined through a TestRoom harness. The tests cover translation requests, the
 * local user's translation language, per-connection user properties, mirroring of control values,
 * policy-derived RTC allowances and room property setup. Each test joins one or more users and
 * then reads or changes room-system state inside room.OnScheduler. Where a server effect arrives
 * asynchronously, the test polls with room.Eventually before it asserts. The private helpers read
 * values and check property presence by path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velletra.Base.Math;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.StringProp;
using Velletra.Comm.Prop.TransformProp;
using Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers;
using Velletra.RtcCommon;
using Xunit;

namespace Velletra.LiveRoomSystem.Tests
{
    public class UserAndRoomTests
    {
        /// <summary>
        /// The local connection id is the key under /users/ for that user's property subtree, so
        /// tests build per-user paths from it.
        /// </summary>
        private static string Conn(RoomSystem rs) => rs.Comm.LocalCommUser.Value.ConnectionId;

        /// <summary>
        /// Resolves a string property by full path and unwraps its current value; tests call it
        /// only inside OnScheduler callbacks.
        /// </summary>
        private static string Str(RoomSystem rs, string path) =>
            rs.PropertiesRoot.SearchForStringProperty(new PropertyId(path)).Current.Value.Value;

        private static bool Listed(RoomSystem rs, string path)
        {
            var id = new PropertyId(path);
            // True when the container found at id.Pop() has a property keyed id.MainId(), so a
            // test can check for presence without reading a value that may not exist.
            return rs.PropertiesRoot.SearchForContainer(id.Pop()).AllProperties.Any(p => p.Key == id.MainId());
        }

        [Fact]
        public async Task Translation_request_is_sent_to_the_server()
        {
            using var room = new TestRoom();
            // The translation language is given through options, so a translation system exists
            // for this user.
            var rs = await room.Join("ann", new RoomSystemOptions { TranslationLanguage = new Setting<string>("de") });
            // The last argument is null, and the assertion below expects the server to receive
            // original language "auto".
            await room.OnScheduler(() => rs.TranslationSystem.Request(new PropertyId("/chat/c1"), "Hello", "de", null));
            // Sending is asynchronous, so the test waits until exactly one request has arrived
            // before indexing it.
            await room.Eventually(() => room.Server.TranslationRequests.Length == 1);
            var sent = room.Server.TranslationRequests[0];
            Assert.Equal(("ann", "Hello", "de", "auto"),
                (sent.UserId, sent.Request.OriginalText, sent.Request.DestinationLanguage, sent.Request.OriginalLanguage));
        }

        [Fact]
        public async Task Translation_requests_without_language_for_an_ellipsis_or_after_a_language_change_are_dropped()
        {
            using var room = new TestRoom();
            var language = new Setting<string>("de");
            var rs = await room.Join("ann", new RoomSystemOptions { TranslationLanguage = language });
            var chat = new PropertyId("/chat/c1");
            await room.OnScheduler(() =>
            {
                var t = rs.TranslationSystem;
                t.Request(chat, "first", "de", null);
                // The test expects this request to be dropped because it has no destination
                // language.
                t.Request(chat, "no language", null, null);
                // Text that is only an ellipsis with surrounding spaces is expected to be dropped.
                t.Request(chat, "  …  ", "de", null);
                // This one is queued under "de" behind "first" and must not be sent once the
                // language changes.
                t.Request(chat, "stale", "de", null);
            });
            // "first" has been sent and holds the one-at-a-time pipeline while the language changes.
            await room.OnScheduler(() =>
            {
                // The setting changes while "first" is still pending, which makes the queued "de"
                // request stale.
                language.Value = "fr";
                rs.TranslationSystem.Request(chat, "last", "fr", null);
            });
            await room.Eventually(() => room.Server.TranslationRequests.Any(r => r.Request.OriginalText == "last"));
            // Only the first and the post-change request reach the server, in that order.
            Assert.Equal(new[] { "first", "last" }, room.Server.TranslationRequests.Select(r => r.Request.OriginalText));
        }

        [Fact]
        public async Task Translation_language_follows_the_local_users_metadata()
        {
            using var room = new TestRoom();
            // Metadata is set before joining, so the option starts at "de" even though no
            // TranslationLanguage is passed.
            room.Server.SetUserMetadata("ann", "language-translated", "de");
            var rs = await room.Join("ann");
            Assert.Equal("de", await room.OnScheduler(() => rs.Options.TranslationLanguage.Value));
            // A translation system is created because the language came from metadata.
            Assert.NotNull(rs.TranslationSystem);
            // A metadata change after joining must flow into the same setting.
            room.Server.SetUserMetadata("ann", "language-translated", "fr");
            await room.Eventually(() => rs.Options.TranslationLanguage.Value == "fr");
        }

        [Fact]
        public async Task User_properties_hold_local_and_remote_users()
        {
            using var room = new TestRoom();
            var ann = await room.Join("ann");
            var bob = await room.Join("bob");
            string a = Conn(ann), b = Conn(bob);
            // Remote users appear asynchronously, so the test waits until bob's userId is listed
            // in ann's tree.
            await room.Eventually(() => Listed(ann, $"/users/{b}/userId"));
            await room.OnScheduler(() =>
            {
                Assert.Equal(a, Str(ann, "/users/localConnectionId"));
                Assert.Equal("ann", Str(ann, $"/users/{a}/userId"));
                Assert.Equal("bob", Str(ann, $"/users/{b}/userId"));
                // Besides the per-connection entries, the users container also holds "home" and
                // the local user's control/view.
                Assert.True(Listed(ann, "/users/home"));
                Assert.True(Listed(ann, $"/users/{a}/control/view"));
            });
            // Dropping bob's connection on the server must remove his entries from ann's tree.
            room.Server.DropConnection(b);
            await room.Eventually(() => !Listed(ann, $"/users/{b}/userId"));
        }

        [Fact]
        public async Task Local_user_control_values_are_mirrored_into_settings()
        {
            using var room = new TestRoom();
            var rs = await room.Join("ann");
            var control = $"/users/{Conn(rs)}/control/";
            var body = new TransformComplete();
            await room.OnScheduler(() =>
            {
                var helper = rs.UserControlValuesHelper;
                // The view value is already set right after joining.
                Assert.True(helper.ControlledView.Value.HasValue);
                // Both updates use source "test", version 1 and constant generators; the helper
                // reflects them within the same scheduler callback.
                rs.PropertiesRoot.SearchForStringProperty(new PropertyId(control + "animationState"))
                    .UpdateValue("test", 1, new StringGeneratorConst("walk"));
                rs.PropertiesRoot.SearchForTransformProperty(new PropertyId(control + "body"))
                    .UpdateValue("test", 1, TransformSetGeneratorTranslator.ToConstGenerator(body));
                Assert.Equal("walk", helper.ControlledAnimationState.Value.Value);
                // Assert.Same checks that the helper exposes the very instance that was written,
                // not an equal value.
                Assert.Same(body, helper.ControlledBody.Value.Value);
            });
        }

        [Fact]
        public async Task Policy_sets_the_local_users_rtc_allowances()
        {
            using var room = new TestRoom();
            // Maps each permission name to the roles that grant it.
            var policy = new RoleListPolicyEvaluator(new Dictionary<string, string[]>
            {
                ["space:communications:voiceInput"] = new[] { "speaker" },
                ["space:communications:cameraInput"] = new[] { "speaker" },
                ["space:communications:streamInput"] = new[] { "member" },
                ["space:communications:audioRecv"] = new[] { "member" },
                ["space:communications:videoRecv"] = new[] { "viewer" },
            });
            var roles = new LiveContextualRolesMaintainer();
            // Ann is a member in the "client" context and a speaker in the room context.
            roles.SetRolesForContext("ann", "client", "member");
            roles.SetRolesForContext("ann", TestRoom.RoomId, "speaker");
            var rs = await room.Join("ann", policy: policy, roles: roles);
            var lu = rs.Comm.LocalCommUser.Value;
            await room.OnScheduler(() =>
            {
                // Org role and room role both count.
                Assert.Equal(RtcModeEnum.AudioVideo, lu.SendAllowance.Value);
                // Voice and camera input come from "speaker", giving AudioVideo for sending. For
                // receiving, audioRecv comes from "member", but videoRecv needs "viewer", which
                // ann lacks, so only Audio is allowed.
                Assert.Equal(RtcModeEnum.Audio, lu.ReceiveAllowance.Value);
            });
        }

        [Fact]
        public async Task Room_properties_name_follows_notify_data_and_unity_app_defaults_are_defined()
        {
            using var room = new TestRoom();
            // A notify room registered before joining supplies the room name.
            var notifyRoom = room.Notify.AddRoom(TestRoom.RoomId, "Notify Name");
            var rs = await room.Join("ann", new RoomSystemOptions { SetupRoomMetadataProperties = true, SetupRoomUnityAppProperties = true });
            await room.OnScheduler(() =>
            {
                Assert.Equal("Notify Name", Str(rs, "/room/name"));
                notifyRoom.Name.Value = "Renamed";
                // A rename in the notify room shows up immediately, inside the same callback.
                Assert.Equal("Renamed", Str(rs, "/room/name"));
                var r = rs.PropertiesRoot.GetContainer("room");
                // The remaining assertions check the defaults created by
                // SetupRoomUnityAppProperties.
                Assert.False(r.GetBooleanProperty("fog").Current.Value.Value);
                Assert.Equal(new Color4F(1, 1, 1, 1), r.GetColorProperty("fogColor").Current.Value.Value);
                Assert.Equal(1, r.GetScalarProperty("fogDensity").Current.Value.Value);
                Assert.Equal(PropertyId.Empty, r.GetLinkProperty("skybox").Current.Value.Value);
                Assert.Equal(1, r.GetScalarProperty("skyboxIntensity").Current.Value.Value);
                Assert.Equal(0, r.GetScalarProperty("skyboxRotation").Current.Value.Value);
                Assert.Equal(Color4F.White, r.GetColorProperty("skyboxTint").Current.Value.Value);
            });
        }

        [Fact]
        public async Task Room_name_comes_from_metadata_without_notify_room_and_options_gate_room_properties()
        {
            // With no notify room, this metadata name is the only source for /room/name.
            using var room = new TestRoom("Meta Name");
            var ann = await room.Join("ann", new RoomSystemOptions { SetupRoomMetadataProperties = true });
            var bob = await room.Join("bob");
            await room.OnScheduler(() =>
            {
                Assert.Equal("Meta Name", Str(ann, "/room/name"));
                // The unity app option is off for ann, so no fog property exists.
                Assert.False(Listed(ann, "/room/fog"));
                // Bob's options do not enable metadata properties, so his room container has no
                // name.
                Assert.False(Listed(bob, "/room/name"));
                // A failing notify lookup (here: no notify system) falls back to the metadata name.
                new RoomMetadataProperties(bob.PropertiesRoot, bob.ConnectedRoom.Value.V1, null);
                // Building the properties directly on bob's root with a null notify argument still
                // yields the metadata name.
                Assert.Equal("Meta Name", Str(bob, "/room/name"));
            });
        }
    }
}
