/*
 * Renders the HTML page for the HTTP root from the latest ManifestBuilder result and the details
 * in Context. It shows the server name, the game address, a mod table or a wait notice, and either
 * an installer link or steps for installing by hand. Every value taken from the manifest or the
 * context passes through HtmlEncode.
 */
using System;
using System.Net;
using System.Text;

namespace AutoUpgrayedd.Server
{
    /// <summary>The plain HTML page a player's browser gets at the HTTP port's root.</summary>
    public static class LandingPage
    {
        public class Context
        {
            public string Host;
            public int GamePort;
            public int HttpPort;
            public bool InstallerAvailable;
            public string InstallerPath;
            public long InstallerSize;
        }

        public static string Render(ManifestBuilder.Result content, Context ctx)
        {
            // A null result means the manifest is not built yet; the title and heading are then
            // empty.
            string name = content?.Manifest.ServerName ?? "";
            var sb = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>")
                .Append(H(name)).Append("</title></head><body>\n<h1>").Append(H(name)).Append("</h1>\n")
                .Append("<p>Game address: ").Append(H(ctx.Host + ":" + ctx.GamePort)).Append("</p>\n");
            if (content == null) sb.Append("<p>The mod list is still being built; reload this page in a moment.</p>\n");
            else
            {
                sb.Append("<table>\n<tr><th>Mod</th><th>Version</th><th>Size</th></tr>\n");
                foreach (var m in content.Manifest.Mods)
                    sb.Append("<tr><td>").Append(H(m.DisplayName ?? m.Name)).Append("</td><td>").Append(H(m.Version))
                      .Append("</td><td>").Append(Kb(m.ArchiveSize)).Append("</td></tr>\n");
                sb.Append("</table>\n");
            }
            if (ctx.InstallerAvailable)
                sb.Append("<p><a href=\"/").Append(H(ctx.InstallerPath)).Append("\">Download the installer</a> (")
                  .Append(Kb(ctx.InstallerSize)).Append("): it installs AutoUpgrayedd and these mods, set up for this server.</p>\n");
            else
                sb.Append("<p>Install AutoUpgrayedd by hand: put its folder into the game's Mods folder, then join this server; the mods above are brought in line on joining.</p>\n");
            return sb.Append("</body></html>\n").ToString();
        }

        private static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }
        /// <summary>
        /// Rounds up to whole KB with a floor of 1: 0 bytes gives 1 KB, 1024 gives 1 KB and 1025
        /// gives 2 KB.
        /// </summary>
        private static string Kb(long bytes) { return Math.Max(1, (bytes + 1023) / 1024) + " KB"; }
    }
}
