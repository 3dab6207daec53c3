using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Runs the stand-in game (GameHost) on a game folder of its own, with the built mod installed as
/// Mods/AutoUpgrayedd, as the README does; lines go to its input and its output is read back.
/// </summary>
sealed class Game : IDisposable
{
    static int nextPort = 20000 + Environment.ProcessId % 200 * 50;   // below the ephemeral ports
    static string Bin => AppContext.BaseDirectory;

    public readonly string Dir;
    public readonly int Port;
    readonly StringBuilder output = new StringBuilder();
    Process process;
    int seen;   // output before this point has been matched already

    public Game(Action<Game> setup = null, string serverConfig = "{}")
    {
        Dir = Directory.CreateTempSubdirectory("au-game").FullName;
        Port = Interlocked.Add(ref nextPort, 2);
        string self = Path.Combine(Dir, "Mods", "AutoUpgrayedd");
        Directory.CreateDirectory(Path.Combine(self, "Config"));
        foreach (var f in new[] { "AutoUpgrayedd.dll", "ModInfo.xml", "Config/Localization.txt" }) File.Copy(Path.Combine(Bin, f), Path.Combine(self, f));
        // Servers in tests listen on loopback only.
        File.WriteAllText(Path.Combine(self, "ServerConfig.json"), serverConfig.Replace("{", "{\"BindAddress\":\"127.0.0.1\","));
        setup?.Invoke(this);
    }

    public string Mods => Path.Combine(Dir, "Mods");
    public string Data => Path.Combine(Dir, "UserData", "AutoUpgrayedd");
    public string Url => "http://127.0.0.1:" + (Port + 1) + "/";
    /// <summary>The client's line that connects to this game as a server.</summary>
    public string Connect => "connect 127.0.0.1 " + Port;

    public string Mod(string name, string version, string data = null, bool withPackage = false, string under = null)
    {
        string dir = Path.Combine(under ?? Mods, name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "ModInfo.xml"), $"<xml><Name value=\"{name}\" /><DisplayName value=\"{name} mod\" /><Version value=\"{version}\" /></xml>");
        File.WriteAllText(Path.Combine(dir, "data.txt"), data ?? name + version);
        if (withPackage) File.Copy(Path.Combine(Bin, "SampleMod.dll"), Path.Combine(dir, "SampleMod.dll"));
        return dir;
    }

    public void Write(string relative, string text)
    {
        string path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    public Game Start(string mode, string arg = null)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(Bin, "GameHost.dll"), mode, Dir, arg ?? (mode == "server" ? Port.ToString() : "Steam_1") }) psi.ArgumentList.Add(a);
        process = Process.Start(psi);
        DataReceivedEventHandler read = (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += read;
        process.ErrorDataReceived += read;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Expect(mode == "server" ? "Server started" : "Main menu");
        if (mode == "server") Assert.Equal(HttpStatusCode.OK, Http("autoupgrayedd/manifest", null, 50).StatusCode);
        return this;
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>Waits for text in the output after the last match and returns the output in between.</summary>
    public string Expect(string text, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            lock (output)
            {
                string s = output.ToString();
                int at = s.IndexOf(text, seen, StringComparison.Ordinal);
                if (at >= 0) { string between = s.Substring(seen, at + text.Length - seen); seen = at + text.Length; return between; }
                if (DateTime.UtcNow > until) Assert.Fail("no \"" + text + "\" in:\n" + s.Substring(seen));
            }
            Thread.Sleep(50);
        }
    }

    /// <summary>Output that arrived since the last match, after a short wait.</summary>
    public string Rest()
    {
        Thread.Sleep(1500);
        lock (output) return output.ToString().Substring(seen);
    }

    /// <summary>A request to this game's HTTP port; retried while the manifest is still being built.</summary>
    public HttpWebResponse Http(string path, Action<HttpWebRequest> setup = null, int tries = 1)
    {
        for (int i = 1; ; i++)
        {
            var req = WebRequest.CreateHttp(Url + path);
            setup?.Invoke(req);
            try { return (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null || i < tries)
            {
                if (i >= tries) return (HttpWebResponse)e.Response;
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>A loopback server that answers every request with the same raw response; returns its port.</summary>
    public static int Answering(string response)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Task.Run(async () =>
        {
            while (true)
                using (var c = await l.AcceptTcpClientAsync())
                {
                    var s = c.GetStream();
                    await s.ReadAsync(new byte[8192]);
                    var bytes = Encoding.UTF8.GetBytes(response);
                    await s.WriteAsync(bytes);
                }
        });
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // Closing the input ends this game and any game that an update restarted on the same input.
        try { process?.StandardInput.Close(); } catch (IOException) { }
        if (process != null && !process.WaitForExit(5000)) process.Kill(true);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
