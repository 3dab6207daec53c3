using System;
using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Client
{
    /// <summary>
    /// One mod folder as the client sees it, enabled or disabled, with state in this session and
    /// after pending changes.
    /// </summary>
    public class ModItem
    {
        public string Name;            // folder name == ModInfo Name
        public string DisplayName;
        public string Version;
        public string Folder;          // absolute path (enabled folder or disabled/<Name>)
        public bool Disabled;
        public bool InGameFolder;      // physically inside the game folder
        public bool HasModInfo;        // has a ModInfo.xml
        public bool Loaded;             // assembly is currently loaded in this session
        public bool StillActive;         // still on in the current state (after pending changes)
        public string ManagedSource;    // non-null if the library folder is a managed copy
        public ModLibrary.PendingOp Pending;

        /// <summary>
        /// "TFP_" folders (any case) are always protected. This add-on's own mod is protected only
        /// while loaded.
        /// </summary>
        public bool Protected { get { return Name.StartsWith("TFP_", StringComparison.OrdinalIgnoreCase) || (Loaded && Name.Equals(ModApi.SelfName, StringComparison.OrdinalIgnoreCase)); } }
    }
}
