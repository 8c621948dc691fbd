// Stand-in for the HUDdleUP plug-in: its fuller item descriptions setting and text, and its
// equipment cooldown panel. Written from what HUDdleUPCompat calls.
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace HUDdleUP
{
    [BepInPlugin("itsschwer.HUDdleUP", "HUDdleUP", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static new HUDdleUP.Config Config { get; private set; }

        private void Awake() => Config = new HUDdleUP.Config(base.Config);
    }

    public sealed class Config
    {
        private readonly ConfigEntry<bool> fullerItemDescriptions;

        internal Config(ConfigFile file) =>
            fullerItemDescriptions = file.Bind("Tooltips", "Fuller Item Descriptions", true, "Item tooltips show the pickup text and the full description together.");

        public bool FullerItemDescriptions => fullerItemDescriptions.Value;
    }
}

namespace HUDdleUP.Patches
{
    public static class FullerDescriptions
    {
        public static string GetCombinedDescription(string descriptionToken, string pickupToken) =>
            Language.GetString(pickupToken) + "\n\n" + Language.GetString(descriptionToken);
    }
}

namespace HUDdleUP.Behaviours
{
    /// <summary>Shows the equipment that waits beside the one in use.</summary>
    public sealed class EquipmentCooldownPanel : MonoBehaviour
    {
        public EquipmentIndex shownEquipment = EquipmentIndex.None;

        private void Update()
        {
            HUD hud = GetComponentInParent<HUD>();
            CharacterMaster master = hud ? hud.targetMaster : null;
            Inventory inventory = master ? master.inventory : null;
            if (!inventory)
                return;
            EquipmentState state = inventory.alternateEquipmentState;
            shownEquipment = state.equipmentIndex;
        }
    }
}
