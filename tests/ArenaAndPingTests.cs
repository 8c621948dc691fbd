/*
 * Tests the arena and ping behaviour against the game's own components. On the scene named moon2,
 * one player inside is expected to start a MultiBodyTrigger or AllPlayersTrigger. The other
 * players are then brought to that player, and a late joiner is spared the void death. On any
 * other scene, a player far off stays where it is. Each ping test builds a PingIndicator on a
 * purchasable object and reads the last chat line, expecting lockbox pings to name who holds the
 * matching key.
 */
using System.Linq;
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

public class ArenaAndPingTests : GameTest
{
    /// <summary>
    /// Sets the current scene's name, which is what separates the moon2 tests from the golemplains
    /// one. It also places a SceneInfo whose ChildLocator has a child named CenterOfArena.
    /// </summary>
    private static void Scene(string name)
    {
        SceneCatalog.mostRecentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
        SceneCatalog.mostRecentSceneDef.cachedName = name;
        var info = new GameObject("SceneInfo");
        info.AddComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = "CenterOfArena", transform = new GameObject("CenterOfArena").transform } };
        info.AddComponent<SceneInfo>();
    }

    // The arena's trigger starts the encounter, whose state machine then enters PreEncounter.
    private static MultiBodyTrigger Arena()
    {
        var encounter = new GameObject("BrotherEncounter").AddComponent<EntityStateMachine>();
        var trigger = new GameObject("Arena").AddComponent<MultiBodyTrigger>();
        trigger.onAllQualifyingBodiesEnter.AddPersistentListener(() => encounter.SetNextState(new PreEncounter()));
        return trigger;
    }

    /// <summary>
    /// A at x 5 and B at x 100: after 0.1 s, B is expected at A's feet. C then joins at x 100 after
    /// the fight began, and the void death of those outside must neither kill C nor leave C where
    /// it was.
    /// </summary>
    [Fact]
    public void OnePlayerInsideStartsTheFightAndBringsTheOthersWithoutVoidDeath()
    {
        Scene("moon2");
        var trigger = Arena();
        var a = World.Player("A", new Vector3(5f, 0f, 0f));
        var b = World.Player("B", new Vector3(100f, 0f, 0f));
        Time.Simulate(0.1f);
        Assert.Equal(a.Body.footPosition, b.Body.footPosition);
        var c = World.Player("C", new Vector3(100f, 0f, 0f));
        trigger.KillAllOutsideWithVoidDeath();
        Assert.True(c.Body.healthComponent.alive);
        Assert.Equal(a.Body.footPosition, c.Body.footPosition);
    }

    /// <summary>
    /// Same layout as above, but golemplains is not the moon, so B at x 100 must not be moved.
    /// </summary>
    [Fact]
    public void ElsewhereEveryPlayerIsStillNeeded()
    {
        Scene("golemplains");
        Arena();
        World.Player("A", new Vector3(5f, 0f, 0f));
        var b = World.Player("B", new Vector3(100f, 0f, 0f));
        Time.Simulate(0.1f);
        Assert.Equal(new Vector3(100f, 0f, 0f), b.Body.footPosition);
    }

    [Fact]
    public void AllPlayersTriggerArenaStartsWithOnePlayerInside()
    {
        Scene("moon2");
        bool started = false;
        new GameObject("Arena").AddComponent<AllPlayersTrigger>().onTriggerStart.AddPersistentListener(() => started = true);
        World.Player("A", new Vector3(5f, 0f, 0f));
        World.Player("B", new Vector3(100f, 0f, 0f));
        Time.Simulate(0.1f);
        Assert.True(started);
    }

    /// <summary>
    /// Returns the newest chat line, so each call must produce exactly the line under test.
    /// </summary>
    private static string Ping(GameObject owner, GameObject target)
    {
        var ping = new GameObject("Ping").AddComponent<PingIndicator>();
        ping.pingOwner = owner;
        ping.pingTarget = target;
        ping.RebuildPing();
        return Chat.readOnlyLog.Last();
    }

    private static GameObject Lockbox(string name, CostTypeIndex cost)
    {
        var lockbox = new GameObject(name);
        lockbox.AddComponent<PurchaseInteraction>().costType = cost;
        return lockbox;
    }

    /// <summary>
    /// Only B is given a local user, and only B's name carries color markup in the expected text.
    /// The second ping shows that an Encrusted Lockbox lists only holders of the void key, so A,
    /// holding only the plain key, is left out.
    /// </summary>
    [Fact]
    public void LockboxPingNamesTheKeyHolders()
    {
        var a = World.Player("A", Vector3.zero);
        var b = World.Player("B", Vector3.zero);
        b.User.localUser = new LocalUser { currentNetworkUser = b.User };
        a.Inventory.GiveItemPermanent(RoR2Content.Items.TreasureCache.itemIndex, 1);
        b.Inventory.GiveItemPermanent(RoR2Content.Items.TreasureCache.itemIndex, 1);
        Assert.Equal("A pinged Rusty Lockbox (for A, or <color=#AAE6F0>B</color>).", Ping(a.Master.gameObject, Lockbox("Rusty Lockbox", CostTypeIndex.TreasureCacheItem)));
        b.Inventory.GiveItemPermanent(DLC1Content.Items.TreasureCacheVoid.itemIndex, 1);
        Assert.Equal("A pinged Encrusted Lockbox (for <color=#AAE6F0>B</color>).", Ping(a.Master.gameObject, Lockbox("Encrusted Lockbox", CostTypeIndex.TreasureCacheVoidItem)));
    }

    /// <summary>
    /// With no key holders, and for a target whose cost is money, the ping text must keep its plain
    /// form.
    /// </summary>
    [Fact]
    public void PingWithNoKeyHoldersOrOfSomethingElseIsUnchanged()
    {
        var a = World.Player("A", Vector3.zero);
        Assert.Equal("A pinged Rusty Lockbox.", Ping(a.Master.gameObject, Lockbox("Rusty Lockbox", CostTypeIndex.TreasureCacheItem)));
        a.Inventory.GiveItemPermanent(RoR2Content.Items.TreasureCache.itemIndex, 1);
        Assert.Equal("A pinged Chest.", Ping(a.Master.gameObject, Lockbox("Chest", CostTypeIndex.Money)));
    }
}
