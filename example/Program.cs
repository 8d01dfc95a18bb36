/*
 * Starts a StandInLiveServer on a free loopback port and fills it and an InMemoryNotifyData with
 * one user, the lobby room, three content objects and journal entries that create six room
 * objects. It then builds a RoomSystem joined to the lobby as "ann" and waits in turn for the
 * journal, the room objects and at least one script module. Every call that touches the room
 * system goes through OnScheduler, which runs it on the ThreadScheduler thread and hands back a
 * task. The final scheduler task prints objects by kind, chat messages, selected properties,
 * loaded modules and the local user's RTC allowances, then shuts the room system down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.AssetLocation;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.Content;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.LiveRoomSystem;
using Velletra.LiveRoomSystem.GameEngineConnector;
using Velletra.LiveRoomSystem.Views;

// The caller's part: a room server and notify data to talk to, then a room system joined to the room.
var probe = new TcpListener(IPAddress.Loopback, 0);
// Binding port 0 makes the OS choose a free port, which is read back into the prefix.
probe.Start();
var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
// The probe listener is stopped so that the server can bind the same port.
probe.Stop();
// Resolves a file in the content folder beside the running executable.
string Content(string name) => Path.Combine(AppContext.BaseDirectory, "content", name);

using var server = new StandInLiveServer(prefix);
server.Start();
server.AddRoom("lobby", "The Lobby");

var notify = new InMemoryNotifyData();
notify.AddUser("ann", "Ann Example");
notify.AddRoom("lobby", "The Lobby");
// The lamp's scene is stored under ObjectContentIdentifier, while the script and the texture below
// use a default-constructed identifier.
notify.AddObject("lamp", ObjectCategoryEnum.HoloWorldContentCategory, "lamp.holo")
    .Assets[ObjectAssetIdentifier.ObjectContentIdentifier] = new AssetSource(Content("scene.holo.json"));
var script = notify.AddObject("greeter", ObjectCategoryEnum.HoloWorldScriptCategory, "hello.js");
script.Assets[new ObjectAssetIdentifier()] = new AssetSource(Content("hello.js"));
script.ScriptMetadata.Value = new NotifyScriptMetadata { ModuleName = "greeter", ModuleVersion = "1.0" };
var wood = notify.AddObject("wood", ObjectCategoryEnum.HoloWorldAssetCategory, "wood.png", "Wood");
wood.Assets[new ObjectAssetIdentifier()] = new AssetSource(Content("wood.png"));
wood.Usage.Value = AssetUsageEnum.Texture;

// Wraps one CreateObjectOp in a journal entry for the lobby; kind fills the single field that says
// what the object is, such as a chat entry, whiteboard or content id.
void Create(string path, Action<CreateObjectOp> kind)
{
    var op = new CreateObjectOp { Path = path };
    kind(op);
    server.AddJournalEntry("lobby", new JournalEntry { CreateObject = op });
}
Create("/objects/chat1", op => op.ChatEntry = new ChatEntryType { CreatorId = "ann", ChatText = "Welcome to the lobby!", TimeCreated = Timestamp.FromDateTime(DateTime.UtcNow) });
Create("/objects/board", op => op.Whiteboard = new WhiteboardType());
Create("/objects/marker", op => op.ArTracker = new ContentIdType { ContentId = "marker" });
// The content ids "lamp", "greeter" and "wood" match the ids given to AddObject above, which ties
// these room objects to their notify data.
Create("/objects/lamp", op => op.ContentId = new ContentIdType { ContentId = "lamp" });
Create("/objects/greeter", op => op.ContentId = new ContentIdType { ContentId = "greeter" });
Create("/objects/wood", op => op.Asset = new ContentIdType { ContentId = "wood" });

IntegrationInfo.Info = new ClientProvidedIntegrationInfo { AppName = "example", AppVersion = "1.0" };
using var scheduler = new ThreadScheduler();
var roles = new LiveContextualRolesMaintainer();
// Gives ann the "member" role, which the policy map below lists for audio receive, video receive
// and voice input.
roles.SetRolesForContext("ann", "client", "member");
var env = new RoomSystemEnvironment
{
    Scheduler = scheduler,
    EngineConnector = new EmptyGameEngineConnector(),
    NotifySystem = notify,
    ServerContentManager = new ServerContentCacheManager(Path.Combine(Path.GetTempPath(), "velletra-example-cache")),
    PolicyEvaluator = new RoleListPolicyEvaluator(new Dictionary<string, string[]>
    {
        ["space:communications:audioRecv"] = new[] { "member" },
        ["space:communications:videoRecv"] = new[] { "member" },
        ["space:communications:voiceInput"] = new[] { "member" },
    }),
    RolesMaintainer = roles,
};
// Only these four loading options are switched on; the other flags keep RoomSystemOptions'
// defaults.
var options = new RoomSystemOptions
{
    LoadContentObjectsHoloContent = true,
    LoadContentAssetsTextures = true,
    LoadObjectsArTrackers = true,
    SetupRoomMetadataProperties = true,
};

// The room system lives on the scheduler thread, which owns the property tree and the room objects.
Task<T> OnScheduler<T>(Func<T> f)
{
    // RunContinuationsAsynchronously makes the awaiting code continue on a pool thread, not inline
    // on the scheduler thread inside SetResult.
    var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
    scheduler.InsertTaskImmediate(() => tcs.SetResult(f()));
    return tcs.Task;
}

var rs = await OnScheduler(() => new RoomSystem(null, env, options, null, journalRequestInfo: null));
// InitializeConnection returns nothing, so the lambda returns true to fit Func<T>.
await OnScheduler(() => { rs.InitializeConnection(new RestApiEndpoint(prefix, "ann"), "lobby"); return true; });
// Status and the local user are read only after the joined room's journal has been processed.
await rs.AwaitJournalProcessed();
Console.WriteLine($"Status: {rs.SystemStatus.Value.Status}, local user {rs.Comm.LocalCommUser.Value?.Id} ({rs.Comm.LocalCommUser.Value?.ConnectionId})");
await rs.ObjectManager.AwaitRoomObjectsLoaded();
// Waits until LoadedModules holds at least one module. WaitAsync throws a TimeoutException if this
// takes longer than 5 seconds.
await rs.ScriptSys.LoadedModules.AwaitPredicate(m => m.Count > 0).WaitAsync(TimeSpan.FromSeconds(5));

// Reading and shutdown share one scheduler task, because the property tree and room objects belong
// to that thread.
await OnScheduler(() =>
{
    var objects = rs.ObjectManager.Objects;
    Console.WriteLine("Objects by kind:");
    Console.WriteLine($"  chats:         {string.Join(", ", objects.Chats.Select(kv => kv.Key))}");
    Console.WriteLine($"  whiteboards:   {string.Join(", ", objects.Whiteboards.Select(kv => kv.Key))}");
    Console.WriteLine($"  AR trackers:   {string.Join(", ", objects.ArTrackers.Select(kv => kv.Key))}");
    Console.WriteLine($"  holo contents: {string.Join(", ", objects.HoloContents.Select(kv => kv.Key))}");
    Console.WriteLine($"  scripts:       {string.Join(", ", objects.ScriptContents.Select(kv => kv.Key))}");
    Console.WriteLine($"  textures:      {string.Join(", ", objects.TextureAssets.Select(kv => kv.Key))}");

    // The view is built, read and disposed within this same task.
    var chat = new ChatStreamView(rs, new ChatStreamViewOptions());
    Console.WriteLine("Chat messages:");
    foreach (var m in chat.Messages)
        Console.WriteLine($"  [{m.CreateTime.Value:HH:mm:ss}] {m.CreatorName.Value}: {m.TextSource.Value}");
    chat.Dispose();

    Console.WriteLine("Properties:");
    foreach (var path in new[] { "/room/name", "/objects/lamp/contentId", "/objects/wood/usage", "/objects/chat1/text" })
        Console.WriteLine($"  {path} = {rs.PropertiesRoot.SearchForStringProperty(new PropertyId(path))?.Current.Value.Value}");
    Console.WriteLine($"  holo parts under /objects/lamp: {string.Join(", ", rs.PropertiesRoot.SearchForContainer(new PropertyId("/objects/lamp")).AllChildren.Select(kv => kv.Key))}");
    Console.WriteLine("Loaded script modules:");
    foreach (var m in rs.ScriptSys.LoadedModules.Value)
        Console.WriteLine($"  {m.Name} {m.Version}: {m.Text.Trim()}");
    var local = rs.Comm.LocalCommUser.Value;
    Console.WriteLine($"RTC allowances: send {local.SendAllowance.Value}, receive {local.ReceiveAllowance.Value}");
    // Shutdown runs on the scheduler thread; the scheduler itself is disposed only when the
    // program ends, through its using declaration.
    rs.Shutdown();
    return true;
});
Console.WriteLine("Shut down.");
