using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace MisaTia
{
    /// <summary>
    /// What the patcher knows of the game folder between runs: for each file
    /// it wrote, the size and last write time it left and the SHA-256 of its
    /// content. Paths compare case-insensitively, as the manifest's do. Safe
    /// to call from several threads at once.
    /// </summary>
    internal sealed class LocalState
    {
        private const string FileName = "state.json";

        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly string file;
        private string version;

        private LocalState(string file)
        {
            this.file = file;
        }

        /// <summary>No state file, or one that could not be read: nothing is known.</summary>
        public bool WasMissing { get; private set; }

        public IEnumerable<string> ManagedPaths
        {
            get { lock (entries) return entries.Keys.ToList(); }
        }

        public static LocalState Load(string stateDirectory)
        {
            var state = new LocalState(Path.Combine(stateDirectory, FileName));
            if (!File.Exists(state.file))
            {
                state.WasMissing = true;
                return state;
            }

            try
            {
                var saved = Json.Read<Saved>(File.ReadAllBytes(state.file));
                foreach (Entry entry in saved.Files)
                    state.entries[entry.Path] = entry;
                state.version = saved.Version;
            }
            catch (Exception ex)
            {
                Logger.Warn("Patcher state unreadable, checking every file: " + Logger.Describe(ex));
                state.entries.Clear();
                state.WasMissing = true;
            }
            return state;
        }

        /// <summary>The remembered hash, while the file's size and last write time still match.</summary>
        public string TryGetHash(string path, FileInfo info)
        {
            lock (entries)
            {
                return entries.TryGetValue(path, out Entry entry)
                       && entry.Size == info.Length
                       && entry.LastWriteUtc == info.LastWriteTimeUtc.Ticks
                    ? entry.Hash
                    : null;
            }
        }

        public void Remember(string path, FileInfo info, string hash)
        {
            var entry = new Entry { Path = path, Size = info.Length, LastWriteUtc = info.LastWriteTimeUtc.Ticks, Hash = hash };
            lock (entries)
                entries[path] = entry;
        }

        public void Forget(string path)
        {
            lock (entries)
                entries.Remove(path);
        }

        /// <summary>Records the manifest version now installed.</summary>
        public void MarkComplete(PatchManifest manifest)
        {
            lock (entries)
                version = manifest.Version;
        }

        public void Save()
        {
            try
            {
                byte[] json;
                lock (entries)
                    json = Json.Write(new Saved { Version = version, Files = entries.Values.ToList() });
                File.WriteAllBytes(file, json);
            }
            catch (Exception ex)
            {
                // Losing the state only costs a full check on the next run.
                Logger.Warn("Could not save the patcher state: " + Logger.Describe(ex));
            }
        }

        [DataContract]
        private sealed class Saved
        {
            [DataMember(Name = "version")] public string Version { get; set; }
            [DataMember(Name = "files")] public List<Entry> Files { get; set; }
        }

        [DataContract]
        private sealed class Entry
        {
            [DataMember(Name = "p")] public string Path { get; set; }
            [DataMember(Name = "s")] public long Size { get; set; }
            [DataMember(Name = "t")] public long LastWriteUtc { get; set; }
            [DataMember(Name = "h")] public string Hash { get; set; }
        }
    }
}
