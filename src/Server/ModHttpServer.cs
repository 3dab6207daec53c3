/*
 * Serves a game server's mod set over a small hand-written HTTP/1.1 server on a raw TcpListener. A
 * background accept thread passes each connection to the thread pool, where Handle reads the
 * header block, routes by path and writes exactly one response before closing. SetContent
 * publishes the built manifest through volatile fields, so it can be called before or after Start,
 * and manifest and mod requests answer 503 or 404 until it has run. Zip downloads share a counter
 * that caps how many run at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AutoUpgrayedd.Shared;
using Newtonsoft.Json;

namespace AutoUpgrayedd.Server
{
    /// <summary>
    /// Tiny HTTP listener:
    ///   GET  /                         landing page
    ///   GET  /autoupgrayedd/manifest   the manifest JSON (served from memory)
    ///   GET  /autoupgrayedd/mods/{f}   one .zip per mod
    ///   GET  /{InstallerPath}          the launcher, pre-configured for this server (only
    ///                                  while the installer file is present)
    /// Each request is handled on the thread pool.
    /// </summary>
    public class ModHttpServer
    {
        private readonly ServerConfig _cfg;
        private readonly int _port;
        private readonly int _gamePort;
        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _running;
        private volatile ManifestBuilder.Result _content;
        private volatile string _manifestJson;
        /// <summary>
        /// Shared by all pool threads and changed only through Interlocked in SendFile.
        /// </summary>
        private int _activeDownloads;

        /// <summary>
        /// Compared against the request path after leading slashes are trimmed, so it carries no
        /// leading slash.
        /// </summary>
        public const string InstallerPath = "autoupgrayedd/AutoUpgrayedd-Installer.exe";
        public const string UserAgentPrefix = "AutoUpgrayedd/";

        public ModHttpServer(ServerConfig cfg, int port, int gamePort)
        {
            _cfg = cfg;
            _port = port;
            _gamePort = gamePort;
        }

        /// <summary>
        /// Resolved on each use, so the installer can be added or removed while the server runs and
        /// each request sees the current state.
        /// </summary>
        private static string InstallerFile => Path.Combine(ModApi.ModPath, "tools", "AutoUpgrayeddInstaller.exe");

        public void SetContent(ManifestBuilder.Result content)
        {
            // The JSON is stored before _content, so a request that sees a non-null _content also
            // finds a non-null _manifestJson.
            _manifestJson = JsonFile.Serialize(content.Manifest);
            _content = content;
        }

        public void Start()
        {
            // A null or unparsable BindAddress falls back to listening on every interface.
            var ip = IPAddress.TryParse(_cfg.BindAddress, out var parsed) ? parsed : IPAddress.Any;
            _listener = new TcpListener(ip, _port);
            _listener.Start();
            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "AutoUpgrayedd-http" };
            _acceptThread.Start();
            AuLog.Out($"HTTP endpoint listening on {ip}:{_port}");
        }

        public void Stop()
        {
            // Cleared before stopping the listener, so the exception that ends the blocked
            // AcceptTcpClient call is not logged as a warning.
            _running = false;
            try { _listener?.Stop(); } catch { }
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    // client is declared inside the loop, so each queued lambda captures its own
                    // connection.
                    ThreadPool.QueueUserWorkItem(_ => Handle(client));
                }
                catch (Exception e)
                {
                    if (_running) AuLog.Warn("accept failed: " + e.Message);
                }
            }
        }

        private void Handle(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Ten seconds to send the headers; two minutes per send so large zips can go
                    // out to slow clients.
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 120000;
                    var stream = client.GetStream();
                    var headers = ReadHeaders(stream);
                    if (headers == null) return;
                    // The request line looks like "GET /path HTTP/1.1"; only the method and path
                    // are used.
                    var request = headers[0].Split(' ');
                    if (request.Length < 2) { Send(stream, 400, "text/plain", "Bad Request"); return; }
                    var method = request[0];
                    var path = request[1];
                    var q = path.IndexOf('?');
                    if (q >= 0) path = path.Substring(0, q);
                    // The query is cut off before unescaping, so an encoded '?' stays in the path;
                    // "/autoupgrayedd/manifest" becomes "autoupgrayedd/manifest".
                    path = Uri.UnescapeDataString(path).TrimStart('/');
                    var head = method == "HEAD";
                    if (method != "GET" && !head) { Send(stream, 405, "text/plain", "Method Not Allowed"); return; }
                    // One snapshot per request keeps the routing below consistent even if
                    // SetContent runs meanwhile.
                    var content = _content;
                    var host = RequestHost(headers, client);

                    if (path == "" || path == "index.html")
                    {
                        var ctx = new LandingPage.Context {
                            Host = host,
                            GamePort = _gamePort,
                            HttpPort = _port,
                            InstallerAvailable = File.Exists(InstallerFile),
                            InstallerPath = InstallerPath,
                            InstallerSize = File.Exists(InstallerFile) ? new FileInfo(InstallerFile).Length : 0,
                        };
                        Send(stream, 200, "text/html; charset=utf-8", LandingPage.Render(content, ctx), head);
                    }
                    else if (path == InstallerPath)
                    {
                        SendInstaller(stream, host, content, head);
                    }
                    else if (path == "autoupgrayedd/manifest")
                    {
                        // Only clients that explain themselves in the User-Agent are counted as "seen by updater" —
                        // unknown callers (ops, uptime checks, tokenless launcher installs) stay silent.
                        if (IsUpdaterClient(headers))
                            ClientGate.MarkSeen(((IPEndPoint)client.Client.RemoteEndPoint).Address, Header(headers, "X-AutoUpgrayedd-Player"));
                        if (content == null) Send(stream, 503, "text/plain", "Manifest is still being built", head);
                        else Send(stream, 200, "application/json; charset=utf-8", _manifestJson, head);
                    }
                    else if (path.StartsWith("autoupgrayedd/mods/", StringComparison.Ordinal))
                    {
                        // The rest of the path is used only as a key into content.Archives; any
                        // name not listed there gets 404.
                        var name = path.Substring("autoupgrayedd/mods/".Length);
                        if (content == null || !content.Archives.TryGetValue(name, out var file)) Send(stream, 404, "text/plain", "Not Found", head);
                        else SendFile(stream, file, head);
                    }
                    else Send(stream, 404, "text/plain", "Not Found", head);
                }
                catch (IOException) { } // client went away mid-response
                catch (Exception e) { AuLog.Warn("request failed: " + e.Message); }
            }
        }

        private static string Header(string[] headers, string name)
        {
            // The character at name.Length must be the colon, so "Host : x" does not match; a
            // missing header yields null.
            foreach (var line in headers)
                if (line.Length > name.Length && line[name.Length] == ':' && line.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(name.Length + 1).Trim();
            return null;
        }

        /// <summary>Only the launcher names itself with <see cref="UserAgentPrefix"/>; anything else
        /// (browsers, scripts, uptime monitors) is an onlooker.</summary>
        private static bool IsUpdaterClient(string[] headers)
        {
            foreach (var line in headers)
                if (line.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase)
                    && line.Substring(11).Trim().StartsWith(UserAgentPrefix, StringComparison.Ordinal))
                    return true;
            return false;
        }

        private static string[] ReadHeaders(Stream s)
        {
            var ms = new MemoryStream();
            int lastCrLf = 0;
            // Reading stops at 16 KiB even if no blank line has arrived, and what was read is
            // still parsed.
            while (ms.Length < 16 * 1024)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                ms.WriteByte((byte)b);
                // Counts the current run of CR/LF bytes: "\r\n\r\n" reaches 4 and ends the
                // headers, while a bare "\n\n" reaches only 2 and is caught by EndsWithLfLf. A
                // single "\r\n" also reaches 2, but its last two bytes are not both LF.
                lastCrLf = (b == '\r' || b == '\n') ? lastCrLf + 1 : 0;
                if (lastCrLf >= 4 || (lastCrLf >= 2 && b == '\n' && EndsWithLfLf(ms))) break;
            }
            // Splitting on LF and trimming drops each CR; blank lines are removed, so element 0 is
            // the request line. Null means the client closed before sending anything usable.
            var lines = Encoding.ASCII.GetString(ms.ToArray()).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            return lines.Length > 0 ? lines : null;
        }

        private static bool EndsWithLfLf(MemoryStream m)
        {
            // GetBuffer avoids a copy, but only the first Length bytes are meaningful.
            var buf = m.GetBuffer();
            int n = (int)m.Length;
            return n >= 2 && buf[n - 1] == '\n' && buf[n - 2] == '\n';
        }

        private void SendFile(NetworkStream stream, string file, bool head)
        {
            // The slot is reserved before the check, so concurrent requests cannot all pass at
            // once; a setting of 0 or below counts as 1. With a limit of 2, a third download
            // raises the count to 3, gives its slot back and gets 503 with Retry-After.
            if (Interlocked.Increment(ref _activeDownloads) > Math.Max(1, _cfg.MaxConcurrentDownloads))
            {
                Interlocked.Decrement(ref _activeDownloads);
                Send(stream, 503, "text/plain", "Busy, retry shortly", head, "Retry-After: 5\r\n");
                return;
            }
            try
            {
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    WriteHead(stream, 200, "application/zip", fs.Length, "Content-Disposition: attachment; filename=\"" + FriendlyZipName(file) + "\"\r\n");
                    if (!head) fs.CopyTo(stream, 64 * 1024);
                }
            }
            finally { Interlocked.Decrement(ref _activeDownloads); }
        }

        /// <summary>The launcher binary with this server's settings appended as an AUCFG01 trailer
        /// (JSON, its length, then the marker).</summary>
        private void SendInstaller(Stream stream, string host, ManifestBuilder.Result content, bool head)
        {
            if (!File.Exists(InstallerFile))
            {
                Send(stream, 404, "text/plain", "Installer not available on this server", head);
                return;
            }
            // The whole launcher is read and re-framed in memory on every request.
            var exe = File.ReadAllBytes(InstallerFile);
            var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Dictionary<string, object> {
                ["ServerBaseUrl"] = "http://" + (host.Contains(":") ? "[" + host + "]" : host) + ":" + _port + "/",
                ["GameHost"] = host,
                ["GamePort"] = _gamePort,
                ["ServerName"] = (content != null ? content.Manifest.ServerName : null) ?? "",
            }));
            var framed = new MemoryStream();
            framed.Write(exe, 0, exe.Length);
            framed.Write(payload, 0, payload.Length);
            // The trailer ends with a 4-byte payload length in the machine's byte order and then
            // the 8-byte marker, so a reader can find the marker at the end, read the length
            // before it, and step back to the JSON.
            framed.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            var marker = Encoding.ASCII.GetBytes("AUCFG01!");
            framed.Write(marker, 0, marker.Length);
            var body = framed.ToArray();
            WriteHead(stream, 200, "application/octet-stream", body.Length, "Content-Disposition: attachment; filename=\"AutoUpgrayedd-Installer.exe\"\r\n");
            if (!head) stream.Write(body, 0, body.Length);
        }

        private static string RequestHost(string[] headers, TcpClient client)
        {
            foreach (var h in headers)
            {
                if (!h.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) continue;
                var host = h.Substring(5).Trim();
                // "[::1]:26900" yields "::1".
                if (host.StartsWith("[")) { var e = host.IndexOf(']'); if (e > 0) return host.Substring(1, e - 1); }
                var colon = host.LastIndexOf(':');
                // The port is stripped only when there is exactly one colon: "example.org:8080"
                // becomes "example.org", while an unbracketed "fe80::1" is kept whole.
                if (colon > 0 && host.IndexOf(':') == colon) host = host.Substring(0, colon);
                // A value that fails this character and length check is skipped and the next Host
                // line is tried before the fallback.
                if (host.Length > 0 && host.Length < 256 && host.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == ':')) return host;
            }
            var local = ((IPEndPoint)client.Client.LocalEndPoint).Address;
            if (local.IsIPv4MappedToIPv6) local = local.MapToIPv4();
            return local.ToString();
        }

        private static string FriendlyZipName(string file)
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            // "MyMod-abc123.zip" becomes "MyMod.zip"; a name whose only dash is its first
            // character is kept unchanged.
            var at = stem.LastIndexOf('-'); // strip the -<hash> suffix
            return (at > 0 ? stem.Substring(0, at) : stem) + ".zip";
        }

        private static void Send(Stream s, int code, string type, string body, bool head = false, string extra = "")
        {
            var data = Encoding.UTF8.GetBytes(body ?? "");
            WriteHead(s, code, type, data.Length, extra);
            // HEAD gets the same headers, including Content-Length, with no body.
            if (!head) s.Write(data, 0, data.Length);
        }

        private static void WriteHead(Stream s, int code, string type, long length, string extra = "")
        {
            // Every response closes the connection, which matches Handle serving one request per
            // connection before disposing the client.
            var head = $"HTTP/1.1 {code} {Reason(code)}\r\nContent-Type: {type}\r\nContent-Length: {length}\r\n" +
                       "Cache-Control: no-cache\r\nConnection: close\r\nServer: AutoUpgrayedd\r\n" + extra + "\r\n";
            var bytes = Encoding.ASCII.GetBytes(head);
            s.Write(bytes, 0, bytes.Length);
        }

        private static string Reason(int code)
        {
            // Any code not listed gets the reason phrase "Status".
            switch (code) { case 200: return "OK"; case 400: return "Bad Request"; case 404: return "Not Found"; case 405: return "Method Not Allowed"; case 503: return "Service Unavailable"; default: return "Status"; }
        }
    }
}
