/*
 * Changes how survivor-locked achievements behave while the local player's body is a remote-op
 * drone. Harmony prefixes on BaseAchievement skip the body-changed handler while the local user's
 * cached body is a remote op. In that state, they let Grant of a body-locked achievement run only
 * during a client game over or for a listed outcome type. A prefix and a finalizer on
 * Run.OnClientGameOver set and clear the shared inGameOver flag around that call. The private
 * property getters are looked up by reflection once, in static initialisers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Achievements;

namespace BriviTo.CoolerMultiplayer {
    internal static class RemoteOpAchievements {
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Both getters must be found: IsFlyingDrone and IsBodyLocked invoke them without a null
        /// check.
        /// </summary>
        internal static bool Ready { get { return mLocalUser != null && mRequiredBody != null; } }

        private static Type[] Resolve(params string[] names) {
            var found = new List<Type>(names.Length);
            var assembly = typeof(BaseAchievement).Assembly;
            // GetType with false returns null for a missing name, so missing types are dropped and
            // the array can be shorter than the name list.
            for (int i = 0; i < names.Length; i++) { var type = assembly.GetType(names[i], false); if (type != null) found.Add(type); }
            return found.ToArray();
        }

        internal static bool IsFlyingDrone(BaseAchievement achievement) {
            var user = (LocalUser)mLocalUser.Invoke(achievement, null);
            var body = user != null ? user.cachedBody : null;
            return body && body.isRemoteOp;
        }

        internal static bool IsBodyLocked(BaseAchievement achievement) {
            return (BodyIndex)mRequiredBody.Invoke(achievement, null) != BodyIndex.None;
        }

        internal static bool inGameOver;

        internal static bool IsOutcome(Type type) {
            bool outcome;
            // A type counts if it derives from any listed base, and the answer is cached per
            // concrete type.
            if (outcomeCache.TryGetValue(type, out outcome)) return outcome;
            outcome = false;
            for (int i = 0; i < outcomeTypes.Length; i++) {
                if (outcomeTypes[i].IsAssignableFrom(type)) { outcome = true; break; }
            }
            outcomeCache[type] = outcome;
            return outcome;
        }

        private static readonly MethodInfo mLocalUser = typeof(BaseAchievement).GetProperty("localUser", Inst)?.GetGetMethod(true);
        private static readonly MethodInfo mRequiredBody = typeof(BaseAchievement).GetProperty("requiredBodyIndex", Inst)?.GetGetMethod(true);
        private static readonly Type[] outcomeTypes = Resolve(
            "RoR2.Achievements.BasePerSurvivorClearGameMonsoonAchievement",
            "RoR2.Achievements.BasePerSurvivorBeatBrotherMaxKarmaAchievement",
            "RoR2.Achievements.BasePerSurvivorClearGameHexesAchievement",
            "RoR2.Achievements.BasePerSurvivorClearUltimaAchievement",
            "RoR2.Achievements.BasePerSurvivorClearChampRushAchievement",
            "RoR2.Achievements.BasePerSurvivorPurgeAchievement",
            "RoR2.Achievements.BasePerSurvivorDecompileAchievement",
            "RoR2.Achievements.Croco.CrocoClearGameRestackAchievement",
            "RoR2.Achievements.Toolbot.ToolbotBeatArenaLaterAchievement");
        private static readonly Dictionary<Type, bool> outcomeCache = new Dictionary<Type, bool>();
    }

    [HarmonyPatch]
    internal static class RemoteOpAchievementPatches {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAchievement), "HandleBodyChangedForBodyRequirement")]
        private static bool HandleBodyChanged(BaseAchievement __instance) {
            return !RemoteOpAchievements.IsFlyingDrone(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAchievement), "Grant")]
        private static bool Grant(BaseAchievement __instance) {
            if (!RemoteOpAchievements.IsBodyLocked(__instance)) return true;
            if (!RemoteOpAchievements.IsFlyingDrone(__instance)) return true;
            // Here the achievement is body-locked and the user is on the drone, so mid-run it is
            // granted only for an outcome type and is otherwise held back until inGameOver is set.
            return RemoteOpAchievements.inGameOver || RemoteOpAchievements.IsOutcome(__instance.GetType());
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Run), "OnClientGameOver")]
        private static void GameOverStart() { RemoteOpAchievements.inGameOver = true; }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Run), "OnClientGameOver")]
        private static Exception GameOverEnd(Exception __exception) { RemoteOpAchievements.inGameOver = false; return __exception; }
    }
}
