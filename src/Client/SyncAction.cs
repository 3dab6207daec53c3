using AutoUpgrayedd.Shared;

namespace AutoUpgrayedd.Client
{
    public enum ActionKind { Install, Update, Enable, Disable }

    /// <summary>One planned change to the local mods.</summary>
    public class SyncAction
    {
        public ActionKind Kind;
        public string Name;
        public ModEntry Remote;         // the server's entry; null for a disable
        public string LocalVersion;

        public bool NeedsDownload { get { return Kind == ActionKind.Install || Kind == ActionKind.Update; } }
    }
}
