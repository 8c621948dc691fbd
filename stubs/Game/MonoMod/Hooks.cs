// Stand-in for MonoMod's generated hook classes (On.* and IL.*) for the game methods the plug-in
// hooks: per hooked method an orig/hook delegate pair and an event, named as MonoMod names them.
using System.Collections.Generic;
using MonoMod.RuntimeDetour.HookGen;
using ES = EntityStates;
using G = RoR2;
using Manipulator = MonoMod.Cil.ILContext.Manipulator;
using Type = System.Type;

namespace On.RoR2
{
    public static class PickupPickerController
    {
        private static readonly Type T = typeof(G.PickupPickerController);
        public delegate void orig_OnInteractionBegin(G.PickupPickerController self, G.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, G.PickupPickerController self, G.Interactor activator);
        public delegate G.Interactability orig_GetInteractability(G.PickupPickerController self, G.Interactor activator);
        public delegate G.Interactability hook_GetInteractability(orig_GetInteractability orig, G.PickupPickerController self, G.Interactor activator);
        public delegate void orig_FixedUpdate(G.PickupPickerController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, G.PickupPickerController self);
        public delegate void orig_OnPanelDestroyed(G.PickupPickerController self, G.OnDestroyCallback callback);
        public delegate void hook_OnPanelDestroyed(orig_OnPanelDestroyed orig, G.PickupPickerController self, G.OnDestroyCallback callback);
        public delegate void orig_SetAvailable(G.PickupPickerController self, bool newAvailable);
        public delegate void hook_SetAvailable(orig_SetAvailable orig, G.PickupPickerController self, bool newAvailable);
        public delegate bool orig_OnSerialize(G.PickupPickerController self, UnityEngine.Networking.NetworkWriter writer, bool initialState);
        public delegate bool hook_OnSerialize(orig_OnSerialize orig, G.PickupPickerController self, UnityEngine.Networking.NetworkWriter writer, bool initialState);

        public static event hook_OnInteractionBegin OnInteractionBegin { add => HookEndpointManager.Add(T, nameof(OnInteractionBegin), value); remove => HookEndpointManager.Remove(T, nameof(OnInteractionBegin), value); }
        public static event hook_GetInteractability GetInteractability { add => HookEndpointManager.Add(T, nameof(GetInteractability), value); remove => HookEndpointManager.Remove(T, nameof(GetInteractability), value); }
        public static event hook_FixedUpdate FixedUpdate { add => HookEndpointManager.Add(T, nameof(FixedUpdate), value); remove => HookEndpointManager.Remove(T, nameof(FixedUpdate), value); }
        public static event hook_OnPanelDestroyed OnPanelDestroyed { add => HookEndpointManager.Add(T, nameof(OnPanelDestroyed), value); remove => HookEndpointManager.Remove(T, nameof(OnPanelDestroyed), value); }
        public static event hook_SetAvailable SetAvailable { add => HookEndpointManager.Add(T, nameof(SetAvailable), value); remove => HookEndpointManager.Remove(T, nameof(SetAvailable), value); }
        public static event hook_OnSerialize OnSerialize { add => HookEndpointManager.Add(T, nameof(OnSerialize), value); remove => HookEndpointManager.Remove(T, nameof(OnSerialize), value); }
    }

    public static class CraftingController
    {
        private static readonly Type T = typeof(G.CraftingController);
        public delegate void orig_ConfirmSelection(G.CraftingController self);
        public delegate void hook_ConfirmSelection(orig_ConfirmSelection orig, G.CraftingController self);
        public delegate bool orig_OnSerialize(G.CraftingController self, UnityEngine.Networking.NetworkWriter writer, bool initialState);
        public delegate bool hook_OnSerialize(orig_OnSerialize orig, G.CraftingController self, UnityEngine.Networking.NetworkWriter writer, bool initialState);

        public static event hook_ConfirmSelection ConfirmSelection { add => HookEndpointManager.Add(T, nameof(ConfirmSelection), value); remove => HookEndpointManager.Remove(T, nameof(ConfirmSelection), value); }
        public static event hook_OnSerialize OnSerialize { add => HookEndpointManager.Add(T, nameof(OnSerialize), value); remove => HookEndpointManager.Remove(T, nameof(OnSerialize), value); }
    }

    public static class MealPrepController
    {
        private static readonly Type T = typeof(G.MealPrepController);
        public delegate void orig_BeginCookingServer(G.MealPrepController self, G.Interactor activator, G.PickupIndex[] itemsToTake, G.PickupIndex reward, int count);
        public delegate void hook_BeginCookingServer(orig_BeginCookingServer orig, G.MealPrepController self, G.Interactor activator, G.PickupIndex[] itemsToTake, G.PickupIndex reward, int count);

        public static event hook_BeginCookingServer BeginCookingServer { add => HookEndpointManager.Add(T, nameof(BeginCookingServer), value); remove => HookEndpointManager.Remove(T, nameof(BeginCookingServer), value); }
    }

    public static class BodyCatalog
    {
        private static readonly Type T = typeof(G.BodyCatalog);
        public delegate void orig_SetBodyPrefabs(UnityEngine.GameObject[] newBodyPrefabs);
        public delegate void hook_SetBodyPrefabs(orig_SetBodyPrefabs orig, UnityEngine.GameObject[] newBodyPrefabs);

        public static event hook_SetBodyPrefabs SetBodyPrefabs { add => HookEndpointManager.Add(T, nameof(SetBodyPrefabs), value); remove => HookEndpointManager.Remove(T, nameof(SetBodyPrefabs), value); }
    }

    public static class GenericSkill
    {
        private static readonly Type T = typeof(G.GenericSkill);
        public delegate void orig_Start(G.GenericSkill self);
        public delegate void hook_Start(orig_Start orig, G.GenericSkill self);

        public static event hook_Start Start { add => HookEndpointManager.Add(T, nameof(Start), value); remove => HookEndpointManager.Remove(T, nameof(Start), value); }
    }

    public static class MultiBodyTrigger
    {
        private static readonly Type T = typeof(G.MultiBodyTrigger);
        public delegate void orig_SetEncounteredBodies(G.MultiBodyTrigger self, List<G.CharacterBody> newEncounteredBodies, int candidateCount);
        public delegate void hook_SetEncounteredBodies(orig_SetEncounteredBodies orig, G.MultiBodyTrigger self, List<G.CharacterBody> newEncounteredBodies, int candidateCount);
        public delegate void orig_KillAllOutsideWithVoidDeath(G.MultiBodyTrigger self);
        public delegate void hook_KillAllOutsideWithVoidDeath(orig_KillAllOutsideWithVoidDeath orig, G.MultiBodyTrigger self);

        public static event hook_SetEncounteredBodies SetEncounteredBodies { add => HookEndpointManager.Add(T, nameof(SetEncounteredBodies), value); remove => HookEndpointManager.Remove(T, nameof(SetEncounteredBodies), value); }
        public static event hook_KillAllOutsideWithVoidDeath KillAllOutsideWithVoidDeath { add => HookEndpointManager.Add(T, nameof(KillAllOutsideWithVoidDeath), value); remove => HookEndpointManager.Remove(T, nameof(KillAllOutsideWithVoidDeath), value); }
    }

    public static class PreGameController
    {
        private static readonly Type T = typeof(G.PreGameController);
        public delegate void orig_StartRun(G.PreGameController self);
        public delegate void hook_StartRun(orig_StartRun orig, G.PreGameController self);

        public static event hook_StartRun StartRun { add => HookEndpointManager.Add(T, nameof(StartRun), value); remove => HookEndpointManager.Remove(T, nameof(StartRun), value); }
    }
}

namespace On.RoR2.UI
{
    public static class AllyCardManager
    {
        private static readonly Type T = typeof(G.UI.AllyCardManager);
        public delegate void orig_BuildFromCharacterData(G.UI.AllyCardManager self, object characterDataSet);
        public delegate void hook_BuildFromCharacterData(orig_BuildFromCharacterData orig, G.UI.AllyCardManager self, object characterDataSet);

        public static event hook_BuildFromCharacterData BuildFromCharacterData { add => HookEndpointManager.Add(T, nameof(BuildFromCharacterData), value); remove => HookEndpointManager.Remove(T, nameof(BuildFromCharacterData), value); }
    }

    public static class ItemIcon
    {
        private static readonly Type T = typeof(G.UI.ItemIcon);
        public delegate void orig_SetItemIndex_SetItemIndexArgs(G.UI.ItemIcon self, G.UI.ItemIcon.SetItemIndexArgs args);
        public delegate void hook_SetItemIndex_SetItemIndexArgs(orig_SetItemIndex_SetItemIndexArgs orig, G.UI.ItemIcon self, G.UI.ItemIcon.SetItemIndexArgs args);

        /// <summary>
        /// The suffix names an overload, but the bare name "SetItemIndex" is all this stub passes
        /// on. MonoMod's generated event hooks exactly the overload that takes SetItemIndexArgs.
        /// </summary>
        public static event hook_SetItemIndex_SetItemIndexArgs SetItemIndex_SetItemIndexArgs { add => HookEndpointManager.Add(T, "SetItemIndex", value); remove => HookEndpointManager.Remove(T, "SetItemIndex", value); }
    }
}

namespace On.EntityStates.MealPrep
{
    public static class MealPrepBaseState
    {
        private static readonly Type T = typeof(ES.MealPrep.MealPrepBaseState);
        public delegate void orig_OnEnter(ES.MealPrep.MealPrepBaseState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, ES.MealPrep.MealPrepBaseState self);

        public static event hook_OnEnter OnEnter { add => HookEndpointManager.Add(T, nameof(OnEnter), value); remove => HookEndpointManager.Remove(T, nameof(OnEnter), value); }
    }

    public static class CookingToIdle
    {
        private static readonly Type T = typeof(ES.MealPrep.CookingToIdle);
        public delegate void orig_OnEnter(ES.MealPrep.CookingToIdle self);
        public delegate void hook_OnEnter(orig_OnEnter orig, ES.MealPrep.CookingToIdle self);

        public static event hook_OnEnter OnEnter { add => HookEndpointManager.Add(T, nameof(OnEnter), value); remove => HookEndpointManager.Remove(T, nameof(OnEnter), value); }
    }
}

namespace On.EntityStates.Drone.DroneJunk
{
    public static class Surprise
    {
        private static readonly Type T = typeof(ES.Drone.DroneJunk.Surprise);
        public delegate void orig_OnExit(ES.Drone.DroneJunk.Surprise self);
        public delegate void hook_OnExit(orig_OnExit orig, ES.Drone.DroneJunk.Surprise self);

        public static event hook_OnExit OnExit { add => HookEndpointManager.Add(T, nameof(OnExit), value); remove => HookEndpointManager.Remove(T, nameof(OnExit), value); }
    }
}

namespace On.EntityStates.DroneTech.Weapon
{
    public static class Activate
    {
        private static readonly Type T = typeof(ES.DroneTech.Weapon.Activate);
        public delegate void orig_OnEnter(ES.DroneTech.Weapon.Activate self);
        public delegate void hook_OnEnter(orig_OnEnter orig, ES.DroneTech.Weapon.Activate self);

        public static event hook_OnEnter OnEnter { add => HookEndpointManager.Add(T, nameof(OnEnter), value); remove => HookEndpointManager.Remove(T, nameof(OnEnter), value); }
    }
}

namespace On
{
    public static class DroneTechController
    {
        private static readonly Type T = typeof(global::DroneTechController);
        public delegate void orig_CommandHeadbuttInternal(global::DroneTechController self, UnityEngine.GameObject droneBody, G.HurtBoxReference hurtBox, UnityEngine.Vector3 position);
        public delegate void hook_CommandHeadbuttInternal(orig_CommandHeadbuttInternal orig, global::DroneTechController self, UnityEngine.GameObject droneBody, G.HurtBoxReference hurtBox, UnityEngine.Vector3 position);
        public delegate void orig_CommandHeadbuttFollowInternal(global::DroneTechController self, UnityEngine.GameObject droneBody);
        public delegate void hook_CommandHeadbuttFollowInternal(orig_CommandHeadbuttFollowInternal orig, global::DroneTechController self, UnityEngine.GameObject droneBody);
        public delegate void orig_CommandFollowInternal(global::DroneTechController self, bool shouldFollow, UnityEngine.GameObject droneBody);
        public delegate void hook_CommandFollowInternal(orig_CommandFollowInternal orig, global::DroneTechController self, bool shouldFollow, UnityEngine.GameObject droneBody);

        public static event hook_CommandHeadbuttInternal CommandHeadbuttInternal { add => HookEndpointManager.Add(T, nameof(CommandHeadbuttInternal), value); remove => HookEndpointManager.Remove(T, nameof(CommandHeadbuttInternal), value); }
        public static event hook_CommandHeadbuttFollowInternal CommandHeadbuttFollowInternal { add => HookEndpointManager.Add(T, nameof(CommandHeadbuttFollowInternal), value); remove => HookEndpointManager.Remove(T, nameof(CommandHeadbuttFollowInternal), value); }
        public static event hook_CommandFollowInternal CommandFollowInternal { add => HookEndpointManager.Add(T, nameof(CommandFollowInternal), value); remove => HookEndpointManager.Remove(T, nameof(CommandFollowInternal), value); }
    }
}

namespace IL.RoR2
{
    public static class PickupPickerController
    {
        private static readonly Type T = typeof(G.PickupPickerController);
        public static event Manipulator SubmitChoice { add => HookEndpointManager.Modify(T, nameof(SubmitChoice), value); remove => HookEndpointManager.Unmodify(T, nameof(SubmitChoice), value); }
    }

    public static class ScrapperController
    {
        private static readonly Type T = typeof(G.ScrapperController);
        /// <summary>
        /// As with SetItemIndex, only the bare name "BeginScrapping" is passed on, so the overload
        /// named by the suffix isn't picked out here. MonoMod's generated event binds that one
        /// overload.
        /// </summary>
        public static event Manipulator BeginScrapping_UniquePickup { add => HookEndpointManager.Modify(T, "BeginScrapping", value); remove => HookEndpointManager.Unmodify(T, "BeginScrapping", value); }
    }

    public static class CraftingController
    {
        private static readonly Type T = typeof(G.CraftingController);
        public static event Manipulator SetSlot { add => HookEndpointManager.Modify(T, nameof(SetSlot), value); remove => HookEndpointManager.Unmodify(T, nameof(SetSlot), value); }
        public static event Manipulator ClearSlot { add => HookEndpointManager.Modify(T, nameof(ClearSlot), value); remove => HookEndpointManager.Unmodify(T, nameof(ClearSlot), value); }
    }

    public static class MealPrepController
    {
        private static readonly Type T = typeof(G.MealPrepController);
        public static event Manipulator BeginCookingServer { add => HookEndpointManager.Modify(T, nameof(BeginCookingServer), value); remove => HookEndpointManager.Unmodify(T, nameof(BeginCookingServer), value); }
    }

    public static class AllPlayersTrigger
    {
        private static readonly Type T = typeof(G.AllPlayersTrigger);
        public static event Manipulator FixedUpdate { add => HookEndpointManager.Modify(T, nameof(FixedUpdate), value); remove => HookEndpointManager.Unmodify(T, nameof(FixedUpdate), value); }
    }
}

namespace IL.RoR2.UI
{
    public static class PingIndicator
    {
        private static readonly Type T = typeof(G.UI.PingIndicator);
        public static event Manipulator RebuildPing { add => HookEndpointManager.Modify(T, nameof(RebuildPing), value); remove => HookEndpointManager.Unmodify(T, nameof(RebuildPing), value); }
    }
}

namespace IL.EntityStates.MealPrep
{
    public static class CookingToIdle
    {
        private static readonly Type T = typeof(ES.MealPrep.CookingToIdle);
        public static event Manipulator DropItem { add => HookEndpointManager.Modify(T, nameof(DropItem), value); remove => HookEndpointManager.Unmodify(T, nameof(DropItem), value); }
    }
}

namespace IL.EntityStates.Enforcer
{
    public static class CrowdControlSlamGround
    {
        private static readonly Type T = typeof(ES.Enforcer.CrowdControlSlamGround);
        public static event Manipulator SummonAlliesServer { add => HookEndpointManager.Modify(T, nameof(SummonAlliesServer), value); remove => HookEndpointManager.Unmodify(T, nameof(SummonAlliesServer), value); }
    }
}

namespace IL
{
    public static class DroneTechController
    {
        private static readonly Type T = typeof(global::DroneTechController);
        public static event Manipulator GetAllDrones { add => HookEndpointManager.Modify(T, nameof(GetAllDrones), value); remove => HookEndpointManager.Unmodify(T, nameof(GetAllDrones), value); }
        public static event Manipulator OnBodyStartGlobal { add => HookEndpointManager.Modify(T, nameof(OnBodyStartGlobal), value); remove => HookEndpointManager.Unmodify(T, nameof(OnBodyStartGlobal), value); }
    }
}
