using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ChestAPI
{
    /// <summary>
    /// Learned player id to name map, persisted as a JSON object of id to name.
    /// </summary>
    public sealed class PlayerNames
    {
        private readonly ConcurrentDictionary<long, string> _byId = new ConcurrentDictionary<long, string>();
        private readonly string _path;
        private readonly object _saveLock = new object();
        /// <summary>
        /// Volatile so a Learn on one thread is seen by SaveIfDirty on another.
        /// </summary>
        private volatile bool _dirty;

        public PlayerNames(string path) { _path = path; }

        public int Count => _byId.Count;

        public string GetName(long playerId) => _byId.TryGetValue(playerId, out var n) ? n : null;

        /// <summary>Case-insensitive exact match;
        /// returns every id that carries that name so a duplicate name never silently picks one.
        /// </summary>
        public List<long> FindIds(string name)
        {
            var ids = new List<long>();
            foreach (var pair in _byId)
                if (string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase))
                    ids.Add(pair.Key);
            return ids;
        }

        public void Load()
        {
            if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return;
            var loaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path));
            if (loaded == null) return;
            foreach (var pair in loaded)
                if (long.TryParse(pair.Key, out var id) && id != 0 && !string.IsNullOrWhiteSpace(pair.Value))
                    _byId[id] = pair.Value;
        }

        /// <summary>Returns true when the entry is new or changed.</summary>
        public bool Learn(long playerId, string name)
        {
            // Id 0 and blank names are never stored, the same rule Load applies.
            if (playerId == 0 || string.IsNullOrWhiteSpace(name)) return false;
            bool changed = false;
            _byId.AddOrUpdate(playerId, _ => { changed = true; return name; }, (_, existing) =>
            {
                // Seeing the same name again leaves changed false, so it does not trigger a save.
                if (existing == name) return existing;
                changed = true;
                return name;
            });
            if (changed) _dirty = true;
            return changed;
        }

        /// <summary>Writes the file only when something was learned since the last save.</summary>
        public void SaveIfDirty()
        {
            if (!_dirty || string.IsNullOrEmpty(_path)) return;
            lock (_saveLock)
            {
                // Checked again under the lock so that concurrent callers write the file only
                // once.
                if (!_dirty) return;
                // Cleared before the snapshot is taken, so a Learn during the write sets it again
                // and is saved next time.
                _dirty = false;
                var snapshot = new Dictionary<string, string>(_byId.Count);
                foreach (var pair in _byId) snapshot[pair.Key.ToString()] = pair.Value;
                // The full content goes to a temporary file first and is then moved over the real
                // one.
                var tmp = _path + ".tmp";
                try
                {
                    File.WriteAllText(tmp, JsonConvert.SerializeObject(snapshot, Formatting.Indented));
                    // Replace swaps the files in one step, so the real file is never missing.
                    if (File.Exists(_path)) File.Replace(tmp, _path, null);
                    else File.Move(tmp, _path); // never leave a half-written file behind if the server dies mid-save
                }
                catch
                {
                    // Nothing was saved, so the next call tries again.
                    _dirty = true;
                    throw;
                }
            }
        }
    }
}
