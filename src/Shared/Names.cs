using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutoUpgrayedd.Shared
{
    public static class Names
    {
        /// <summary>
        /// A relative '/'-separated path: not rooted, no drive, no backslash, and no empty, "." or
        /// ".." segment.
        /// </summary>
        public static bool IsSafeRelativePath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.IndexOf('\\') >= 0 || p.IndexOf(':') >= 0 || Path.IsPathRooted(p)) return false;
            return p.Split('/').All(s => s.Length > 0 && s != "." && s != "..");
        }

        /// <summary>'*' (any run) and '?' (one character) against a mod name, case-insensitive.</summary>
        public static bool Glob(string pattern, string name)
        {
            string rx = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(name, rx, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>Every file below dir, as a relative '/'-separated path, in ordinal order.</summary>
        public static List<string> RelativeFiles(string dir)
        {
            string root = Path.GetFullPath(dir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(root.Length).Replace('\\', '/'))
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
        }
    }
}
