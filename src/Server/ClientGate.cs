using System;
using System.Collections.Concurrent;
using System.Net;

namespace AutoUpgrayedd.Server
{
    /// <summary>
    /// Remembers which addresses and player ids checked in over HTTP. The HTTP side writes from pool
    /// threads while the game reads.
    /// </summary>
    public static class ClientGate
    {
        private static readonly TimeSpan SeenFor = TimeSpan.FromMinutes(2);
        private static readonly ConcurrentDictionary<string, DateTime> Seen = new ConcurrentDictionary<string, DateTime>();

        /// <summary>playerIds: the comma-separated X-AutoUpgrayedd-Player header; null when absent.</summary>
        public static void MarkSeen(IPAddress address, string playerIds)
        {
            DateTime now = DateTime.UtcNow;
            Seen[Normalize(address)] = now;
            foreach (string id in (playerIds ?? "").Split(','))
                if (id.Trim().Length > 0) Seen[id.Trim()] = now;
        }

        public static bool HasNoCheckIn(ClientInfo ci)
        {
            IPAddress ip;
            return !(SeenLately(ci.PlatformId?.CombinedString) || SeenLately(ci.CrossplatformId?.CombinedString)
                     || (IPAddress.TryParse(ci.ip ?? "", out ip) && SeenLately(Normalize(ip))));
        }

        private static bool SeenLately(string key)
        {
            DateTime t;
            return !string.IsNullOrEmpty(key) && Seen.TryGetValue(key, out t) && DateTime.UtcNow - t < SeenFor;
        }

        // An IPv4-mapped address counts as its IPv4 form.
        private static string Normalize(IPAddress a) { return (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString(); }
    }
}
