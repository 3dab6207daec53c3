using System.IO;
using System.Xml.Linq;

namespace AutoUpgrayedd.Shared
{
    public static class AuPaths
    {
        /// <summary>The folder AutoUpgrayedd in the game's user-data folder, created when missing.</summary>
        public static string DataDir
        {
            get { return Directory.CreateDirectory(Path.Combine(GameIO.GetUserGameDataDir(), "AutoUpgrayedd")).FullName; }
        }

        /// <summary>A folder in DataDir, created when missing.</summary>
        public static string Sub(string name)
        {
            return Directory.CreateDirectory(Path.Combine(DataDir, name)).FullName;
        }

        /// <summary>DisplayName and Version from a mod folder's ModInfo.xml; false when it has none.</summary>
        public static bool ReadModInfo(string folder, out string displayName, out string version)
        {
            displayName = version = null;
            string file = Path.Combine(folder, "ModInfo.xml");
            if (!File.Exists(file)) return false;
            var root = XDocument.Load(file).Root;
            displayName = root.Element("DisplayName")?.Attribute("value")?.Value;
            version = root.Element("Version")?.Attribute("value")?.Value;
            return true;
        }
    }
}
