using HarmonyLib;

namespace AutoUpgrayedd.Client
{
    /// <summary>
    /// Lets ClientSync rejoin the server after an update restart in place of the menu's own opening,
    /// and report a failed update once the menu is up.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_MainMenu), "OnOpen")]
    internal static class MainMenuPatch
    {
        // false skips the menu's own opening
        private static bool Prefix()
        {
            return ClientSync.Instance == null || !ClientSync.Instance.OnMainMenuOpening();
        }

        private static void Postfix()
        {
            if (ClientSync.Instance != null) ClientSync.Instance.OnMainMenuOpened();
        }
    }
}
