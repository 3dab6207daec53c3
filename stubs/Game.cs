// Stand-in for the host game's own classes (not a rebuild): only the members the mod calls, each
// doing its plain work, so that the mod compiles and runs outside the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using Platform;

public enum GameInfoString { IP, ServerName }
public enum GameInfoInt { Port }
public enum EnumGamePrefs { ServerPort, ServerName }

public class GameServerInfo
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public string GetValue(GameInfoString _key) => values.TryGetValue(_key.ToString(), out var v) ? (string)v : "";
    public int GetValue(GameInfoInt _key) => values.TryGetValue(_key.ToString(), out var v) ? (int)v : 0;
    public void SetValue(GameInfoString _key, string _value) => values[_key.ToString()] = _value;
    public void SetValue(GameInfoInt _key, int _value) => values[_key.ToString()] = _value;
}

public class World { }

public class GameManager
{
    public static GameManager Instance;
    public static bool IsDedicatedServer;
    public World World;
}

public static class GamePrefs
{
    private static readonly Dictionary<EnumGamePrefs, object> values = new Dictionary<EnumGamePrefs, object>();
    /// <summary>
    /// A pref that was never Set throws KeyNotFoundException here, whereas the game's own prefs
    /// each have a default value.
    /// </summary>
    public static int GetInt(EnumGamePrefs _pref) => (int)values[_pref];
    public static string GetString(EnumGamePrefs _pref) => (string)values[_pref];
    public static void Set(EnumGamePrefs _pref, object _value) => values[_pref] = _value;
}

public static class GameIO
{
    public static string UserDataDir;
    /// <summary>
    /// This gives null until UserDataDir is assigned, so AuPaths.DataDir's Path.Combine would throw
    /// ArgumentNullException; the game's own method returns its user-data folder.
    /// </summary>
    public static string GetUserGameDataDir() => UserDataDir;
}

public static class Log
{
    public static void Out(string _s) => Console.WriteLine("INF " + _s);
    public static void Warning(string _s) => Console.WriteLine("WRN " + _s);
    public static void Error(string _s) => Console.WriteLine("ERR " + _s);
}

public class ClientInfo
{
    public int ClientNumber;
    public string ip;
    public UserIdentifier PlatformId;
    public UserIdentifier CrossplatformId;
    public byte[] sentPackageIds;   // what Net_PlayerConnected sent this player
}

public class ConnectionManager
{
    public static ConnectionManager Instance = new ConnectionManager();
    public string LastJoinSource;
    public GameServerInfo LastGameServerInfo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Connect(GameServerInfo _gameServerInfo)
    {
        // Connect here only prints the address and port it was given and opens no connection,
        // whereas the game's own Connect starts joining that server.
        Console.WriteLine("Joining " + _gameServerInfo.GetValue(GameInfoString.IP) + ":" + _gameServerInfo.GetValue(GameInfoInt.Port));
    }

    // Sends the new player the package id list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Net_PlayerConnected(ClientInfo _cInfo)
    {
        var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms)) NetPackageManager.GetPackage<NetPackagePackageIds>().Setup().write(bw);
        _cInfo.sentPackageIds = ms.ToArray();
    }
}

public abstract class NetPackage
{
    public virtual void write(BinaryWriter _bw) { }
}

public class NetPackageRequestToEnterGame : NetPackage { }

public class NetPackagePackageIds : NetPackage
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetPackagePackageIds Setup() => this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void write(BinaryWriter _bw)
    {
        var classes = NetPackageManager.packageIdToClass;
        _bw.Write(classes.Length);
        foreach (var t in classes) _bw.Write(t.Name);
    }
}

public static class NetPackageManager
{
    // Package id -> class: the NetPackage classes of the game and of the loaded mods, sorted by name.
    public static Type[] packageIdToClass;
    public static Type[] PackageMappings => packageIdToClass;
    public static T GetPackage<T>() where T : NetPackage, new() => new T();

    public static void Init()
    {
        packageIdToClass = new[] { typeof(NetPackage).Assembly }.Concat(ModManager.GetLoadedMods().SelectMany(m => m.Assemblies))
            .SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(NetPackage)) && !t.IsAbstract)
            .OrderBy(t => t.Name, StringComparer.Ordinal).ToArray();
    }
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Name;
    public string Path;
    public readonly List<Assembly> Assemblies = new List<Assembly>();
}

public static class ModManager
{
    private static readonly List<Mod> loaded = new List<Mod>();
    public static List<Mod> GetLoadedMods() => loaded;
    public static Mod GetModForAssembly(Assembly _assembly) => loaded.FirstOrDefault(m => m.Assemblies.Contains(_assembly));

    // Loads each mod folder that has a ModInfo.xml: its DLLs, then each IModApi's InitMod.
    public static void LoadMods(string _modsDir)
    {
        if (!Directory.Exists(_modsDir)) return;
        foreach (var dir in Directory.GetDirectories(_modsDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            string info = System.IO.Path.Combine(dir, "ModInfo.xml");
            if (!File.Exists(info)) continue;
            var mod = new Mod { Name = XDocument.Load(info).Root.Element("Name")?.Attribute("value")?.Value, Path = dir };
            foreach (var dll in Directory.GetFiles(dir, "*.dll")) mod.Assemblies.Add(Assembly.LoadFrom(dll));
            loaded.Add(mod);
            foreach (var t in mod.Assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
                ((IModApi)Activator.CreateInstance(t)).InitMod(mod);
        }
    }
}

public class ModEvent<THandler>
{
    public readonly List<THandler> Handlers = new List<THandler>();
    public void RegisterHandler(THandler _handler) => Handlers.Add(_handler);
}

public static class ModEvents
{
    public static readonly ModEvent<Action> GameStartDone = new ModEvent<Action>();
    // (player, reason to show when turned away) -> false turns the player away
    public static readonly ModEvent<Func<ClientInfo, StringBuilder, bool>> PlayerLogin = new ModEvent<Func<ClientInfo, StringBuilder, bool>>();
}

public static class Localization
{
    private static Dictionary<string, string> texts;

    // English texts from each loaded mod's Config/Localization.txt; an unknown key comes back as itself.
    public static string Get(string _key)
    {
        if (texts == null)
        {
            var all = new Dictionary<string, string>();
            foreach (var mod in ModManager.GetLoadedMods())
            {
                string file = Path.Combine(mod.Path, "Config", "Localization.txt");
                if (!File.Exists(file)) continue;
                var rows = File.ReadAllLines(file).Where(l => l.Length > 0).Select(SplitCsv).ToList();
                int english = rows[0].IndexOf("english");
                foreach (var r in rows.Skip(1)) all[r[0]] = r[english];
            }
            texts = all;
        }
        return texts.TryGetValue(_key, out var s) ? s : _key;
    }

    private static List<string> SplitCsv(string _line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < _line.Length; i++)
        {
            char c = _line[i];
            if (c == '"' && quoted && i + 1 < _line.Length && _line[i + 1] == '"') { cell.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        cells.Add(cell.ToString());
        return cells;
    }
}

public static class Utils
{
    // A zero-width space after each '[' keeps text from being read as markup.
    public static string EscapeBbCodes(string _s, bool _removeInstead = false, bool _allowUrls = false) => _s.Replace("[", "[\u200B");
    public static string GetCancellationMessage() => "(type cancel to abort)";
}

namespace Platform
{
    public class UserIdentifier { public string CombinedString; }
    public class PlatformUser { public UserIdentifier PlatformUserId; }
    public class PlatformApi { public PlatformUser User; }

    public static class PlatformManager
    {
        public static PlatformApi NativePlatform;
        public static PlatformApi CrossplatformPlatform;
    }
}
