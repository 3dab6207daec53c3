namespace AutoUpgrayedd.Shared
{
    /// <summary>The game's log, with one prefix on every line of this mod.</summary>
    public static class AuLog
    {
        private const string Prefix = "[AutoUpgrayedd] ";
        public static void Out(string s) { Log.Out(Prefix + s); }
        public static void Warn(string s) { Log.Warning(Prefix + s); }
        public static void Error(string s) { Log.Error(Prefix + s); }
    }
}
