/*
 * Compares a server's manifest with a fresh ModLibrary scan and returns the actions that would
 * bring them level. Each manifest mod yields at most one action: Update when an enabled copy's
 * files differ, Enable when only a disabled copy matches exactly, and Install otherwise. Enabled
 * mods with ModInfo that the manifest omits and KeepMods does not cover then get Disable. File
 * hashes go through the shared HashCache, which is saved once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Client
{
    /// <summary>Plans the changes that make the local mods equal to a server's manifest.</summary>
    public static class SyncPlanner
    {
        public static List<SyncAction> Plan(ServerManifest manifest, ClientConfig cfg, ClientState state, HashCache cache)
        {
            var plan = new List<SyncAction>();
            var mods = ModLibrary.Scan(state);
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var remote in manifest.Mods)
            {
                listed.Add(remote.Name);
                // Only an enabled copy counts here; names match case-insensitively.
                var enabled = mods.FirstOrDefault(m => !m.Disabled && Same(m.Name, remote.Name));
                // A protected mod is never planned, whether or not it is here.
                if ((enabled ?? new ModItem { Name = remote.Name }).Protected) continue;
                if (enabled != null)
                {
                    if (!Equal(enabled.Folder, remote, cache))
                        plan.Add(new SyncAction { Kind = ActionKind.Update, Name = remote.Name, Remote = remote, LocalVersion = enabled.Version });
                }
                else if (mods.Any(m => m.Disabled && Same(m.Name, remote.Name) && Equal(m.Folder, remote, cache)))
                    plan.Add(new SyncAction { Kind = ActionKind.Enable, Name = remote.Name, Remote = remote });
                else
                    plan.Add(new SyncAction { Kind = ActionKind.Install, Name = remote.Name, Remote = remote });
            }
            // Folders without ModInfo and names the manifest lists (matched case-insensitively
            // through listed) are never disabled; disables come after all manifest actions, in
            // scan order.
            foreach (var m in mods)
                if (!m.Disabled && m.HasModInfo && !m.Protected && !listed.Contains(m.Name) && !cfg.KeepMods.Any(g => Names.Glob(g, m.Name)))
                    plan.Add(new SyncAction { Kind = ActionKind.Disable, Name = m.Name, LocalVersion = m.Version });
            cache.Save();
            return plan;
        }

        private static bool Same(string a, string b) { return a.Equals(b, StringComparison.OrdinalIgnoreCase); }

        // The same set of files, each with the listed SHA-256.
        private static bool Equal(string folder, ModEntry remote, HashCache cache)
        {
            var files = Names.RelativeFiles(folder);
            // Counts are compared before any hashing, so a folder with an extra or missing file is
            // rejected without reading it.
            if (files.Count != remote.Files.Count) return false;
            // Paths compare case-sensitively, while digests compare case-insensitively.
            var want = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var f in remote.Files) want[f.Path] = f.Sha256;
            string sha;
            return files.All(f => want.TryGetValue(f, out sha) && sha.Equals(cache.Get(System.IO.Path.Combine(folder, f)), StringComparison.OrdinalIgnoreCase));
        }
    }
}
