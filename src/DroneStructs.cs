/*
 * Provides the skill definitions for the drone Disconnect and Teleport skills. Readiness depends
 * on the DroneSkills enable flags, and Teleport also needs DroneTeleport to report a target. Both
 * definitions share a per-slot press claim through DroneSkills: CanExecute refuses once the press
 * is claimed, and OnExecute claims it after the base execution. Icons come from DroneIcons, with
 * the definition's own icon as the fallback.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BriviTo.CoolerMultiplayer
{
    internal sealed class DroneDisconnectSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill skillSlot)
        {
            // When disabled, the skill stays unready whatever its stock.
            return base.IsReady(skillSlot) && DroneSkills.DisconnectEnabled;
        }

        public override bool CanExecute(GenericSkill skillSlot)
        {
            // The claim check comes first, so the base check is skipped for a press that has
            // already been used.
            return !DroneSkills.IsPressClaimed(skillSlot) && base.CanExecute(skillSlot);
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            DroneSkills.ClaimPress(skillSlot);
        }

        public override Sprite GetCurrentIcon(GenericSkill skillSlot)
        {
            return DroneIcons.Disconnect ?? base.GetCurrentIcon(skillSlot);
        }
    }

    internal sealed class DroneTeleportSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill skillSlot)
        {
            // The body check runs before HasTarget, so HasTarget is never called without a body.
            return base.IsReady(skillSlot)
                && DroneSkills.TeleportEnabled
                && skillSlot.characterBody
                // Not ready while there's nothing to teleport to.
                && DroneTeleport.HasTarget(skillSlot.characterBody);
        }

        public override bool CanExecute(GenericSkill skillSlot)
        {
            return !DroneSkills.IsPressClaimed(skillSlot) && base.CanExecute(skillSlot);
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            DroneSkills.ClaimPress(skillSlot);
        }

        public override Sprite GetCurrentIcon(GenericSkill skillSlot)
        {
            return DroneIcons.Teleport ?? base.GetCurrentIcon(skillSlot);
        }
    }
}
