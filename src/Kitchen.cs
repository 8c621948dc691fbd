/*
 * Replaces the meal-prep station's server-side cooking with a per-station queue of meals, so
 * several requests can share one station. The BeginCookingServer patch takes the ingredients and
 * calls Enqueue, which records the meal in the station's KitchenQueue and starts a
 * WaitToBeginCooking cycle when the state machine is not already cooking. When the cycle reaches
 * CookingToIdle, the DropItem patch calls ServeAll, which delivers every queued meal and empties
 * the list. Entering Idle starts another cycle if meals were queued since. Delivery either flies
 * items into the requester's inventory or drops pickups in the world.
 */
using System.Reflection;
using EntityStates.MealPrep;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace BriviTo.CoolerMultiplayer {
    /// <summary>
    /// Per-station list of pending meals, added to the station's game object on first use.
    /// </summary>
    internal sealed class KitchenQueue : MonoBehaviour {
        /// <summary>
        /// Returns the queue already on the component's object, or adds one, so repeated calls for
        /// one station share a single list.
        /// </summary>
        public static KitchenQueue Get(Component c) {
            var q = c.GetComponent<KitchenQueue>();
            return q ? q : c.gameObject.AddComponent<KitchenQueue>();
        }

        public readonly System.Collections.Generic.List<Meal> meals = new System.Collections.Generic.List<Meal>(4);
    }

    internal static class Kitchen {
        /// <summary>
        /// True only when the private itemsDropped field of CookingToIdle was found by reflection;
        /// FinishDrops does nothing otherwise.
        /// </summary>
        internal static bool Ready { get { return itemsDroppedField != null; } }

        /// <summary>
        /// Any of the three cooking states counts as busy, so Enqueue only appends to the queue
        /// instead of restarting the cycle.
        /// </summary>
        public static bool IsCooking(EntityStateMachine esm) {
            var state = esm.state;
            return state is WaitToBeginCooking || state is Cooking || state is CookingToIdle;
        }

        /// <summary>
        /// Nothing is taken from the station because ingredients are removed when the meal is
        /// queued; a count of 0 or less is raised to 1.
        /// </summary>
        public static void StartCycle(EntityStateMachine esm, Meal first) {
            esm.SetNextState(new WaitToBeginCooking {
                pickupsToTake = new System.Collections.Generic.List<PickupIndex>(),
                pickupToDrop = first.pickup, amountToDrop = Mathf.Max(1, first.count)
            });
        }

        public static void Enqueue(MealPrepController chef, Meal meal) {
            var q = KitchenQueue.Get(chef);
            q.meals.Add(meal);
            var esm = chef.esm;
            // Without a state machine no cycle can run, so the whole queue, including this meal,
            // is served at once one unit above the station.
            if (!esm) {
                var at = chef.transform;
                ServeAll(chef, at.position + Vector3.up, at.forward, meal.pickup, meal.count);
            } else if (!IsCooking(esm)) {
                StartCycle(esm, meal);
            }
        }

        /// <summary>
        /// The fallback pickup and count apply only to an empty queue; for example, with no meals
        /// and fallbackCount 2, two droplets of the fallback are thrown.
        /// </summary>
        public static void ServeAll(MealPrepController chef, Vector3 pos, Vector3 forward, PickupIndex fallback, int fallbackCount) {
            var meals = KitchenQueue.Get(chef).meals;
            if (meals.Count == 0) {
                for (int i = 0; i < fallbackCount; i++) DropOnGround(fallback, pos, forward);
                return;
            }
            // Every meal is served in one pass and the list is cleared, so a meal with count 3
            // yields three deliveries and the next Idle entry finds nothing to restart.
            for (int m = 0; m < meals.Count; m++) {
                var meal = meals[m];
                for (int i = 0; i < meal.count; i++) Deliver(meal, pos, forward);
            }
            meals.Clear();
        }

        /// <summary>
        /// Unknown pickups are skipped. With DirectDelivery on and a master that has an inventory,
        /// items fly as one orb per unit, other pickups drop above the master's body with an upward
        /// push, and a missing master or body leaves the pickup dropped in front of the station.
        /// </summary>
        static void Deliver(Meal meal, Vector3 pos, Vector3 forward) {
            var def = PickupCatalog.GetPickupDef(meal.pickup);
            if (def == null) return;
            var to = meal.master;
            if (CoolerMultiplayerPlugin.DirectDelivery && to && to.inventory) {
                if (def.itemIndex != ItemIndex.None) {
                    ItemTransferOrb.DispatchItemTransferOrb(new ItemTransferOrb.DispatchArgs {
                        origin = pos, inventoryToGrantTo = to.inventory, itemIndex = def.itemIndex,
                        permanentCount = 1, isPickup = true, travelDuration = 1f, onArrivalBehavior = onOrbArrival
                    });
                    return;
                }
                var body = to.GetBody();
                if (body) { Drop(meal.pickup, body.corePosition + Vector3.up, Vector3.up * 10f); return; }
            }
            DropOnGround(meal.pickup, pos, forward);
        }

        static void DropOnGround(PickupIndex pickup, Vector3 pos, Vector3 forward) {
            // PickupIndex.none is skipped, so an empty fallback drops nothing.
            if (pickup == PickupIndex.none) return;
            Drop(pickup, pos, Vector3.up * CookingToIdle.dropUpVelocityStrength + forward * CookingToIdle.dropForwardVelocityStrength);
        }

        static void Drop(PickupIndex pickup, Vector3 pos, Vector3 velocity) {
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(pickup), position = pos, rotation = Quaternion.identity }, pos, velocity);
        }

        /// <summary>
        /// If the target inventory is gone when the orb lands, the item is dropped at the orb's
        /// origin with an upward push.
        /// </summary>
        static void OnOrbArrival(ItemTransferOrb orb) {
            if (orb.inventoryToGrantTo) { ItemTransferOrb.DefaultOnArrivalBehavior(orb); return; }
            Drop(PickupCatalog.FindPickupIndex(orb.itemIndex), orb.origin, Vector3.up * 15f);
        }

        /// <summary>
        /// Cached delegate, so every dispatched orb reuses one instance.
        /// </summary>
        private static readonly System.Action<ItemTransferOrb> onOrbArrival = OnOrbArrival;

        /// <summary>
        /// Sets the state's private itemsDropped counter to amountToDrop.
        /// </summary>
        public static void FinishDrops(CookingToIdle state) {
            if (itemsDroppedField != null) itemsDroppedField.SetValue(state, state.amountToDrop);
        }

        private static readonly FieldInfo itemsDroppedField = typeof(CookingToIdle).GetField("itemsDropped", BindingFlags.NonPublic | BindingFlags.Instance);
    }

    [HarmonyLib.HarmonyPatch]
    internal static class KitchenPatches {
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(MealPrepController), "BeginCookingServer")]
        private static bool BeginCookingServer(MealPrepController __instance, Interactor activator, PickupIndex[] itemsToTake, PickupIndex reward, int count) {
            // Clients run the original method; on the server it is always skipped, including for
            // rejected requests.
            if (!NetworkServer.active) return true;
            if (!activator || itemsToTake == null) return false;
            var body = activator.GetComponent<CharacterBody>();
            // Affordability is checked before anything is removed, so a failed check leaves the
            // inventory untouched.
            if (!body || !body.inventory || !__instance.IsAffordable(itemsToTake, body)) return false;
            var inv = body.inventory;
            var pos = activator.transform.position; var station = __instance.gameObject;
            // Each entry costs one permanent item or the matching equipment; pickups that are
            // neither are skipped without a taken-orb effect.
            for (int i = 0; i < itemsToTake.Length; i++) {
                var def = PickupCatalog.GetPickupDef(itemsToTake[i]);
                if (def == null) continue;
                if (def.itemIndex != ItemIndex.None) inv.RemoveItemPermanent(def.itemIndex, 1);
                else if (def.equipmentIndex != EquipmentIndex.None) inv.RemoveEquipment(def.equipmentIndex);
                else continue;
                __instance.CreateItemTakenOrb(pos, station, def.pickupIndex);
            }
            // master may be null if the body has none; Deliver then drops the meal in front of the
            // station.
            Kitchen.Enqueue(__instance, new Meal { master = body.master, pickup = reward, count = Mathf.Max(1, count) });
            return false;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(CookingToIdle), "DropItem")]
        private static bool DropItem(CookingToIdle __instance) {
            if (!NetworkServer.active) return true;
            var prep = __instance.outer.gameObject;
            if (CookingToIdle.muzzleflashEffectPrefab) EffectManager.SimpleMuzzleFlash(CookingToIdle.muzzleflashEffectPrefab, prep, CookingToIdle.muzzleString, false);
            Transform muzzle = null;
            var modelLocator = prep.GetComponent<ModelLocator>();
            // The muzzle child is looked up on the model, with the station's own transform as the
            // fallback for position and direction.
            if (modelLocator && modelLocator.modelTransform) { var childLocator = modelLocator.modelTransform.GetComponent<ChildLocator>(); if (childLocator) muzzle = childLocator.FindChild(CookingToIdle.muzzleString); }
            if (!muzzle) muzzle = prep.transform;
            var chef = prep.GetComponent<MealPrepController>();
            // The state's own pickup and amount serve only as the fallback for an empty queue.
            if (chef) Kitchen.ServeAll(chef, muzzle.position, muzzle.forward, __instance.pickupToDrop, __instance.amountToDrop);
            Kitchen.FinishDrops(__instance);
            return false;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(PickupPickerController), nameof(PickupPickerController.SetAvailable))]
        private static bool SetAvailable(PickupPickerController __instance) {
            // On clients SetAvailable is skipped for CraftingController instances; on the server
            // and for other pickers it runs.
            return NetworkServer.active || !(__instance is CraftingController);
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(MealPrepBaseState), "OnEnter")]
        private static void MealStateEnter(MealPrepBaseState __instance) {
            if (!NetworkServer.active || __instance.outer == null) return;
            var chef = __instance.outer.GetComponent<MealPrepController>();
            if (!chef) return;
            // With MultiUser on, entering any meal-prep state re-enables the attached crafting
            // controller whenever it is unavailable.
            if (CoolerMultiplayerPlugin.MultiUser && chef.craftingController && !chef.craftingController.available)
                chef.craftingController.SetAvailable(true);
            // Meals queued after the last ServeAll, such as during CookingToIdle after its drop,
            // start a new cycle as soon as the machine returns to Idle.
            if (__instance is Idle) {
                var q = chef.GetComponent<KitchenQueue>();
                if (q && q.meals.Count > 0) Kitchen.StartCycle(__instance.outer, q.meals[0]);
            }
        }
    }
}
