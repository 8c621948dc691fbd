using EntityStates;
using RoR2;
using UnityEngine;

namespace BriviTo.CoolerMultiplayer
{
    // Holding the skill for the configured time requests a disconnect.
    public sealed class DroneDisconnectState : BaseSkillState
    {
        /// <summary>
        /// Rewired action ids read for each skill slot's button.
        /// </summary>
        private const int PrimarySkillAction = 7;
        private const int SecondarySkillAction = 8;
        private const int UtilitySkillAction = 9;
        private const int SpecialSkillAction = 10;

        private float hold;
        private bool requested;

        public override void OnEnter()
        {
            base.OnEnter();
            // Read once on entry, so a config change mid-hold doesn't apply.
            hold = DroneSkills.DisconnectHoldSeconds;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Only the authority reads input and sends the request.
            if (!isAuthority)
            {
                return;
            }

            if (!requested)
            {
                if (!KeyHeld())
                {
                    // Released before the hold finished: leave quietly.
                    outer.SetNextStateToMain();
                    return;
                }

                ShowProgress();

                if (fixedAge >= hold)
                {
                    // Set before sending so the request goes out only once per hold.
                    requested = true;
                    DroneNet.RequestDisconnect(characterBody);
                }
            }
            else if (fixedAge >= hold + 3f)
            {
                // Give up if the disconnect hasn't ended this state by now.
                outer.SetNextStateToMain();
            }
        }

        // Shows the hold progress on the slot's recharge bar.
        private void ShowProgress()
        {
            GenericSkill skill = activatorSkillSlot;
            if (!skill)
            {
                return;
            }

            // A hold of zero or less counts as complete and avoids dividing by zero; with hold 2
            // and age 1, progress is 0.5.
            float progress = hold > 0f ? Mathf.Clamp01(fixedAge / hold) : 1f;

            // Keep it just short of a full recharge.
            skill.rechargeStopwatch = progress * (skill.CalculateFinalRechargeInterval() - 0.01f);
        }

        // Reads the button bound to this skill's slot directly from the local player's input.
        private bool KeyHeld()
        {
            CharacterMaster master = characterBody ? characterBody.master : null;
            PlayerCharacterMasterController pcmc = master ? master.playerCharacterMasterController : null;
            NetworkUser user = pcmc ? pcmc.networkUser : null;
            LocalUser localUser = user ? user.localUser : null;
            if (localUser == null || localUser.inputPlayer == null)
            {
                // Without a local input player, the base held-key check is used.
                return IsKeyDownAuthority();
            }

            // Ignore input while the UI has focus.
            if (localUser.isUIFocused)
            {
                // UI focus counts as a release, which ends the state.
                return false;
            }

            int action;
            switch (skillLocator ? skillLocator.FindSkillSlot(activatorSkillSlot) : SkillSlot.None)
            {
                case SkillSlot.Primary: action = PrimarySkillAction; break;
                case SkillSlot.Secondary: action = SecondarySkillAction; break;
                case SkillSlot.Utility: action = UtilitySkillAction; break;
                case SkillSlot.Special: action = SpecialSkillAction; break;
                // A slot not found on the locator also uses the base held-key check.
                default: return IsKeyDownAuthority();
            }

            return localUser.inputPlayer.GetButton(action);
        }

        public override void OnExit()
        {
            // Undo the progress shown on the slot.
            GenericSkill skill = activatorSkillSlot;
            if (skill)
            {
                // Runs on every exit, whether released, timed out or interrupted, so the slot
                // always ends full.
                skill.stock = skill.maxStock;
                skill.rechargeStopwatch = 0f;
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Any other state may interrupt the hold.
            return InterruptPriority.Any;
        }
    }

    // Teleports once; a failed teleport refunds the stock.
    public sealed class DroneTeleportState : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();

            if (!isAuthority)
            {
                return;
            }

            // On failure one stock is added back and the insufficient-funds sound plays.
            if (!DroneTeleport.TryTeleport(characterBody))
            {
                if (activatorSkillSlot)
                {
                    activatorSkillSlot.AddOneStock();
                }

                Util.PlaySound("Play_UI_insufficient_funds", RoR2Application.instance.gameObject);
            }
        }

        public override void FixedUpdate()
        {
            // One teleport per press regardless of duration.
            base.FixedUpdate();

            if (isAuthority)
            {
                // Leaves on the first fixed update after entry; only the authority switches
                // states.
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }
}
