using Velletra.LiveRoomSystem.GameEngineConnector;

namespace Velletra.LiveRoomSystem.LiveObjectManagement
{
    /// <summary>
    /// The services room objects read from their environment.
    /// </summary>
    public interface IRoomObjectsEnvironment
    {
        IGameEngineConnector EngineConnector { get; }
    }

    /// <summary>
    /// Which kinds of room objects are built and which of their contents are loaded.
    /// </summary>
    public interface IRoomObjectsSystemOptions
    {
        bool LoadContentObjectsMetadata { get; }
        bool LoadContentObjectsHoloContent { get; }
        bool LoadContentObjects2DContent { get; }
        bool LoadContentAssetsMetadata { get; }
        bool LoadContentAssetsTextures { get; }
        bool LoadContentObjectsScripts { get; }
        bool LoadObjectsArTrackers { get; }
        bool LoadObjectsChats { get; }
        bool SetupRoomMetadataProperties { get; }
        bool SetupRoomUnityAppProperties { get; }
    }

    /// <summary>
    /// Marks the owning code's side of RoomObjectsByType, which mutates its Set registries; nothing
    /// is read through it.
    /// </summary>
    internal interface IRoomObjectsByTypeInternal
    {
    }
}
