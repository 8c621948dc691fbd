/*
 * Routes the wandering chef's meals to the players who ordered them. On the server, each
 * affordable cook request adds an Order to a per-station ChefOrders queue before the game handles
 * it. An IL patch lets requests made during a cook join that cook instead of restarting it, and
 * the station starts again from Idle while orders remain. When CookingToIdle drops its meals, each
 * droplet call is redirected to Serve, which takes one unit off the queue and sends that item by
 * transfer orb to its owner, or drops it when delivery isn't possible.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using EntityStates.MealPrep;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;
using Idle = EntityStates.MealPrep.Idle;

namespace BriviTo.CoolerMultiplayer
{
    /// <summary>
    /// Delivers meals into the inventory of whoever ordered them, instead of dropping them on the ground. <br/>
    /// <see cref="Order"/> keeps a queue of the people who started a cook alongside the station and <see cref="CookingToIdle.DropItem"/> hands each finished meal to the next one.
    /// </summary>
    internal sealed class ChefOrders : MonoBehaviour
    {
        /// <summary>
        /// Set by Init and shared by every station; when false, queued meals still pass through
        /// Serve but are always dropped at the station instead of delivered.
        /// </summary>
        private static bool directDelivery;
        /// <summary>
        /// Total units still owed across all of this station's orders. Add and TryTake keep it in
        /// step with the remaining counts, and it is used as the batch size to cook.
        /// </summary>
        private int pending;

        /// <summary>
        /// Each call adds the hooks again, so this is called once at load.
        /// </summary>
        internal static void Init(bool deliverToInventory)
        {
            directDelivery = deliverToInventory;
            On.RoR2.MealPrepController.BeginCookingServer += BeginCookingServer;
            IL.RoR2.MealPrepController.BeginCookingServer += KeepCurrentCook;

            On.EntityStates.MealPrep.MealPrepBaseState.OnEnter += MealStateEnter;
            On.EntityStates.MealPrep.CookingToIdle.OnEnter += CookingToIdleEnter;
            IL.EntityStates.MealPrep.CookingToIdle.DropItem += ServeOrders;
        }

        private void Add(CharacterMaster owner, PickupIndex pickup, int count)
        {
            // A count of zero or less is still queued as one meal, so an order never sits in the
            // queue owing nothing.
            count = Mathf.Max(1, count);
            orders.Add(new Order { owner = owner, pickup = pickup, remaining = count });
            pending += count;
        }
        /// <summary>
        /// Hands out the front of the queue one unit at a time; an order for 3 is returned on three
        /// calls before the next owner's order is reached.
        /// </summary>
        private bool TryTake(out CharacterMaster owner, out PickupIndex pickup)
        {
            if (orders.Count == 0)
            {
                owner = null;
                pickup = PickupIndex.none;
                return false;
            }

            Order order = orders[0];
            owner = order.owner;
            pickup = order.pickup;
            // Order is a struct, so the decremented copy must be written back; otherwise the count
            // would never drop and the same order would keep being served.
            if (--order.remaining > 0)
                orders[0] = order;
            else
                orders.RemoveAt(0);
            pending--;
            return true;
        }

        // ---------- Tracking who ordered ----------

        private static void BeginCookingServer(On.RoR2.MealPrepController.orig_BeginCookingServer orig, MealPrepController self, Interactor activator,
            PickupIndex[] itemsToTake, PickupIndex reward, int count)
        {
            // Without an activator or a body, nothing is queued and only the game's own code
            // handles the request.
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            // Affordability is checked before orig runs because orig takes the ingredients, so
            // only requests the player can pay for are queued.
            if (NetworkServer.active && body && body.inventory && self.IsAffordable(itemsToTake, body))
            {
                ChefOrders orders = self.GetComponent<ChefOrders>();
                // The component is added on a station's first order and then stays, so the queue
                // carries over between cooks.
                if (!orders)
                    orders = self.gameObject.AddComponent<ChefOrders>();
                orders.Add(body.master, reward, count);
            }

            orig.Invoke(self, activator, itemsToTake, reward, count);
        }

        // The next person in line joins the meal currently cooking instead of restarting it.
        // In any other state the station moves on as usual.
        private static void KeepCurrentCook(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // The SetNextState call is swapped for a delegate that takes the same two stack
            // values, the state machine and the new state, so the rest of the method is left as it
            // was.
            if (!cursor.TryGotoNext(x => x.MatchCallvirt<EntityStateMachine>("SetNextState")))
            {
                CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, new orders will restart the cook.");
                return;
            }

            cursor.NopNext();
            cursor.EmitDelegate<Action<EntityStateMachine, EntityState>>((EntityStateMachine esm, EntityState next) =>
            {
                switch (esm.state)
                {
                    // A request arriving in any of these states has already been queued by
                    // BeginCookingServer, so dropping the new state lets the running cook serve
                    // it.
                    case WaitToBeginCooking:
                    case Cooking:
                    case CookingToIdle:
                        break;
                    default:
                        esm.SetNextState(next);
                        break;
                }
            });
        }

        // When the station goes idle with orders still pending, it starts cooking again for them.
        private static void MealStateEnter(On.EntityStates.MealPrep.MealPrepBaseState.orig_OnEnter orig, MealPrepBaseState self)
        {
            orig.Invoke(self);
            if (!NetworkServer.active || self is not Idle)
                return;

            ChefOrders orders = self.GetComponent<ChefOrders>();
            if (!orders || orders.pending == 0)
                return;

            // The ingredients were taken when each order was placed, so nothing is taken again.
            // The batch uses the first order's pickup, but Serve swaps in each owner's own pickup;
            // orders of 1 and 3 make this cook 4.
            self.outer.SetNextState(new WaitToBeginCooking
            {
                pickupsToTake = new List<PickupIndex>(),
                pickupToDrop = orders.orders[0].pickup,
                amountToDrop = orders.pending,
            });
        }

        // The number to drop is taken from the queue here so every pending order gets served
        private static void CookingToIdleEnter(On.EntityStates.MealPrep.CookingToIdle.orig_OnEnter orig, CookingToIdle self)
        {
            // For example, a cook starts for 1 meal and another player joins with 2 during it:
            // pending becomes 3 and all three are dropped.
            ChefOrders orders = self.GetComponent<ChefOrders>();
            if (orders && orders.pending > 0)
                self.amountToDrop = orders.pending;
            orig.Invoke(self);
        }

        // ---------- Serving ----------

        private static readonly Action<ItemTransferOrb> onOrbArrival = OnOrbArrival;
        private readonly List<Order> orders = new List<Order>();

        private static void ServeOrders(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(x => x.MatchCall(typeof(PickupDropletController), "CreatePickupDroplet")))
            {
                CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, meals will drop on the ground.");
                return;
            }

            // [PickupIndex, Vector3 position, Vector3 velocity, this]
            // The queue lives on the station's ChefOrders component, so pass the instance along
            cursor.NopNext();
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Action<PickupIndex, Vector3, Vector3, CookingToIdle>>(Serve);
        }
        /// <summary>
        /// Called once for each droplet the game would have created. The game's pickup is used only
        /// when the queue is empty, so meals beyond the queue still drop normally.
        /// </summary>
        private static void Serve(PickupIndex pickup, Vector3 position, Vector3 velocity, CookingToIdle state)
        {
            ChefOrders orders = state.GetComponent<ChefOrders>();
            if (orders && orders.TryTake(out CharacterMaster owner, out PickupIndex ordered))
                Deliver(owner, ordered, position, velocity);
            else
                Drop(pickup, position, velocity);
        }

        /// <summary>
        /// Falls back to dropping at the station when delivery is off, the pickup has no
        /// definition, or the owner has no body or no inventory.
        /// </summary>
        private static void Deliver(CharacterMaster owner, PickupIndex pickup, Vector3 position, Vector3 velocity)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup);
            CharacterBody body = owner ? owner.GetBody() : null;
            if (!directDelivery || def == null || !body || !owner.inventory)
            {
                Drop(pickup, position, velocity);
                return;
            }

            if (def.itemIndex == ItemIndex.None)
            {
                // Equipment drops next to the owner so their current equipment isn't swapped out
                Drop(pickup, body.corePosition + Vector3.up, Vector3.up * 10f);
                return;
            }

            // One item per orb, counted as a pickup, reaching the owner's inventory after one
            // second.
            ItemTransferOrb.DispatchItemTransferOrb(new ItemTransferOrb.DispatchArgs
            {
                origin = position,
                inventoryToGrantTo = owner.inventory,
                itemIndex = def.itemIndex,
                permanentCount = 1,
                isPickup = true,
                travelDuration = 1,
                onArrivalBehavior = onOrbArrival,
            });
        }
        // Same as DefaultOnArrivalBehavior but it drops the item if the inventory is gone before the orb lands
        private static void OnOrbArrival(ItemTransferOrb orb)
        {
            // Otherwise the item is dropped at the orb's origin with an upward launch.
            if (orb.inventoryToGrantTo)
                ItemTransferOrb.DefaultOnArrivalBehavior(orb);
            else
                Drop(PickupCatalog.FindPickupIndex(orb.itemIndex), orb.origin, Vector3.up * 15);
        }
        /// <summary>
        /// Spawns a normal pickup droplet, using position both as the pickup's spot and as the
        /// droplet's launch point.
        /// </summary>
        private static void Drop(PickupIndex pickup, Vector3 position, Vector3 velocity)
        {
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup(pickup),
                position = position,
                rotation = Quaternion.identity
            }, position, velocity);
        }
        /// <summary>
        /// One player's share of the queue: what they ordered and how many units are still owed.
        /// </summary>
        private struct Order
        {
            public CharacterMaster owner;
            public PickupIndex pickup;
            public int remaining;
        }
    }
}
