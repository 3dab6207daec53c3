/*
 * Tests the server's package masking. A player counts as checked in after fetching the manifest
 * with the AutoUpgrayedd user agent and a player header listing their ids. Checked-in players get
 * the real package list and join. Other players get a list with the mod package masked and are
 * turned away with a message naming the HTTP port. Mods matched by ExcludeMods are never masked.
 */
using System.Net;
using AutoUpgrayedd.Server;
using Platform;
using Xunit;

public class MaskTests
{
    /// <summary>
    /// Starts a server with one mod, SampleMod, that adds a network package, plus an optional JSON
    /// config.
    /// </summary>
    static Game Server(string config = "{}") => new Game(g => g.Mod("SampleMod", "1", withPackage: true), config).Start("server");

    [Fact]
    public void PlayerWhoCheckedInGetsAllPackagesAndJoins()
    {
        using var g = Server();
        // The header can hold several comma-separated ids, and the joining player's Steam_7 counts
        // because it is one of them.
        g.Http("autoupgrayedd/manifest", r => { r.UserAgent = "AutoUpgrayedd/1.0"; r.Headers["X-AutoUpgrayedd-Player"] = "EOS_9,Steam_7"; });
        g.Send("join 127.0.0.2 Steam_7");
        Assert.Contains("Packages: NetPackagePackageIds, NetPackageRequestToEnterGame, NetPackageSampleMod", g.Expect("joined"));
    }

    [Fact]
    public void PlayerWithoutCheckInGetsMaskedListAndIsTurnedAway()
    {
        using var g = Server();
        g.Send("join 127.0.0.3 Steam_8");
        // The masked list repeats NetPackagePackageIds where NetPackageSampleMod would be.
        Assert.Contains("Packages: NetPackagePackageIds, NetPackageRequestToEnterGame, NetPackagePackageIds", g.Expect("Turned away"));
        // The turn-away text on the following line points to Port + 1, the HTTP port used by the
        // manifest and downloads.
        Assert.Contains("port " + (g.Port + 1), g.Expect("\n"));
    }

    [Fact]
    public void ExcludedModsPackagesStayAndThePlayerJoins()
    {
        using var g = Server("{\"ExcludeMods\":[\"Sample*\"]}");
        g.Send("join 127.0.0.3 Steam_8");
        Assert.Contains("NetPackageSampleMod", g.Expect("joined"));
    }

    [Fact]
    public void BrowserFetchChecksNobodyIn()
    {
        using var g = Server();
        // No user agent is set here, so the header alone does not check the player in.
        g.Http("autoupgrayedd/manifest", r => r.Headers["X-AutoUpgrayedd-Player"] = "Steam_5");
        g.Send("join 127.0.0.1 Steam_5");
        g.Expect("Turned away");
    }

    [Fact]
    public void CheckInCountsByAnyIdOrMappedAddress()
    {
        // ClientGate is static, so this mark lasts for the rest of the test run. The ids are split
        // on commas and trimmed. The address is an IPv4-mapped IPv6 address, and the first
        // assertion shows it matches the plain 127.0.0.9.
        ClientGate.MarkSeen(IPAddress.Parse("::ffff:127.0.0.9"), " Steam_40 , EOS_41");
        ClientInfo Player(string ip, string id, string cross = null) => new ClientInfo
        {
            ip = ip, PlatformId = new UserIdentifier { CombinedString = id }, CrossplatformId = cross == null ? null : new UserIdentifier { CombinedString = cross },
        };
        Assert.False(ClientGate.HasNoCheckIn(Player("127.0.0.9", "Steam_1")));
        Assert.False(ClientGate.HasNoCheckIn(Player("127.0.0.8", "Steam_40")));
        Assert.False(ClientGate.HasNoCheckIn(Player("127.0.0.8", "Steam_1", "EOS_41")));
        // Neither the address, the platform id nor the crossplatform id was marked, so this is the
        // only case that reports no check-in.
        Assert.True(ClientGate.HasNoCheckIn(Player("127.0.0.8", "Steam_1", "EOS_1")));
    }
}
