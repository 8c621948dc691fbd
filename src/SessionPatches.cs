/*
 * Harmony prefixes that let remote players use a crafting station alongside its normal
 * single-participant prompt. The host goes through the game's own prompt. Each remote player gets
 * an entry in the station's Sessions component, and their UI messages are routed there by sender
 * connection. Interactability marks the station as busy for anyone already using it. Participant
 * changes during Sessions.swapping are held back, and clients skip the participant id in crafting
 * prompt updates.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BriviTo.CoolerMultiplayer
{
    [HarmonyLib.HarmonyPatch]
    internal static class SessionPatches
    {
        /// <summary>
        /// Only crafting stations are handled here; other pickers return true and run the game's
        /// method.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(PickupPickerController), "GetInteractability")]
        private static bool GetInteractability(
            PickupPickerController __instance,
            Interactor activator,
            ref Interactability __result
        )
        {
            var craft = __instance as CraftingController;
            if (!craft)
                return true;
            if (!activator || (activator.isRemoteOp && !__instance.allowRemoteOpInteraction))
            {
                __result = Interactability.Disabled;
                return false;
            }
            var master = Sessions.MasterOf(activator);
            var owner = craft.GetComponent<NetworkUIPromptController>().currentParticipantMaster;
            // A null master counts as ours, so that activator gets ConditionsNotMet rather than
            // Available.
            bool ours = !master || owner == master;
            if (!ours && NetworkServer.active)
            {
                var sessions = craft.GetComponent<Sessions>();
                if (sessions && sessions.Find(master) != null)
                {
                    ours = true;
                }
                else
                {
                    // The host is treated as busy whenever anyone owns the prompt, because the
                    // host uses that shared prompt.
                    var user = Sessions.UserOf(master);
                    if (user && user.isLocalPlayer && owner)
                        ours = true;
                }
            }
            // Returning false keeps this result and skips the game's own check.
            __result = ours ? Interactability.ConditionsNotMet
                       : __instance.available ? Interactability.Available
                       : Interactability.Disabled;
            return false;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(PickupPickerController), "OnInteractionBegin")]
        private static bool OnInteractionBegin(PickupPickerController __instance, Interactor activator)
        {
            var craft = __instance as CraftingController;
            if (!craft || !NetworkServer.active)
                return true;
            if (!__instance.enabled)
                return false;
            var master = Sessions.MasterOf(activator);
            var user = Sessions.UserOf(master);
            if (!user)
                return false;
            var prompt = craft.GetComponent<NetworkUIPromptController>();
            // The host runs the original only while the prompt has no participant.
            if (user.isLocalPlayer)
                return !prompt.currentParticipantMaster;
            var sessions = Sessions.Get(craft);
            // A repeat interaction from a player already in a session is ignored, as is one from a
            // player without a client connection.
            if (sessions.Find(master) != null || user.connectionToClient == null)
                return false;
            sessions.Begin(master, user.connectionToClient, activator);
            return false;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(NetworkUIPromptController), "HandleNetworkUIPromptMessage")]
        private static bool HandleMessage(NetworkMessage netMsg)
        {
            // The reader is already past the object id, so the original is always skipped; letting
            // it run would read from the wrong position.
            var obj = netMsg.reader.ReadGameObject();
            if (!obj)
                return false;
            var prompt = obj.GetComponent<NetworkUIPromptController>();
            if (!prompt)
                return false;
            var user = Sessions.UserOf(prompt.currentParticipantMaster);
            // Messages from the prompt's participant keep the game's handler. Other senders are
            // matched by connection against the station's sessions, and unmatched messages are
            // dropped.
            if (user && user.connectionToClient == netMsg.conn)
            {
                prompt.messageFromClientHandler?.Invoke(netMsg.reader);
                return false;
            }
            var sessions = obj.GetComponent<CraftingController>()
                ? obj.GetComponent<Sessions>()
                : null;
            var session = sessions ? sessions.Find(netMsg.conn) : null;
            if (session != null)
                sessions.Handle(session, netMsg.reader);
            return false;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(NetworkUIPromptController), nameof(NetworkUIPromptController.SetParticipantMaster))]
        private static bool SetParticipantMaster(
            NetworkUIPromptController __instance,
            CharacterMaster newParticipantMaster
        )
        {
            var swap = Sessions.swapping;
            // Outside a swap, or for another prompt, the game's setter runs unchanged.
            if (swap == null || !swap.master || __instance.currentParticipantMaster != swap.master)
                return true;
            // Clearing the participant mid-swap records a request to end, and the current
            // participant is kept.
            if (!newParticipantMaster)
                swap.endRequested = true;
            return false;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(CraftingController), nameof(CraftingController.OnSerialize))]
        private static void OnSerialize(
            CraftingController __instance,
            bool initialState
        )
        {
            // Runs before the game writes a delta, so only non-initial updates pass through
            // MaskBroadcast.
            if (!initialState)
                Sessions.MaskBroadcast(__instance);
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(NetworkUIPromptController), nameof(NetworkUIPromptController.OnDeserialize))]
        private static bool PromptDeserialize(
            NetworkUIPromptController __instance,
            NetworkReader reader,
            bool initialState
        )
        {
            // Clients read past the participant id of crafting prompts without applying it, so the
            // reader stays in step with what the server wrote.
            if (NetworkServer.active || !__instance.GetComponent<CraftingController>())
                return true;
            if (initialState)
            {
                reader.ReadNetworkId();
                return false;
            }
            // Bit 0 of the packed mask means a participant id follows; for example, mask 3 reads
            // one id and mask 2 reads none.
            if (0 != (1 & reader.ReadPackedUInt32()))
                reader.ReadNetworkId();
            return false;
        }
    }
}
