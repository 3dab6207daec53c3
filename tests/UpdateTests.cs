/*
 * Runs a client and a server end to end. The client connects, accepts the update dialog, downloads
 * and quits, then restarts and rejoins. Failure paths show a box, keep existing mods unchanged and
 * skip the restart.
 */
using System.IO;
using System.Linq;
using Xunit;

public class UpdateTests
{

    [Fact]
    public void UpdateRestartsTheGameWhichRejoinsWithTheServersMods()
    {
        using var s = new Game(g => { g.Mod("ModA", "1.0"); g.Mod("ModC", "2"); }).Start("server");
        using var c = new Game(g => { g.Mod("ModA", "0.9"); g.Mod("ModB", "1"); }).Start("client");
        c.Send(s.Connect);
        c.Expect("Button 3");
        // "1" picks the first of the dialog's three buttons.
        c.Send("1");
        // Two downloads are needed: ModA, because its version differs, and ModC, because it is
        // missing. ModB is not on the server.
        Assert.Contains("Downloading mod 2 of 2", c.Expect("Quit"));
        c.Expect("Loaded mods: AutoUpgrayedd, ModA, ModC");
        c.Expect("Rejoining");
        Assert.Contains("all 3 server mods up to date", c.Expect("Joining 127.0.0.1:" + s.Port));
        Assert.Equal(new[] { "AutoUpgrayedd", "ModA", "ModC" }, Directory.GetDirectories(c.Mods).Select(Path.GetFileName).Order());
        Assert.Equal("ModA1.0", File.ReadAllText(Path.Combine(c.Mods, "ModA", "data.txt")));
        // The extra mod ModB is moved under Data/disabled rather than deleted.
        Assert.True(File.Exists(Path.Combine(c.Data, "disabled", "ModB", "data.txt")));
    }

    [Fact]
    public void CorruptArchiveShowsTheDownloadFailedBoxAndChangesNoMod()
    {
        using var s = new Game(g => g.Mod("ModA", "1.0")).Start("server");
        // One byte is appended to each archive, so its hash no longer matches the manifest.
        foreach (var zip in Directory.GetFiles(Path.Combine(s.Data, "archives"), "ModA-*.zip")) File.AppendAllText(zip, "x");
        using var c = new Game(g => g.Mod("ModA", "0.9")).Start("client");
        c.Send(s.Connect);
        c.Expect("Button 3");
        c.Send("1");
        c.Expect("Box: Mod update failed");
        c.Expect("checksum mismatch");
        Assert.DoesNotContain("Quit", c.Rest());
        Assert.Equal("ModA0.9", File.ReadAllText(Path.Combine(c.Mods, "ModA", "data.txt")));
    }

    [Fact]
    public void FailedUpdateShowsWhyOnTheNextStartAndDoesNotRejoin()
    {
        using var c = new Game(g =>
        {
            g.Write("UserData/AutoUpgrayedd/update-result.txt", "Could not move A to B");
            // These files are written before the start, as if an earlier update run had left them.
            // The failure text shows in a box and the rejoin file is ignored.
            g.Write("UserData/AutoUpgrayedd/rejoin.json", "{\"IP\":\"127.0.0.1\",\"Port\":9}");
        }).Start("client");
        Assert.Contains("Box: Mod update failed", c.Expect("Could not move A to B"));
        c.Expect(Path.Combine(c.Data, "update.log"));
        Assert.DoesNotContain("Rejoining", c.Rest());
    }

    [Fact]
    public void CancelDuringTheDownloadReturnsToTheMenuAndNothingRestarts()
    {
        using var s = new Game(ServerTests.BigMod, "{\"MaxConcurrentDownloads\":1}").Start("server");
        using var c = new Game().Start("client");
        using (ServerTests.HoldDownload(s))
        {
            c.Send(s.Connect);
            c.Expect("Button 3");
            c.Send("1");
            // HoldDownload keeps the only slot busy, so the server answers 503 and the client
            // keeps retrying.
            c.Expect("retry 1");   // the server is busy, so the download waits
            c.Send("cancel");
            c.Expect("Main menu");
        }
        // This is checked after the held download is released.
        c.Expect("Download cancelled");
        Assert.DoesNotContain("Quit", c.Rest());
        // The cancelled download leaves no Big folder behind.
        Assert.False(Directory.Exists(Path.Combine(c.Mods, "Big")));
    }
}
