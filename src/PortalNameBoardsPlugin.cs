using BepInEx;
using Belvodex.Hot;
using HarmonyLib;

namespace Belvodex;

[BepInPlugin(Id, "Portal Name Boards", Version)]
public class PortalNameBoardsPlugin : BaseUnityPlugin
{
    public const string Id = "ralbevik.portalnameboards";
    public const string Version = "0.1.2";

    void Awake()
    {
        var host = new HotHost(Logger, new Harmony(Id), Version);
        // A machine with no graphics device draws nothing, so no patch is made there.
        if (host.IsDedicatedServer) return;

        Portals.Load(host);
    }

    // Unity calls this when the plugin's GameObject is destroyed, as a hot reload does.
    void OnDestroy() => Portals.Unload();
}
