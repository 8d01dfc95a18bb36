// Stand-in for the product's local operation types (Velletra.Comm.Comm.LocalTypes): journal operations as the client sees them.
using System;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Prop;

namespace Velletra.Comm.Comm.LocalTypes
{
    /// <summary>A journalled object creation: the object's context path and what kind of object it is.</summary>
    public class OpCreateObjectLive
    {
        public OpCreateObjectLive(PropertyId objectContextPath, ContentTypeBase objectType)
        {
            ObjectContextPath = objectContextPath;
            ObjectType = objectType;
        }

        public ContentTypeBase ObjectType { get; }
        public PropertyId ObjectContextPath { get; }
    }

    public abstract class ContentTypeBase { }

    public class ContentTypeId : ContentTypeBase
    {
        public ContentTypeId(string contentId) { ContentId = contentId; }
        public string ContentId { get; }
    }

    public class ContentTypeAsset : ContentTypeId
    {
        public ContentTypeAsset(string contentId) : base(contentId) { }
    }

    public class ContentTypeArTracker : ContentTypeId
    {
        public ContentTypeArTracker(string contentId) : base(contentId) { }
    }

    public class ContentTypeWhiteboard : ContentTypeBase { }

    public enum ChatMessageSourceTypeEnum { Text, Transcription }

    public class ContentTypeChatEntry : ContentTypeBase
    {
        public ContentTypeChatEntry(ChatMessageSourceTypeEnum chatType, string creatorId, string chatText, DateTime timeCreated)
        {
            ChatType = chatType;
            CreatorId = creatorId;
            ChatText = chatText;
            TimeCreated = timeCreated;
        }

        public ChatMessageSourceTypeEnum ChatType { get; }
        public string CreatorId { get; }
        public string ChatText { get; }
        public DateTime TimeCreated { get; }
    }

    /// <summary>An operation that a finished translation is applied through.</summary>
    public interface ITranslationFinalizingOperation { }

    public class OpText3dModifyLive : ITranslationFinalizingOperation
    {
        private readonly PropertyId objectPath;
        private readonly string text;
        public OpText3dModifyLive(PropertyId objectPath, string text) { this.objectPath = objectPath; this.text = text; }
        public Text3dModifyOp ToPb() => new Text3dModifyOp { ObjectPath = objectPath?.ToString() ?? "", Text = text ?? "" };
    }

    public class OpText2dModifyLive : ITranslationFinalizingOperation
    {
        private readonly PropertyId objectPath;
        private readonly string text;
        public OpText2dModifyLive(PropertyId objectPath, string text) { this.objectPath = objectPath; this.text = text; }
        public Text2dModifyOp ToPb() => new Text2dModifyOp { ObjectPath = objectPath?.ToString() ?? "", Text = text ?? "" };
    }

    public class OpPropertyUpdateLive : ITranslationFinalizingOperation
    {
        private readonly PropertyId propertyPath;
        private readonly AnyPropertyValue value;
        private readonly int priority;
        private readonly string assignId;

        public OpPropertyUpdateLive(PropertyId propertyPath, AnyPropertyValue value, int priority, string assignId)
        {
            this.propertyPath = propertyPath;
            this.value = value;
            this.priority = priority;
            this.assignId = assignId;
        }

        public PropertyUpdateOp ToPb() => new PropertyUpdateOp
        {
            PropertyPath = propertyPath?.ToString() ?? "",
            Value = value?.Clone(),
            Priority = priority,
            AssignId = assignId ?? ""
        };
    }
}
