/*
 * Lets several players use a Chef crafting station or a scrapper at once, each with their own
 * menu, when the Chef or Scrapper flag is set. On the server, an interaction sends an OpenMenu
 * message to the interacting player's client. That client builds the options from its own
 * interactor and marks its master as the participant. A crafting choice is fired locally, while a
 * scrap choice becomes a ScrapRequest that the server checks again before scrapping.
 * SharedScrapper also keeps a new request from restarting a scrap already underway, and trims
 * scrapper sync updates to the availability bit.
 */
using EntityStates;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
using static BriviTo.CoolerMultiplayer.CoolerMultiplayerPlugin;

namespace BriviTo.CoolerMultiplayer
{
    internal static class SharedPicker
    {
        /// <summary>
        /// Read by IsShared on every hook call: Chef covers CraftingController pickers and Scrapper
        /// covers pickers with a ScrapperController, so changing a flag affects later interactions.
        /// </summary>
        internal static bool
            Chef,
            Scrapper;

        internal static void Init()
        {
            NetworkingAPI.RegisterMessageType<OpenMenu>();

            On.RoR2.PickupPickerController.OnInteractionBegin += OnInteractionBegin;
            On.RoR2.PickupPickerController.GetInteractability += GetInteractability;
            On.RoR2.PickupPickerController.FixedUpdate += FixedUpdate;
            IL.RoR2.PickupPickerController.SubmitChoice += SubmitChoiceLocally;
            On.RoR2.PickupPickerController.OnPanelDestroyed += OnPanelDestroyed;
            On.RoR2.PickupPickerController.SetAvailable += SetAvailable;
        }

        /// <summary>
        /// Parsed as `is CraftingController ? Chef : (Scrapper &amp;&amp; has ScrapperController)`,
        /// so a crafting picker depends only on Chef and never needs the component.
        /// </summary>
        static bool IsShared(PickupPickerController picker) =>
            picker is CraftingController ? Chef : Scrapper && picker.GetComponent<ScrapperController>();

        /// <summary>
        /// Server-side gate for a ScrapRequest: the picker must exist and be available, the body
        /// must be a living player, and remote-op use must be allowed. Squared distances are
        /// compared, so a cutoff of 10 accepts any aim origin up to a squared distance of 100 from
        /// the picker.
        /// </summary>
        internal static bool CanUse(PickupPickerController picker, CharacterBody body)
        {
            if (!picker || !picker.available || !body || !body.isPlayerControlled || !body.healthComponent.alive)
                return false;
            if (body.GetComponent<Interactor>().isRemoteOp && !picker.allowRemoteOpInteraction)
                return false;

            float cutoff = picker.cutoffDistance;
            return (body.inputBank.aimOrigin - picker.transform.position).sqrMagnitude <= cutoff * cutoff;
        }

        /// <summary>
        /// Server-to-client message naming the picker and the participant's master; the receiving
        /// client opens its own menu from it.
        /// </summary>
        sealed class OpenMenu : INetMessage
        {
            NetworkInstanceId
                picker,
                master;

            /// <summary>
            /// Parameterless constructor, so the message can be created on receipt before
            /// Deserialize fills it.
            /// </summary>
            public OpenMenu() { }

            public OpenMenu(NetworkInstanceId picker, NetworkInstanceId master)
            {
                this.picker = picker;
                this.master = master;
            }

            public void Serialize(NetworkWriter writer)
            {
                writer.Write(picker);
                writer.Write(master);
            }

            /// <summary>
            /// Must read in the same order Serialize wrote: picker first, then master.
            /// </summary>
            public void Deserialize(NetworkReader reader)
            {
                picker = reader.ReadNetworkId();
                master = reader.ReadNetworkId();
            }

            public void OnReceived()
            {
                var picker = NetworkLookup.Find<PickupPickerController>(this.picker);
                var master = NetworkLookup.Find<CharacterMaster>(this.master);

                // Does nothing if either object is not found, or if the prompt is already in use
                // on this client, so an open menu is not overwritten.
                if (!picker || !master || picker.networkUIPromptController.inUse)
                    return;
                var body = master.GetBody();
                if (!body)
                    return;
                var interactor = body.GetComponent<Interactor>();
                // Options come from this player's own interactor, so each client lists choices for
                // its own player. Setting the participant afterwards is what GetInteractability
                // and FixedUpdate read.
                var options = picker.GetGeneratedOptionsFromInteractor(interactor);
                picker.SetOptionsInternal(options.ToArray());
                picker.networkUIPromptController.currentParticipantMaster = master;
            }
        }

        /// <summary>
        /// Server hook. Non-shared or disabled pickers keep the original behaviour. For shared ones
        /// the original is skipped, so the server never assigns a participant itself.
        /// </summary>
        static void OnInteractionBegin(On.RoR2.PickupPickerController.orig_OnInteractionBegin orig, PickupPickerController self, Interactor activator)
        {
            if (!IsShared(self) || !self.enabled)
            {
                orig(self, activator);
                return;
            }
            var master = NetworkLookup.MasterOf(activator);
            var user = master && master.playerCharacterMasterController ?
                master.playerCharacterMasterController.networkUser : null;
            // Activators without a network user, such as AI-controlled masters, get no menu.
            if (!user)
                return;

            if (self is CraftingController)
            {
                // If the prompt is in use, the current options are cloned before the server
                // handlers run and restored afterwards, so a second player's interaction cannot
                // replace the list already in use.
                var old = self.networkUIPromptController.inUse ? ((PickupPickerController.Option[])self.options.Clone()) : null;
                self.onServerInteractionBegin.Invoke(activator);
                if (old != null)
                    self.SetOptionsInternal(old);
            }
            new OpenMenu(self.netId, master.netId).Send(user.connectionToClient);
        }

        /// <summary>
        /// The player who already holds the menu sees ConditionsNotMet, which blocks reopening.
        /// Everyone else sees Available while the picker is available.
        /// </summary>
        static Interactability GetInteractability(On.RoR2.PickupPickerController.orig_GetInteractability orig, PickupPickerController self, Interactor activator)
        {
            if (!IsShared(self))
                return orig(self, activator);
            if (activator.isRemoteOp && !self.allowRemoteOpInteraction)
                return Interactability.Disabled;
            var master = self.networkUIPromptController.currentParticipantMaster;

            if (master && master == NetworkLookup.MasterOf(activator))
                return Interactability.ConditionsNotMet;
            return self.available ? Interactability.Available : Interactability.Disabled;
        }

        /// <summary>
        /// Replaces the original update for shared pickers: the participant is dropped when its
        /// body is gone or its aim origin leaves the cutoff radius, using the same squared test as
        /// CanUse.
        /// </summary>
        static void FixedUpdate(On.RoR2.PickupPickerController.orig_FixedUpdate orig, PickupPickerController self)
        {
            if (!IsShared(self))
            {
                orig(self);
                return;
            }

            var prompt = self.networkUIPromptController;
            var master = prompt.currentParticipantMaster;
            if (!master)
                return;
            var body = master.GetBody();
            float cutoff = self.cutoffDistance;
            if (!body || (body.inputBank.aimOrigin - self.transform.position).sqrMagnitude > cutoff * cutoff)
                prompt.currentParticipantMaster = null;
        }

        /// <summary>
        /// Adds a prefix at the start of SubmitChoice that calls SubmitLocally(this, choiceIndex).
        /// If that call returns true, the method returns at once; if it returns false, execution
        /// branches to the label over the untouched original body.
        /// </summary>
        static void SubmitChoiceLocally(ILContext il)
        {
            var cursor = new ILCursor(il);
            var label = cursor.DefineLabel();

            cursor.Emit(OpCodes.Ldarg_0);
            cursor.Emit(OpCodes.Ldarg_1);
            cursor.EmitDelegate<Func<PickupPickerController, int, bool>>(SubmitLocally);
            cursor.Emit(OpCodes.Brfalse, label);
            cursor.Emit(OpCodes.Ret);
            cursor.MarkLabel(label);
        }

        static bool SubmitLocally(PickupPickerController picker, int choiceIndex)
        {
            if (!IsShared(picker))
                return false;
            // The unsigned cast also rejects negative indices: -1 becomes 4294967295, which is at
            // least any Length. True is still returned, so the original never runs for a shared
            // picker.
            if ((uint)choiceIndex >= (uint)picker.options.Length)
                return true;
            var option = picker.options[choiceIndex];
            if (!option.available)
                return true;
            // Crafting fires both selection events on this client with the chosen pickup.
            // Scrapping must happen on the server, so the choice is forwarded there instead.
            if (picker is CraftingController)
            {
                picker.onPickupSelected.Invoke(option.pickup.pickupIndex.value);
                picker.onUniquePickupSelected.Invoke(option.pickup);
            }
            else
                SharedScrapper.Request(picker, option.pickup);
            return true;
        }

        /// <summary>
        /// Closing a shared panel only clears the local participant; the original callback handling
        /// is skipped.
        /// </summary>
        static void OnPanelDestroyed(On.RoR2.PickupPickerController.orig_OnPanelDestroyed orig, PickupPickerController self, OnDestroyCallback callback)
        {
            if (IsShared(self))
                self.networkUIPromptController.currentParticipantMaster = null;
            else
                orig(self, callback);
        }

        /// <summary>
        /// On the server, a shared picker is always kept available whatever value is passed. Calls
        /// on clients are ignored.
        /// </summary>
        static void SetAvailable(On.RoR2.PickupPickerController.orig_SetAvailable orig, PickupPickerController self, bool newAvailable)
        {
            if (!IsShared(self))
            {
                orig(self, newAvailable);
                return;
            }
            if (NetworkServer.active)
                orig(self, true);
        }
    }


    /// <summary>
    /// Carries scrap choices from clients to the server and adjusts scrapping and sync for shared
    /// scrappers.
    /// </summary>
    internal static class SharedScrapper
    {
        internal static void Init()
        {
            NetworkingAPI.RegisterMessageType<ScrapRequest>();

            IL.RoR2.ScrapperController.BeginScrapping_UniquePickup += KeepScrapping;
            On.RoR2.PickupPickerController.OnSerialize += OnSerialize;
        }

        /// <summary>
        /// The body is read before the participant is cleared, because clearing it closes this
        /// client's menu. No request is sent when the participant has no body.
        /// </summary>
        internal static void Request(PickupPickerController picker, UniquePickup pickup)
        {
            var prompt = picker.networkUIPromptController;
            var body = prompt.currentParticipantMaster ? prompt.currentParticipantMaster.GetBody() : null;
            prompt.currentParticipantMaster = null;
            if (body)
                new ScrapRequest(picker.netId, body.netId, pickup).Send(NetworkDestination.Server);
        }

        sealed class ScrapRequest : INetMessage
        {
            NetworkInstanceId
                scrapper,
                user;
            UniquePickup pickup;

            public ScrapRequest() { }

            public ScrapRequest(NetworkInstanceId scrapper, NetworkInstanceId user, UniquePickup pickup)
            {
                this.scrapper = scrapper;
                this.user = user;
                this.pickup = pickup;
            }

            public void Serialize(NetworkWriter writer)
            {
                writer.Write(scrapper);
                writer.Write(user);
                writer.Write(ref pickup);
            }

            public void Deserialize(NetworkReader reader)
            {
                scrapper = reader.ReadNetworkId();
                user = reader.ReadNetworkId();
                pickup = reader.ReadUniquePickup();
            }

            /// <summary>
            /// Runs on the server. Checks reach and liveness through CanUse and requires a
            /// ScrapperController. The pickup must also be among the available options generated
            /// for that player. The interactor is assigned before BeginScrapping so the scrap runs
            /// for that player.
            /// </summary>
            public void OnReceived()
            {
                var picker = NetworkLookup.Find<PickupPickerController>(this.scrapper);
                var user = NetworkLookup.Find<CharacterBody>(this.user);
                if (!SharedPicker.CanUse(picker, user) || !picker.TryGetComponent(out ScrapperController scrapper))
                    return;
                var interactor = user.GetComponent<Interactor>();
                if (!picker.GetGeneratedOptionsFromInteractor(interactor).Exists(option => option.available && option.pickup.Equals(pickup)))
                    return;
                scrapper.AssignPotentialInteractor(interactor);
                scrapper.BeginScrapping(pickup);
            }
        }

        /// <summary>
        /// Replaces the first SetNextState call with StartUnlessBusy, which takes the same machine
        /// and state values from the stack. If the call is not found, the method is left unchanged
        /// and an error is logged.
        /// </summary>
        static void KeepScrapping(ILContext il)
        {
            var cursor = new ILCursor(il);

            if (cursor.TryGotoNext(x => x.MatchCallvirt<EntityStateMachine>(nameof(EntityStateMachine.SetNextState))))
            {
                cursor.NopNext();
                cursor.EmitDelegate<Action<EntityStateMachine, EntityState>>(StartUnlessBusy);
            }
            else
                Log.LogError(il.Method.Name + " IL hook failed, scrapping restarts for every player.");
        }

        static void StartUnlessBusy(EntityStateMachine esm, EntityState scrapping)
        {
            // EntityState applies the new state in the next FixedUpdate
            var state = esm.nextState != null ? esm.nextState : esm.state;
            // Busy while waiting, scrapping, or returning to idle after valid scrap was found; in
            // those states the incoming scrapping state is dropped rather than restarting.
            bool busy = state is EntityStates.Scrapper.WaitToBeginScrapping ||
                state is EntityStates.Scrapper.Scrapping ||
                state is EntityStates.Scrapper.ScrappingToIdle toIdle && toIdle.foundValidScrap;
            if (!busy)
                esm.SetNextState(scrapping);
        }

        /// <summary>
        /// For update (non-initial) serialization of scrappers, only the availability dirty bit is
        /// kept, so other dirty fields are left out of that update. Initial state is sent in full.
        /// </summary>
        static bool OnSerialize(On.RoR2.PickupPickerController.orig_OnSerialize orig, PickupPickerController self, NetworkWriter writer, bool initialState)
        {
            if (!initialState && self.GetComponent<ScrapperController>())
            {
                // For example, if the available bit were 2 and the dirty bits were 6, available is
                // 2, which differs from 6, so all bits are cleared and only 2 is set again. If the
                // dirty bits were already 2, nothing changes.
                uint available = self.syncVarDirtyBits & PickupPickerController.availableDirtyBit;
                if (available != self.syncVarDirtyBits)
                {
                    self.ClearAllDirtyBits();
                    self.SetDirtyBit(available);
                }
            }
            return orig(self, writer, initialState);
        }
    }
}
