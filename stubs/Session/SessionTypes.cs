// Stand-in for the product's session client library (Velletra.Comm.Comm.LiveApi / .RestApi): users, status, endpoint and small session types.
using System.Collections.Generic;
using Velletra.Base.Settings;
using Velletra.Comm.LiveJournal;
using Velletra.RtcCommon;

namespace Velletra.Comm.Comm.RestApi
{
    // Names the server and the signed-in user (the sign-in stand-in). ServerUrl is the server's
    // http(s) prefix; the session socket uses the matching ws(s) address.
    public class RestApiEndpoint
    {
        public RestApiEndpoint(string serverUrl, string userId)
        {
            ServerUrl = serverUrl;
            UserId = userId;
        }

        public string ServerUrl { get; }
        public string UserId { get; }
    }
}

namespace Velletra.Comm.Comm.LiveApi
{
    // Static integration data every client program assigns before creating a room system.
    public static class IntegrationInfo
    {
        public static ClientProvidedIntegrationInfo Info { get; set; }
    }

    public class ClientProvidedIntegrationInfo
    {
        public string AppName { get; set; }
        public string AppVersion { get; set; }
    }

    public enum ConnectionStatusEnum
    {
        Closed,
        Connecting,
        Connected,
        Reconnecting
    }

    public class ReceiveJournalSectionEvent
    {
        public JournalSection partialJournal;
        public string[] removals;
        public bool isComplete;
    }

    // Kept by the caller across room systems; the session client does not use it.
    public class UserAudioLevelAssignmentMemory
    {
    }

    public class CommUserData
    {
        public CommUserData(IDictionary<string, string> userMetadata)
        {
            UserMetadata = userMetadata;
        }

        public IDictionary<string, string> UserMetadata { get; }
    }

    public class CommUser
    {
        private readonly Setting<CommUserData> userData;

        public CommUser(string id, IDictionary<string, string> metadata)
        {
            Id = id;
            userData = new Setting<CommUserData>(new CommUserData(metadata));
        }

        public string Id { get; }
        public IReadonlySetting<CommUserData> UserData => userData;

        internal void UpdateMetadata(IDictionary<string, string> metadata)
        {
            userData.Value = new CommUserData(metadata);
        }
    }

    public interface ISessionCommunicationUser
    {
        string Id { get; }
        string ConnectionId { get; }
        CommUser User { get; }
    }

    public interface ISessionCommunicationLocalUser : ISessionCommunicationUser
    {
        IReadonlySetting<RtcModeEnum> SendAllowance { get; }
        IReadonlySetting<RtcModeEnum> ReceiveAllowance { get; }
        void BindRtcAllowances(IReadonlySetting<RtcModeEnum> sendAllowance, IReadonlySetting<RtcModeEnum> receiveAllowance);
    }

    public interface ISessionCommunicationRemoteUser : ISessionCommunicationUser
    {
    }

    internal abstract class SessionUserBase
    {
        protected SessionUserBase(string id, string connectionId, IDictionary<string, string> metadata)
        {
            ConnectionId = connectionId;
            User = new CommUser(id, metadata);
        }

        public string Id => User.Id;
        public string ConnectionId { get; }
        public CommUser User { get; }
    }

    internal class RemoteSessionUser : SessionUserBase, ISessionCommunicationRemoteUser
    {
        public RemoteSessionUser(string id, string connectionId, IDictionary<string, string> metadata)
            : base(id, connectionId, metadata)
        {
        }
    }

    internal class LocalSessionUser : SessionUserBase, ISessionCommunicationLocalUser
    {
        public LocalSessionUser(string id, string connectionId, IDictionary<string, string> metadata)
            : base(id, connectionId, metadata)
        {
        }

        // What the local user may send and receive, as bound by the room system's policy.
        public IReadonlySetting<RtcModeEnum> SendAllowance { get; private set; }
        public IReadonlySetting<RtcModeEnum> ReceiveAllowance { get; private set; }

        public void BindRtcAllowances(IReadonlySetting<RtcModeEnum> sendAllowance, IReadonlySetting<RtcModeEnum> receiveAllowance)
        {
            SendAllowance = sendAllowance;
            ReceiveAllowance = receiveAllowance;
        }
    }
}
