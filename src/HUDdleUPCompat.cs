/*
 * Bridges to the HUDdleUP plugin without a hard reference: Init resolves the HUDdleUP members it
 * needs by reflection and installs each hook only when they exist. One hook swaps item tooltip
 * body text for HUDdleUP's combined description; an IL hook makes the equipment cooldown panel
 * read the next set or slot's equipment.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HUDdleUP.Behaviours;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.UI;
using UnityEngine;
using static MonoMod.Cil.ILPatternMatchingExt;

namespace BriviTo.CoolerMultiplayer {

  /// <summary>
  /// Modest compatibility code, avoiding a hard dependency on HUDdleUP.
  /// </summary>
  internal static class HUDdleUPCompat {

    internal const string PluginGuid = "itsschwer.HUDdleUP";

    internal static bool Loaded => Chainloader.PluginInfos.ContainsKey(PluginGuid);

    internal static void Init() {
      // All three members SetItemIndex uses must resolve, or that hook is skipped.
      if (Find("HUDdleUP.Plugin", "get_Config") != null
       && Find("HUDdleUP.Config", "get_FullerItemDescriptions") != null
       && Find("HUDdleUP.Patches.FullerDescriptions", "GetCombinedDescription") != null) {
        On.RoR2.UI.ItemIcon.SetItemIndex_SetItemIndexArgs += SetItemIndex;
      }
      MethodInfo update = Find("HUDdleUP.Behaviours.EquipmentCooldownPanel", "Update");
      if (update != null) {
        new ILHook(update, CooldownTracksShownEquipment);
      }
    }

    /// <summary>
    /// Yields null when the HUDdleUP assembly, type or method is absent.
    /// </summary>
    private static MethodInfo Find(string type, string method) => Type
          .GetType($"{type}, {nameof(HUDdleUP)}")
          ?.GetMethod(method, BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Not inlined, so the HUDdleUP types in this body are resolved only when the hook runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static void SetItemIndex(On.RoR2.UI.ItemIcon.orig_SetItemIndex_SetItemIndexArgs orig, ItemIcon self, ItemIcon.SetItemIndexArgs args) {
      orig.Invoke(self, args);
      if (!HUDdleUP.Plugin.Config.FullerItemDescriptions || !self.tooltipProvider) return;
      ItemDef item = ItemCatalog.GetItemDef(self.itemIndex);
      if (item) {
        self.tooltipProvider.overrideBodyText = HUDdleUP.Patches.FullerDescriptions
              .GetCombinedDescription(item.descriptionToken, item.pickupToken);
      }
    }

    private static void CooldownTracksShownEquipment(ILContext il) {
      ILCursor c = new ILCursor(il);
      // Only the first getter call is rewritten; without one the method is left as is.
      if (c.TryGotoNext(x => x.MatchCallOrCallvirt<Inventory>("get_alternateEquipmentState"))) {
        c.NopNext();
        c.EmitDelegate<Func<Inventory, EquipmentState>>(AlternateEquipmentState);
      }
    }

    private static EquipmentState AlternateEquipmentState(Inventory inventory) {
      // The next set wins when more than one is accessible, then the next slot; one set and one
      // slot give the empty state.
      if (inventory.accessibleEquipmentSetCount > 1) return inventory.nextSetEquipmentState;
      if (inventory.equipmentSlotCount > 1) return inventory.nextSlotEquipmentState;
      return EquipmentState.empty;
    }

  }

}
