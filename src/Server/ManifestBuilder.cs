/*
 * Builds the ServerManifest from the mods the game loaded. For each mod it hashes every file and
 * zips the files into a temporary file. It then renames the zip to a name carrying the zip's own
 * hash and records the file under that name in Archives, so the archive can be served by name.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Server
{
    /// <summary>
    /// Builds the manifest of the mods the game loaded, less those ExcludeMods matches, with one zip
    /// of each mod folder holding exactly its listed files.
    /// </summary>
    public static class ManifestBuilder
    {
        public class Result
        {
            public ServerManifest Manifest;
            public Dictionary<string, string> Archives = new Dictionary<string, string>();   // zip file name -> path
        }

        public static Result Build(ServerConfig cfg)
        {
            string dir = AuPaths.Sub("archives");
            var result = new Result { Manifest = new ServerManifest { ServerName = GamePrefs.GetString(EnumGamePrefs.ServerName) } };
            foreach (Mod mod in ModManager.GetLoadedMods())
            {
                // ExcludeMods globs are matched against the game's mod name, while the entry is
                // named after the folder.
                if (cfg.ExcludeMods.Any(p => Names.Glob(p, mod.Name))) continue;
                var entry = new ModEntry { Name = Path.GetFileName(mod.Path) };
                AuPaths.ReadModInfo(mod.Path, out entry.DisplayName, out entry.Version);
                string tmp = Path.Combine(dir, entry.Name + ".tmp");
                // File.Delete does nothing when the file is missing, so a leftover temp zip from
                // an interrupted build is cleared first.
                File.Delete(tmp);
                using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
                    foreach (string rel in Names.RelativeFiles(mod.Path))
                    {
                        string file = Path.Combine(mod.Path, rel);
                        entry.Files.Add(new ModFile { Path = rel, Sha256 = Hashing.Sha256File(file) });
                        zip.CreateEntryFromFile(file, rel);
                    }
                entry.ArchiveSha256 = Hashing.Sha256File(tmp);
                // The first 12 hex digits of the zip's SHA-256 go into its name, so changed
                // content gets a new name and an old URL never serves new bytes.
                string zipName = entry.Name + "-" + entry.ArchiveSha256.Substring(0, 12) + ".zip";
                string path = Path.Combine(dir, zipName);
                // File.Move throws when the target exists, so an earlier zip with the same name,
                // and therefore the same hash prefix, is replaced.
                File.Delete(path);
                File.Move(tmp, path);
                entry.ArchiveSize = new FileInfo(path).Length;
                entry.Archive = "autoupgrayedd/mods/" + zipName;
                result.Archives[zipName] = path;
                result.Manifest.Mods.Add(entry);
            }
            AuLog.Out("Manifest built: " + result.Manifest.Mods.Count + " mods");
            return result;
        }
    }
}
