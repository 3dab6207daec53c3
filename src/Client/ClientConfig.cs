using System.Collections.Generic;
using System.IO;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Client
{
    /// <summary>ClientConfig.json in AuPaths.DataDir, written with its defaults when missing.</summary>
    public class ClientConfig
    {
        public bool Enabled = true;
        public int ManifestTimeoutMs = 5000;
        public Dictionary<string, int> HttpPortOverrides = new Dictionary<string, int>();   // "ip:port" -> HTTP port
        public List<string> KeepMods = new List<string>();   // globs of local mods that syncing never disables

        public static ClientConfig Load()
        {
            return JsonFile.Load<ClientConfig>(Path.Combine(AuPaths.DataDir, "ClientConfig.json"), true);
        }
    }
}
