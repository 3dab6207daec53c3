/*
 * Exercises the server's HTTP side: the manifest, mod exclusion, archive downloads, the landing
 * page, the embedded installer config and the download limit. Manifest and Body are reused across
 * tests. UpdateTests reuses HoldDownload and BigMod to keep the only download slot busy.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AutoUpgrayedd.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

public class ServerTests
{
    /// <summary>
    /// g.Http takes a path without a leading slash and returns the response. The other tests read
    /// error statuses from it too.
    /// </summary>
    static ServerManifest Manifest(Game g) => JsonFile.Deserialize<ServerManifest>(new StreamReader(g.Http("autoupgrayedd/manifest").GetResponseStream()).ReadToEnd());

    static byte[] Body(HttpWebResponse r)
    {
        var ms = new MemoryStream();
        r.GetResponseStream().CopyTo(ms);
        return ms.ToArray();
    }

    [Fact]
    public void ManifestListsEachModWithItsFileHashes()
    {
        using var g = new Game(g => g.Mod("ModA", "1.2", "alpha")).Start("server");
        var m = Manifest(g);
        var a = m.Mods.Single(x => x.Name == "ModA");
        // AutoUpgrayedd lists itself first, ahead of the served mods.
        Assert.Equal(new[] { "AutoUpgrayedd", "ModA" }, m.Mods.Select(x => x.Name));
        Assert.Equal(("Stand-in server", 1, "ModA mod", "1.2"), (m.ServerName, m.Format, a.DisplayName, a.Version));
        // File paths are relative to the mod folder, and ModInfo.xml sorts before data.txt.
        Assert.Equal(new[] { "ModInfo.xml", "data.txt" }, a.Files.Select(f => f.Path));
        Assert.Equal(Hashing.Sha256File(Path.Combine(g.Mods, "ModA", "data.txt")), a.Files[1].Sha256);
    }

    [Fact]
    public void ExcludedModsAreLeftOut()
    {
        // The patterns show that matching ignores case and that ? stands for exactly one
        // character. AutoUpgrayedd itself is never excluded.
        using var g = new Game(g => { g.Mod("TFP_Core", "1"); g.Mod("ModA", "1"); g.Mod("Skip", "1"); }, "{\"ExcludeMods\":[\"tfp_*\",\"Sk?p\"]}").Start("server");
        Assert.Equal(new[] { "AutoUpgrayedd", "ModA" }, Manifest(g).Mods.Select(x => x.Name));
    }

    [Fact]
    public void ArchivesDownloadUnderTheirFriendlyNameAndMatchTheirHash()
    {
        using var g = new Game(g => g.Mod("ModA", "1")).Start("server");
        var a = Manifest(g).Mods.Single(x => x.Name == "ModA");
        var get = g.Http(a.Archive);
        // The archive URL is named like ModA-*.zip, as UpdateTests shows, but the download is
        // offered under the plain mod name.
        Assert.Equal("attachment; filename=\"ModA.zip\"", get.Headers["Content-Disposition"]);
        // ArchiveSha256 is the lowercase hex SHA-256 of the exact bytes served.
        Assert.Equal(a.ArchiveSha256, Convert.ToHexStringLower(SHA256.HashData(Body(get))));
        // HEAD reports the archive size through Content-Length and sends no body.
        var head = g.Http(a.Archive, r => r.Method = "HEAD");
        Assert.Equal((HttpStatusCode.OK, a.ArchiveSize), (head.StatusCode, head.ContentLength));
        Assert.Equal(HttpStatusCode.NotFound, g.Http("autoupgrayedd/mods/ModB.zip").StatusCode);
    }

    [Fact]
    public void LandingPageListsTheModsAndLinksTheInstallerOnceThere()
    {
        using var g = new Game(g => g.Mod("ModA", "1.2")).Start("server");
        string page = Encoding.UTF8.GetString(Body(g.Http("")));
        Assert.Contains("<td>ModA mod</td><td>1.2</td>", page);
        Assert.Contains("127.0.0.1:" + g.Port, page);
        // Until an installer exists, the page only gives manual install steps.
        Assert.Contains("by hand", page);

        // The installer is written after startup, so the page must check for it on each request.
        g.Write("Mods/AutoUpgrayedd/tools/AutoUpgrayeddInstaller.exe", "MZ-installer");
        Assert.Contains("href=\"/autoupgrayedd/AutoUpgrayedd-Installer.exe\"", Encoding.UTF8.GetString(Body(g.Http(""))));
        byte[] exe = Body(g.Http("autoupgrayedd/AutoUpgrayedd-Installer.exe"));
        Assert.Equal("MZ-installer", Encoding.ASCII.GetString(exe, 0, 12));
        // The download ends with the installer bytes, then the JSON config, then a 4-byte length,
        // then the 8-byte marker. For a 100-byte config, the length sits at exe.Length - 12 and
        // the JSON starts at exe.Length - 112.
        Assert.Equal("AUCFG01!", Encoding.ASCII.GetString(exe, exe.Length - 8, 8));
        int len = BitConverter.ToInt32(exe, exe.Length - 12);
        var cfg = JObject.Parse(Encoding.UTF8.GetString(exe, exe.Length - 12 - len, len));
        // The base URL uses the HTTP port (Port + 1), and GamePort is the game port.
        Assert.Equal(("http://127.0.0.1:" + (g.Port + 1) + "/", g.Port), ((string)cfg["ServerBaseUrl"], (int)cfg["GamePort"]));
    }

    /// <summary>Holds a download of a large archive open without reading it.</summary>
    internal static TcpClient HoldDownload(Game g)
    {
        // The small receive buffer fills quickly, so the server cannot finish sending the 32 MiB
        // body. Reading the 12-byte status line confirms the download slot was granted. The slot
        // stays taken until the caller disposes the client.
        var a = Manifest(g).Mods.Single(x => x.Name == "Big");
        var c = new TcpClient("127.0.0.1", g.Port + 1);
        c.ReceiveBufferSize = 4096;
        c.GetStream().Write(Encoding.ASCII.GetBytes("GET /" + a.Archive + " HTTP/1.1\r\nHost: x\r\n\r\n"));
        c.GetStream().ReadExactly(new byte[12]);   // "HTTP/1.1 200"
        return c;
    }

    /// <summary>
    /// 32 &lt;&lt; 20 is 33,554,432 random bytes, which barely compress, so the archive stays
    /// large.
    /// </summary>
    internal static void BigMod(Game g) => File.WriteAllBytes(Path.Combine(g.Mod("Big", "1"), "big.bin"), RandomNumberGenerator.GetBytes(32 << 20));

    [Fact]
    public void DownloadsPastTheLimitGet503WithRetryAfter()
    {
        using var g = new Game(BigMod, "{\"MaxConcurrentDownloads\":1}").Start("server");
        using var held = HoldDownload(g);
        var busy = g.Http(Manifest(g).Mods.Single(x => x.Name == "Big").Archive);
        // With MaxConcurrentDownloads at 1 and the held download in place, a second request is
        // refused with a retry hint of 5 seconds.
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "5"), (busy.StatusCode, busy.Headers["Retry-After"]));
    }
}
