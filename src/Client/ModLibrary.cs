/*
 * Lists local mod folders as ModItem records for SyncPlanner: each subfolder of the directory
 * holding ModApi.ModPath, then each disabled copy that ClientState.Disabled names. Each record
 * carries its ModInfo name and version and whether the game loaded it. Scan reads the disk afresh
 * on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Client
{
    /// <summary>The local mods: the enabled folders beside this mod and the disabled copies ClientState records.</summary>
    public static class ModLibrary
    {
        public enum PendingOp { None, Install, Update, Enable, Disable }

        public static string ModsDir { get { return Path.GetDirectoryName(Path.GetFullPath(ModApi.ModPath)); } }

        public static List<ModItem> Scan(ClientState state)
        {
            var loaded = new HashSet<string>(ModManager.GetLoadedMods().Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
            // Every subfolder counts, with or without a ModInfo file; HasModInfo tells them apart.
            var items = Directory.GetDirectories(ModsDir).Select(d => Item(d, false, loaded)).ToList();
            string disabled = AuPaths.Sub("disabled");
            // A disabled folder whose name is not a key of state.Disabled is never listed, and a
            // recorded name whose folder is gone is skipped.
            foreach (string name in state.Disabled.Keys)
                if (Directory.Exists(Path.Combine(disabled, name))) items.Add(Item(Path.Combine(disabled, name), true, loaded));
            return items;
        }

        private static ModItem Item(string folder, bool disabled, HashSet<string> loaded)
        {
            var m = new ModItem { Name = Path.GetFileName(folder), Folder = folder, Disabled = disabled };
            m.HasModInfo = AuPaths.ReadModInfo(folder, out m.DisplayName, out m.Version);
            m.Loaded = !disabled && loaded.Contains(m.Name);
            return m;
        }
    }
}
