/*
 * Carries the cooldown of a primary skill whose activation state is Surprise across body changes
 * for the same master. When a remote-op body leaves that state, the skill's stock, recharge
 * stopwatch and run time are stored per master. GenericSkill.Start restores them and advances the
 * recharge by the time elapsed since saving. A player's entry stays until that player's body
 * starts as something other than a remote-op body. Other masters' entries are used once, and all
 * entries clear when the run ends.
 */
using EntityStates.Drone.DroneJunk;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;

namespace BriviTo.CoolerMultiplayer
{
    internal static class JunkDrones
    {
        internal static void Init()
        {
            On.RoR2.GenericSkill.Start += Start;
            CharacterBody.onBodyStartGlobal += ForgetOnRevive;
            On.EntityStates.Drone.DroneJunk.Surprise.OnExit += SaveRemoteOp;
            Run.onRunDestroyGlobal += _ => saved.Clear();
        }

        internal static void SaveCooldown(CharacterBody body, CharacterMaster master)
        {
            GenericSkill skill = body.skillLocator.primary;
            if (IsItemDrop(skill))
            {
                // Recording fixedTime lets Start add the elapsed time; e.g. saved at 100 s and
                // restored at 104 s runs 4 s of recharge.
                saved[master] = (skill.stock, skill.rechargeStopwatch, Run.instance.fixedTime);
            }
        }

        private static readonly Dictionary<CharacterMaster, (int Stock, float Recharge, float When)> saved =
            new Dictionary<CharacterMaster, (int, float, float)>();

        private static void SaveRemoteOp(On.EntityStates.Drone.DroneJunk.Surprise.orig_OnExit orig, Surprise self)
        {
            orig(self);
            CharacterBody body = self.characterBody;
            if (self.isAuthority && body.master && IsRemoteOpBody(body))
            {
                SaveCooldown(body, body.master);
            }
        }

        private static void ForgetOnRevive(CharacterBody body)
        {
            if (body.master && body.master.playerCharacterMasterController && !IsRemoteOpBody(body))
            {
                saved.Remove(body.master);
            }
        }

        private static void Start(On.RoR2.GenericSkill.orig_Start orig, GenericSkill self)
        {
            orig(self);

            CharacterMaster master = self.characterBody ? self.characterBody.master : null;
            if (master && IsItemDrop(self) && saved.TryGetValue(master, out (int Stock, float Recharge, float When) cooldown))
            {
                self.stock = cooldown.Stock;
                self.rechargeStopwatch = cooldown.Recharge;
                self.RunRecharge(Run.instance.fixedTime - cooldown.When);
                // Player entries are kept so a later body of the same master can restore again; a
                // non-player master's entry is used once.
                if (!master.playerCharacterMasterController)
                {
                    saved.Remove(master);
                }
            }
        }

        private static bool IsItemDrop(GenericSkill skill)
        {
            return skill && skill.skillDef && skill.skillDef.activationState.stateType == typeof(Surprise);
        }

        private static bool IsRemoteOpBody(CharacterBody body)
        {
            DroneIndex drone = DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex);
            // A body counts as remote-op only when its drone's remote-op body index is its own
            // index, not the drone's ordinary body.
            return drone != DroneIndex.None && DroneCatalog.GetRemoteOpBodyIndexFromDroneIndex(drone) == body.bodyIndex;
        }
    }
}
