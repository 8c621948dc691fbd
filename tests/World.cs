// Loads the plug-in once for the whole run, as the example does (hooks are process-wide), with
// every setting at its default, which is on; builds the game content the tests play with; and
// gives each test a clean scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Body, interactor and inventory are read through the master each time, so they follow respawns
/// and body swaps.
/// </summary>
public sealed class Player
{
    public NetworkUser User;
    public CharacterMaster Master;
    public CharacterBody Body => Master.GetBody();
    public Interactor Interactor => Body.GetComponent<Interactor>();
    public Inventory Inventory => Master.inventory;
}

/// <summary>
/// The static constructor runs once, on first use; GameTest calls the empty Load only to reach that
/// point.
/// </summary>
public static class World
{
    /// <summary>
    /// Holds every BepInEx log event since the listener was added, which StartTests scans for
    /// errors.
    /// </summary>
    public static readonly List<LogEventArgs> Log = new List<LogEventArgs>();
    public static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, "BriviTo.CoolerMultiplayer.cfg");
    public static readonly GameObject Commando, OperatorBody, EnforcerBody;
    public static readonly DroneDef Drone, Junk, Turret;

    private sealed class Listener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs);
    }

    static World()
    {
        // The old config is removed so the chainloader writes a new one from defaults. The
        // listener goes in first to catch load-time entries, and the server is active before any
        // plug-in starts.
        if (File.Exists(ConfigFile))
            File.Delete(ConfigFile);
        BepInEx.Logging.Logger.Listeners.Add(new Listener());
        NetworkServer.active = true;
        Chainloader.Start();

        Commando = Body("CommandoBody");
        OperatorBody = Body("DroneTechBody", typeof(DroneTechController), typeof(EntityStateMachine));
        EnforcerBody = Body("EnforcerBody", typeof(EntityStateMachine));
        // Body prepends CharacterBody; drones also get a DroneCommandReceiver, which the
        // Operator's commands set.
        Drone = DroneDef("Gunner Drone", Body("DroneBody", typeof(DroneCommandReceiver)), Body("DroneRemoteOpBody"));
        Junk = DroneDef("Junk Drone", JunkBody("JunkDroneBody"), JunkBody("JunkDroneRemoteOpBody"));
        // The turret is the game's own drone def, loaded synchronously.
        Turret = Addressables.LoadAssetAsync<DroneDef>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Drones.Turret1_asset).Result;
        // Drone defs, their masters and every body the tests spawn or summon go into the catalogs,
        // so body indexes such as the one the give test compares are assigned.
        ContentManager.droneDefs = new[] { Drone, Junk, Turret };
        MasterCatalog.SetEntries(ContentManager.droneDefs.Select(d => d.masterPrefab).ToArray());
        BodyCatalog.SetBodyPrefabs(new[] { Commando, OperatorBody, EnforcerBody, Drone.bodyPrefab, Drone.remoteOpBody, Junk.bodyPrefab, Junk.remoteOpBody, Turret.bodyPrefab,
            Asset(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Engi.EngiTurretBody_prefab), Asset(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Treebot.ProliferationFlowerTurretBody_prefab) });
        new GameObject("Console").AddComponent<RoR2.Console>();
    }

    /// <summary>
    /// Has no body; calling it only guarantees that the static constructor has run.
    /// </summary>
    public static void Load() { }

    public static GameObject Asset(string key) => Addressables.LoadAssetAsync<GameObject>(key).Result;

    public static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        // The template is made inactive before components go on, so Unity holds back their Awake
        // and OnEnable.
        prefab.SetActive(false);
        foreach (var component in components)
            prefab.AddComponent(component);
        return prefab;
    }

    private static GameObject Body(string name, params Type[] components) => Prefab(name, components.Prepend(typeof(CharacterBody)).ToArray());

    private static DroneDef DroneDef(string name, GameObject body, GameObject remoteOpBody)
    {
        var def = ScriptableObject.CreateInstance<DroneDef>();
        // nameToken holds the display name itself, which the give test's chat line shows.
        def.nameToken = name;
        def.bodyPrefab = body;
        def.remoteOpBody = remoteOpBody;
        // Only the remote-op body is flagged isRemoteOp, and the master spawns the normal body.
        remoteOpBody.GetComponent<CharacterBody>().isRemoteOp = true;
        def.masterPrefab = Prefab(name + "Master", typeof(CharacterMaster));
        def.masterPrefab.GetComponent<CharacterMaster>().bodyPrefab = body;
        def.droneBrokenSpawnCard = ScriptableObject.CreateInstance<SpawnCard>();
        return def;
    }

    // A junk drone's primary drops an item, on a 10 second cooldown.
    private static GameObject JunkBody(string name)
    {
        var body = Body(name, typeof(DroneCommandReceiver), typeof(EntityStateMachine), typeof(GenericSkill));
        // The name matches the skill's activationStateMachineName, so the Surprise state runs on
        // this machine.
        body.GetComponent<EntityStateMachine>().customName = "Weapon";
        var skill = ScriptableObject.CreateInstance<SkillDef>();
        skill.activationState = new SerializableEntityStateType(typeof(EntityStates.Drone.DroneJunk.Surprise));
        skill.activationStateMachineName = "Weapon";
        skill.baseRechargeInterval = 10f;
        var family = ScriptableObject.CreateInstance<SkillFamily>();
        family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
        // The lone GenericSkill becomes the primary and takes the one-variant family; tests read
        // its stock and rechargeStopwatch.
        body.GetComponent<SkillLocator>().primary = body.GetComponent<GenericSkill>();
        body.GetComponent<GenericSkill>()._skillFamily = family;
        return body;
    }

    public static Player Player(string name, Vector3 position, GameObject body = null)
    {
        var user = new GameObject(name).AddComponent<NetworkUser>();
        user.userName = name;
        user.connectionToClient = new NetworkConnection();
        var masterObject = new GameObject(name + "Master");
        // The master stays inactive until its PlayerCharacterMasterController is linked to the
        // user, then it spawns its body, which is Commando when none is given.
        masterObject.SetActive(false);
        var master = masterObject.AddComponent<CharacterMaster>();
        master.bodyPrefab = body ?? Commando;
        masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
        masterObject.SetActive(true);
        master.SpawnBody(position, Quaternion.identity);
        return new Player { User = user, Master = master };
    }

    /// <summary>
    /// The drone's master is summoned one unit forward of the owner's feet with the owner as
    /// summoner, and the master is returned.
    /// </summary>
    public static CharacterMaster Buy(DroneDef drone, CharacterBody owner) => new MasterSummon
    {
        masterPrefab = drone.masterPrefab,
        position = owner.footPosition + Vector3.forward,
        summonerBodyObject = owner.gameObject,
    }.Perform();

    /// <summary>
    /// Each call registers a new ItemDef; the tier defaults to Tier1, the tier whose scrap is
    /// white.
    /// </summary>
    public static ItemDef Item(string name, ItemTier tier = ItemTier.Tier1) => ItemCatalog.Register(new ItemDef { name = name, tier = tier, descriptionToken = name + " description", pickupToken = name + " pickup" });
}

/// <summary>Starts each test on the loaded plug-in, and clears what it made from the scene.</summary>
public abstract class GameTest : IDisposable
{
    /// <summary>
    /// Holds every object present when the test began, including the Run made just before the
    /// snapshot, so Dispose keeps that Run for later tests.
    /// </summary>
    private readonly HashSet<GameObject> before;

    protected GameTest()
    {
        World.Load();
        // Set again because a test may turn the server off.
        NetworkServer.active = true;
        if (!Run.instance)
            new GameObject("Run").AddComponent<Run>();
        before = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).ToHashSet();
    }

    public void Dispose()
    {
        // Only new root objects are destroyed; their children go with them.
        foreach (var transform in Object.FindObjectsOfType<Transform>())
            if (!before.Contains(transform.gameObject) && !transform.parent)
                Object.Destroy(transform.gameObject);
    }
}
