/*
 * Gates every outgoing server connect behind a mod check: OnConnectRequested refuses the game's
 * own connect, fetches and plans the server's mod manifest on a worker task, then on the main
 * thread either connects, asks the user, or downloads archives and hands them to UpdateApplier for
 * a restart. Worker tasks never touch UI or game objects; they Post closures that Update runs each
 * frame. Proceed and ConnectNow re-issue the connect, and _bypassOnce lets that one call pass the
 * prefix unchecked. _busy blocks overlapping checks, _cts cancels the current task, and per-server
 * maps cache recent checks and fetches. After a restart, Awake picks up the pending server and
 * OnMainMenuOpening polls until the game can accept a connect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutoUpgrayedd.Shared;
using UnityEngine;

namespace AutoUpgrayedd.Client
{
    // Intercepts connecting to servers, fetches the server's mod manifest in the background and compares it with
    // the local mods folder. If they differ, the planned changes are shown for confirmation, the archives are
    // downloaded to a staging dir and UpdateApplier restarts the game; after the restart the same server is
    // rejoined. If nothing differs the join proceeds directly.
    //
    // All UI actions marshal back to Unity's main thread.
    public class ClientSync : MonoBehaviour
    {
        /// <summary>
        /// A server whose check passed, or which the user chose to join anyway, skips the manifest
        /// fetch for this long. For example, a check 9 minutes ago goes straight to Proceed, while
        /// one 11 minutes ago fetches again.
        /// </summary>
        private static readonly TimeSpan VerifiedFor = TimeSpan.FromMinutes(10);
        /// <summary>
        /// A manifest fetch already sends the player ids header, so a connect within this window
        /// after the fetch skips the separate HEAD announce.
        /// </summary>
        private static readonly TimeSpan AnnounceFreshFor = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Set once by Create; the connect prefix reaches the component through it.
        /// </summary>
        public static ClientSync Instance { get; private set; }

        /// <summary>
        /// Closures posted from worker tasks; Update runs them on the main thread, where UI and
        /// game calls are made.
        /// </summary>
        private readonly ConcurrentQueue<Action> _mainThread = new ConcurrentQueue<Action>();
        /// <summary>
        /// Key(gsi) -&gt; UTC time of the last successful check or "join anyway" decision, compared
        /// against VerifiedFor.
        /// </summary>
        private readonly Dictionary<string, DateTime> _verified = new Dictionary<string, DateTime>();
        /// <summary>
        /// Key(gsi) -&gt; UTC time of the last manifest fetch; Proceed reads and removes it.
        /// </summary>
        private readonly Dictionary<string, DateTime> _announced = new Dictionary<string, DateTime>();
        /// <summary>
        /// Servers whose last check found no endpoint; Proceed connects to these without
        /// announcing.
        /// </summary>
        private readonly HashSet<string> _noUpdater = new HashSet<string>();
        /// <summary>
        /// The exact object (compared by reference) whose next connect should pass
        /// OnConnectRequested unchecked.
        /// </summary>
        private GameServerInfo _bypassOnce;
        /// <summary>
        /// True while a check, announce or download is running; connect requests arriving meanwhile
        /// are refused.
        /// </summary>
        private bool _busy;
        private CancellationTokenSource _cts;
        private ClientConfig _cfg;
        /// <summary>
        /// UpdateApplier's result from the previous run; null means none, and any value not
        /// starting with "OK" is treated as a failure.
        /// </summary>
        private string _lastResult;
        private GameServerInfo _pendingRejoin;   // server we meant to reconnect to this run
        /// <summary>
        /// Kept so the progress window's cancel can stop the polling coroutine.
        /// </summary>
        private Coroutine _rejoin;

        public static void Create()
        {
            // Idempotent; the object survives scene loads, so the queue and per-server maps
            // persist across menus and games.
            if (Instance != null) return;
            GameObject go = new GameObject("AutoUpgrayeddClient");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<ClientSync>();
        }

        private void Awake()
        {
            _cfg = ClientConfig.Load();
            _lastResult = UpdateApplier.ConsumeLastResult();

            // If the game restarted after an update, rejoin the same server once the main menu is up.
            // Skipped if the update failed.
            GameServerInfo pending = PendingConnect.Take();
            // A null result counts as success, so a pending rejoin still runs when no result was
            // recorded.
            bool updateFailed = _lastResult != null && !_lastResult.StartsWith("OK", StringComparison.Ordinal);
            if (pending != null && !updateFailed)
            {
                _pendingRejoin = pending;
                XUiC_MainMenu.shownNewsScreenOnce = true;   // skip the news screen
            }
        }

        private void Update()
        {
            Action a;
            // Drains everything queued so far; an exception in one action is logged and the
            // remaining actions still run.
            while (_mainThread.TryDequeue(out a))
            {
                try { a(); } catch (Exception e) { AuLog.Error(e.ToString()); }
            }
        }

        private void Post(Action a) { _mainThread.Enqueue(a); }

        // Returns true if a rejoin after an update was started.
        public bool OnMainMenuOpening()
        {
            // One-shot: clearing _pendingRejoin and _lastResult means later menu openings neither
            // rejoin again nor make OnMainMenuOpened report anything.
            GameServerInfo gsi = _pendingRejoin;
            if (gsi == null) return false;
            _pendingRejoin = null;
            _lastResult = null;
            string name = gsi.GetValue(GameInfoString.ServerName);
            string label = string.IsNullOrEmpty(name) ? Key(gsi) : name;
            // Cancel stops the coroutine first; otherwise AutoReconnect would still connect after
            // the user is back at the menu.
            ShowProgress(string.Format(Loc("auRejoining"), Esc(label)), () =>
            {
                if (_rejoin != null) StopCoroutine(_rejoin);
                _rejoin = null;
                Cancel();
            });
            _rejoin = StartCoroutine(AutoReconnect(gsi));
            return true;
        }

        // Main menu is visible: surface a failed update attempt.
        public void OnMainMenuOpened()
        {
            if (_lastResult == null) return;
            string r = _lastResult;
            _lastResult = null;
            // An "OK" result is dropped silently; any other text is shown together with the
            // installer log path.
            if (!r.StartsWith("OK", StringComparison.Ordinal))
                ShowOk(Loc("auTitleUpdateFailed"), string.Format(Loc("auTextUpdateFailed"), Esc(r), Esc(UpdateApplier.LogFile)));
        }

        private System.Collections.IEnumerator AutoReconnect(GameServerInfo gsi)
        {
            // wait until the game is ready for a connect request, at most 90 seconds
            float deadline = Time.realtimeSinceStartup + 90;
            // Ready means a GameManager exists, no world is loaded and the enter-game package is
            // registered; exceptions during startup count as not ready. Polls every half second.
            while (Time.realtimeSinceStartup < deadline)
            {
                bool ready;
                try
                {
                    ready = GameManager.Instance != null && GameManager.Instance.World == null
                            && NetPackageManager.GetPackage<NetPackageRequestToEnterGame>() != null;
                }
                catch { ready = false; }
                if (ready) break;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Reached whether readiness was seen or the deadline passed; after one more second the
            // connect is attempted anyway.
            yield return new WaitForSecondsRealtime(1f);
            _rejoin = null;
            AuLog.Out("Rejoining " + Key(gsi) + " after update");
            ConnectionManager.Instance.LastJoinSource = "AutoUpgrayedd";
            ConnectionManager.Instance.LastGameServerInfo = gsi;
            // Goes through the Connect prefix like a normal join, so OnConnectRequested checks the
            // server again; after a restart _verified is empty, so this is a full check.
            ConnectionManager.Instance.Connect(gsi);
        }

        // Called from the ConnectionManager.Connect prefix. Return true to let the game connect normally.
        public bool OnConnectRequested(GameServerInfo gsi)
        {
            // Dedicated servers, a disabled config and null info let the game connect untouched.
            if (GameManager.IsDedicatedServer || !_cfg.Enabled || gsi == null) return true;
            // Only the very object ConnectNow passed gets through; clearing it makes any later
            // connect to that server go through the checks again.
            if (ReferenceEquals(gsi, _bypassOnce)) { _bypassOnce = null; return true; }
            // Without an IP there is nothing to fetch from, so the game handles the connect
            // itself.
            if (string.IsNullOrEmpty(gsi.GetValue(GameInfoString.IP))) return true;

            string key = Key(gsi);
            // Returning false cancels the game's connect; the check already in progress decides
            // what happens next.
            if (_busy) return false;
            DateTime t;
            if (_verified.TryGetValue(key, out t) && DateTime.UtcNow - t < VerifiedFor)
            {
                Proceed(gsi);
                // Proceed issues its own connect later, possibly after an announce.
                return false;
            }

            _busy = true;
            _noUpdater.Remove(key);   // fresh check is authoritative even for the "no endpoint" case
            _cts = new CancellationTokenSource();
            string baseUrl = BaseUrl(gsi);
            ShowProgress(string.Format(Loc("auChecking"), Esc(key)), Cancel);

            var ct = _cts.Token;
            // Player ids are read here before the task starts and passed into it.
            string playerIds = Downloader.LocalPlayerIds();
            Task.Run(() =>
            {
                try
                {
                    // Network fetch, local state, hash cache and planning all run off the main
                    // thread.
                    ServerManifest manifest = Downloader.FetchManifest(baseUrl, _cfg.ManifestTimeoutMs, playerIds);
                    // Recorded before planning, so the 15-second announce window never outlasts
                    // the 10-minute manifest cache.
                    DateTime fetchedAt = DateTime.UtcNow;   // before planning, so the announce grace never outlives the manifest cache
                    ClientState state = ClientState.Load();
                    var cache = new HashCache(Path.Combine(AuPaths.DataDir, "hashes.json"));
                    var plan = SyncPlanner.Plan(manifest, _cfg, state, cache);
                    // After a cancel the result is discarded; Cancel has already returned the user
                    // to the menu.
                    if (ct.IsCancellationRequested) return;
                    Post(() =>
                    {
                        // _announced is written only on the main thread, where Proceed reads it.
                        _announced[key] = fetchedAt;
                        OnPlanReady(gsi, key, baseUrl, manifest, plan, state);
                    });
                }
                catch (ManifestUnavailableException e) when (e.NoUpdater)
                {
                    AuLog.Out(baseUrl + ": " + e.Message + " — joining without mod sync");
                    if (ct.IsCancellationRequested) return;
                    Post(() => { _verified[key] = DateTime.UtcNow; _noUpdater.Add(key); Proceed(gsi); });
                }
                catch (Exception e)
                {
                    AuLog.Warn(string.Format("Mod check for {0} failed: {1}", key, e));
                    if (ct.IsCancellationRequested) return;
                    // Any other failure, such as an HTTP error, a newer manifest format or a
                    // planning error, lets the user decide whether to join without syncing.
                    Post(() => AskJoinAnyway(gsi, Loc("auTitleCheckFailed"), string.Format(Loc("auTextCheckFailed"), Esc(e.Message))));
                }
            });
            return false;
        }

        private void OnPlanReady(GameServerInfo gsi, string key, string baseUrl, ServerManifest manifest,
            List<SyncAction> plan, ClientState state)
        {
            // An empty plan means every server mod is already in place, so the join continues
            // without a dialog.
            if (plan.Count == 0)
            {
                AuLog.Out(string.Format("{0}: all {1} server mods up to date", key, manifest.Mods.Count));
                _verified[key] = DateTime.UtcNow;
                Proceed(gsi);
                return;
            }

            CloseProgress();
            // Only actions flagged NeedsDownload count; the sum is their declared archive sizes.
            long downloadBytes = plan.Where(a => a.NeedsDownload).Sum(a => a.Remote.ArchiveSize);
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(Loc("auTextChanges"), Esc(manifest.ServerName ?? key)));
            sb.AppendLine();
            // At most ten changes are listed; for example 14 actions give 10 lines plus "4 more".
            foreach (var a in plan.Take(10)) sb.AppendLine(Describe(a));
            if (plan.Count > 10) sb.AppendLine(string.Format(Loc("auTextMore"), plan.Count - 10));
            sb.AppendLine();
            if (downloadBytes > 0) sb.AppendLine(string.Format(Loc("auTextDownloadSize"), FormatBytes(downloadBytes)));
            sb.Append("[FFAA44]").Append(Loc("auTextWarning")).Append("[-]");

            // "Update" starts the download; "Join anyway" caches the server as verified and
            // proceeds with the announce; ShowChoice adds a cancel button that returns to the
            // menu.
            ShowChoice(Loc("auTitleChanges"), sb.ToString(), "auBtnUpdate",
                () => StartDownload(gsi, key, baseUrl, plan, state),
                "auBtnJoinAnyway", () => { _verified[key] = DateTime.UtcNow; Proceed(gsi); });
        }

        private void StartDownload(GameServerInfo gsi, string key, string baseUrl, List<SyncAction> plan, ClientState state)
        {
            _busy = true;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            ShowProgress(Loc("auPreparing"), Cancel);

            Task.Run(() =>
            {
                try
                {
                    // The staging folder is recreated empty on every attempt, so archives or
                    // folders from an earlier attempt are not mixed in.
                    string stage = AuPaths.Sub("staging");
                    Directory.Delete(stage, true);
                    Directory.CreateDirectory(stage);

                    // Shared across progress callbacks, which DownloadAll invokes on this worker
                    // thread.
                    long lastTick = 0;
                    var staged = Downloader.DownloadAll(baseUrl, plan, stage, (i, n, name, done, total) =>
                    {
                        int now = Environment.TickCount;
                        // done and total are overall bytes across all archives, so the final
                        // callback (done == total) is always posted; others are posted at most
                        // once per 150 ms, e.g. callbacks every 100 ms post about every other one.
                        if (now - lastTick < 150 && done < total) return;   // throttle to ~6 Hz
                        lastTick = now;
                        string text = string.Format(Loc("auDownloading"), i, n, Esc(name), FormatBytes(done), FormatBytes(total));
                        Post(() => SetProgress(text));
                    }, ct);

                    // Cancellation is checked again here because the user can cancel after the
                    // last download finished but before this closure runs.
                    Post(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        SetProgress(Loc("auRestarting"));
                        // On failure to start the installer the user gets an error dialog and
                        // stays in the game.
                        try { UpdateApplier.ApplyAndRestart(plan, staged, key, state, gsi); }
                        catch (Exception e)
                        {
                            AuLog.Error("Could not start installer: " + e);
                            Fail(Loc("auTitleUpdateFailed"), string.Format(Loc("auTextInstallFailed"), Esc(e.Message)));
                        }
                    });
                }
                catch (OperationCanceledException) { AuLog.Out("Download cancelled"); }
                catch (Exception e)
                {
                    AuLog.Error("Download failed: " + e);
                    // Errors that surface after a cancel, such as an aborted request, are logged
                    // but not shown.
                    if (!ct.IsCancellationRequested)
                        Post(() => Fail(Loc("auTitleUpdateFailed"), string.Format(Loc("auTextDownloadFailed"), Esc(e.Message))));
                }
            });
        }

        // Announce our player ids to the server's manifest endpoint, then connect.
        // announce=false connects directly.
        private void Proceed(GameServerInfo gsi, bool announce = true)
        {
            string key = Key(gsi);
            DateTime t;
            // Fresh means a manifest was fetched within 15 seconds; for example, joining right
            // after seeing "all mods up to date" connects immediately.
            bool fresh = _announced.TryGetValue(key, out t) && DateTime.UtcNow - t < AnnounceFreshFor;
            _announced.Remove(key);   // one-shot: only the first connect after a fresh check relies on the announce
            if (!announce || fresh || _noUpdater.Contains(key)) { ConnectNow(gsi); return; }   // no endpoint = nothing to announce to
            _busy = true;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            string baseUrl = BaseUrl(gsi);
            string playerIds = Downloader.LocalPlayerIds();
            ShowProgress(string.Format(Loc("auChecking"), Esc(key)), Cancel);
            Task.Run(() =>
            {
                // Announce catches its own errors, so the connect is posted afterwards unless the
                // user cancelled.
                Downloader.Announce(baseUrl, _cfg.ManifestTimeoutMs, playerIds);
                Post(() => { if (!ct.IsCancellationRequested) ConnectNow(gsi); });
            });
        }

        private void ConnectNow(GameServerInfo gsi)
        {
            _busy = false;
            CloseProgress();
            // Set before Connect so the re-entered OnConnectRequested sees it.
            _bypassOnce = gsi;
            ConnectionManager.Instance.Connect(gsi);   // re-enters OnConnectRequested, which lets it through via _bypassOnce
        }

        private void Cancel()
        {
            // _cts is null if no task was ever started.
            _cts?.Cancel();
            _busy = false;
            BackToMenu();
        }

        private void Fail(string title, string text)
        {
            _busy = false;
            CloseProgress();
            ShowOk(title, text);
        }

        private void AskJoinAnyway(GameServerInfo gsi, string title, string text)
        {
            CloseProgress();
            // Joining after a failed check skips the announce; no secondary button is offered.
            ShowChoice(title, text, "auBtnJoinAnyway", () => Proceed(gsi, announce: false), null, null);
        }

        // ---- UI -----------------------------------------------------------------

        // dialogs are shown on the primary local player's UI
        private static LocalPlayerUI UI { get { return LocalPlayerUI.primaryUI; } }

        private void ShowProgress(string text, Action onCancel)
        {
            XUiC_ProgressWindow.Open(UI,
                text + "\n\n[FFFFFF]" + Utils.GetCancellationMessage(), onCancel,
                true, true, false);
        }

        private static void SetProgress(string text)
        {
            // SetProgress can arrive after a cancel closed the window; in that case it does
            // nothing.
            if (XUiC_ProgressWindow.IsWindowOpen())
                XUiC_ProgressWindow.SetText(UI, text + "\n\n[FFFFFF]" + Utils.GetCancellationMessage(), false);
        }

        private static void CloseProgress()
        {
            if (XUiC_ProgressWindow.IsWindowOpen()) XUiC_ProgressWindow.Close(UI);
        }

        // Closes the progress window and returns to the main menu.
        private void BackToMenu()
        {
            CloseProgress();
            UI.windowManager.Open(XUiC_MainMenu.ID, true);
        }

        private void ShowChoice(string title, string text, string primaryKey, Action onPrimary,
            string secondaryKey, Action onSecondary)
        {
            XUiC_MessageBoxWindowGroup.ShowCustom(UI.xui, title, text, "", g =>
            {
                g.Buttons[0].Set(primaryKey, UI.playerInput.GUIActions.Submit, onPrimary);
                if (secondaryKey != null)
                    g.Buttons[1].Set(secondaryKey, null, onSecondary);
                // Every choice dialog gets this cancel button, which clears _busy and returns to
                // the menu.
                g.Buttons[2].DefaultCancel("xuiCancel", () => { _busy = false; BackToMenu(); });
            });
            // The busy phase ends once the dialog is shown; the button handlers start any next
            // step.
            _busy = false;
        }

        private void ShowOk(string title, string text)
        {
            // Dismissing the message returns to the main menu.
            XUiC_MessageBoxWindowGroup.ShowOk(UI.xui, title, text, "", BackToMenu);
        }
        private string BaseUrl(GameServerInfo gsi)
        {
            string ip = gsi.GetValue(GameInfoString.IP);
            int port = gsi.GetValue(GameInfoInt.Port);
            int httpPort;
            // A per-server override wins; otherwise the HTTP port is the game port plus one, e.g.
            // 26900 gives 26901.
            if (!_cfg.HttpPortOverrides.TryGetValue(Key(gsi), out httpPort)) httpPort = port + 1;
            // A bare IPv6 literal (has ':' and no leading '[') is wrapped in brackets so the
            // appended port parses.
            string host = ip.Contains(":") && !ip.StartsWith("[") ? "[" + ip + "]" : ip;
            return string.Format("http://{0}:{1}/", host, httpPort);
        }

        // ---- helpers ------------------------------------------------------------

        private static string Key(GameServerInfo gsi)
        {
            // IP:port identifies a server in the verified, announced and no-updater maps and in
            // HttpPortOverrides.
            return gsi.GetValue(GameInfoString.IP) + ":" + gsi.GetValue(GameInfoInt.Port);
        }

        private static string Describe(SyncAction a)
        {
            // Remote can be null for actions that only touch a local mod; the local name is used
            // then.
            string name = Esc(a.Remote?.DisplayName ?? a.Name);
            switch (a.Kind)
            {
                case ActionKind.Install: return "[66FF66]+[-] " + name + " " + Esc(a.Remote.Version);
                case ActionKind.Update: return "[66CCFF]↑[-] " + name + " " + Esc(a.LocalVersion) + " → " + Esc(a.Remote.Version);
                case ActionKind.Enable: return "[66FF66]+[-] " + name + " " + Esc(a.Remote.Version) + " (" + Loc("auFromCache") + ")";
                // Any kind not listed above is shown as disabling the mod.
                default: return "[AAAAAA]−[-] " + name + " (" + Loc("auDisable") + ")";
            }
        }

        private static string FormatBytes(long b)
        {
            // Examples: 5,242,880 bytes gives "5.0 MB"; 1,536 bytes gives "1 KB" by integer
            // division; anything under 1 KB, including zero, shows as "1 KB".
            if (b >= 1L * 1024 * 1024 * 1024) return (b / 1073741824.0).ToString("0.0") + " GB";
            if (b >= 1024 * 1024) return (b / 1048576.0).ToString("0.0") + " MB";
            return Math.Max(1, b / 1024).ToString() + " KB";
        }

        // Escapes BBCode-looking brackets in text shown in UI labels.
        private static string Esc(string s) { return Utils.EscapeBbCodes(s ?? "", false, false); }

        private static string Loc(string key) { return Localization.Get(key); }
    }
}
