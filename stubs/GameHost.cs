// Stand-in for the host game's executable (not a rebuild): loads the mods from <gameDir>/Mods and
// plays the game's part of a dedicated server or a client, driven by lines on standard input.
//   server <gameDir> [gamePort]       lines: join <ip> <platformUserId> | quit
//   client <gameDir> [platformUserId] lines: connect <ip> <port> | <button number> | cancel
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Platform;
using UnityEngine;

public static class GameHost
{
    public static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] != "server" && args[0] != "client"))
        {
            Console.WriteLine("usage: GameHost server <gameDir> [gamePort] | client <gameDir> [platformUserId]");
            return 2;
        }
        string gameDir = Path.GetFullPath(args[1]);
        GameIO.UserDataDir = Path.Combine(gameDir, "UserData");
        GameManager.Instance = new GameManager();
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) lines.Add(l.Trim());
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        if (args[0] == "server") Server(gameDir, args.Length > 2 ? int.Parse(args[2]) : 26900, lines);
        else Client(gameDir, args.Length > 2 ? args[2] : "Local_player", lines);
        return 0;
    }

    private static void LoadMods(string gameDir)
    {
        ModManager.LoadMods(Path.Combine(gameDir, "Mods"));
        NetPackageManager.Init();
        Console.WriteLine("Loaded mods: " + string.Join(", ", ModManager.GetLoadedMods().Select(m => m.Name)));
    }

    private static void Server(string gameDir, int port, BlockingCollection<string> lines)
    {
        GameManager.IsDedicatedServer = true;
        GamePrefs.Set(EnumGamePrefs.ServerPort, port);
        GamePrefs.Set(EnumGamePrefs.ServerName, "Stand-in server");
        LoadMods(gameDir);
        foreach (var h in ModEvents.GameStartDone.Handlers) h();
        Console.WriteLine("Server started on port " + port);
        int clients = 0;
        foreach (var line in lines.GetConsumingEnumerable())
        {
            var p = line.Split(' ');
            if (p[0] == "quit") break;
            if (p[0] != "join" || p.Length < 3) continue;
            var ci = new ClientInfo { ClientNumber = ++clients, ip = p[1], PlatformId = new UserIdentifier { CombinedString = p[2] } };
            ConnectionManager.Instance.Net_PlayerConnected(ci);
            var r = new BinaryReader(new MemoryStream(ci.sentPackageIds));
            Console.WriteLine("Packages: " + string.Join(", ", Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString())));
            var reason = new StringBuilder();
            bool ok = ModEvents.PlayerLogin.Handlers.All(h => h(ci, reason));
            Console.WriteLine(ok ? "joined" : "Turned away: " + reason);
        }
    }

    private static void Client(string gameDir, string userId, BlockingCollection<string> lines)
    {
        PlatformManager.NativePlatform = new PlatformApi { User = new PlatformUser { PlatformUserId = new UserIdentifier { CombinedString = userId } } };
        LoadMods(gameDir);
        LocalPlayerUI.primaryUI.windowManager.Open(XUiC_MainMenu.ID, true);
        while (!Application.IsQuitting)
        {
            foreach (var c in GameObject.Components.ToArray()) c.Frame();
            if (!lines.TryTake(out var line, 20))
            {
                if (lines.IsCompleted) break;
                continue;
            }
            var p = line.Split(' ');
            if (p[0] == "connect" && p.Length > 2)
            {
                var gsi = new GameServerInfo();
                gsi.SetValue(GameInfoString.IP, p[1]);
                gsi.SetValue(GameInfoInt.Port, int.Parse(p[2]));
                ConnectionManager.Instance.Connect(gsi);
            }
            else if (p[0] == "cancel") XUiC_ProgressWindow.Cancel();
            else if (int.TryParse(p[0], out int n)) XUiC_MessageBoxWindowGroup.Press(n);
        }
        Console.WriteLine(Application.IsQuitting ? "Quit" : "End of input");
    }
}
