using HarmonyLib;
using RoR2;
using UnityEngine;

namespace BriviTo.CoolerMultiplayer
{
    [HarmonyPatch]
    internal static class DronePatches
    {
        // Add the drone skills to bodies as they are registered in the catalog.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BodyCatalog), "SetBodyPrefabs")]
        private static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            // As a prefix this runs before the catalog processes the prefabs, so the added skills
            // are in place when they are registered.
            DroneSkills.AddToRemoteOpBodies(newBodyPrefabs);
        }
    }
}
