/*
 * Keeps a chat or transcription entry's manager in step with its creation ops. A creation op that
 * carries a chat entry either builds the ChatObjectProperties view, passing the op's connection
 * id, or updates the existing view. It then files this manager in one of two shared room sets,
 * keyed by absolute id: ChatsSet for text messages and TranscriptionsSet for any other source
 * type. Dispose removes it from both sets and disposes the view before the base cleanup.
 * ChatMessageLanguageView is a plain holder for a language, its text, a live source and an
 * up-to-date flag.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Velletra.Base.ProcessSys;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Comm.RestApi;
using Velletra.Comm.LiveJournal;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.StringProp;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers.ContentObjectTypeManagers;
using Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers;
using Velletra.Base.Settings;
using Velletra.Base.Core;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers
{
    public class ChatMessageLanguageView
    {
        public string language;
        public string text;
        public string liveSource;
        public bool isUpToDate;
    }

    public class ChatTypeManager : AObjectTypeManager
    {
        private ContentTypeChatEntry liveCreation;
        private ChatObjectProperties chatProps;

        /// <summary>
        /// Null until the first creation op that carries a chat entry, and null again after
        /// Dispose.
        /// </summary>
        public IChatViewModel View => chatProps;

        public ChatTypeManager(PropertySetManager objectProps, RoomSystem rs) : base(objectProps, rs)
        {
            ObjectProps
                .GetStringProperty("type")
                .UpdateValue(WellKnownAssignmentIds.ContentAssigned, WellKnownAssignmentIds.ContentAssignedPriority,
                    new StringGeneratorConst("chat"));
        }

        public override async Task UpdateCreation(OpInfo<OpCreateObjectLive> op, IProcessFeedback pf)
        {
            liveCreation = op.Op.ObjectType as ContentTypeChatEntry;
            // An op without a chat entry leaves the view and the set membership as they were.
            if (liveCreation == null) return;

            // The connection id is taken only from the first op; later ops update the entry
            // content through Update.
            if (chatProps == null) chatProps = new ChatObjectProperties(liveCreation, op.ConnId, ObjectProps, RoomSystem.Options, RoomSystem);
            else chatProps.Update(liveCreation);
            

            if (liveCreation.ChatType == ChatMessageSourceTypeEnum.Text)
            {
                RoomSystem.ObjectManager.Objects.ChatsSet[ObjectProps.AbsoluteId.ToString()] = this;
                // Removing the key from the other set matters when a later op changes the source
                // type. For example, an entry that moves from transcription to text is then listed
                // only under ChatsSet.
                RoomSystem.ObjectManager.Objects.TranscriptionsSet.Remove(ObjectProps.AbsoluteId.ToString());
            }
            else
            {
                RoomSystem.ObjectManager.Objects.TranscriptionsSet[ObjectProps.AbsoluteId.ToString()] = this;
                RoomSystem.ObjectManager.Objects.ChatsSet.Remove(ObjectProps.AbsoluteId.ToString());
            }
        }

        public override void Dispose()
        {
            // Both sets are cleared because, depending on the last op's source type, the manager
            // may be in either one.
            RoomSystem.ObjectManager.Objects.TranscriptionsSet.Remove(ObjectProps.AbsoluteId.ToString());
            RoomSystem.ObjectManager.Objects.ChatsSet.Remove(ObjectProps.AbsoluteId.ToString());

            chatProps?.Dispose();
            chatProps = null;

            base.Dispose();
        }
    }
}
