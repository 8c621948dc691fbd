// Stand-in for the game's characters and players: bodies and masters, minions and summons,
// network users and local users, the run, body, master and drone catalogs, teleports, scenes,
// pickups lying in the world and the game's entitlements. Written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    [RequireComponent(typeof(HealthComponent))]
    [RequireComponent(typeof(InputBankTest))]
    [RequireComponent(typeof(SkillLocator))]
    [RequireComponent(typeof(Interactor))]
    public class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();

        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public static event Action<CharacterBody> onBodyStartGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isRemoteOp;
        public float moveSpeed = 7f;
        public float radius = 1f;

        public CharacterMaster master { get; internal set; }

        public Inventory inventory => master ? master.inventory : null;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public InputBankTest inputBank => GetComponent<InputBankTest>();

        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        public bool isPlayerControlled => master && master.playerCharacterMasterController;

        /// <summary>
        /// Foot and core here are fixed offsets from the transform. The game works them out from
        /// the body's motor and main hurt box.
        /// </summary>
        public Vector3 footPosition => transform.position;

        public Vector3 corePosition => transform.position + Vector3.up;

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        private void Start()
        {
            onBodyStartGlobal?.Invoke(this);
            var user = isPlayerControlled ? master.playerCharacterMasterController.networkUser : null;
            if (user && user.localUser != null)
                user.localUser.OnBodyChanged();
        }

        // The character's main state reads the skill buttons and executes their skills.
        private void FixedUpdate()
        {
            if (!hasAuthority)
                return;
            var input = inputBank;
            Use(skillLocator.primary, ref input.skill1);
            Use(skillLocator.secondary, ref input.skill2);
            Use(skillLocator.utility, ref input.skill3);
            Use(skillLocator.special, ref input.skill4);
        }

        private static void Use(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && button.down && (!skill.skillDef.mustKeyPress || button.justPressed))
                skill.ExecuteIfReady();
            button.PushState(button.down);
        }

        public CharacterBody[] GetMinionBodies() =>
            master ? instancesList.Where(b => b.master && b.master.minionOwnership.ownerMaster == master).ToArray() : new CharacterBody[0];

        public CharacterBody GetOwnerBody()
        {
            var owner = master ? master.minionOwnership.ownerMaster : null;
            return owner ? owner.GetBody() : null;
        }

        // The RPC runs the teleport on the client that has authority over the body.
        public void CallRpcTeleportWithLocalAuthority(TeleportHelper.TeleportBodyArgs args) => TeleportHelper.TeleportBody(args);
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health = 100f;

        public bool alive => health > 0f;
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                // Releasing the button frees the press for the next one.
                if (!newState)
                    hasPressBeenClaimed = false;
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4;

        public Vector3 aimOrigin => transform.position + Vector3.up;
    }

    public sealed class Interactor : MonoBehaviour
    {
        // A station the player uses opens its menu only when it says it is available to them.
        public void AttemptInteraction(GameObject interactableObject)
        {
            var picker = interactableObject ? interactableObject.GetComponent<PickupPickerController>() : null;
            if (picker && picker.GetInteractability(this) == Interactability.Available)
                picker.OnInteractionBegin(this);
        }

        public bool isRemoteOp
        {
            get
            {
                var body = GetComponent<CharacterBody>();
                return body && body.isRemoteOp;
            }
        }
    }

    public sealed class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; set; }
    }

    [RequireComponent(typeof(Inventory))]
    [RequireComponent(typeof(MinionOwnership))]
    public class CharacterMaster : NetworkBehaviour
    {
        private GameObject originalBodyPrefab;
        private CharacterBody body;

        public GameObject bodyPrefab;
        public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;
        public Vector3 deathFootPosition;
        public bool lostBodyToDeath, preventGameOver = true, preventRespawnUntilNextStageServer;

        public Inventory inventory => GetComponent<Inventory>();

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        private void Awake() => originalBodyPrefab = bodyPrefab;

        public CharacterBody GetBody() => body;

        public GameObject GetBodyObject() => body ? body.gameObject : null;

        /// <summary>
        /// The body is only instantiated here. The game's SpawnBody also spawns it on the network
        /// from the server and sets it up for its team.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var bodyObject = Object.Instantiate(bodyPrefab);
            bodyObject.transform.position = position;
            bodyObject.transform.rotation = rotation;
            body = bodyObject.GetComponent<CharacterBody>();
            body.master = this;
            return body;
        }

        public void DestroyBody()
        {
            if (body)
                Object.Destroy(body.gameObject);
            body = null;
        }

        public void RestoreOriginalBodyPrefab() => bodyPrefab = originalBodyPrefab;
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();

        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        public NetworkUser networkUser { get; set; }

        public CharacterMaster master => GetComponent<CharacterMaster>();

        public bool isConnected => networkUser;

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        public string GetDisplayName() => networkUser ? networkUser.userName : "";
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();

        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();

        public static event Action<NetworkUser> onPostNetworkUserStart;

        public string userName = "";
        public BodyIndex bodyIndexPreference = BodyIndex.None;

        /// <summary>Set on the machine whose player this user is.</summary>
        public LocalUser localUser;

        public bool isLocalPlayer => localUser != null;

        public CharacterMaster master => PlayerCharacterMasterController.instances.FirstOrDefault(p => p.networkUser == this)?.master;

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        private void Start() => onPostNetworkUserStart?.Invoke(this);
    }

    public sealed class LocalUser
    {
        public NetworkUser currentNetworkUser;

        public event Action onBodyChanged;

        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;

        public PlayerCharacterMasterController cachedMasterController => cachedMaster ? cachedMaster.playerCharacterMasterController : null;

        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;

        internal void OnBodyChanged() => onBodyChanged?.Invoke();
    }

    public static class LocalUserManager
    {
        public static LocalUser GetFirstLocalUser() => NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u.isLocalPlayer)?.localUser;
    }

    public sealed class RunReport
    {
        public bool victory;
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunDestroyGlobal;

        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public GameObject teleportEffectPrefab;

        public float fixedTime { get; private set; }

        public int livingPlayerCount => PlayerCharacterMasterController.instances.Count(p => p.master && p.master.GetBody() && p.master.GetBody().healthComponent.alive);

        private void Awake() => instance = this;

        private void FixedUpdate() => fixedTime += Time.fixedDeltaTime;

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this)
                instance = null;
        }

        public GameObject GetTeleportEffectPrefab(GameObject bodyObject) => teleportEffectPrefab;

        public void OnClientGameOver(RunReport runReport) => onClientGameOverGlobal?.Invoke(this, runReport);
    }

    public class PreGameController : NetworkBehaviour
    {
        public void StartRun() => new GameObject("Run").AddComponent<Run>();
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = new GameObject[0];

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs.ToArray();
            for (int i = 0; i < bodyPrefabs.Length; i++)
                bodyPrefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }
    }

    public static class MasterCatalog
    {
        public struct MasterIndex
        {
            public int i;

            public static readonly MasterIndex none = new MasterIndex { i = -1 };
        }

        private static GameObject[] masterPrefabs = new GameObject[0];

        public static void SetEntries(GameObject[] newMasterPrefabs)
        {
            masterPrefabs = newMasterPrefabs.ToArray();
            for (int i = 0; i < masterPrefabs.Length; i++)
                masterPrefabs[i].GetComponent<CharacterMaster>().masterIndex = new MasterIndex { i = i };
        }

        public static GameObject GetMasterPrefab(MasterIndex masterIndex) =>
            (uint)masterIndex.i < (uint)masterPrefabs.Length ? masterPrefabs[masterIndex.i] : null;
    }

    /// <summary>Makes a new master and body, owned by the summoner's master.</summary>
    public sealed class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;
        public Inventory inventoryToCopy;

        /// <summary>
        /// ignoreTeamMemberLimit and useAmbientLevel are never read here. The game's Perform can
        /// refuse a summon once its team is at its member limit, giving null, and levels the summon
        /// from the ambient level when asked.
        /// </summary>
        public CharacterMaster Perform()
        {
            var master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            if (summoner)
                master.minionOwnership.ownerMaster = summoner.master;
            if (inventoryToCopy)
                master.inventory.CopyItemsFrom(inventoryToCopy);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public static class TeleportHelper
    {
        public struct TeleportBodyArgs
        {
            public CharacterBody body;
            public Vector3 targetPosition;
            public Quaternion targetRotation;
            public bool teleportMinions;
            public bool resetStateMachines;
            public bool forceOutOfVehicle;
        }

        public static void TeleportBody(TeleportBodyArgs args)
        {
            var minions = args.teleportMinions ? args.body.GetMinionBodies() : new CharacterBody[0];
            foreach (var body in minions.Prepend(args.body))
            {
                body.transform.position = args.targetPosition;
                body.transform.rotation = args.targetRotation;
            }
        }

        // With no ground nodes here, the spot asked for is the safe one.
        public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody characterBodyOrPrefabComponent, Xoroshiro128Plus rng) =>
            characterFootPosition;
    }

    public sealed class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
        public float scale;
    }

    // Effects are only seen: nothing is drawn here.
    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) { }
    }

    public struct HurtBoxReference { }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
    }

    public static class SceneCatalog
    {
        /// <summary>Stand-in: set when a scene loads.</summary>
        public static SceneDef mostRecentSceneDef { get; set; }
    }

    public sealed class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }

        private void Awake() => instance = this;

        private void OnDestroy() => instance = null;
    }

    public sealed class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public enum DroneIndex { None = -1 }

    public class SpawnCard : ScriptableObject { }

    public class DroneDef : ScriptableObject
    {
        public GameObject bodyPrefab, masterPrefab, remoteOpBody;
        public SpawnCard droneBrokenSpawnCard;
        public string nameToken;
        public ColorCatalog.ColorIndex color = ColorCatalog.ColorIndex.Interactable;
    }

    public static class DroneCatalog
    {
        private static BodyIndex IndexOf(GameObject bodyPrefab) => bodyPrefab ? bodyPrefab.GetComponent<CharacterBody>().bodyIndex : BodyIndex.None;

        // A drone is known by its own body and by its remote-op body.
        public static DroneIndex GetDroneIndexFromBodyIndex(BodyIndex bodyIndex) =>
            bodyIndex == BodyIndex.None ? DroneIndex.None
                : (DroneIndex)Array.FindIndex(ContentManager.droneDefs, d => IndexOf(d.bodyPrefab) == bodyIndex || IndexOf(d.remoteOpBody) == bodyIndex);

        public static DroneDef GetDroneDef(DroneIndex droneIndex) =>
            (uint)droneIndex < (uint)ContentManager.droneDefs.Length ? ContentManager.droneDefs[(int)droneIndex] : null;

        public static BodyIndex GetRemoteOpBodyIndexFromDroneIndex(DroneIndex droneIndex)
        {
            var def = GetDroneDef(droneIndex);
            return def ? IndexOf(def.remoteOpBody) : BodyIndex.None;
        }
    }

    public enum CostTypeIndex { None, Money, TreasureCacheItem, TreasureCacheVoidItem }

    public sealed class PurchaseInteraction : NetworkBehaviour
    {
        public CostTypeIndex costType;
    }

    /// <summary>A pickup lying in the world.</summary>
    public sealed class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
            public Quaternion rotation;
        }

        public UniquePickup pickup;
    }

    public static class PickupDropletController
    {
        // There is no physics to fly through: a droplet lands where it starts.
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            var droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            droplet.AddComponent<GenericPickupController>().pickup = pickupInfo.pickup;
        }

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity) =>
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(pickupIndex), position = position }, position, velocity);
    }

    public class EntitlementDef : ScriptableObject { }

    /// <summary>
    /// The store's answer to what the player owns: nothing, until a test's own call grants it.
    /// </summary>
    public static class EntitlementManager
    {
        private static readonly HashSet<EntitlementDef> owned = new HashSet<EntitlementDef>();

        public static bool OwnsEntitlement(EntitlementDef entitlementDef) => owned.Contains(entitlementDef);

        public static void GrantEntitlement(EntitlementDef entitlementDef) => owned.Add(entitlementDef);
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static DroneDef[] droneDefs = new DroneDef[0];
        internal static readonly List<Type> entityStateTypes = new List<Type>();
        internal static readonly List<Skills.SkillDef> skillDefs = new List<Skills.SkillDef>();
        internal static readonly List<Skills.SkillFamily> skillFamilies = new List<Skills.SkillFamily>();
    }
}
