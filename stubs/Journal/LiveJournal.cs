// Stand-in for the product's live journal (Velletra.Comm.LiveJournal): applies journal entries to the property tree and tracks object creations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Velletra.Base.Core;
using Velletra.Base.Math;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;
using Velletra.Comm.Comm.Converter;
using Velletra.Comm.Comm.LiveApi;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.LocalTypes;
using Velletra.Comm.Prop;
using Velletra.Comm.Prop.Gen;
using Velletra.Comm.Prop.SystemProperties;
using Velletra.Comm.Prop.TransformProp;

namespace Velletra.Comm.LiveJournal
{
    /// <summary>An operation together with the connection id of its author.</summary>
    public class OpInfo<T>
    {
        public OpInfo(T op, string connId)
        {
            Op = op;
            ConnId = connId;
        }

        public T Op { get; }
        public string ConnId { get; }
    }

    /// <summary>
    /// The client's copy of the room journal. Creation ops feed the creation receiver's watchers; property
    /// updates assign values in the property tree. A full load (Begin..Conclude) replaces the previous state:
    /// creations and assignments not seen again are removed at Conclude. Runs on the scheduler thread.
    /// </summary>
    public class LiveJournal
    {
        private const int EntriesPerBreak = 64;

        private readonly PropertySetManager root;
        private readonly ObjectCreationReceiver creations = new ObjectCreationReceiver();
        // Journal-made assignments by "path\nassignId", with the action that clears each.
        private readonly Dictionary<string, (string path, Action clear)> assignments = new Dictionary<string, (string, Action)>();
        private readonly HashSet<string> seenAssignments = new HashSet<string>();
        private readonly HashSet<string> seenCreations = new HashSet<string>();
        private bool loading;

        public LiveJournal(PropertySetManager root, IScheduler scheduler)
        {
            this.root = root;
        }

        public ObjectCreationReceiver GetObjectCreationReciever() => creations;

        public void BeginReceivingJournalSections(DateTime? sentTime)
        {
            loading = true;
            seenAssignments.Clear();
            seenCreations.Clear();
        }

        public Task ReceiveJournalSectionWithAsyncBreaks(List<JournalEntry> entries) => ApplyWithBreaks(entries?.ToArray());

        public Task ReceiveJournalSectionWithAsyncBreaks(JournalSection section) => ApplyWithBreaks(section?.Entries.ToArray());

        private async Task ApplyWithBreaks(JournalEntry[] entries)
        {
            if (entries == null) return;
            for (int i = 0; i < entries.Length; i++)
            {
                // Lets the scheduler run other work (e.g. building objects) between batches.
                if (i > 0 && i % EntriesPerBreak == 0) await Task.Yield();
                Apply(entries[i]);
            }
        }

        public void ConcludeReceivingJournalSections()
        {
            if (!loading) return;
            loading = false;
            foreach (var path in creations.Paths.Where(p => !seenCreations.Contains(p)).ToList())
                creations.Remove(path);
            foreach (var key in assignments.Keys.Where(k => !seenAssignments.Contains(k)).ToList())
                ClearAssignment(key);
            seenAssignments.Clear();
            seenCreations.Clear();
        }

        public void RecvOperation(JournalEntry entry) => Apply(entry);

        // No job reads the server time, so it is not kept.
        public void NoteCurrentServerTimestamp(Timestamp time) { }

        /// <summary>Applies a transient property update; it is not tracked, so loads and clears leave it alone.</summary>
        public void RecvTransient(TransientEntry entry)
        {
            if (entry?.PropertyUpdate != null) AssignProperty(entry.PropertyUpdate, entry.ConnId, false);
        }

        public void ClearAll()
        {
            foreach (var path in creations.Paths.ToList()) creations.Remove(path);
            foreach (var key in assignments.Keys.ToList()) ClearAssignment(key);
        }

        private void Apply(JournalEntry entry)
        {
            if (entry == null) return;
            try
            {
                switch (entry.OpCase)
                {
                    case JournalEntry.OpOneofCase.CreateObject:
                        string path = NormalizePath(entry.CreateObject.Path);
                        if (loading) seenCreations.Add(path);
                        creations.Set(path, entry);
                        break;
                    case JournalEntry.OpOneofCase.RemoveObject:
                        RemoveObject(NormalizePath(entry.RemoveObject.Path));
                        break;
                    case JournalEntry.OpOneofCase.PropertyUpdate:
                        string key = AssignProperty(entry.PropertyUpdate, entry.ConnId);
                        if (key != null && loading) seenAssignments.Add(key);
                        break;
                }
            }
            catch (Exception ex)
            {
                DebugOutput.Error($"LiveJournal: entry '{entry.Id}' could not be applied: {ex.Message}");
            }
        }

        private void RemoveObject(string path)
        {
            creations.Remove(path);
            seenCreations.Remove(path);
            // The object's journalled property values go with it.
            foreach (var key in assignments.Where(a => a.Value.path.StartsWith(path + "/")).Select(a => a.Key).ToList())
                ClearAssignment(key);
        }

        private void ClearAssignment(string key)
        {
            if (assignments.Remove(key, out var a)) a.clear();
            seenAssignments.Remove(key);
        }

        /// <summary>Assigns the update's value to the property at its path; returns the tracking key, or null if dropped.</summary>
        private string AssignProperty(PropertyUpdateOp op, string connId, bool track = true)
        {
            var id = new PropertyId(NormalizePath(op.PropertyPath));
            string path = id.ToString(), name = id.MainId();
            if (name.Length == 0 || op.Value == null) return null;
            PropertySetManager container = root.SearchForContainer(id.Pop());
            string assignId = string.IsNullOrEmpty(op.AssignId) ? (connId ?? "") : op.AssignId;
            Action clear = op.Value.ToGenerator() switch
            {
                IGenerator<double> g => Assign(container.GetScalarProperty(name), assignId, op.Priority, g),
                IGenerator<string> g => Assign(container.GetStringProperty(name), assignId, op.Priority, g),
                IGenerator<PropertyId> g => Assign(container.GetLinkProperty(name), assignId, op.Priority, g),
                IGenerator<bool> g => Assign(container.GetBooleanProperty(name), assignId, op.Priority, g),
                IGenerator<Float4> g => Assign(container.GetVectorProperty(name), assignId, op.Priority, g),
                IGenerator<Color4F> g => Assign(container.GetColorProperty(name), assignId, op.Priority, g),
                IGenerator<TransformComplete> g => Assign(container.GetTransformProperty(name), assignId, op.Priority, g),
                IGenerator<JsonObject> g => Assign(container.GetJsonProperty(name), assignId, op.Priority, g),
                _ => null
            };
            if (clear == null || !track) return null;
            string key = path + "\n" + assignId;
            assignments[key] = (path, clear);
            return key;
        }

        private static Action Assign<T>(ITypedProperty<T> property, string assignId, int priority, IGenerator<T> generator)
        {
            if (property == null) return null;
            property.UpdateValue(assignId, priority, generator);
            return () => property.ClearValue(assignId);
        }

        /// <summary>Journal paths are absolute: "/a/b" and "a/b" name the same thing.</summary>
        private static string NormalizePath(string path) => new PropertyId("/" + (path ?? "").Trim()).ToString();
    }

    /// <summary>Holds the journal's current creation ops by path and keeps every watcher it handed out in step.</summary>
    public class ObjectCreationReceiver
    {
        private readonly Dictionary<string, JournalEntry> entries = new Dictionary<string, JournalEntry>();
        private readonly Dictionary<string, OpInfo<OpCreateObjectLive>> ops = new Dictionary<string, OpInfo<OpCreateObjectLive>>();
        // Watchers are kept here, so their ActiveOps stay live even when the caller drops the watcher.
        private readonly List<IOpWatcher> watchers = new List<IOpWatcher>();

        internal IEnumerable<string> Paths => ops.Keys;

        public MultiEntryWatcher<TKey> GetMultiEntryWatcher<TKey>(Func<OpCreateObjectLive, TKey> keyOf)
        {
            var w = new MultiEntryWatcher<TKey>(keyOf);
            foreach (var op in ops.Values) ((IOpWatcher)w).Set(null, op);
            watchers.Add(w);
            return w;
        }

        /// <summary>Adds or replaces the creation at path; an identical entry again changes nothing.</summary>
        internal void Set(string path, JournalEntry entry)
        {
            if (entries.TryGetValue(path, out var known) && known.Equals(entry)) return;
            var info = new OpInfo<OpCreateObjectLive>(ToLive(path, entry.CreateObject), entry.ConnId);
            ops.TryGetValue(path, out var old);
            entries[path] = entry.Clone();
            ops[path] = info;
            foreach (var w in watchers) w.Set(old, info);
        }

        internal void Remove(string path)
        {
            entries.Remove(path);
            if (!ops.Remove(path, out var old)) return;
            foreach (var w in watchers) w.Remove(old);
        }

        private static OpCreateObjectLive ToLive(string path, CreateObjectOp op)
        {
            ContentTypeBase type = op.ObjectTypeCase switch
            {
                CreateObjectOp.ObjectTypeOneofCase.ContentId => new ContentTypeId(op.ContentId.ContentId),
                CreateObjectOp.ObjectTypeOneofCase.Asset => new ContentTypeAsset(op.Asset.ContentId),
                CreateObjectOp.ObjectTypeOneofCase.ArTracker => new ContentTypeArTracker(op.ArTracker.ContentId),
                CreateObjectOp.ObjectTypeOneofCase.Whiteboard => new ContentTypeWhiteboard(),
                CreateObjectOp.ObjectTypeOneofCase.ChatEntry => new ContentTypeChatEntry(
                    (ChatMessageSourceTypeEnum)op.ChatEntry.ChatType, op.ChatEntry.CreatorId, op.ChatEntry.ChatText,
                    op.ChatEntry.TimeCreated?.ToDateTime() ?? default),
                _ => null
            };
            return new OpCreateObjectLive(new PropertyId(path), type);
        }
    }

    internal interface IOpWatcher
    {
        void Set(OpInfo<OpCreateObjectLive> old, OpInfo<OpCreateObjectLive> op);
        void Remove(OpInfo<OpCreateObjectLive> old);
    }

    /// <summary>The current creation ops keyed by keyOf(op): added, changed (same key again) and removed live.</summary>
    public class MultiEntryWatcher<TKey> : IOpWatcher
    {
        private readonly Func<OpCreateObjectLive, TKey> keyOf;
        private readonly NotifyDictionary<TKey, OpInfo<OpCreateObjectLive>> active = new NotifyDictionary<TKey, OpInfo<OpCreateObjectLive>>();

        internal MultiEntryWatcher(Func<OpCreateObjectLive, TKey> keyOf) { this.keyOf = keyOf; }

        public IReadonlyNotifyDictionary<TKey, OpInfo<OpCreateObjectLive>> ActiveOps => active;

        void IOpWatcher.Set(OpInfo<OpCreateObjectLive> old, OpInfo<OpCreateObjectLive> op)
        {
            TKey key = keyOf(op.Op);
            if (old != null && !EqualityComparer<TKey>.Default.Equals(keyOf(old.Op), key)) active.Remove(keyOf(old.Op));
            active[key] = op;
        }

        void IOpWatcher.Remove(OpInfo<OpCreateObjectLive> old) => active.Remove(keyOf(old.Op));
    }

    /// <summary>Options of the live operations system that the room objects options do not declare.</summary>
    public interface ILiveOpsSystemOptions
    {
        bool UseUpPrioritizationForLocalPropertyUpdates { get; }
    }

    /// <summary>Issues live operations for scripts, subject to the permission system.</summary>
    public class LiveOpsSystem
    {
        public LiveOpsSystem(ISessionCommunication comm, LiveJournal journal, IOperationsPermissionSystem permissions, ILiveOpsSystemOptions options) { }
    }

    /// <summary>Undo and redo of the local connection's operations; no job undoes, so nothing is recorded.</summary>
    public class UndoRedoStack
    {
        public void UpdateLocalConnectionId(string connectionId) { }

        public void RecvOperation(JournalEntry entry) { }
    }
}
