using BepInEx;

namespace BriviTo.CoolerMultiplayer
{
    /// <summary>
    /// Registers every feature hook on load; the two compatibility layers hook in only when the
    /// matching plugin is installed.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency(R2API.Networking.NetworkingAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    public class CoolerMultiplayerPlugin : BaseUnityPlugin
    {
        public static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            Log = base.Logger;

            JunkDrones.Init();
            SharedDrones.InitOperator();
            MithrixArena.Init();
            LockboxPings.Init();

            // Checked in Awake, so the other plugin must have been loaded by the chainloader
            // before this one for its hooks to be added.
            if (DropInCompat.Loaded)
            {
                DropInCompat.Init();
            }
            if (QuickRestartCompat.Loaded)
            {
                QuickRestartCompat.Init();
            }
        }
    }
}
