using System.Collections.Generic;
using System.IO;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Server
{
    /// <summary>ServerConfig.json in the mod folder, written with its defaults when missing.</summary>
    public class ServerConfig
    {
        public string BindAddress = "0.0.0.0";          // all addresses
        public int MaxConcurrentDownloads = 4;
        public List<string> ExcludeMods = new List<string> { "TFP_*" };   // the game's own mods, which every client has

        public static ServerConfig Load()
        {
            return JsonFile.Load<ServerConfig>(Path.Combine(ModApi.ModPath, "ServerConfig.json"), true);
        }
    }
}
