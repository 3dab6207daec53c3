using System;
using System.Collections.Generic;
using System.IO;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Client
{
    /// <summary>The mods that syncing disabled, by name with their version; their folders sit in AuPaths.Sub("disabled").</summary>
    public class ClientState
    {
        public Dictionary<string, string> Disabled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static string File { get { return Path.Combine(AuPaths.DataDir, "state.json"); } }

        public static ClientState Load() { return JsonFile.Load<ClientState>(File); }
        public void Save() { JsonFile.Save(File, this); }
    }
}
