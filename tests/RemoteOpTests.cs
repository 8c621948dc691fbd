/*
 * Tests a player flying a drone's remote-op body: holding the utility to disconnect, the teleport
 * special, the junk drone's item-drop cooldown across flights, and survivor-bound achievements
 * during a flight. Fly destroys the master's body, swaps its body prefab and respawns it, then
 * runs 0.1 seconds.
 */
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using Xunit;

public class RemoteOpTests : GameTest
{
    // The player's master leaves its body for a drone's remote-op body.
    private static void Fly(Player player, GameObject remoteOpBody, Vector3 position)
    {
        player.Master.DestroyBody();
        player.Master.bodyPrefab = remoteOpBody;
        player.Master.SpawnBody(position, Quaternion.identity);
        Time.Simulate(0.1f);
    }

    [Fact]
    public void HoldingDisconnectLeavesTheDroneToSpectate()
    {
        var a = World.Player("A", Vector3.zero);
        Fly(a, World.Drone.remoteOpBody, Vector3.zero);
        // skill3 is the utility. Held for 1.5 seconds, past the 1 second default hold, it leaves
        // the master with no body, back on Commando and barred from respawning until the next
        // stage.
        a.Body.inputBank.skill3.down = true;
        Time.Simulate(1.5f);
        Assert.False(a.Master.GetBody());
        Assert.Same(World.Commando, a.Master.bodyPrefab);
        Assert.True(a.Master.preventRespawnUntilNextStageServer);
    }

    [Fact]
    public void ReleasingDisconnectEarlyKeepsTheDroneAndRefillsTheSlot()
    {
        var a = World.Player("A", Vector3.zero);
        Fly(a, World.Drone.remoteOpBody, Vector3.zero);
        var drone = a.Body;
        drone.inputBank.skill3.down = true;
        // At 0.5 seconds, short of the hold, the utility stock is spent; once the key is released,
        // the same body stays and the stock returns to 1.
        Time.Simulate(0.5f);
        Assert.Equal(0, drone.skillLocator.utility.stock);
        drone.inputBank.skill3.down = false;
        Time.Simulate(0.5f);
        Assert.Same(drone, a.Master.GetBody());
        Assert.Equal(1, drone.skillLocator.utility.stock);
    }

    [Fact]
    public void TeleportGoesToTheNearestLivingPlayerAndIsNotReadyWithNobody()
    {
        var a = World.Player("A", new Vector3(50f, 0f, 0f));
        // Alone, A's special is not ready. Then B is 50 away, C is 70 away and D is 10 away but
        // dead, so skill4 must put A on B's feet.
        Fly(a, World.Drone.remoteOpBody, new Vector3(50f, 0f, 0f));
        Assert.False(a.Body.skillLocator.special.IsReady());
        var b = World.Player("B", Vector3.zero);
        World.Player("C", new Vector3(120f, 0f, 0f));
        var d = World.Player("D", new Vector3(60f, 0f, 0f));
        d.Body.healthComponent.health = 0f;
        a.Body.inputBank.skill4.down = true;
        Time.Simulate(0.2f);
        Assert.Equal(b.Body.footPosition, a.Body.footPosition);
    }

    [Fact]
    public void JunkDroneItemDropCooldownFollowsThePlayerUntilTheyAreBack()
    {
        var a = World.Player("A", Vector3.zero);
        Fly(a, World.Junk.remoteOpBody, Vector3.zero);
        a.Body.inputBank.skill1.down = true;
        Time.Simulate(0.1f);
        a.Body.inputBank.skill1.down = false;
        // One drop starts the 10 second recharge. The value read after 2 seconds must reappear in
        // the next junk body plus Fly's 0.1 seconds, checked within a window of 0.05 to 0.25.
        Time.Simulate(1.9f);
        float recharge = a.Body.skillLocator.primary.rechargeStopwatch;
        Fly(a, World.Junk.remoteOpBody, Vector3.zero);
        var primary = a.Body.skillLocator.primary;
        Assert.Equal(0, primary.stock);
        Assert.InRange(primary.rechargeStopwatch, recharge + 0.05f, recharge + 0.25f);
        // A flight as Commando in between clears the carried cooldown: about 0.2 seconds later,
        // the next junk body has its charge back.
        Fly(a, World.Commando, Vector3.zero);
        Fly(a, World.Junk.remoteOpBody, Vector3.zero);
        Assert.Equal(1, a.Body.skillLocator.primary.stock);
    }

    private class SurvivorAchievement : BaseAchievement
    {
        public override BodyIndex LookUpRequiredBodyIndex() => World.Commando.GetComponent<CharacterBody>().bodyIndex;

        public bool Met => meetsBodyRequirement;

        /// <summary>
        /// Meeting the Commando requirement only subscribes a grant to the client game-over event.
        /// </summary>
        protected override void OnBodyRequirementMet() => Run.onClientGameOverGlobal += (run, report) => Grant();
    }

    private class ClearGameAchievement : BasePerSurvivorClearGameMonsoonAchievement
    {
        public override BodyIndex LookUpRequiredBodyIndex() => World.Commando.GetComponent<CharacterBody>().bodyIndex;
    }

    [Fact]
    public void BodyLockedAchievementKeepsItsSurvivorWhileFlyingAndIsGrantedOnlyForOutcomesOrAtGameOver()
    {
        var a = World.Player("A", Vector3.zero);
        a.User.localUser = new LocalUser { currentNetworkUser = a.User };
        var survivor = new SurvivorAchievement();
        var outcome = new ClearGameAchievement();
        survivor.OnInstall(a.User.localUser);
        outcome.OnInstall(a.User.localUser);
        // Both achievements are installed before A flies, so Met shows the survivor still counts
        // as Commando in a drone body. The survivor achievement's own Grant is held back, the
        // outcome's Grant goes through, and game over then grants the survivor achievement.
        Fly(a, World.Drone.remoteOpBody, Vector3.zero);
        Assert.True(survivor.Met);
        survivor.Grant();
        Assert.False(survivor.granted);
        outcome.Grant();
        Assert.True(outcome.granted);
        Run.instance.OnClientGameOver(new RunReport());
        Assert.True(survivor.granted);
    }
}
