/*
 * Adds two optional abilities to player-controlled remote-operated drone bodies: a
 * hold-to-disconnect utility skill and a teleport-to-nearest-player special skill. Init registers
 * the network messages, builds one skill def and one single-variant family per enabled ability,
 * and hooks body catalog setup so matching drone prefabs get an extra state machine and skill
 * slots. At runtime the entity states act only on the authority client and send a request carrying
 * the body's network id. The server looks the body up, checks it again, and then ends the drone
 * session or teleports the drone. HoldSeconds is set in Init and read by DisconnectState each
 * tick.
 */
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using RoR2BepInExPack.GameAssetPathsBetter;
using static R2API.ContentAddition;
using static R2API.Networking.NetworkingAPI;

namespace BriviTo.CoolerMultiplayer;

internal static class DroneAbilities
{
    /// <summary>
    /// Used three ways: as the activation machine of both skills, as the custom name of the added
    /// machine, and as the marker AddSkills checks so a prefab is never given a second machine.
    /// </summary>
    private const string StateMachineName = "CoolerMultiplayerDroneAbility";
    private static SkillFamily disconnectFamily;
    private static SkillFamily teleportFamily;

    /// <summary>
    /// Clamped to 0..5 seconds. It stays 0 when the disconnect ability is disabled.
    /// </summary>
    internal static float HoldSeconds { get; private set; }

    internal static void Init(bool disconnect, float holdSeconds, bool teleport, float cooldown)
    {
        // Both message types are registered even when their ability is turned off.
        RegisterMessageType<DisconnectRequest>();
        RegisterMessageType<TeleportRequest>();

        if (disconnect)
        {
            HoldSeconds = Mathf.Clamp(holdSeconds, 0f, 5f);
            var skill = CreateSkill<OnePressSkillDef>(
                "Disconnect", typeof(DisconnectState), InterruptPriority.Any,
                RoR2_DLC3_Drone_Tech.DroneBall_asset);
            // The floor of 0.1 keeps the interval above zero when the hold time is 0.
            // DisconnectState scales this interval to draw hold progress, so a 2-second hold gives
            // an interval of 2.
            skill.baseRechargeInterval = Mathf.Max(0.1f, HoldSeconds);
            skill.beginSkillCooldownOnSkillEnd = true;
            disconnectFamily = CreateFamily(skill);
        }
        if (teleport)
        {
            var skill = CreateSkill<TeleportSkillDef>(
                "Teleport", typeof(TeleportState), InterruptPriority.Skill,
                RoR2_DLC3_Drone_Tech.Command_asset);
            // Out-of-range values are pinned to the limits, so 0.5 becomes 1 and 1000 becomes 600.
            skill.baseRechargeInterval = Mathf.Clamp(cooldown, 1f, 600f);
            teleportFamily = CreateFamily(skill);
        }

        // The families are Unity objects, so this tests that at least one was created. The catalog
        // hook is installed only in that case.
        if (disconnectFamily || teleportFamily)
        {
            On.RoR2.BodyCatalog.SetBodyPrefabs += SetBodyPrefabs;
        }
    }

    /// <summary>
    /// Builds a one-stock skill that needs a fresh key press, is not a combat skill and leaves
    /// sprinting alone. Localization tokens come from the name, so "Teleport" yields
    /// BRIVITO_COOLERMULTIPLAYER_DRONE_TELEPORT_NAME and ..._DESCRIPTION.
    /// </summary>
    private static T CreateSkill<T>(string name, System.Type state, InterruptPriority priority,
        string iconSkillGuid) where T : SkillDef
    {
        var token = $"BRIVITO_COOLERMULTIPLAYER_DRONE_{name.ToUpperInvariant()}";
        var skill = ScriptableObject.CreateInstance<T>();
        skill.skillName = "CoolerMultiplayerDrone" + name;
        skill.name = skill.skillName;
        skill.skillNameToken = token + "_NAME";
        skill.skillDescriptionToken = token + "_DESCRIPTION";
        skill.activationStateMachineName = StateMachineName;
        // Registers the state type with the content system, and the skill activates that type. The
        // out value is ignored.
        skill.activationState = AddEntityState(state, out _);
        skill.interruptPriority = priority;
        skill.baseMaxStock = skill.rechargeStock = skill.requiredStock =
            skill.stockToConsume = 1;
        skill.fullRestockOnAssign = true;
        skill.hideStockCount = true;
        skill.isCombatSkill = false;
        skill.canceledFromSprinting = false;
        skill.cancelSprintingOnActivation = false;
        skill.mustKeyPress = true;
        AddSkillDef(skill);

        // The icon is copied from an existing skill def when the asynchronous load finishes, so it
        // is null until then.
        Addressables.LoadAssetAsync<SkillDef>(iconSkillGuid).Completed += handle =>
            skill.icon = handle.Result.icon;
        return skill;
    }

    private static SkillFamily CreateFamily(SkillDef skill)
    {
        var family = ScriptableObject.CreateInstance<SkillFamily>();
        family.name = skill.skillName + "Family";
        family.variants = new[] { new SkillFamily.Variant
        {
            skillDef = skill,
            viewableNode = new(skill.skillName, false, null)
        } };
        AddSkillFamily(family);
        return family;
    }

    /// <summary>
    /// Runs before the original method so the added components are already on the prefabs when the
    /// catalog takes them. A body counts as a drone body if any loaded drone def names it as its
    /// remote-op body, and the HashSet makes each lookup constant time.
    /// </summary>
    private static void SetBodyPrefabs(On.RoR2.BodyCatalog.orig_SetBodyPrefabs orig,
        GameObject[] newBodyPrefabs)
    {
        var droneBodies = new System.Collections.Generic.HashSet<GameObject>();
        foreach (var drone in ContentManager.droneDefs)
        {
            if (drone && drone.remoteOpBody) droneBodies.Add(drone.remoteOpBody);
        }
        foreach (var body in newBodyPrefabs)
        {
            if (droneBodies.Contains(body)) AddSkills(body);
        }
        orig(newBodyPrefabs);
    }

    /// <summary>
    /// Fills only empty utility and special slots, so any skill already on the body is kept. The
    /// state machine is added only when at least one slot will be added. A prefab that already has
    /// the machine is skipped, so a second pass changes nothing.
    /// </summary>
    private static void AddSkills(GameObject body)
    {
        var locator = body.GetComponent<SkillLocator>();
        if (!locator || EntityStateMachine.FindByCustomName(body, StateMachineName)) return;

        var addDisconnect = disconnectFamily && !locator.utility;
        var addTeleport = teleportFamily && !locator.special;
        if (!addDisconnect && !addTeleport) return;

        var machine = body.AddComponent<EntityStateMachine>();
        machine.customName = StateMachineName;
        // Idle serves as both the initial and the main state, so SetNextStateToMain in the ability
        // states returns the machine to idle.
        machine.initialStateType = machine.mainStateType =
            new SerializableEntityStateType(typeof(Idle));
        if (addDisconnect) locator.utility = AddSlot(body, disconnectFamily);
        if (addTeleport) locator.special = AddSlot(body, teleportFamily);
    }

    /// <summary>
    /// Sets the family through the _skillFamily field directly and hides the slot from character
    /// select.
    /// </summary>
    private static GenericSkill AddSlot(GameObject body, SkillFamily family)
    {
        var slot = body.AddComponent<GenericSkill>();
        slot.skillName = family.variants[0].skillDef.skillName;
        slot.hideInCharacterSelect = true;
        slot._skillFamily = family;
        return slot;
    }

    internal static bool IsPlayerDrone(CharacterBody body) =>
        body && body.isRemoteOp && body.isPlayerControlled;

    /// <summary>
    /// Compares squared distances, which ranks the same as true distances without a square root.
    /// Players are skipped if they are disconnected, have no body, are the drone itself, are
    /// remote-operating or are dead. Returns null when no player qualifies, and on a tie the first
    /// player found wins.
    /// </summary>
    internal static CharacterBody NearestPlayer(CharacterBody drone)
    {
        CharacterBody nearest = null;
        var bestDistance = float.PositiveInfinity;
        var players = PlayerCharacterMasterController.instances;
        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            var master = player.master;
            var body = master ? master.GetBody() : null;
            if (!player.isConnected || !body || body == drone ||
                body.isRemoteOp || !body.healthComponent.alive) continue;
            var distance = (body.corePosition - drone.corePosition).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                nearest = body;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Only the body's network id is sent, and the server resolves it again on receipt.
    /// </summary>
    internal static void RequestDisconnect(CharacterBody body) =>
        new DisconnectRequest(body.netId).Send(NetworkDestination.Server);

    internal static void RequestTeleport(CharacterBody body) =>
        new TeleportRequest(body.netId).Send(NetworkDestination.Server);

    private sealed class DisconnectRequest : INetMessage
    {
        private NetworkInstanceId drone;
        public DisconnectRequest() { }
        public DisconnectRequest(NetworkInstanceId drone) { this.drone = drone; }
        public void Serialize(NetworkWriter writer) => writer.Write(drone);
        public void Deserialize(NetworkReader reader) => drone = reader.ReadNetworkId();

        /// <summary>
        /// Runs on the server. It goes on only if the body is a player drone, is still its master's
        /// current body object and is alive.
        /// </summary>
        public void OnReceived()
        {
            var droneBody = NetworkLookup.Find<CharacterBody>(drone);
            var master = droneBody ? droneBody.master : null;
            if (!IsPlayerDrone(droneBody) || !master ||
                master.GetBodyObject() != droneBody.gameObject ||
                !droneBody.healthComponent.alive) return;

            BodyTeleport.SpawnEffect(droneBody, droneBody.corePosition);
            // Records the death position and sets the master's loss and respawn flags, then
            // re-enables equipment, removes the drone body and restores the original body prefab,
            // in that order.
            master.deathFootPosition = droneBody.footPosition;
            master.lostBodyToDeath = true;
            master.preventGameOver = false;
            master.preventRespawnUntilNextStageServer = true;
            master.inventory.SetEquipmentDisabled(false);
            // If the drone body has its own Inventory, its GameObject is destroyed directly.
            // Otherwise the master's DestroyBody removes it.
            if (droneBody.GetComponent<Inventory>())
            {
                Object.Destroy(droneBody.gameObject);
            }
            else
            {
                master.DestroyBody();
            }
            master.RestoreOriginalBodyPrefab();
        }
    }

    private sealed class TeleportRequest : INetMessage
    {
        private NetworkInstanceId drone;
        public TeleportRequest() { }
        public TeleportRequest(NetworkInstanceId drone) { this.drone = drone; }
        public void Serialize(NetworkWriter writer) => writer.Write(drone);
        public void Deserialize(NetworkReader reader) => drone = reader.ReadNetworkId();

        public void OnReceived()
        {
            // Does nothing if the body is not a player drone or no player qualifies as a target,
            // so the client-side readiness check is done again here.
            var droneBody = NetworkLookup.Find<CharacterBody>(drone);
            var target = IsPlayerDrone(droneBody) ? NearestPlayer(droneBody) : null;
            if (target) BodyTeleport.Teleport(droneBody, target, false);
        }
    }
}

/// <summary>
/// Refuses to execute if the press on its input button is already claimed, and claims the press on
/// execute, so one key press triggers the skill at most once.
/// </summary>
internal class OnePressSkillDef : SkillDef
{
    public override bool CanExecute(GenericSkill skillSlot) =>
        base.CanExecute(skillSlot) && !PressClaimed(skillSlot);

    public override void OnExecute(GenericSkill skillSlot)
    {
        base.OnExecute(skillSlot);
        var input = skillSlot.characterBody.inputBank;
        // Any slot other than the utility slot is treated as the special slot and mapped to
        // skill4.
        if (IsUtility(skillSlot))
            input.skill3.hasPressBeenClaimed = true;
        else
            input.skill4.hasPressBeenClaimed = true;
    }

    private static bool PressClaimed(GenericSkill skillSlot)
    {
        var input = skillSlot.characterBody.inputBank;
        return (IsUtility(skillSlot) ? input.skill3 : input.skill4).hasPressBeenClaimed;
    }

    private static bool IsUtility(GenericSkill skillSlot) =>
        skillSlot.characterBody.skillLocator.utility == skillSlot;
}

/// <summary>
/// Readiness also needs a nearest player, so the teleport skill is not ready while no player
/// qualifies. NearestPlayer scans all players on every call.
/// </summary>
internal sealed class TeleportSkillDef : OnePressSkillDef
{
    public override bool IsReady(GenericSkill skillSlot) =>
        base.IsReady(skillSlot) && DroneAbilities.NearestPlayer(skillSlot.characterBody);
}

/// <summary>
/// Authority only. The key must be held for HoldSeconds, then one request is sent and the state
/// waits up to ResponseTimeout more seconds before returning to main. With a 2-second hold, the
/// request goes out at fixedAge 2 and the state ends at 5 if the body still exists. Releasing the
/// key before the request returns to main at once.
/// </summary>
public sealed class DisconnectState : BaseSkillState
{
    private const float ResponseTimeout = 3f;
    private bool requested;

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!isAuthority) return;

        var holdSeconds = DroneAbilities.HoldSeconds;
        if (requested)
        {
            if (fixedAge >= holdSeconds + ResponseTimeout) outer.SetNextStateToMain();
            return;
        }

        if (!IsKeyDownAuthority())
        {
            outer.SetNextStateToMain();
            return;
        }

        // Show the hold progress on the skill slot's recharge display.
        var progress = holdSeconds > 0f ? Mathf.Clamp01(fixedAge / holdSeconds) : 1f;
        activatorSkillSlot.rechargeStopwatch =
            progress * (activatorSkillSlot.CalculateFinalRechargeInterval() - 0.01f);
        // With a hold time of 0, the request is sent on the first authority tick while the key is
        // down.
        if (fixedAge >= holdSeconds)
        {
            requested = true;
            DroneAbilities.RequestDisconnect(characterBody);
        }
    }

    /// <summary>
    /// Refills the stock and clears the stopwatch on every exit, so a released or interrupted hold
    /// leaves the slot ready and drops the drawn progress.
    /// </summary>
    public override void OnExit()
    {
        activatorSkillSlot.stock = activatorSkillSlot.maxStock;
        activatorSkillSlot.rechargeStopwatch = 0f;
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() =>
        InterruptPriority.Any;
}

/// <summary>
/// On enter, the authority sends one teleport request, then returns to main on the next fixed tick.
/// The server decides whether a teleport happens.
/// </summary>
public sealed class TeleportState : BaseSkillState
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (isAuthority) DroneAbilities.RequestTeleport(characterBody);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() =>
        InterruptPriority.Any;
}
