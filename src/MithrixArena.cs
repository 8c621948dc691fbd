/*
 * On the server, and only on the scene cached as "moon2", lets a single player start arena
 * encounters that otherwise need every player, then brings the rest in. MultiBodyTrigger is told
 * that only one candidate is needed and remembers which trigger fired. AllPlayersTrigger's
 * living-player count is replaced by the number of players inside. When the pre-encounter state
 * enters, or when a trigger kills everyone outside, living players not already counted are added
 * or teleported to an anchor player nearest the arena center.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using MonoMod.Cil;
using Mono.Cecil.Cil;

namespace BriviTo.CoolerMultiplayer
{
    internal static class MithrixArena
    {
        /// <summary>
        /// Squared 20-unit distance within which a player counts as already at the anchor when no
        /// fired trigger's list is known.
        /// </summary>
        private const float AlreadyThereSqr = 20f * 20f;

        /// <summary>
        /// Set by SetEncounteredBodies once all candidates trigger; read by OnPreEncounter for the
        /// list of bodies inside.
        /// </summary>
        private static MultiBodyTrigger firedTrigger;

        internal static void Init()
        {
            On.RoR2.MultiBodyTrigger.SetEncounteredBodies += SetEncounteredBodies;
            On.RoR2.MultiBodyTrigger.KillAllOutsideWithVoidDeath += KillAllOutsideWithVoidDeath;
            IL.RoR2.AllPlayersTrigger.FixedUpdate += AllPlayersTriggerNeedsOne;
            EntityStates.Missions.BrotherEncounter.PreEncounter.onEnter += OnPreEncounter;
        }

        private static bool OnCommencement =>
            SceneCatalog.mostRecentSceneDef && SceneCatalog.mostRecentSceneDef.cachedName == "moon2";

        private static bool IsArenaTrigger(MultiBodyTrigger trigger)
        {
            // Arena triggers are recognised as player-only triggers with persistent event
            // listeners on that scene.
            return trigger.playerControlledOnly
                   && trigger.onAllQualifyingBodiesEnter.GetPersistentEventCount() > 0
                   && OnCommencement;
        }

        private static void SetEncounteredBodies(On.RoR2.MultiBodyTrigger.orig_SetEncounteredBodies orig, MultiBodyTrigger self, List<CharacterBody> newEncounteredBodies, int candidateCount)
        {
            bool commencement = NetworkServer.active && IsArenaTrigger(self);
            // Capping candidateCount at 1 makes one qualifying body enough; e.g. 4 candidates
            // becomes 1, and 0 stays 0.
            orig(self, newEncounteredBodies, commencement ? Math.Min(candidateCount, 1) : candidateCount);

            if (commencement && self.allCandidatesPreviouslyTriggering)
            {
                firedTrigger = self;
            }
        }

        private static void OnPreEncounter()
        {
            if (!NetworkServer.active || !OnCommencement)
            {
                return;
            }

            List<CharacterBody> inside = firedTrigger ? firedTrigger.encounteredBodies : null;
            CharacterBody anchor = PickAnchor(inside);
            if (!anchor)
            {
                return;
            }

            foreach (CharacterBody player in LivingPlayers())
            {
                // Without a fired trigger's list, a player counts as present if within 20 units of
                // the anchor.
                bool counted = inside != null
                    ? inside.Contains(player)
                    : (player.corePosition - anchor.corePosition).sqrMagnitude < AlreadyThereSqr;
                if (player != anchor && !counted)
                {
                    BodyTeleport.Teleport(player, anchor, true);
                }
            }
        }

        private static void AllPlayersTriggerNeedsOne(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            int countLocal = -1;
            if (!cursor.TryGotoNext(MoveType.After,
                    x => x.MatchLdloc(out countLocal),
                    x => x.MatchCall<Run>("get_instance"),
                    x => x.MatchCallvirt<Run>("get_livingPlayerCount")))
            {
                CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, AllPlayersTrigger arenas still need every player.");
                return;
            }

            // The stack holds the inside count and then the living count. The delegate replaces
            // the living count with the inside count when at least one player is inside and the
            // trigger has persistent listeners. For example, 1 inside of 3 living yields 1 in
            // place of 3.
            cursor.Emit(OpCodes.Ldloc, il.Body.Variables[countLocal]);
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate((int livingPlayers, int playersInside, AllPlayersTrigger trigger) =>
                playersInside > 0 && NetworkServer.active && OnCommencement
                && trigger.onTriggerStart.GetPersistentEventCount() > 0
                    ? playersInside : livingPlayers);
        }

        private static void KillAllOutsideWithVoidDeath(On.RoR2.MultiBodyTrigger.orig_KillAllOutsideWithVoidDeath orig, MultiBodyTrigger self)
        {
            if (NetworkServer.active && OnCommencement)
            {
                // Every living player missing from the list is added before orig runs, so orig
                // receives a list that includes them; players other than the anchor are also
                // teleported to it.
                List<CharacterBody> inside = self.encounteredBodies;
                CharacterBody anchor = PickAnchor(inside);

                foreach (CharacterBody player in LivingPlayers())
                {
                    if (!inside.Contains(player))
                    {
                        inside.Add(player);
                        if (anchor && anchor != player)
                        {
                            BodyTeleport.Teleport(player, anchor, true);
                        }
                    }
                }
            }
            orig(self);
        }

        // Nearest to the arena's own marker when it can find one.
        private static CharacterBody PickAnchor(List<CharacterBody> inside)
        {
            // If no inside body qualifies and the center marker exists, any living player nearest
            // the marker is used instead.
            ChildLocator locator = SceneInfo.instance ? SceneInfo.instance.GetComponent<ChildLocator>() : null;
            Transform center = locator ? locator.FindChild("CenterOfArena") : null;

            CharacterBody anchor = Closest(inside, center);
            if (!anchor && center)
            {
                return Closest(LivingPlayers(), center);
            }
            return anchor;
        }

        private static CharacterBody Closest(IEnumerable<CharacterBody> bodies, Transform center)
        {
            if (bodies == null)
            {
                return null;
            }

            CharacterBody closest = null;
            float best = float.PositiveInfinity;
            foreach (CharacterBody body in bodies)
            {
                if (!body || !body.isPlayerControlled || !body.healthComponent.alive)
                {
                    continue;
                }
                // With no center transform, the first living player-controlled body is returned
                // without distance checks.
                if (!center)
                {
                    return body;
                }

                float sqr = (body.corePosition - center.position).sqrMagnitude;
                if (sqr < best)
                {
                    best = sqr;
                    closest = body;
                }
            }

            return closest;
        }

        private static IEnumerable<CharacterBody> LivingPlayers()
        {
            ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
            for (int i = 0; i < players.Count; i++)
            {
                // Players whose master is gone, or who have no body or a dead one, are skipped.
                CharacterBody body = players[i].master ? players[i].master.GetBody() : null;
                if (body && body.healthComponent.alive)
                {
                    yield return body;
                }
            }
        }
    }
}
