using BepInEx.Bootstrap;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace BriviTo.CoolerMultiplayer
{
    // Hooks only: each target method is looked up by name, and a missing one is skipped,
    // so the mod keeps working without the DropItem plugin at all.
    internal static class DropItemCompat
    {
        internal const string DropItemGuid = "modauthor.dropitem";
        internal const string AdditionGuid = "addonauthor.dropItemAddition";
        internal static bool Loaded => Chainloader.PluginInfos.ContainsKey(DropItemGuid);

        internal static void Init(bool giveToLocked, bool fixDragIcon)
        {
            if (fixDragIcon) Hook("Dropitem.DragItem:OnBeginDrag", DragIconFromItemIcon);
            if (!giveToLocked) return;

            Hook("Dropitem.Give:Give_Item", GiveIgnoresLock);
            // The addition's replacement is only hooked when that plugin is present; without it
            // the type can't resolve anyway.
            if (Chainloader.PluginInfos.ContainsKey(AdditionGuid))
                Hook("DropItemAddition.DropReplacement:GiveItem", AdditionGiveIgnoresLock);
        }

        private static void Hook(string method, ILContext.Manipulator manipulator)
        {
            // Returns null when the plugin isn't loaded or the method was renamed, and then no
            // hook is made.
            MethodInfo target = HarmonyLib.AccessTools.Method(method);
            if (target != null) new ILHook(target, manipulator);
        }

        // Replaces the GetComponent<RawImage>() lookup for the drag icon with the renderer of the ItemIcon on the same object.
        private static void DragIconFromItemIcon(ILContext il)
        {
            ILCursor c = new(il);
            if (c.TryGotoNext(x => x.MatchCall(out var m)
                && m is GenericInstanceMethod gim && gim.Name == "GetComponent" && gim.GenericArguments[0].Name == "RawImage"))
            {
                // Removes only the GetComponent<RawImage> call. The component it was called on
                // stays on the stack and becomes the delegate's argument.
                c.NopNext();
                // Throws if the object has no ItemIcon, so this only holds while DragItem sits on
                // item icons.
                c.EmitDelegate((Component icon) => icon.GetComponent<RoR2.UI.ItemIcon>().asyncRawImage.renderer);
            }
            else CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, dragged items still have no icon.");
        }

        // Give_Item checks lockedUserIds.Contains; its result is treated as false so locked inventories can receive items.
        private static void GiveIgnoresLock(ILContext il)
        {
            ILCursor c = new(il);
            // Finding the lockedUserIds load first means the Contains taken is the one on that
            // set, not an earlier Contains in the method.
            if (c.TryGotoNext(x => x.MatchLdsfld("Dropitem.Users", "lockedUserIds"))
                && c.TryGotoNext(MoveType.After, x => x.MatchCallvirt(out var m) && m.Name == "Contains"))
            {
                TreatAsUnlocked(c);
            }
            else CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, locked inventories still can't receive items.");
        }

        // DropItem_Addition's pickup replacement doesn't go through Give_Item, it calls its own Users_IsLocked,
        // whose result is treated as false here.
        private static void AdditionGiveIgnoresLock(ILContext il)
        {
            ILCursor c = new(il);
            if (c.TryGotoNext(MoveType.After, x => x.MatchCall("DropItemAddition.DI", "Users_IsLocked")))
            {
                TreatAsUnlocked(c);
            }
            else CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, locked inventories still can't receive items from DropItem_Addition.");
        }

        private static void TreatAsUnlocked(ILCursor c)
        {
            // Drops the bool the lock check left on the stack and pushes 0 (false) in its place,
            // so the branch that follows always takes the unlocked path. The cursor must sit right
            // after the check call.
            c.Emit(OpCodes.Pop);
            c.Emit(OpCodes.Ldc_I4_0);
        }
    }
}
