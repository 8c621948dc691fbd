/*
 * Reads each feature's switches from the BepInEx config once in Awake and passes them to the
 * matching Init calls, so only the values read at load decide which hooks exist. The chef and
 * scrapper binders run first because they set the SharedPicker flags that decide whether
 * SharedPicker.Init runs. Optional mods are soft dependencies, and their compatibility Init runs
 * only when the matching Loaded flag is set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API.Utils;

namespace BriviTo.CoolerMultiplayer
{
    /// <summary>
    /// Registers every feature hook on load; the compatibility layers hook in only when the
    /// matching plugin is installed.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api")]
    [BepInDependency("com.bepis.r2api.networking")]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.niwith.DropInMultiplayer", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.IkalaGaming.QuickRestart", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("itsschwer.HUDdleUP", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("modauthor.dropitem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("addonauthor.dropItemAddition", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class CoolerMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id for the achievement patches.
        /// </summary>
        public const string PluginGuid = "BriviTo.CoolerMultiplayer";
        public const string PluginName = "CoolerMultiplayer";
        public const string PluginVersion = "1.3.1";

        /// <summary>
        /// Assigned first in Awake so the Init calls and IL hooks that follow can log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in BindChef from the two chef options.
        /// </summary>
        internal static bool DirectDelivery, MultiUser;
        private void Awake()
        {
            Log = Logger;

            BindChef();
            BindScrapper();
            // Runs if at least one of the two stations is shared, which depends on both binders
            // above having already set their flags.
            if (SharedPicker.Chef || SharedPicker.Scrapper)
                SharedPicker.Init();
            BindRemoteOpDrones();
            BindDroneGiving();
            // Runs on every load; no config switch is read for it.
            JunkDrones.Init();
            // The Harmony patches in RemoteOpAchievementPatches are applied only when
            // RemoteOpAchievements.Ready is true.
            if (RemoteOpAchievements.Ready)
                new HarmonyLib.Harmony(PluginGuid).CreateClassProcessor(typeof(RemoteOpAchievementPatches)).Patch();
            BindSharedDrones();
            BindMithrix();
            BindPings();
            BindDropIn();

            if (QuickRestartCompat.Loaded)
                QuickRestartCompat.Init();
            if (DropItemCompat.Loaded)
                DropItemCompat.Init(true, true);
            if (HUDdleUPCompat.Loaded)
                HUDdleUPCompat.Init();
        }

        private void BindChef()
        {
            // Config.Bind creates the entry with its default when it is missing and otherwise
            // returns the saved value; only the value read now decides which hooks are added.
            bool shared = Config.Bind("Wandering Chef", "Multiple Players At Once", true,
                "Several players can use the chef at the same time.").Value;

            bool deliver = Config.Bind("Wandering Chef", "Deliver Meals To Inventory", true,
                "Cooked items go straight into the inventory of the player who ordered them instead of dropping on the ground. Equipments will land at that player's feet so your current equipment isn't swapped out.").Value;

            DirectDelivery = deliver;
            MultiUser = shared;
            SharedPicker.Chef = shared;
            if (shared)
                SharedChef.Init();
            // Orders are tracked when either option is on; with delivery off, ChefOrders still
            // queues orders but drops every meal at the station.
            if (shared || deliver)
                ChefOrders.Init(deliver);
        }

        /// <summary>
        /// Only sets the shared flag and hooks the scrapper; unlike the chef, there is no delivery
        /// option.
        /// </summary>
        private void BindScrapper()
        {
            bool shared = Config.Bind("Scrapper", "Multiple Players At Once", true,
                "Several players can use a scrapper at the same time.").Value;

            SharedPicker.Scrapper = shared;
            if (shared)
                SharedScrapper.Init();
        }

        private void BindRemoteOpDrones()
        {
            bool enable = Config.Bind("Remote Op Drones", "Drone Abilities", true,
                "Remote Op drone abilities: gives drones a Disconnect (Utility) and a Teleport to Player (Special) skill. Needs a restart.").Value;
            bool disconnect = Config.Bind("Remote Op Drones", "Disconnect", true,
                "Disconnect (Utility): hold to leave the drone and go back to spectating.").Value;
            float holdTime = Config.Bind("Remote Op Drones", "Disconnect Hold Seconds", 1f,
                "How long you hold Disconnect before leaving the drone, 0 to 5 seconds.").Value;
            bool teleport = Config.Bind("Remote Op Drones", "Teleport To Player", true,
                "Teleport to Player (Special): Teleport to the nearest living player.").Value;
            float teleCooldown = Config.Bind("Remote Op Drones", "Teleport Cooldown", 15f,
                "Teleport to Player's base cooldown in seconds, 1 to 600.").Value;
            // The sub-options are bound even when the feature is off, so their entries still
            // appear in the config file; they reach DroneAbilities.Init exactly as read.
            if (enable)
                DroneAbilities.Init(disconnect, holdTime, teleport, teleCooldown);
        }

        private void BindDroneGiving()
        {
            bool enable = Config.Bind("Drones", "Give Drones", true,
                "Drag one of your drones from the ally list onto another player's bar on the scoreboard, or their icon in the ally list, to give it to them. Works on any drone you can buy, except gunner turrets.").Value;
            if (enable)
                DroneGiving.Init();
        }

        private void BindSharedDrones()
        {
            bool operatorDrones = Config.Bind("Survivors", "Operator Drone Override", true,
                "Lets Operator use every player's drones, instead of just his own. Become the ultimate drone hoarder!!! His secondary skill stocks count as well. " +
                "Turns itself off when there's more than one Operator in the lobby to prevent immense jank, might revisit to see if I can get a clean implementation for more than one.").Value;

            bool enforcerTurrets = Config.Bind("Survivors", "Enforcer Shared Turrets", true,
                "Enforcer's special brings every player's allies that can't move to him, instead of just his own, like gunner turrets, Squid Polyps and Alpha Constructs. Engineer's turrets and Rex's Offshoots aren't brought.").Value;

            // The two survivor options are independent of each other, and either, both or neither
            // may be on.
            if (operatorDrones)
                SharedDrones.InitOperator();
            if (enforcerTurrets)
                SharedDrones.InitEnforcer();
        }

        private void BindMithrix()
        {
            bool enable = Config.Bind("Mithrix", "One Player Starts The Fight", true,
                "Gearbox made it so that their final bosses tp everyone to the arena the moment someone steps inside, like False Son or Solus Heart/Wing for example. I wanted Mithrix to use this same system too so if one person has a pillar-skip, everyone has a pillar-skip. :)").Value;
            // When this is off, MithrixArena.Init is skipped entirely.
            if (enable)
                MithrixArena.Init();
        }

        private void BindPings()
        {
            bool enable = Config.Bind("Pings", "Lockbox Key Holders", true,
                "Pinging a Rusty or Encrusted Lockbox also says who has a key to open it. Your own name shows up in blue.").Value;
            if (enable)
                LockboxPings.Init();
        }

        private void BindDropIn()
        {
            bool enable = Config.Bind("DropInMultiplayer", "List Survivors On Join", true,
                "When you join a run in progress as a new player, /list_survivors gets sent for you a second later, which also opens the DropInMultiplayer GUI survivor picker if you have it. Needs DropInMultiplayer.").Value;
            // Needs both the option and DropInMultiplayer to be present; with the option on but
            // the mod missing, nothing is hooked.
            if (enable && DropInCompat.Loaded)
                DropInCompat.Init();
        }
    }
}
