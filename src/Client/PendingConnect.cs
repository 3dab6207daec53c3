using System.IO;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Client
{
    /// <summary>The server to rejoin after the update restart, kept in AuPaths.DataDir.</summary>
    public static class PendingConnect
    {
        private class Saved
        {
            public string IP;
            public int Port;
            public string Name;
        }

        private static string File { get { return Path.Combine(AuPaths.DataDir, "rejoin.json"); } }

        public static void Save(GameServerInfo gsi)
        {
            JsonFile.Save(File, new Saved { IP = gsi.GetValue(GameInfoString.IP), Port = gsi.GetValue(GameInfoInt.Port), Name = gsi.GetValue(GameInfoString.ServerName) });
        }

        /// <summary>The saved server, once: the file is deleted. Null when there is none.</summary>
        public static GameServerInfo Take()
        {
            if (!System.IO.File.Exists(File)) return null;
            var s = JsonFile.Load<Saved>(File);
            System.IO.File.Delete(File);
            var gsi = new GameServerInfo();
            gsi.SetValue(GameInfoString.IP, s.IP);
            gsi.SetValue(GameInfoInt.Port, s.Port);
            gsi.SetValue(GameInfoString.ServerName, s.Name);
            return gsi;
        }
    }
}
