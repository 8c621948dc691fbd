/*
 * Harmony patches that hand arena trigger handling to MithrixArena. The SetEncounteredBodies
 * prefix and postfix share a flag through Harmony's __state, so the postfix reports a firing only
 * for arena triggers the prefix recognised on the server.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using UnityEngine.Networking;

namespace BriviTo.CoolerMultiplayer {
    [HarmonyPatch]
    internal static class MithrixArenaPatches {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MultiBodyTrigger), "SetEncounteredBodies")]
        private static void SetEncounteredBodiesPre(MultiBodyTrigger __instance, List<CharacterBody> newEncounteredBodies, ref int candidateCount, out bool __state) {
            __state = false;
            if (!NetworkServer.active || !MithrixArena.IsArenaTrigger(__instance)) return;
            __state = true;
            // Caps the count the original sees at 1, e.g. 3 becomes 1 while 0 and 1 pass
            // unchanged.
            if (candidateCount > 1) candidateCount = 1;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MultiBodyTrigger), "SetEncounteredBodies")]
        private static void SetEncounteredBodiesPost(MultiBodyTrigger __instance, bool __state) {
            if (__state && MithrixArena.WasTriggering(__instance)) MithrixArena.NoteFired(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(AllPlayersTrigger), "FixedUpdate")]
        private static bool AllPlayersTriggerUpdate(AllPlayersTrigger __instance) {
            // Returning false skips the original FixedUpdate, so MithrixArena decides whether it
            // runs.
            return MithrixArena.AllPlayersTriggerUpdate(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MultiBodyTrigger), "KillAllOutsideWithVoidDeath")]
        private static void BeforeSeal(MultiBodyTrigger __instance) {
            // Called for every MultiBodyTrigger on both server and client, as no check is made
            // here.
            MithrixArena.BeforeSeal(__instance);
        }
    }
}
