/*
 * Carries the load and behaviour switches for a room system and serves as the options object for
 * the room, room-objects and live-ops option interfaces. Metadata, scripts, asset metadata, chats
 * and copresence-to-properties start enabled. Holo content, 2D content, textures, AR trackers and
 * the setup and prioritization flags start disabled, and live properties default to local edit
 * with live receive. Clone turns any IRoomSystemOptions into a new RoomSystemOptions.
 */
using Velletra.Base.Settings;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Content;
using Velletra.Comm.LiveJournal;
using Velletra.LiveRoomSystem.LiveObjectManagement;
using LivePropertyCapabilityEnum = Velletra.Comm.Comm.LiveTypes.ResponseLivePropertyCapabilities.Types.V1.Types.LivePropertyCapabilityEnum;

namespace Velletra.LiveRoomSystem
{
    public class RoomSystemOptions : IRoomSystemOptions, IRoomObjectsSystemOptions, ILiveOpsSystemOptions
    {
        /// <summary>
        /// Defaults to enabled, for copresence to influence object state
        /// </summary>
        public bool CopresenceToProperties { get; set; } = true;
        public UserAudioLevelAssignmentMemory AudioLevelsMemory { get; set; }

        public bool LoadContentObjectsMetadata { get; set; } = true;
        public bool LoadContentObjectsHoloContent { get; set; }
        public bool LoadContentObjectsScripts { get; set; } = true;
        public bool LoadContentObjects2DContent { get; set; }
        public bool LoadContentAssetsTextures { get; set; }

        public bool LoadContentAssetsMetadata { get; set; } = true;

        public bool LoadObjectsChats { get; set; } = true;
        public bool LoadObjectsArTrackers { get; set; }

        public LivePropertyCapabilityEnum LivePropertiesPermissiveness { get; set; } = LivePropertyCapabilityEnum.LocalEditAndLiveReceive;

        public IReadonlySetting<string> TranslationLanguage { get; set; }
        public bool SetupRoomUnityAppProperties { get; set; }
        public bool SetupRoomMetadataProperties { get; set; }
        public bool UseUpPrioritizationForLocalPropertyUpdates { get; set; }

        /// <summary>
        /// Copies each of the fifteen properties from ops, so every initializer default above is
        /// overwritten by the source's value. Flags and the enum are copied by value, so changing
        /// one on the clone leaves ops unchanged. TranslationLanguage is an interface reference, so
        /// clone and source share the same setting object, and AudioLevelsMemory is assigned as it
        /// stands. A null ops throws when its first property is read.
        /// </summary>
        public static RoomSystemOptions Clone(IRoomSystemOptions ops)
        {
            return new RoomSystemOptions
            {
                AudioLevelsMemory = ops.AudioLevelsMemory,
                TranslationLanguage = ops.TranslationLanguage,

                LoadContentObjectsMetadata = ops.LoadContentObjectsMetadata,
                LoadContentObjectsHoloContent = ops.LoadContentObjectsHoloContent,
                LoadContentObjects2DContent = ops.LoadContentObjects2DContent,

                CopresenceToProperties = ops.CopresenceToProperties,
                LoadContentAssetsMetadata = ops.LoadContentAssetsMetadata,
                LoadContentAssetsTextures = ops.LoadContentAssetsTextures,
                LoadContentObjectsScripts = ops.LoadContentObjectsScripts,
                LoadObjectsArTrackers = ops.LoadObjectsArTrackers,
                LoadObjectsChats = ops.LoadObjectsChats,

                LivePropertiesPermissiveness = ops.LivePropertiesPermissiveness,
                UseUpPrioritizationForLocalPropertyUpdates = ops.UseUpPrioritizationForLocalPropertyUpdates,
                SetupRoomMetadataProperties = ops.SetupRoomMetadataProperties,
                SetupRoomUnityAppProperties = ops.SetupRoomUnityAppProperties,
            };
        }
    }
}
