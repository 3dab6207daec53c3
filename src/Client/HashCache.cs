using System;
using System.Collections.Generic;
using System.IO;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Client
{
    /// <summary>
    /// Each file's SHA-256 by full path, with the size and write time it had; a file is hashed again
    /// only when either changed.
    /// </summary>
    public class HashCache
    {
        public class Entry
        {
            public long Size;
            public DateTime Written;
            public string Sha256;
        }

        private readonly string _path;
        private readonly Dictionary<string, Entry> _entries;

        public HashCache(string path)
        {
            _path = path;
            _entries = JsonFile.Load<Dictionary<string, Entry>>(path);
        }

        public string Get(string file)
        {
            var info = new FileInfo(file);
            Entry e;
            if (!_entries.TryGetValue(info.FullName, out e) || e.Size != info.Length || e.Written != info.LastWriteTimeUtc)
                _entries[info.FullName] = e = new Entry { Size = info.Length, Written = info.LastWriteTimeUtc, Sha256 = Hashing.Sha256File(file) };
            return e.Sha256;
        }

        public void Save() { JsonFile.Save(_path, _entries); }
    }
}
