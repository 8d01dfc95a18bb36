// Stand-in for the product's content cache (Velletra.Comm.Content): the on-disk journal cache and the cache manager that owns it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.LiveJournal;

namespace Velletra.Comm.Content
{
    public partial class ServerContentCacheManager
    {
        /// <summary>Caches live under cacheFolder (created if missing); the journal cache uses its "journal" subfolder.</summary>
        public ServerContentCacheManager(string cacheFolder)
        {
            Directory.CreateDirectory(cacheFolder);
            JournalCache = new JournalCache(Path.Combine(cacheFolder, "journal"));
        }

        public JournalCache JournalCache { get; }
    }

    /// <summary>
    /// Journals of rooms, per room and filter, as two files: "key.entries" (a JournalSection) and "key.info"
    /// (ident + server time, written only when a load concludes; appending removes it until then).
    /// All members are thread-safe.
    /// </summary>
    public class JournalCache
    {
        private readonly string folder;
        private readonly object gate = new object();
        private readonly HashSet<string> loading = new HashSet<string>();

        public JournalCache(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        public string GetCacheKeyForRoomAndFilter(string sessionId, JournalRequestInfo request)
        {
            var r = request ?? new JournalRequestInfo();
            string text = $"{sessionId}\n{r.Unfiltered}\n{string.Join("\u001f", r.PropertyPathsIncluded)}\n{string.Join("\u001f", r.PropertyPathsExcluded)}";
            return "journal-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 16).ToLowerInvariant();
        }

        public Tuple<string, Timestamp> LookupCachedIdentAndTimestampForCacheKey(string key)
        {
            lock (gate)
            {
                string infoPath = FileFor(key, "info");
                // A lookup starts a new load for the key.
                loading.Remove(key);
                if (!File.Exists(infoPath) || !File.Exists(FileFor(key, "entries"))) return null;
                var info = JournalCacheInfo.Parser.ParseFrom(File.ReadAllBytes(infoPath));
                return Tuple.Create(info.Ident, info.Time);
            }
        }

        /// <summary>The cached entries, or null when nothing is cached for the key.</summary>
        public JournalSection ReadJournalCache(string key)
        {
            lock (gate) return ReadEntries(key);
        }

        public void FlushCache(string key)
        {
            lock (gate)
            {
                File.Delete(FileFor(key, "entries"));
                File.Delete(FileFor(key, "info"));
            }
        }

        /// <summary>Drops the entries whose ids are in removals, then adds the section's entries (replacing same ids).</summary>
        public void NoteAppendToJournalCache(string key, JournalSection section, string[] removals)
        {
            lock (gate)
            {
                // Entries without info at a load's first append are from a load that never finished: dropped, not merged.
                if (loading.Add(key) && !File.Exists(FileFor(key, "info"))) File.Delete(FileFor(key, "entries"));
                File.Delete(FileFor(key, "info"));
                var cached = ReadEntries(key) ?? new JournalSection();
                var drop = new HashSet<string>(removals ?? new string[0]);
                if (section != null) drop.UnionWith(section.Entries.Select(e => e.Id));
                var kept = cached.Entries.Where(e => !drop.Contains(e.Id)).ToList();
                var result = new JournalSection { Entries = { kept } };
                if (section != null) result.Entries.Add(section.Entries);
                File.WriteAllBytes(FileFor(key, "entries"), result.ToByteArray());
            }
        }

        /// <summary>Marks the cache complete with the server's ident and time; an empty ident leaves it unusable.</summary>
        public void ConcludeAppendsToJournalCache(string key, Timestamp writeTimestamp, string writeIdent)
        {
            if (string.IsNullOrWhiteSpace(writeIdent)) return;
            lock (gate)
            {
                string entriesPath = FileFor(key, "entries");
                if (!File.Exists(entriesPath)) File.WriteAllBytes(entriesPath, new byte[0]);
                var info = new JournalCacheInfo { Ident = writeIdent, Time = writeTimestamp ?? new Timestamp() };
                File.WriteAllBytes(FileFor(key, "info"), info.ToByteArray());
            }
        }

        private JournalSection ReadEntries(string key)
        {
            string path = FileFor(key, "entries");
            return File.Exists(path) ? JournalSection.Parser.ParseFrom(File.ReadAllBytes(path)) : null;
        }

        private string FileFor(string key, string ext) => Path.Combine(folder, key + "." + ext);
    }
}
