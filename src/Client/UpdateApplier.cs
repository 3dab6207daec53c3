using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AutoUpgrayedd.Shared;
using UnityEngine;

namespace AutoUpgrayedd.Client
{
    /// <summary>
    /// Applies a plan across a restart: a helper script (sh; cmd on Windows) waits for the game to
    /// exit, since a loaded mod's DLL may be locked, moves the mod folders, logs each step, writes the
    /// result file and starts the game again with the same executable and arguments.
    /// </summary>
    public static class UpdateApplier
    {
        public static string LogFile { get { return Path.Combine(AuPaths.DataDir, "update.log"); } }
        private static string ResultFile { get { return Path.Combine(AuPaths.DataDir, "update-result.txt"); } }
        private static bool Windows { get { return Path.DirectorySeparatorChar == '\\'; } }

        /// <summary>The last update's result, once: "OK…" on success, else the failure. Null when there is none.</summary>
        public static string ConsumeLastResult()
        {
            if (!File.Exists(ResultFile)) return null;
            string r = File.ReadAllText(ResultFile).Trim();
            File.Delete(ResultFile);
            return r;
        }

        public static void ApplyAndRestart(List<SyncAction> plan, Dictionary<string, string> staged, string key, ClientState state, GameServerInfo gsi)
        {
            PendingConnect.Save(gsi);
            string mods = ModLibrary.ModsDir, disabled = AuPaths.Sub("disabled");
            // Each step replaces the target folder with the source folder.
            var steps = new List<KeyValuePair<string, string>>();
            foreach (var a in plan)
            {
                string live = Path.Combine(mods, a.Name), parked = Path.Combine(disabled, a.Name);
                switch (a.Kind)
                {
                    case ActionKind.Enable: steps.Add(new KeyValuePair<string, string>(parked, live)); state.Disabled.Remove(a.Name); break;
                    case ActionKind.Disable: steps.Add(new KeyValuePair<string, string>(live, parked)); state.Disabled[a.Name] = a.LocalVersion; break;
                    default: steps.Add(new KeyValuePair<string, string>(staged[a.Name], live)); break;
                }
            }
            state.Save();

            string script = Path.Combine(AuPaths.DataDir, Windows ? "apply-update.cmd" : "apply-update.sh");
            File.WriteAllText(script, Script(steps, key));
            AuLog.Out("Applying " + plan.Count + " changes for " + key + " after exit; log: " + LogFile);
            // Double quotes: ProcessStartInfo splits its argument string by those on every platform.
            var psi = Windows ? new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") { CreateNoWindow = true }
                              : new ProcessStartInfo("/bin/sh", "\"" + script + "\"");
            psi.UseShellExecute = false;
            Process.Start(psi);
            Application.Quit();
        }

        private static string Script(List<KeyValuePair<string, string>> steps, string key)
        {
            var self = Process.GetCurrentProcess();
            string exe = self.MainModule.FileName;
            var args = Environment.GetCommandLineArgs();
            // args[0] is the program; under a host such as dotnet or mono it is not the executable and stays an argument.
            bool programIsExe = Path.GetFileNameWithoutExtension(args[0]) == Path.GetFileNameWithoutExtension(exe);
            string restart = Q(exe) + " " + string.Join(" ", args.Skip(programIsExe ? 1 : 0).Select(Q));
            string log = Q(LogFile), result = Q(ResultFile), cwd = Q(Environment.CurrentDirectory);
            var lines = new List<string>();
            if (Windows)
            {
                lines.Add("@echo off");
                lines.Add(":wait");
                lines.Add("tasklist /FI \"PID eq " + self.Id + "\" | find \"" + self.Id + "\" >nul && (timeout /t 1 >nul & goto wait)");
                lines.Add("echo Update for " + key + ">>" + log);
                foreach (var s in steps)
                {
                    string msg = "Could not move " + s.Key + " to " + s.Value;
                    lines.Add("echo " + s.Key + " -^> " + s.Value + ">>" + log);
                    lines.Add("if exist " + Q(s.Value) + " rmdir /s /q " + Q(s.Value));
                    lines.Add("move " + Q(s.Key) + " " + Q(s.Value) + " >nul || (echo " + msg + ">>" + log + " & echo " + msg + ">" + result + " & goto start)");
                }
                lines.Add("echo OK>>" + log);
                lines.Add("echo OK>" + result);
                lines.Add(":start");
                lines.Add("cd /d " + cwd);
                lines.Add("start \"\" " + restart);
            }
            else
            {
                lines.Add("while kill -0 " + self.Id + " 2>/dev/null; do sleep 0.2; done");
                lines.Add("restart() { cd " + cwd + " && exec " + restart + "; }");
                lines.Add("fail() { echo \"$1\" >> " + log + "; echo \"$1\" > " + result + "; restart; }");
                lines.Add("echo " + Q("Update for " + key) + " >> " + log);
                foreach (var s in steps)
                {
                    lines.Add("echo " + Q(s.Key + " -> " + s.Value) + " >> " + log);
                    lines.Add("rm -rf " + Q(s.Value) + " && mv " + Q(s.Key) + " " + Q(s.Value) + " || fail " + Q("Could not move " + s.Key + " to " + s.Value));
                }
                lines.Add("echo OK >> " + log);
                lines.Add("echo OK > " + result);
                lines.Add("restart");
            }
            return string.Join(Windows ? "\r\n" : "\n", lines) + (Windows ? "\r\n" : "\n");
        }

        private static string Q(string s)
        {
            return Windows ? "\"" + s + "\"" : "'" + s.Replace("'", "'\\''") + "'";
        }
    }
}
