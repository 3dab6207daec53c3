/*
 * Handles the client's HTTP work for mod sync: reading the local player's platform ids, fetching
 * the server manifest, sending a HEAD announce, and downloading and verifying mod archives.
 * Manifest failures become ManifestUnavailableException, whose NoUpdater flag tells ClientSync to
 * join without syncing rather than report an error. DownloadAll stages each archive, checks its
 * SHA-256, extracts only the files the manifest lists and re-hashes each one, returning the
 * folders it produced for UpdateApplier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using AutoUpgrayedd.Shared;
using Platform;

namespace AutoUpgrayedd.Client
{
    public class ManifestUnavailableException : Exception
    {
        /// <summary>
        /// True when the server has no endpoint (404) or did not answer; false when it answered but
        /// the manifest is unusable.
        /// </summary>
        public readonly bool NoUpdater;
        public ManifestUnavailableException(string msg, bool noUpdater) : base(msg) { NoUpdater = noUpdater; }
    }

    public static class Downloader
    {
        /// <summary>
        /// The assembly version goes into the User-Agent of every request.
        /// </summary>
        private static readonly string UserAgent = "AutoUpgrayedd/" + typeof(Downloader).Assembly.GetName().Version;

        // Comma-separated platform user ids of the local player.
        public static string LocalPlayerIds()
        {
            // Each lookup has its own try, so a failing native platform does not drop the
            // cross-platform id; with neither the result is empty and no header is sent.
            var ids = new List<string>();
            try
            {
                string s = PlatformManager.NativePlatform?.User?.PlatformUserId?.CombinedString;
                if (!string.IsNullOrEmpty(s)) ids.Add(s);
            }
            catch { }
            try
            {
                string s = PlatformManager.CrossplatformPlatform?.User?.PlatformUserId?.CombinedString;
                if (!string.IsNullOrEmpty(s)) ids.Add(s);
            }
            catch { }
            return string.Join(",", ids);
        }

        public static ServerManifest FetchManifest(string baseUrl, int timeoutMs, string playerIds)
        {
            var req = (HttpWebRequest)WebRequest.Create(baseUrl + "autoupgrayedd/manifest");
            // The same configured timeout covers both connecting and reading the body.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Proxy = null;   // don't hang for a second on WPAD lookups
            req.UserAgent = UserAgent;
            // The ids go out as a header on both the manifest GET and the HEAD announce.
            if (!string.IsNullOrEmpty(playerIds)) req.Headers["X-AutoUpgrayedd-Player"] = playerIds;
            try
            {
                using (var resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    var m = JsonFile.Deserialize<ServerManifest>(sr.ReadToEnd());
                    // A missing body or mod list is not a NoUpdater case, so ClientSync shows it
                    // as a failed check.
                    if (m == null || m.Mods == null) throw new ManifestUnavailableException("Server returned an empty manifest", false);
                    // Manifests with a format above 1 are rejected with a message pointing at the
                    // server URL.
                    if (m.Format > 1) throw new ManifestUnavailableException("Server uses a newer AutoUpgrayedd; update it manually from " + baseUrl, false);
                    return m;
                }
            }
            catch (WebException e)
            {
                var r = e.Response as HttpWebResponse;
                // An HTTP error response: the response is closed so its connection is released
                // before throwing.
                if (r != null)
                {
                    int code = (int)r.StatusCode;
                    r.Close();
                    // 404 means the server runs without the endpoint, so the join can go ahead
                    // without syncing.
                    if (code == 404) throw new ManifestUnavailableException("No AutoUpgrayedd endpoint on server", true);
                    throw new ManifestUnavailableException("Server mod list unavailable (HTTP " + code + ")", false);
                }
                throw new ManifestUnavailableException(e.Status + ": " + e.Message, true);   // timeout/refused: server may be mod-less
            }
        }

        // Sends a HEAD request with our player ids to the manifest endpoint; failures are only logged.
        public static void Announce(string baseUrl, int timeoutMs, string playerIds)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(baseUrl + "autoupgrayedd/manifest");
                req.Method = "HEAD"; req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs; req.Proxy = null;
                req.UserAgent = UserAgent;
                if (!string.IsNullOrEmpty(playerIds)) req.Headers["X-AutoUpgrayedd-Player"] = playerIds;
                // The response body is ignored; only the request and its header matter.
                using (var _ = req.GetResponse()) { }
            }
            catch (WebException e) when (e.Response != null) { e.Response.Close(); }
            catch (Exception e) { AuLog.Warn("Could not announce to " + baseUrl + ": " + e.Message); }
        }

        // Downloads every needed archive into stagingRoot/<name> with the .zip deleted, returns folderName -> dir.
        public static Dictionary<string, string> DownloadAll(string baseUrl, List<SyncAction> actions, string stagingRoot,
            Action<int, int, string, long, long> progress, CancellationToken ct)
        {
            // Keys are folder names compared case-insensitively.
            var done = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var todo = actions.Where(a => a.NeedsDownload).ToList();
            // Overall total for progress; with archives of 30 MB and 10 MB, halfway through the
            // second one reports 35 MB of 40 MB.
            long total = todo.Sum(a => a.Remote.ArchiveSize);
            long soFar = 0;

            for (int i = 0; i < todo.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var mod = todo[i].Remote;
                string zip = Path.Combine(stagingRoot, mod.Name + ".zip");
                string dir = Path.Combine(stagingRoot, mod.Name);
                // Captured per iteration for the progress lambda; soFar then advances by the
                // declared ArchiveSize, not by bytes actually received.
                long before = soFar;

                DownloadFile(baseUrl + mod.Archive, zip, ct,
                    n => progress(i + 1, todo.Count, mod.DisplayName, before + n, total));
                soFar = before + mod.ArchiveSize;

                // A checksum mismatch aborts the whole run before anything of that archive is
                // extracted.
                string sha = Hashing.Sha256File(zip);
                if (!sha.Equals(mod.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(mod.Name + ": download is corrupt (checksum mismatch)");

                Extract(zip, dir, mod);
                // The zip is removed only after extraction and file verification succeed.
                File.Delete(zip);
                done[mod.Name] = dir;
            }
            return done;
        }

        private static void DownloadFile(string url, string dest, CancellationToken ct, Action<long> onBytes)
        {
            // Transient failures (no response, 503 or any 5xx) are retried with backoff, up to 6 attempts.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    // Fixed timeouts, independent of the configured manifest timeout.
                    req.Timeout = 15000;
                    req.ReadWriteTimeout = 30000;
                    req.Proxy = null;
                    req.UserAgent = UserAgent;
                    // Abort outside the response-stream usings so a blocked read unwinds into the
                    // OperationCanceledException mapping below instead of silently truncating the file
                    // (the integrity check would catch that, but only after leaving a staged corrupt zip).
                    using (ct.Register(() => req.Abort()))
                    using (var resp = req.GetResponse())
                    using (var rs = resp.GetResponseStream())
                    using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
                    {
                        // onBytes receives the running byte count for this file only; DownloadAll
                        // adds its offset.
                        var buf = new byte[64 * 1024];
                        long total = 0;
                        int n;
                        while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Checked after every chunk, so a cancel stops the copy within one 64
                            // KB read.
                            ct.ThrowIfCancellationRequested();
                            fs.Write(buf, 0, n);
                            total += n;
                            onBytes(total);
                        }
                    }
                    return;
                }
                catch (WebException e) when (attempt < 6 && !ct.IsCancellationRequested && IsRetryable(e))
                {
                    // The error response is closed so its connection is free for the next attempt.
                    if (e.Response != null) e.Response.Close();
                    AuLog.Warn(string.Format("download {0} failed ({1}), retry {2}", url, e.Message, attempt));
                    Thread.Sleep(3000 * attempt);
                }
                catch (WebException) when (ct.IsCancellationRequested)
                {
                    // Abort from ct.Register surfaces as WebException; report it as the cancellation it is
                    // so the caller's OperationCanceledException handler treats it quietly
                    throw new OperationCanceledException(ct);
                }
                catch (WebException e) when (e.Response != null)
                {
                    e.Response.Close();
                    throw;
                }
            }
        }

        private static bool IsRetryable(WebException e)
        {
            var r = e.Response as HttpWebResponse;
            // No response at all (timeout, refused connection, name lookup failure) or any 5xx
            // status, including 503, is retried; 4xx statuses are not.
            return r == null || r.StatusCode == HttpStatusCode.ServiceUnavailable ||
                   (int)r.StatusCode >= 500;
        }

        private static void Extract(string zipPath, string dir, ModEntry mod)
        {
            // The target folder is emptied first, so only files from this archive end up in it.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // The trailing separator makes the later prefix check exact: a target in a sibling
            // folder such as "ModX2" does not pass as inside "ModX".
            string norm = Path.GetFullPath(dir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            // Manifest paths are matched case-sensitively; duplicate paths in the manifest make
            // ToDictionary throw.
            var known = mod.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in zip.Entries)
                {
                    // Backslashes are normalised before matching; directory entries are skipped
                    // because folders are created from file paths.
                    string p = entry.FullName.Replace('\\', '/');
                    if (p.EndsWith("/")) continue;
                    // Any entry that is unsafe or not listed in the manifest rejects the whole
                    // mod.
                    if (!Names.IsSafeRelativePath(p) || !known.ContainsKey(p))
                        throw new InvalidDataException(mod.Name + ": unexpected file in package: " + p);
                    string target = Path.GetFullPath(Path.Combine(norm, p));
                    // Resolved again after combining, so a path that leaves the folder is still
                    // caught.
                    if (!target.StartsWith(norm, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(mod.Name + ": path escapes mod folder: " + p);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
            // Every listed file must exist and match its hash, so an archive missing a listed file
            // fails as well.
            foreach (var f in mod.Files)
            {
                string path = Path.Combine(norm, f.Path);
                if (!File.Exists(path) || !Hashing.Sha256File(path).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(mod.Name + ": " + f.Path + " failed verification");
            }
        }
    }
}
