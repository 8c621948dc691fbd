/*
 * Makes the chef station usable by several players at once. IL patches make selecting and clearing
 * slots purely local on each client, and OnSerialize limits later sync updates to the available
 * bits, so one player's picks don't overwrite another's. Confirming sends the chosen ingredients
 * to the server in a ConfirmRecipe message instead of running the game's own confirm. The server
 * checks the player, works out the recipe again and raises the station's confirm event for that
 * player's interactor.
 */
using System;
using System.Reflection;
using HG;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BriviTo.CoolerMultiplayer
{
    /// <summary>
    /// Lets more than one player work the chef at a time: slot picks stay with whoever is picking and only the confirmed recipe goes to the server.
    /// </summary>
    internal static class SharedChef
    {
        internal static void Init()
        {
            // The message type, the slot patches and the confirm hook are all added only when the
            // shared-chef option is on.
            NetworkingAPI.RegisterMessageType<ConfirmRecipe>();

            // Slots are filled and cleared locally without dirtying them for the network.
            IL.RoR2.CraftingController.SetSlot += SetSlotLocally;
            IL.RoR2.CraftingController.ClearSlot += ClearSlotLocally;

            On.RoR2.CraftingController.ConfirmSelection += ConfirmSelection;
            On.RoR2.CraftingController.OnSerialize += OnSerialize;
        }

        private static void SetSlotLocally(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // The call to UpdateSlotAndDirty is pointed at UpdateSlot instead, so the slot changes
            // without being marked dirty for sync.
            if (cursor.TryGotoNext(x => x.MatchCall<CraftingController>("UpdateSlotAndDirty")))
                cursor.Next.Operand = il.Import(typeof(CraftingController).GetMethod("UpdateSlot", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
            else
                CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, chef slots won't fill for clients.");
        }
        // The NetworkServer.active check in ClearSlot always passes, so clients clear their own slots
        private static void ClearSlotLocally(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            if (cursor.TryGotoNext(MoveType.After, x => x.MatchCall<NetworkServer>("get_active")))
            {
                // The real server flag is discarded and true is pushed in its place.
                cursor.Emit(OpCodes.Pop);
                cursor.Emit(OpCodes.Ldc_I4_1);
            }
            else
                CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, chef slots won't clear for clients.");
        }

        private static void ConfirmSelection(On.RoR2.CraftingController.orig_ConfirmSelection orig, CraftingController self)
        {
            // The game's own confirm is never run, and nothing is sent unless the current
            // participant's master has a body.
            CharacterMaster master = self.networkUIPromptController.currentParticipantMaster;
            CharacterBody body = master ? master.GetBody() : null;
            // The ingredients are cloned so that editing the local slots afterwards can't change
            // the array being sent.
            if (body)
                new ConfirmRecipe(self.netId, body.netId, (PickupIndex[])self.ingredients.Clone()).Send(NetworkDestination.Server);
        }

        /// <summary>Sent to the server when a player confirms their selection; the server checks the recipe and cooks it for them.</summary>
        private sealed class ConfirmRecipe : INetMessage, ISerializableObject
        {
            private NetworkInstanceId chef;
            private NetworkInstanceId cook;
            private PickupIndex[] ingredients;
            // Caps what Deserialize allocates for a hostile client
            private const int MaxIngredients = 16;

            public void OnReceived()
            {
                // Runs on the server; when SharedPicker.CanUse returns false for this station and
                // body, the message is ignored.
                CraftingController crafting = NetworkLookup.Find<CraftingController>(chef);
                CharacterBody body = NetworkLookup.Find<CharacterBody>(cook);
                if (!SharedPicker.CanUse(crafting, body))
                    return;

                // The recipe is worked out again from the sent ingredients rather than taken from
                // the sender.
                CraftableCatalog.RecipeEntry recipe = FindRecipe(crafting);
                if (recipe == null)
                    return;

                crafting.OnResultConfirmed.Invoke(body.GetComponent<Interactor>(), ingredients, recipe.result, recipe.amountToDrop);
            }
            private CraftableCatalog.RecipeEntry FindRecipe(CraftingController crafting)
            {
                // Rejects a selection with the wrong number of slots or any empty slot, for
                // example two ingredients for a three-slot station.
                if (ingredients.Length != crafting.ingredientCount || Array.IndexOf(ingredients, PickupIndex.none) >= 0)
                    return null;

                CraftableCatalog.RecipeEntry[] candidates = CraftableCatalog.FindRecipesThatCanAcceptIngredients(ingredients);
                CraftableCatalog.FilterByEntitlement(ref candidates);

                CraftableCatalog.RecipeEntry recipe = null;
                // When several candidates validate, the last one wins because each match
                // overwrites recipe.
                for (int i = 0; i < candidates.Length; i++)
                    if (candidates[i] != null && CraftableCatalog.ValidateRecipe(candidates[i], ingredients))
                        recipe = candidates[i];

                return recipe;
            }
            public ConfirmRecipe() { }
            public ConfirmRecipe(NetworkInstanceId chef, NetworkInstanceId cook, PickupIndex[] ingredients)
            {
                this.chef = chef;
                this.cook = cook;
                this.ingredients = ingredients;
            }
            public void Serialize(NetworkWriter writer)
            {
                writer.Write(this.chef);
                writer.Write(this.cook);
                // The length is written before the items so Deserialize knows how many to read.
                writer.WritePackedUInt32((uint)this.ingredients.Length);
                for (int i = 0; i < this.ingredients.Length; i++)
                    writer.Write(this.ingredients[i]);
            }
            public void Deserialize(NetworkReader reader)
            {
                this.chef = reader.ReadNetworkId();
                this.cook = reader.ReadNetworkId();
                // A claimed length of 40 still allocates only 16 slots, and FindRecipe then
                // rejects the list unless the station needs exactly that many.
                this.ingredients = new PickupIndex[Math.Min(reader.ReadPackedUInt32(), MaxIngredients)];
                for (int i = 0; i < this.ingredients.Length; i++)
                    this.ingredients[i] = reader.ReadPickupIndex();
            }
        }

        // Updates only sync the available bits, the slots stay with whoever is picking
        private static bool OnSerialize(On.RoR2.CraftingController.orig_OnSerialize orig, CraftingController self, NetworkWriter writer, bool initialState)
        {
            // The initial state is sent in full so a joining client receives the whole station.
            if (!initialState)
            {
                // For example, dirty bits of available plus a slot bit become just available; with
                // no available bit set, no bits are left dirty.
                uint available = self.syncVarDirtyBits & CraftingController.availableDirtyBit;
                if (available != self.syncVarDirtyBits)
                {
                    self.ClearAllDirtyBits();
                    self.SetDirtyBit(available);
                }
            }

            return orig.Invoke(self, writer, initialState);
        }
    }
}
