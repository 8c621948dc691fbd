// Stand-in for the game's entity states and skills: state machines that tick their state, skill
// slots that execute their skill into a state, the drone and survivor states the plug-in hooks,
// the Operator's drone controller and the achievements' body requirement. Written from what the
// plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) => this.stateType = stateType;

        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        public GameObject gameObject => outer.gameObject;

        public Transform transform => outer.transform;

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public bool isAuthority => Util.HasEffectiveAuthority(gameObject);

        public T GetComponent<T>() => outer.GetComponent<T>();

        public virtual void OnEnter() { }

        public virtual void OnExit() { }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseSkillState : EntityState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        // Whether the button of the slot that started this state is still held.
        public bool IsKeyDownAuthority()
        {
            var locator = characterBody.skillLocator;
            var input = characterBody.inputBank;
            return activatorSkillSlot == locator.primary ? input.skill1.down
                : activatorSkillSlot == locator.secondary ? input.skill2.down
                : activatorSkillSlot == locator.utility ? input.skill3.down
                : activatorSkillSlot == locator.special && input.skill4.down;
        }
    }
}

namespace EntityStates.Drone.DroneJunk
{
    /// <summary>The junk drone's item drop.</summary>
    public class Surprise : BaseSkillState
    {
        public static float duration = 0.5f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        // Declared on this state, where the plug-in hooks it.
        public override void OnExit() => base.OnExit();
    }
}

namespace EntityStates.DroneTech.Weapon
{
    /// <summary>The Operator's order to one of his drones to use its ability.</summary>
    public class Activate : BaseSkillState
    {
        public DroneCommandReceiver drone;
        public DroneTechController droneController;

        public override void OnEnter()
        {
            base.OnEnter();
            if (drone)
                drone.lastCommand = nameof(Activate);
            outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.Enforcer
{
    /// <summary>The Enforcer's special: slams the ground and brings his allies to him.</summary>
    public class CrowdControlSlamGround : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active)
                SummonAlliesServer();
            outer.SetNextStateToMain();
        }

        private void SummonAlliesServer()
        {
            CharacterBody[] allies = characterBody.GetMinionBodies();
            for (int i = 0; i < allies.Length; i++)
            {
                TeleportHelper.TeleportBody(new TeleportHelper.TeleportBodyArgs
                {
                    body = allies[i],
                    targetPosition = characterBody.footPosition,
                    targetRotation = Quaternion.identity,
                });
            }
        }
    }
}

namespace EntityStates.Missions.BrotherEncounter
{
    public class PreEncounter : EntityState
    {
        public static event Action onEnter;

        public override void OnEnter()
        {
            base.OnEnter();
            onEnter?.Invoke();
        }
    }
}

namespace RoR2
{
    using EntityStates;

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Idle));
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));

        public EntityState state { get; private set; }

        public EntityState nextState { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
            gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);

        private void Start() => SetState((EntityState)Activator.CreateInstance(initialStateType.stateType));

        // A next state set now is entered on the next fixed update.
        public void SetNextState(EntityState newNextState) => nextState = newNextState;

        public void SetNextStateToMain() => SetNextState((EntityState)Activator.CreateInstance(mainStateType.stateType));

        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;

        public void SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (CanInterruptState(interruptPriority))
                SetNextState(newNextState);
        }

        private void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        private void FixedUpdate()
        {
            if (nextState != null)
                SetState(nextState);
            state?.FixedUpdate();
        }
    }

    public sealed class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public sealed class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public bool hideInCharacterSelect;
        public SkillFamily _skillFamily;

        public SkillDef skillDef { get; private set; }

        public int stock { get; set; }

        public float rechargeStopwatch { get; set; }

        /// <summary>
        /// In this stub the maximum stock comes only from the definition's base stock. The game's
        /// GenericSkill also adds the bonus stock that the body grants, such as extra charges from
        /// items.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        private void Awake() => skillDef = _skillFamily ? _skillFamily.variants[0].skillDef : null;

        private void Start()
        {
            if (skillDef && skillDef.fullRestockOnAssign)
                stock = maxStock;
        }

        private void FixedUpdate()
        {
            // A skill that starts its cooldown when it ends doesn't recharge while its state runs.
            var machine = stateMachine;
            if (!skillDef || skillDef.beginSkillCooldownOnSkillEnd && machine && machine.state?.GetType() == skillDef.activationState.stateType)
                return;
            RunRecharge(Time.fixedDeltaTime);
        }

        public void RunRecharge(float dt)
        {
            if (stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            rechargeStopwatch += dt;
            for (float interval = CalculateFinalRechargeInterval(); rechargeStopwatch >= interval && stock < maxStock;)
            {
                rechargeStopwatch -= interval;
                stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
            }
        }

        /// <summary>
        /// This stub returns the base interval unchanged. The game's GenericSkill scales it by the
        /// slot's cooldown scale and subtracts any flat cooldown reduction before using it.
        /// </summary>
        public float CalculateFinalRechargeInterval() => skillDef.baseRechargeInterval;

        public bool IsReady() => skillDef && skillDef.IsReady(this);

        public bool ExecuteIfReady()
        {
            if (!skillDef || !skillDef.CanExecute(this))
                return false;
            skillDef.OnExecute(this);
            return true;
        }
    }

    public static class ViewablesCatalog
    {
        public sealed class Node
        {
            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }

            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
        }
    }

    public class DroneCommandReceiver : NetworkBehaviour
    {
        public CharacterBody leaderBody;
        public DroneTechController leaderController;

        /// <summary>The last command the drone took from its leader.</summary>
        public string lastCommand;

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        // A drone follows the Operator who owns it.
        private void Start()
        {
            leaderBody = characterBody ? characterBody.GetOwnerBody() : null;
            leaderController = leaderBody ? leaderBody.GetComponent<DroneTechController>() : null;
        }
    }
}

namespace RoR2.Skills
{
    using EntityStates;

    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, hideStockCount, isCombatSkill, canceledFromSprinting,
            cancelSprintingOnActivation, mustKeyPress, beginSkillCooldownOnSkillEnd;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = (EntityState)Activator.CreateInstance(activationState.stateType);
            if (state is BaseSkillState skillState)
                skillState.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            skillSlot.stock -= stockToConsume;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
    }
}

namespace RoR2.Achievements
{
    /// <summary>An achievement of the local user, which may ask for a survivor.</summary>
    public class BaseAchievement
    {
        protected LocalUser localUser { get; private set; }

        protected BodyIndex requiredBodyIndex { get; private set; } = BodyIndex.None;

        protected bool meetsBodyRequirement { get; private set; }

        public bool granted { get; private set; }

        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;

        public void OnInstall(LocalUser localUser)
        {
            this.localUser = localUser;
            requiredBodyIndex = LookUpRequiredBodyIndex();
            if (requiredBodyIndex == BodyIndex.None)
            {
                OnBodyRequirementMet();
                return;
            }
            localUser.onBodyChanged += HandleBodyChangedForBodyRequirement;
            HandleBodyChangedForBodyRequirement();
        }

        private void HandleBodyChangedForBodyRequirement()
        {
            var body = localUser.cachedBody;
            bool meets = body && body.bodyIndex == requiredBodyIndex;
            if (meets == meetsBodyRequirement)
                return;
            meetsBodyRequirement = meets;
            if (meets)
                OnBodyRequirementMet();
            else
                OnBodyRequirementBroken();
        }

        protected virtual void OnBodyRequirementMet() { }

        protected virtual void OnBodyRequirementBroken() { }

        public void Grant() => granted = true;
    }

    /// <summary>Clearing the game on Monsoon with the survivor the achievement asks for.</summary>
    public class BasePerSurvivorClearGameMonsoonAchievement : BaseAchievement
    {
        protected override void OnBodyRequirementMet() => Run.onClientGameOverGlobal += OnClientGameOver;

        protected override void OnBodyRequirementBroken() => Run.onClientGameOverGlobal -= OnClientGameOver;

        private void OnClientGameOver(Run run, RunReport runReport)
        {
            if (runReport.victory)
                Grant();
        }
    }
}

/// <summary>The Operator's drone controller: his list of drones and his orders to them.</summary>
public class DroneTechController : NetworkBehaviour
{
    public readonly List<CharacterBody> drones = new List<CharacterBody>();

    public CharacterBody characterBody => GetComponent<CharacterBody>();

    private void OnEnable() => CharacterBody.onBodyStartGlobal += OnBodyStartGlobal;

    private void OnDisable() => CharacterBody.onBodyStartGlobal -= OnBodyStartGlobal;

    private static bool IsDrone(CharacterBody body) => body.GetComponent<DroneCommandReceiver>();

    public void GetAllDrones()
    {
        drones.Clear();
        CharacterBody[] minions = characterBody.GetMinionBodies();
        for (int i = 0; i < minions.Length; i++)
            if (IsDrone(minions[i]))
                drones.Add(minions[i]);
    }

    // A drone bought after the list was made joins it.
    private void OnBodyStartGlobal(CharacterBody body)
    {
        if (body.GetOwnerBody() == characterBody && IsDrone(body) && !drones.Contains(body))
            drones.Add(body);
    }

    // A drone takes orders from its leader only.
    private void Command(GameObject droneBody, string command)
    {
        var receiver = droneBody ? droneBody.GetComponent<DroneCommandReceiver>() : null;
        if (receiver && receiver.leaderController == this)
            receiver.lastCommand = command;
    }

    public void CommandHeadbuttInternal(GameObject droneBody, HurtBoxReference hurtBox, Vector3 position) => Command(droneBody, "Headbutt");

    public void CommandHeadbuttFollowInternal(GameObject droneBody) => Command(droneBody, "HeadbuttFollow");

    public void CommandFollowInternal(bool shouldFollow, GameObject droneBody) => Command(droneBody, shouldFollow ? "Follow" : "Stay");
}
