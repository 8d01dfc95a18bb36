/*
 * Declares shared room-system types: the connection status values, and the callbacks a lifecycle
 * hook receives from connecting through journal processing to error or close. It also declares the
 * options a room system reads, which combine object and live-ops options with audio level memory,
 * copresence, translation language and live property permissiveness.
 */
using Velletra.Comm;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Comm.LiveApi;
using Velletra.LiveRoomSystem.LiveObjectManagement;
using Velletra.Base.Settings;
using static Velletra.Comm.Comm.LiveTypes.ResponseLivePropertyCapabilities.Types.V1.Types;
using Google.Protobuf.Collections;

namespace Velletra.LiveRoomSystem
{
    public enum RoomSystemStatusEnum
    {
        ReadyToConnect, Connecting, ProcessingInitialState, Live, Reconnecting, Closed, Error
    }

    public interface IRoomSystemLifecycleHook
    {
        void OnConnected();
        void OnLocalUserInfo(ISessionCommunicationLocalUser lu);
        void OnJournalBeginningProcessing();
        void OnJournalReceived();

        void OnError(string msg);
        void OnClosed();
    }

    public interface IRoomSystemOptions : IRoomObjectsSystemOptions, ILiveOpsSystemOptions
    {
        UserAudioLevelAssignmentMemory AudioLevelsMemory { get; }

        bool CopresenceToProperties { get; }

        IReadonlySetting<string> TranslationLanguage { get; }
        LivePropertyCapabilityEnum LivePropertiesPermissiveness { get; }
    }
}
