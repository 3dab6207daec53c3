using HarmonyLib;
using UnityEngine;

namespace AutoUpgrayedd.Client
{
    /// <summary>
    /// Gives the sync code a say right before the game connects to a multiplayer server, so a
    /// changed mod set can stop the connection. Hooks ConnectionManager.Connect.
    /// </summary>
    [HarmonyPatch(typeof(ConnectionManager), "Connect")]
    internal static class ConnectPatch
    {
        // false cancels the connection; without ClientSync the connection always goes ahead
        private static bool Prefix(GameServerInfo _gameServerInfo)
        {
            // Harmony matches _gameServerInfo to Connect's parameter by name, so the name must
            // stay as it is.
            return ClientSync.Instance == null || ClientSync.Instance.OnConnectRequested(_gameServerInfo);
        }
    }
}
