using System.Reflection;
using System.Threading;
using AutoUpgrayedd.Client;
using AutoUpgrayedd.Server;
using AutoUpgrayedd.Shared;
using HarmonyLib;

namespace AutoUpgrayedd
{
    /// <summary>
    /// The mod's start. On a dedicated server it serves the mods once the game has started; on a
    /// client it hooks connecting and the main menu.
    /// </summary>
    public class ModApi : IModApi
    {
        public static string ModPath { get; private set; }
        public static string SelfName { get; private set; }

        public void InitMod(Mod _modInstance)
        {
            ModPath = _modInstance.Path;
            SelfName = _modInstance.Name;
            if (GameManager.IsDedicatedServer)
            {
                ModEvents.GameStartDone.RegisterHandler(StartServer);
                return;
            }
            new Harmony("autoupgrayedd.client").PatchAll(Assembly.GetExecutingAssembly());
            ClientSync.Create();
        }

        private static void StartServer()
        {
            var cfg = ServerConfig.Load();
            int gamePort = GamePrefs.GetInt(EnumGamePrefs.ServerPort);
            // Clients look at the game port + 1 unless told otherwise.
            var http = new ModHttpServer(cfg, gamePort + 1, gamePort);
            http.Start();
            // The manifest answers 503 until the build is done.
            new Thread(() => http.SetContent(ManifestBuilder.Build(cfg))) { IsBackground = true, Name = "AutoUpgrayedd-manifest" }.Start();
            PackageMask.Install(cfg);
            // A player who was sent the masked package list has not checked in: turn it away with a
            // pointer to the landing page.
            ModEvents.PlayerLogin.RegisterHandler((cInfo, reason) =>
            {
                if (!PackageMask.TakeMasked(cInfo.ClientNumber)) return true;
                AuLog.Out("Turning away player " + cInfo.ClientNumber + ": no check-in");
                reason.Append(string.Format(Localization.Get("auTextNoCheckIn"), gamePort + 1));
                return false;
            });
        }
    }
}
