/*
 * Builds a live, time-ordered list of chat view models from a room system's chat and transcription
 * objects. The constructor chains notify helpers: it picks or combines the source dictionaries,
 * optionally keeps only completed messages, then maps each manager to its view in a sorted list.
 * Each helper is registered to be disposed along with this view.
 */
using System;
using System.Runtime.Serialization;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers;

namespace Velletra.LiveRoomSystem.Views
{
    /// <summary>
    /// All three switches start on.
    /// </summary>
    public class ChatStreamViewOptions
    {
        public bool includeChats = true;
        public bool waitUntilComplete = true;
        public bool includeTranscriptions = true;
    }

    public class ChatStreamView : ADisposedElement
    {
        RoomSystem rs;
        ChatStreamViewOptions ops;

        public IReadonlyNotifyList<IChatViewModel> Messages { get; private set; }

        public ChatStreamView(RoomSystem rs, ChatStreamViewOptions ops)
        {
            this.rs = rs;
            this.ops = ops;

            IReadonlyNotifyDictionary<string, ChatTypeManager> producedStreams;

            // With both sources, a combiner merges the two dictionaries into one. With neither,
            // Messages is a fresh empty list that nothing ever fills.
            if (ops.includeChats && ops.includeTranscriptions)
            {
                var combiner = new NotifyDictionaryCombiner<string, ChatTypeManager>(new IReadonlyNotifyDictionary<string, ChatTypeManager>[] { rs.ObjectManager.Objects.Chats, rs.ObjectManager.Objects.Transcriptions });
                DisposableDestructionHelpers.DisposeAlso(this, combiner);
                producedStreams = combiner.Result;
            }
            else if (ops.includeChats)
            {
                producedStreams = rs.ObjectManager.Objects.Chats;
            }
            else if (ops.includeTranscriptions)
            {
                producedStreams = rs.ObjectManager.Objects.Transcriptions;
            }
            else
            {
                Messages = new NotifyList<IChatViewModel>();
                return;
            }

            if (ops.waitUntilComplete)
            {
                // Keeps only managers whose MessageComplete is true. Through the hook on that
                // setting, it re-checks an entry when the value changes, so a message joins the
                // list once it completes.
                var chatStarter = new NotifyDictionaryFiltererDynamic<string, ChatTypeManager>(producedStreams,
                    (s, manager) => manager.View.MessageComplete.Value,
                    (s, manager, hook) => new IHook[] { manager.View.MessageComplete.Hook(hook) });
                DisposableDestructionHelpers.DisposeAlso(this, chatStarter);

                producedStreams = chatStarter.Result;
            }

            // Orders views by DateTime.Compare on CreateTime, so an earlier-created message comes
            // before a later one.
            var chatMapper = new NotifyDictionaryListMapper<string, ChatTypeManager, IChatViewModel>(producedStreams,
                (s, manager) => manager.View,
                (a, b) => DateTime.Compare(a.CreateTime.Value, b.CreateTime.Value));
            DisposableDestructionHelpers.DisposeAlso(this, chatMapper);

            Messages = chatMapper.Result;
        }
    }
}
