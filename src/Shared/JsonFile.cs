using System.IO;
using Newtonsoft.Json;

namespace AutoUpgrayedd.Shared
{
    public static class JsonFile
    {
        // Replace, so a list or map that a class fills by default is not added to on load.
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented,
        };

        public static string Serialize(object o) { return JsonConvert.SerializeObject(o, Settings); }
        public static T Deserialize<T>(string json) { return JsonConvert.DeserializeObject<T>(json, Settings); }

        /// <summary>
        /// The file's object, or a new one with its defaults when the file is missing; with
        /// writeDefaults that new one is also written, so the user finds the file to edit.
        /// </summary>
        public static T Load<T>(string path, bool writeDefaults = false) where T : class, new()
        {
            if (File.Exists(path)) return Deserialize<T>(File.ReadAllText(path)) ?? new T();
            var t = new T();
            if (writeDefaults) Save(path, t);
            return t;
        }

        public static void Save(string path, object o)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Serialize(o));
        }
    }
}
