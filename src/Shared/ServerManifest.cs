using System.Collections.Generic;

namespace AutoUpgrayedd.Shared
{
    /// <summary>What a server serves at autoupgrayedd/manifest: its mods and their archives.</summary>
    public class ServerManifest
    {
        public int Format = 1;
        public string ServerName;
        public List<ModEntry> Mods = new List<ModEntry>();
    }

    public class ModEntry
    {
        public string Name;             // folder name
        public string DisplayName;
        public string Version;
        public string Archive;          // URL path of the zip, relative to the server's base URL
        public long ArchiveSize;
        public string ArchiveSha256;
        public List<ModFile> Files = new List<ModFile>();
    }

    public class ModFile
    {
        public string Path;             // relative, '/'-separated
        public string Sha256;
    }
}
