/*
 * Hashes a whole file with SHA-256 for the manifest builder and the tests; each byte becomes two
 * lowercase hex digits, so 32 bytes give the 64 characters the builder is sized for.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AutoUpgrayedd.Shared
{
    public static class Hashing
    {
        /// <summary>The file's SHA-256 in lowercase hex.</summary>
        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var sb = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
