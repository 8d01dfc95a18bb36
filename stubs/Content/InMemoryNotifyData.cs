// Stand-in for the product's notify server (Velletra.Comm.Comm.NotifyApi): in-memory objects, users and rooms whose creator adds and changes them.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Velletra.Base.Settings;
using Velletra.Comm.AssetLocation;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.RestApi;

namespace Velletra.Comm.Comm.NotifyApi
{
    /// <summary>
    /// Notify data held in memory. The creator adds objects, users and rooms and changes them through
    /// their settings; hooks fire on the thread that makes the change (use the scheduler thread).
    /// </summary>
    public class InMemoryNotifyData : INotifyCommunicationData, INotifyUsersSystem
    {
        private readonly ConcurrentDictionary<string, InMemoryNotifyObject> objects = new ConcurrentDictionary<string, InMemoryNotifyObject>();
        private readonly ConcurrentDictionary<string, InMemoryNotifyRoom> rooms = new ConcurrentDictionary<string, InMemoryNotifyRoom>();
        private readonly ConcurrentDictionary<string, Setting<INotifyDataUser>> users = new ConcurrentDictionary<string, Setting<INotifyDataUser>>();

        public INotifySubsystem<INotifyDataObject> ObjectsSystem { get; }
        public INotifySubsystem<INotifyDataRoom> RoomsSystem { get; }
        public INotifyUsersSystem UsersSystem => this;

        public InMemoryNotifyData()
        {
            ObjectsSystem = new Lookup<INotifyDataObject>(id => objects.TryGetValue(id ?? "", out var o) ? o
                : throw new ErrorInfo(404, $"No object '{id}'"));
            RoomsSystem = new Lookup<INotifyDataRoom>(id => rooms.TryGetValue(id ?? "", out var r) ? r : null);
        }

        /// <summary>Adds (or replaces) an object; set its assets, metadata and settings on the result.</summary>
        public InMemoryNotifyObject AddObject(string contentId, ObjectCategoryEnum category, string filename, string displayName = null)
        {
            var o = new InMemoryNotifyObject(contentId, category, filename, displayName ?? filename);
            objects[contentId] = o;
            return o;
        }

        /// <summary>Adds (or replaces) a user; every live lookup of the id now yields it.</summary>
        public InMemoryNotifyUser AddUser(string id, string displayName, string pictureUrl = null)
        {
            var u = new InMemoryNotifyUser(id, displayName, pictureUrl);
            UserSetting(id).Value = u;
            return u;
        }

        public InMemoryNotifyRoom AddRoom(string roomId, string name)
        {
            var r = new InMemoryNotifyRoom(name);
            rooms[roomId] = r;
            return r;
        }

        public IReadonlySetting<INotifyDataUser> LookupUser(string userId) =>
            userId == null ? new Setting<INotifyDataUser>() : UserSetting(userId);

        private Setting<INotifyDataUser> UserSetting(string id) => users.GetOrAdd(id, _ => new Setting<INotifyDataUser>());

        private class Lookup<T> : INotifySubsystem<T>
        {
            private readonly System.Func<string, T> find;
            public Lookup(System.Func<string, T> find) { this.find = find; }
            public Task<T> StartListeningSpecificAsync(string id)
            {
                try { return Task.FromResult(find(id)); }
                catch (System.Exception e) { return Task.FromException<T>(e); }
            }
        }
    }

    public class InMemoryNotifyObject : INotifyDataObject
    {
        public string ContentId { get; }
        public Setting<ObjectCategoryEnum> Category { get; }
        public Setting<AssetUsageEnum> Usage { get; } = new Setting<AssetUsageEnum>(AssetUsageEnum.Unspecified);
        public Setting<NotifyScriptMetadata> ScriptMetadata { get; } = new Setting<NotifyScriptMetadata>();
        public Setting<NotifyHoloMetadata> HoloMetadata { get; } = new Setting<NotifyHoloMetadata>();
        public Setting<string> DisplayName { get; }
        public Setting<string> Filename { get; }
        /// <summary>The object's assets: new ObjectAssetIdentifier() (default) or ObjectAssetIdentifier.ObjectContentIdentifier (holo content).</summary>
        public ConcurrentDictionary<ObjectAssetIdentifier, AssetSource> Assets { get; } = new ConcurrentDictionary<ObjectAssetIdentifier, AssetSource>();
        public Dictionary<string, string> Metadata { get; set; }

        public InMemoryNotifyObject(string contentId, ObjectCategoryEnum category, string filename, string displayName)
        {
            ContentId = contentId;
            Category = new Setting<ObjectCategoryEnum>(category);
            Filename = new Setting<string>(filename);
            DisplayName = new Setting<string>(displayName);
        }

        IReadonlySetting<ObjectCategoryEnum> INotifyDataObject.Category => Category;
        IReadOnlyDictionary<ObjectAssetIdentifier, AssetSource> INotifyDataObject.Assets => Assets;
        IReadonlySetting<AssetUsageEnum> INotifyDataObject.Usage => Usage;
        IReadonlySetting<NotifyScriptMetadata> INotifyDataObject.ScriptMetadata => ScriptMetadata;
        IReadonlySetting<NotifyHoloMetadata> INotifyDataObject.HoloMetadata => HoloMetadata;
        string INotifyDataObject.Filename => Filename.Value;

        public IReadonlySetting<string> GetDisplayName() => DisplayName;
        public string GetDisplayNameValue() => DisplayName.Value;
        /// <summary>The filename's extension without the dot ("" when none).</summary>
        public string GetFilenameExtension() => Path.GetExtension(Filename.Value ?? "").TrimStart('.');
        public string ToUoiDeprecateMe() => ContentId;
    }

    public class InMemoryNotifyUser : INotifyDataUser
    {
        private IReadonlySetting<string> resolved;

        public string Id { get; }
        public Setting<string> DisplayName { get; }
        public Setting<string> PictureUrl { get; }
        IReadonlySetting<string> INotifyDataUser.PictureUrl => PictureUrl;

        public InMemoryNotifyUser(string id, string displayName, string pictureUrl)
        {
            Id = id;
            DisplayName = new Setting<string>(displayName);
            PictureUrl = new Setting<string>(pictureUrl);
        }

        /// <summary>The display name, or the id while the name is empty.</summary>
        public IReadonlySetting<string> ResolvedDisplayName() =>
            resolved ??= DisplayName.Translating(n => string.IsNullOrEmpty(n) ? Id : n);
    }

    public class InMemoryNotifyRoom : INotifyDataRoom
    {
        public Setting<string> Name { get; }
        IReadonlySetting<string> INotifyDataRoom.Name => Name;

        public InMemoryNotifyRoom(string name) { Name = new Setting<string>(name); }
    }
}
