/*
 * Runs the client side of the mod end to end. Each test starts server and client game hosts
 * through the Game helper with chosen mod folders and config files, feeds them input lines and
 * checks their console output. Message box buttons are pressed by their listed number. The last
 * test instead calls SyncPlanner.Plan directly on folders it builds.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AutoUpgrayedd.Client;
using AutoUpgrayedd.Shared;
using Xunit;

public class ClientTests
{
    // The game port whose HTTP port (+1) is the given one.
    static string ConnectHttp(int httpPort) => "connect 127.0.0.1 " + (httpPort - 1);

    [Fact]
    public void SameModsJoinWithNoBoxAndASecondConnectSkipsTheCheck()
    {
        using var s = new Game(g => g.Mod("ModA", "1")).Start("server");
        using var c = new Game(g => g.Mod("ModA", "1")).Start("client");
        c.Send(s.Connect);
        string first = c.Expect("Joining 127.0.0.1:" + s.Port);
        Assert.Contains("all 2 server mods up to date", first);
        Assert.DoesNotContain("Box:", first);
        // The second connect to the same server prints no up-to-date line, which shows that the
        // check was skipped.
        c.Send(s.Connect);
        Assert.DoesNotContain("up to date", c.Expect("Joining"));
    }

    [Fact]
    public void DifferentModsShowTheChangesBoxAndJoinAnywayJoins()
    {
        using var s = new Game(g => { g.Mod("ModA", "1.0"); g.Mod("ModC", "2"); g.Mod("ModD", "3"); }).Start("server");
        using var c = new Game(g =>
        {
            g.Mod("ModA", "0.9");
            // ModD needs both the parked folder and the state.json entry, since Scan only lists
            // disabled folders that ClientState records.
            g.Mod("ModD", "3", under: Path.Combine(g.Data, "disabled"));
            g.Write("UserData/AutoUpgrayedd/state.json", "{\"Disabled\":{\"ModD\":\"3\"}}");
            // Nine mods the server lacks are to be disabled; the box names seven of them, as
            // counted below, and sums up the other two.
            for (int i = 0; i < 9; i++) g.Mod("Old" + i, "1");
        }).Start("client");
        c.Send(s.Connect);
        string box = c.Expect("Button 3: xuiCancel");
        foreach (var line in new[] { "Box: This server uses other mods", "↑[-] ModA mod 0.9 → 1.0\n", "+[-] ModC mod 2\n", "+[-] ModD mod 3 (from cache)\n",
                                     "… and 2 more", "Download: 1 KB", "The game restarts", "Button 1: Update", "Button 2: Join anyway" })
            Assert.Contains(line, box.Replace("\r", ""));
        Assert.Equal(7, box.Split("(disable)").Length - 1);
        c.Send("2");
        c.Expect("Joining");
    }

    [Fact]
    public void CancelInTheChangesBoxReturnsToTheMainMenu()
    {
        using var s = new Game(g => g.Mod("ModA", "1")).Start("server");
        using var c = new Game().Start("client");
        c.Send(s.Connect);
        c.Expect("Button 3");
        c.Send("3");
        c.Expect("Main menu");
        Assert.DoesNotContain("Joining", c.Rest());
    }

    [Fact]
    public void ServerWithNoModEndpointIsJoinedWithoutSync()
    {
        using var c = new Game().Start("client");
        // Binding port 0 and then stopping the listener gives a port that nothing listens on, so
        // the check meets a refused connection.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int refused = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        c.Send(ConnectHttp(refused));
        c.Expect("Joining");
        // A 404 reply means the server has no mod endpoint, and the client then also joins without
        // a box.
        c.Send(ConnectHttp(Game.Answering("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")));
        Assert.DoesNotContain("Box:", c.Expect("Joining"));
    }

    [Fact]
    public void FailedCheckShowsTheCheckFailedBoxWhoseJoinAnywayJoins()
    {
        using var c = new Game().Start("client");
        // Both an error status and a 200 reply whose body has Format 2 and no mods are expected to
        // give the check-failed box; the Content-Length of 22 is the body's length.
        foreach (var response in new[] { "HTTP/1.1 500 Oops\r\nContent-Length: 0\r\nConnection: close\r\n\r\n",
                                         "HTTP/1.1 200 OK\r\nContent-Length: 22\r\nConnection: close\r\n\r\n{\"Format\":2,\"Mods\":[]}" })
        {
            c.Send(ConnectHttp(Game.Answering(response)));
            c.Expect("Box: Could not check the server's mods");
            // In this box, button 1 is Join anyway.
            c.Send("1");
            c.Expect("Joining");
        }
    }

    [Fact]
    public void DisabledSyncJoinsUnchecked()
    {
        using var c = new Game(g => g.Write("UserData/AutoUpgrayedd/ClientConfig.json", "{\"Enabled\":false}")).Start("client");
        c.Send("connect 127.0.0.1 9");
        Assert.DoesNotContain("Checking", c.Expect("Joining"));
    }

    [Fact]
    public void HttpPortOverrideSendsTheCheckToThatPort()
    {
        using var s = new Game(g => g.Mod("ModA", "1")).Start("server");
        // Nothing listens at this game port; the override maps it to the server's HTTP port, so
        // the up-to-date line proves the check went there.
        int gamePort = s.Port + 100;
        using var c = new Game(g =>
        {
            g.Mod("ModA", "1");
            g.Write("UserData/AutoUpgrayedd/ClientConfig.json", "{\"HttpPortOverrides\":{\"127.0.0.1:" + gamePort + "\":" + (s.Port + 1) + "}}");
        }).Start("client");
        c.Send("connect 127.0.0.1 " + gamePort);
        Assert.Contains("all 2 server mods up to date", c.Expect("Joining"));
    }

    /// <summary>
    /// Builds a manifest entry that lists files and hashes as ManifestBuilder does, with no archive
    /// fields.
    /// </summary>
    static ModEntry Entry(string dir) => new ModEntry
    {
        Name = Path.GetFileName(dir),
        Files = Names.RelativeFiles(dir).Select(f => new ModFile { Path = f, Sha256 = Hashing.Sha256File(Path.Combine(dir, f)) }).ToList(),
    };

    [Fact]
    public void PlannerLeavesProtectedKeptAndEqualModsAlone()
    {
        using var local = new Game();
        using var remote = new Game();
        GameIO.UserDataDir = Path.Combine(local.Dir, "UserData");
        GameManager.IsDedicatedServer = true;   // the mod then only keeps its folder and name until the game starts
        ModManager.LoadMods(local.Mods);
        // Same matches and is left alone, and Changed gets Update for its extra file. TFP_Core and
        // TFP_New are left alone as protected, though one differs and one is missing. Keep1 is
        // covered by keep*, and Gone gets Disable. Loose has no ModInfo. The disabled Parked
        // differs from the manifest, so it gets Install rather than Enable.
        foreach (var name in new[] { "Same", "Changed", "TFP_Core", "Keep1", "Gone" }) local.Mod(name, "1");
        local.Write("Mods/Changed/extra.txt", "x");
        local.Write("Mods/TFP_Core/extra.txt", "x");
        local.Write("Mods/Loose/readme.txt", "no ModInfo.xml");
        local.Mod("Parked", "1", "old", under: AuPaths.Sub("disabled"));
        var state = new ClientState();
        state.Disabled["Parked"] = "1";
        var manifest = new ServerManifest();
        foreach (var name in new[] { "Same", "Changed", "TFP_Core", "TFP_New", "Parked" }) manifest.Mods.Add(Entry(remote.Mod(name, "1")));

        var plan = SyncPlanner.Plan(manifest, new ClientConfig { KeepMods = { "keep*" } }, state, new HashCache(Path.Combine(AuPaths.DataDir, "hashes.json")));
        // Installs and updates come in manifest order, and disables follow them.
        Assert.Equal(new[] { "Update Changed", "Install Parked", "Disable Gone" }, plan.Select(a => a.Kind + " " + a.Name));
        // Plan saves the hash cache before returning.
        Assert.True(File.Exists(Path.Combine(AuPaths.DataDir, "hashes.json")));
    }
}
