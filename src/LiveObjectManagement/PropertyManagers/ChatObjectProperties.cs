/*
 * Builds the view model for one chat or transcription entry. It holds the latest entry in a single
 * setting and derives the other values from it through translating settings: the creator lookup,
 * name and picture, whether the creator is the local user, the "text" property, timestamps,
 * completion state and translations. Update swaps the entry, and the values built on it follow.
 * The local user's id arrives asynchronously, so CreatorIsLocalUser is first computed against an
 * empty id.
 */
using System;
using Velletra.Base.Settings;
using Velletra.Comm;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.ContainerContext;
using Velletra.Comm.Prop.JournalInterop;
using Velletra.Comm.Prop.Meta;
using Velletra.Comm.Prop.Path;
using Velletra.Comm.Prop.StringProp;
using Velletra.LiveRoomSystem.LiveObjectManagement.ObjectTypeManagers;
using Google.Protobuf.WellKnownTypes;

namespace Velletra.LiveRoomSystem.LiveObjectManagement.PropertyManagers
{
    /// <summary>
    /// Has no members; its only use here is as the context instance that the chat constructor adds
    /// to its property container.
    /// </summary>
    public class ChatEntryContext: IPropertyContainerContext
    {
        
    }

    /// <summary>
    /// View model for a single chat or transcription entry. All derived values come from the latest
    /// entry, so calling Update refreshes them.
    /// </summary>
    public class ChatObjectProperties : APropertyBoundComponent, IChatViewModel
    {
        public ChatMessageSourceTypeEnum ChatType { get; }
        public IReadonlySetting<string> CreatorId { get; private set; }

        public IReadonlySetting<string> CreatorName { get; private set; }
        
        public IReadonlySetting<string> CreatorProfilePicUrl { get; private set; }
        
        public IReadonlySetting<bool> CreatorIsLocalUser { get; private set; }
        
        public string OpConnectionId { get; private set; }

        public PropertySetManager ObjectProperties { get; }

        public IReadonlySetting<string> TextSource { get; private set; }
        
        public IReadonlySetting<DateTime> CreateTime { get; private set; }
        
        public IReadonlySetting<DateTime> LastUpdate { get; private set; }
        public IReadonlySetting<ChatMessageLanguageView> CurrentLanguageTranslatedText { get; private set; }
        
        public IReadonlySetting<bool> MessageComplete { get; private set; }

        private PropertySetManager propContainer;
        /// <summary>
        /// The single source every derived setting reads from; it starts null until the
        /// constructor's Update call stores the first entry.
        /// </summary>
        private Setting<ContentTypeChatEntry> entry = new Setting<ContentTypeChatEntry>(null);
        /// <summary>
        /// Starts as an empty string and is overwritten once GetLocalUser resolves, so
        /// CreatorIsLocalUser changes after construction.
        /// </summary>
        private ISetting<string> localUserId = new Setting<string>("");

        public ChatObjectProperties(
            ContentTypeChatEntry c,
            string opConnectionId,
            PropertySetManager props,
            IRoomSystemOptions rso,
            RoomSystem rs)
        {
            propContainer = props;
            
            Update(c);
            
            ObjectProperties = props;
            
            ChatType = c.ChatType;
            OpConnectionId = opConnectionId;
            
            // Yields null while no entry is set; the user lookup below receives that null id.
            CreatorId = new TranslatingSetting<ContentTypeChatEntry, string>(entry, a => a?.CreatorId);

            // Re-runs the user lookup whenever the creator id changes; name and picture below both
            // read this one lookup and tolerate a null user.
            var userSetting = CreatorId.SubSettingReadonly(userid =>
            {
                return rs.Environment.NotifySystem.UsersSystem.LookupUser(userid);
            });

            CreatorName = userSetting.SubSettingReadonly(u =>
            {
                return u?.ResolvedDisplayName();
            });

            CreatorProfilePicUrl = userSetting.SubSettingReadonly(u => u?.PictureUrl);

            // Recomputed when either the looked-up user or the local id changes; for example user
            // Id "u1" against local id "u1" gives true, and against the initial "" gives false.
            CreatorIsLocalUser =
                new MultiTranslatingSetting<INotifyDataUser, string, bool>(userSetting, localUserId, (ndu, localId) =>
                {
                    return Equals(ndu?.Id, localId);
                });

            //in case textsource changes while type manager exists, make sure we update that

            this.DisposeAlso(propContainer.DefineStringPropertyDynamic("text", new TranslatingSetting<ContentTypeChatEntry, string>(entry, i => i?.ChatText), PropertyDefs.Objects_Text_Meta));
            
            // Reads the "text" property's resolved value rather than the entry, so TextSource and
            // everything built on it follow that property.
            TextSource = propContainer.GetStringProperty("text").Current.Translating(v => v.Value);
            
            // This selector has no null guard, so it relies on entry already being set, which the
            // earlier Update call does.
            CreateTime = new TranslatingSetting<ContentTypeChatEntry, DateTime>(entry, i => i.TimeCreated);
            LastUpdate = CreateTime; //full update there is only one value of type 'last update' it should be this create time at this point

            // With no translation language configured, the view is the source text itself, marked
            // up to date with an empty language.
            if (rso.TranslationLanguage == null)
            {
                CurrentLanguageTranslatedText = TextSource.Translating(s => new ChatMessageLanguageView()
                    {isUpToDate = true, language = "", liveSource = s, text = s});
            }
            else
            {
                // With a configured language, the view follows that setting and switches to the
                // matching translation property whenever it changes.
                CurrentLanguageTranslatedText = GetTranslationForLanguageDynamic(rso.TranslationLanguage);
            }
            
            // A trailing ellipsis marks text still in progress: "Hello…" gives false, "Hello"
            // gives true, and null text gives false.
            MessageComplete = TextSource.Translating(ts => !(ts?.EndsWith("…") ?? true));

            this.DisposeAlso(props.AddContext(new ChatEntryContext()));
            
            // Not awaited; the constructor returns before the local user is known.
            GetLocalUser(rs);
        }

        /// <summary>
        /// Waits for the room system's local user and stores its Id, or null when there is none,
        /// which re-evaluates CreatorIsLocalUser.
        /// </summary>
        private async void GetLocalUser(RoomSystem rs)
        {
            var localUser = await rs.AwaitLocalUser();
            
            localUserId.Value = localUser?.Id;
        }

        /// <summary>
        /// Only the entry is replaced; ChatType and OpConnectionId keep the values taken from the
        /// first entry at construction.
        /// </summary>
        public void Update(ContentTypeChatEntry c)
        {
            this.entry.Value = c;
        }
        
        /// <summary>
        /// Combines the current text with the JSON property named after the language, e.g. lang
        /// "de" reads "text-de", into one view that updates when either changes.
        /// </summary>
        public IReadonlySetting<ChatMessageLanguageView> GetTranslationForLanguage(string lang)
        {
            var transProp = propContainer.GetJsonProperty($"text-{lang}");

            var transJsonSetting = transProp.Current;

            return new MultiTranslatingSetting<string, Maybe<System.Text.Json.Nodes.JsonObject>, ChatMessageLanguageView>(
                TextSource, transJsonSetting, (ts, jpv) =>
                {
                    // Until a translation JSON exists, the view has no text and is marked not up
                    // to date.
                    if (jpv?.Value == null)
                    {
                        return new ChatMessageLanguageView()
                        {
                            isUpToDate = false, language = lang, liveSource = ts, text = null
                        };
                    }

                    // "src" records the text the translation was made from; if the text has since
                    // changed, say from "Hi" to "Hi there", the old translation is still returned
                    // but with isUpToDate false.
                    var src = jpv.Value["src"]?.ToString();
                    var trans = jpv.Value["translation"]?.ToString();
                
                    return new ChatMessageLanguageView()
                    {
                        isUpToDate = src == ts,
                        text = trans,
                        language = lang,
                        liveSource = ts
                    };
                });
        }
        
        /// <summary>
        /// Maps each language value to a fresh GetTranslationForLanguage setting, so a language
        /// change reads a different "text-{lang}" property.
        /// </summary>
        public IReadonlySetting<ChatMessageLanguageView> GetTranslationForLanguageDynamic(IReadonlySetting<string> lang)
        {
            return new SubSettingReadonly<string, ChatMessageLanguageView>(lang, GetTranslationForLanguage);
        }
    }
}
