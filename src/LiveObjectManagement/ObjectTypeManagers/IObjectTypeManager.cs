using System;
using System.Threading.Tasks;
using Velletra.Base.ProcessSys;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.LiveJournal;
using Velletra.Base.Settings;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers
{
    /// <summary>
    /// Handles one kind of room object; UpdateCreation is called for each version of its creation op.
    /// </summary>
    public interface IObjectTypeManager : IDisposable
    {
        Task UpdateCreation(OpInfo<OpCreateObjectLive> op, IProcessFeedback pf);
    }

    /// <summary>
    /// Read-only view of one chat or transcription entry, as ChatStreamView lists it.
    /// </summary>
    public interface IChatViewModel
    {
        ChatMessageSourceTypeEnum ChatType { get; }
        IReadonlySetting<string> CreatorId { get; }
        IReadonlySetting<string> CreatorName { get; }
        IReadonlySetting<string> CreatorProfilePicUrl { get; }
        IReadonlySetting<bool> CreatorIsLocalUser { get; }
        IReadonlySetting<string> TextSource { get; }
        IReadonlySetting<DateTime> CreateTime { get; }
        IReadonlySetting<DateTime> LastUpdate { get; }
        IReadonlySetting<ChatMessageLanguageView> CurrentLanguageTranslatedText { get; }
        IReadonlySetting<bool> MessageComplete { get; }
    }
}

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentObjectTypeManagers
{
    /// <summary>
    /// Handles the content of a content object of one category, set up once with its notify data.
    /// </summary>
    public interface IContentObjectTypeManager : IDisposable
    {
        Task Setup(INotifyDataObject ndo, IProcessFeedback pf);
    }
}

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentAssetTypeManagers
{
    /// <summary>
    /// Handles the content of an asset of one category, set up once with its notify data.
    /// </summary>
    public interface IContentAssetTypeManager : IDisposable
    {
        Task Setup(INotifyDataObject ndo, IProcessFeedback pf);
    }
}
