using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Server
{
    /// <summary>
    /// Keeps mod package ids off the package id list sent to a client that has not checked in
    /// with AutoUpgrayedd: each mod package class is replaced by NetPackagePackageIds in the
    /// list written for that client. Mods matching the exclude patterns are left as they are.
    /// </summary>
    public static class PackageMask
    {
        // Package instances built for a masked client; ConditionalWeakTable keeps no entry past the instance.
        private static readonly ConditionalWeakTable<NetPackage, object> MaskedPackages = new ConditionalWeakTable<NetPackage, object>();
        // Client numbers that were sent a masked package id list.
        private static readonly ConcurrentDictionary<int, byte> MaskedClients = new ConcurrentDictionary<int, byte>();
        private static readonly object WriteLock = new object();
        private static readonly object MaskLock = new object();
        private static readonly object Marker = new object();

        // per-thread: set while Net_PlayerConnected runs, picked up by NetPackagePackageIds.Setup
        [ThreadStatic]
        private static ClientInfo _connecting;
        private static ServerConfig _cfg;
        private static Type[] _maskSource;
        private static Type[] _mask;
        private static bool _anyHidden;

        public static void Install(ServerConfig cfg)
        {
            _cfg = cfg;
            var harmony = new Harmony("autoupgrayedd.server");
            var self = typeof(PackageMask);
            harmony.Patch(AccessTools.Method(typeof(ConnectionManager), "Net_PlayerConnected"),
                prefix: new HarmonyMethod(self, nameof(ConnectedPrefix)),
                finalizer: new HarmonyMethod(self, nameof(ConnectedFinalizer)));
            harmony.Patch(AccessTools.Method(typeof(NetPackagePackageIds), "Setup"),
                postfix: new HarmonyMethod(self, nameof(SetupPostfix)));
            harmony.Patch(AccessTools.Method(typeof(NetPackagePackageIds), "write"),
                prefix: new HarmonyMethod(self, nameof(WritePrefix)),
                finalizer: new HarmonyMethod(self, nameof(WriteFinalizer)));
        }

        /// <summary>
        /// True once per masked client: the entry is removed by this call.
        /// </summary>
        public static bool TakeMasked(int clientNumber)
        {
            return MaskedClients.TryRemove(clientNumber, out _);
        }

        private static Type[] MaskFor(Type[] real)
        {
            if (real == null) return null;
            lock (MaskLock)
            {
                // The mask is cached per array reference. It is rebuilt only when the array is
                // replaced, not when its elements change in place.
                if (!ReferenceEquals(real, _maskSource))
                {
                    var hidden = real.Where(IsModPackage).ToList();
                    _mask = real.Select(t => IsModPackage(t) ? typeof(NetPackagePackageIds) : t).ToArray();
                    _anyHidden = hidden.Count > 0;
                    _maskSource = real;
                    if (_anyHidden) AuLog.Out("Clients without AutoUpgrayedd get a package list without: " + string.Join(", ", hidden.Select(t => t.Name)));
                }
                // Null means no mod package would be hidden, and callers then skip masking.
                return _anyHidden ? _mask : null;
            }
        }

        private static bool IsModPackage(Type t)
        {
            // Classes from the game's own assembly are never hidden. A mod is left visible when
            // its name matches any exclude glob.
            if (t == null || t.Assembly == typeof(NetPackage).Assembly) return false;
            var mod = ModManager.GetModForAssembly(t.Assembly);
            return mod != null && !_cfg.ExcludeMods.Any(p => Names.Glob(p, mod.Name));
        }

        /// <summary>
        /// Harmony binds _cInfo, __instance and __state by name, so these parameter names must not
        /// change.
        /// </summary>
        private static void ConnectedPrefix(ClientInfo _cInfo)
        {
            // [ThreadStatic] values survive on reused threads, so a leftover from an earlier
            // connect is cleared first.
            _connecting = null;
            try
            {
                // If the check throws, the client gets the unmasked list. WriteLock keeps a masked
                // write's swapped array from being read here as the real one.
                lock (WriteLock)
                {
                    if (_cInfo != null && ClientGate.HasNoCheckIn(_cInfo) && MaskFor(NetPackageManager.PackageMappings) != null)
                        _connecting = _cInfo;
                }
            }
            catch (Exception e) { AuLog.Warn("package mask check failed: " + e.Message); }
        }

        /// <summary>
        /// The finalizer runs even when Net_PlayerConnected throws, so the marker never leaks to
        /// later work on this thread.
        /// </summary>
        private static void ConnectedFinalizer() => _connecting = null;

        private static void SetupPostfix(NetPackagePackageIds __instance)
        {
            var ci = _connecting;
            if (ci == null) return;
            // Cleared on first use, so only the first package id list set up during this connect
            // is masked.
            _connecting = null;
            MaskedPackages.Add(__instance, Marker);
            // Clearing drops live entries too; TakeMasked then returns false for those clients.
            if (MaskedClients.Count > 1000) MaskedClients.Clear(); // abandoned mid-handshake entries
            MaskedClients[ci.ClientNumber] = 1;
        }

        private sealed class WriteState
        {
            public Type[] Saved;
            public bool Swapped;
        }

        private static void WritePrefix(NetPackagePackageIds __instance, out WriteState __state)
        {
            // The lock is taken here and released in the finalizer, which Harmony runs on the same
            // thread even if write throws. Only one write at a time sees the swapped global array.
            System.Threading.Monitor.Enter(WriteLock);
            __state = new WriteState();
            if (!MaskedPackages.TryGetValue(__instance, out _)) return;
            var mask = MaskFor(NetPackageManager.packageIdToClass);
            if (mask == null) return;
            __state.Saved = NetPackageManager.packageIdToClass;
            __state.Swapped = true;
            NetPackageManager.packageIdToClass = mask; // NetPackagePackageIds in place of each mod class
        }

        private static void WriteFinalizer(WriteState __state)
        {
            if (__state == null) return;
            if (__state.Swapped) NetPackageManager.packageIdToClass = __state.Saved;
            System.Threading.Monitor.Exit(WriteLock);
        }
    }
}
