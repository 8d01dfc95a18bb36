/*
 * Groups the room's object type managers into one keyed dictionary per kind: whiteboards, texture
 * assets, AR trackers, holo and script contents, chats and transcriptions. Each kind has a
 * writable NotifyDictionary and a read-only property that returns that same instance, so changes
 * made through the writable set show up for readers. Chats and transcriptions both hold
 * ChatTypeManager but live in separate dictionaries, so the dictionary an entry sits in decides
 * which kind it is.
 */
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentAssetTypeManagers;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentObjectTypeManagers;

namespace Velletra.LiveRoomSystem.LiveObjectManagement
{
    public class RoomObjectsByType : ADisposedElement, IRoomObjectsByTypeInternal
    {
        public NotifyDictionary<string, WhiteboardTypeManager> WhiteboardsSet { get; } = new();
        /// <summary>
        /// Returns the same dictionary typed as read-only, not a copy, so readers see every later
        /// change to WhiteboardsSet.
        /// </summary>
        public IReadonlyNotifyDictionary<string, WhiteboardTypeManager> Whiteboards => WhiteboardsSet;

        public NotifyDictionary<string, ContentAssetTextureTypeManager> TextureAssetsSet { get; } = new();
        public IReadonlyNotifyDictionary<string, ContentAssetTextureTypeManager> TextureAssets => TextureAssetsSet;

        public NotifyDictionary<string, ArTrackerTypeManager> ArTrackersSet { get; } = new();
        public IReadonlyNotifyDictionary<string, ArTrackerTypeManager> ArTrackers => ArTrackersSet;

        public NotifyDictionary<string, ContentObjectHoloTypeManager> HoloContentsSet { get; } = new();
        public IReadonlyNotifyDictionary<string, ContentObjectHoloTypeManager> HoloContents => HoloContentsSet;

        public NotifyDictionary<string, ContentObjectScriptTypeManager> ScriptContentsSet { get; } = new();
        public IReadonlyNotifyDictionary<string, ContentObjectScriptTypeManager> ScriptContents => ScriptContentsSet;

        public NotifyDictionary<string, ChatTypeManager> ChatsSet { get; } = new();
        public IReadonlyNotifyDictionary<string, ChatTypeManager> Chats => ChatsSet;
        
        /// <summary>
        /// Uses the same manager type as ChatsSet; an entry's kind comes only from which of the two
        /// dictionaries holds it.
        /// </summary>
        public NotifyDictionary<string, ChatTypeManager> TranscriptionsSet { get; } = new();
        public IReadonlyNotifyDictionary<string, ChatTypeManager> Transcriptions => TranscriptionsSet;
    }
}
