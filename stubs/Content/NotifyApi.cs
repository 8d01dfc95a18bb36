// Stand-in for the product's notify API client (Velletra.Comm.Comm.NotifyApi): object, user and room metadata, and the asset locations of content objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Velletra.Base.Settings;
using Velletra.Comm.AssetLocation;
using Velletra.Comm.Comm.LiveTypes;

namespace Velletra.Comm.AssetLocation
{
    /// <summary>Where an asset's bytes come from: in-memory bytes, or else a file path.</summary>
    public class AssetSource
    {
        private readonly byte[] data;
        private readonly string filePath;

        public AssetSource(byte[] data) { this.data = data; }
        public AssetSource(string filePath) { this.filePath = filePath; }

        public long Length => data != null ? data.Length : new FileInfo(filePath).Length;
        public Stream Open() => data != null ? new MemoryStream(data, false) : File.OpenRead(filePath);
    }
}

namespace Velletra.Comm.Comm.NotifyApi
{
    public interface INotifySubsystem<T>
    {
        Task<T> StartListeningSpecificAsync(string id);
    }

    public interface INotifyUsersSystem
    {
        /// <summary>Live lookup: the value is null while the user is unknown.</summary>
        IReadonlySetting<INotifyDataUser> LookupUser(string userId);
    }

    public interface INotifyCommunicationData
    {
        /// <summary>Throws ErrorInfo with status 404 for an unknown object.</summary>
        INotifySubsystem<INotifyDataObject> ObjectsSystem { get; }
        /// <summary>Returns null for an unknown room.</summary>
        INotifySubsystem<INotifyDataRoom> RoomsSystem { get; }
        INotifyUsersSystem UsersSystem { get; }
    }

    public enum AssetUsageEnum { Unspecified, Texture, Skybox }

    public interface INotifyDataObject
    {
        IReadonlySetting<ObjectCategoryEnum> Category { get; }
        IReadOnlyDictionary<ObjectAssetIdentifier, AssetSource> Assets { get; }
        IReadonlySetting<AssetUsageEnum> Usage { get; }
        IReadonlySetting<NotifyScriptMetadata> ScriptMetadata { get; }
        IReadonlySetting<NotifyHoloMetadata> HoloMetadata { get; }
        Dictionary<string, string> Metadata { get; }
        string Filename { get; }
        IReadonlySetting<string> GetDisplayName();
        string GetDisplayNameValue();
        string GetFilenameExtension();
        /// <summary>The legacy object identifier: the content id.</summary>
        string ToUoiDeprecateMe();
    }

    public interface INotifyDataUser
    {
        string Id { get; }
        IReadonlySetting<string> PictureUrl { get; }
        IReadonlySetting<string> ResolvedDisplayName();
    }

    public interface INotifyDataRoom
    {
        IReadonlySetting<string> Name { get; }
    }

    public class NotifyScriptMetadata
    {
        public string ModuleName { get; set; }
        public string ModuleVersion { get; set; }
    }

    /// <summary>Metadata embedded in an object's holo content.</summary>
    public class NotifyHoloMetadata
    {
        public Dictionary<string, string> Metadata { get; set; }
    }

    /// <summary>Names one asset of an object; new ObjectAssetIdentifier() is the default asset.</summary>
    public sealed class ObjectAssetIdentifier : IEquatable<ObjectAssetIdentifier>
    {
        private readonly string kind;

        public ObjectAssetIdentifier() : this("default") { }
        private ObjectAssetIdentifier(string kind) { this.kind = kind; }

        /// <summary>The holo content asset of a content object.</summary>
        public static ObjectAssetIdentifier ObjectContentIdentifier { get; } = new ObjectAssetIdentifier("content");

        public bool Equals(ObjectAssetIdentifier other) => other != null && other.kind == kind;
        public override bool Equals(object obj) => Equals(obj as ObjectAssetIdentifier);
        public override int GetHashCode() => kind.GetHashCode();
    }
}
