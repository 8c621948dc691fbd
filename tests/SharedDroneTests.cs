/*
 * Tests how an Operator, a player on the DroneTechBody, and an Enforcer reach allies that other
 * players own. With one Operator, her controller lists and commands every player's drones, even
 * ones bought after the list was built; with two Operators, each keeps only her own. The
 * Enforcer's slam pulls a bought turret but leaves placed turrets and a mobile drone, and an
 * Enforcer that no player plays pulls only his own minions.
 */
using EntityStates.DroneTech.Weapon;
using EntityStates.Enforcer;
using RoR2;
using UnityEngine;
using Xunit;
using Paths = RoR2BepInExPack.GameAssetPathsBetter;

public class SharedDroneTests : GameTest
{
    private static Player Operator(string name)
    {
        var player = World.Player(name, Vector3.zero, World.OperatorBody);
        // The user's body preference is set to the Operator, matching the body it spawned in.
        player.User.bodyIndexPreference = player.Body.bodyIndex;
        return player;
    }

    [Fact]
    public void SoleOperatorCommandsEveryPlayersDrones()
    {
        var op = Operator("Op");
        var b = World.Player("B", new Vector3(10f, 0f, 0f));
        var first = World.Buy(World.Drone, b.Body).GetBody();
        var controller = op.Body.GetComponent<DroneTechController>();
        controller.GetAllDrones();
        Assert.Contains(first, controller.drones);
        // Bought after GetAllDrones ran, this drone must still join the list within 0.1 seconds.
        var second = World.Buy(World.Drone, b.Body).GetBody();
        Time.Simulate(0.1f);
        Assert.Contains(second, controller.drones);
        // A follow command on B's drone makes the Operator its leader.
        controller.CommandFollowInternal(true, second.gameObject);
        var receiver = second.GetComponent<DroneCommandReceiver>();
        Assert.Same(op.Body, receiver.leaderBody);
        Assert.Equal("Follow", receiver.lastCommand);
    }

    [Fact]
    public void SoleOperatorsActivateOnAnotherPlayersDroneIsTakenAndMakesHerItsLeader()
    {
        var op = Operator("Op");
        var b = World.Player("B", new Vector3(10f, 0f, 0f));
        var receiver = World.Buy(World.Drone, b.Body).GetBody().GetComponent<DroneCommandReceiver>();
        Time.Simulate(0.1f);
        // Activate is queued on the Operator's state machine against B's drone; 0.1 seconds later,
        // the drone names her as its leader.
        var activate = new Activate { drone = receiver, droneController = op.Body.GetComponent<DroneTechController>() };
        op.Body.GetComponent<EntityStateMachine>().SetNextState(activate);
        Time.Simulate(0.1f);
        Assert.Same(op.Body, receiver.leaderBody);
        Assert.Equal("Activate", receiver.lastCommand);
    }

    [Fact]
    public void TwoOperatorsKeepTheirOwnDrones()
    {
        var op = Operator("Op");
        var op2 = Operator("Op2");
        var b = World.Player("B", new Vector3(10f, 0f, 0f));
        World.Buy(World.Drone, b.Body);
        var mine = World.Buy(World.Drone, op.Body).GetBody();
        var theirs = World.Buy(World.Drone, op2.Body).GetBody();
        var controller = op.Body.GetComponent<DroneTechController>();
        var controller2 = op2.Body.GetComponent<DroneTechController>();
        controller.GetAllDrones();
        controller2.GetAllDrones();
        // B's drones, bought both before and after the lists were built, join neither list once
        // two Operators exist.
        World.Buy(World.Drone, b.Body);
        Time.Simulate(0.1f);
        Assert.Equal(new[] { mine }, controller.drones);
        Assert.Equal(new[] { theirs }, controller2.drones);
    }

    private static CharacterBody Summon(GameObject bodyPrefab, CharacterBody owner, Vector3 position)
    {
        var master = World.Prefab(bodyPrefab.name + "Master", typeof(CharacterMaster));
        master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
        // A null owner leaves the summon without a summoner; the spawned body is returned.
        return new MasterSummon { masterPrefab = master, position = position, summonerBodyObject = owner ? owner.gameObject : null }.Perform().GetBody();
    }

    private static void Slam(CharacterBody enforcer)
    {
        // The slam is queued between two 0.1 second steps, so it has run before the checks.
        Time.Simulate(0.1f);
        enforcer.GetComponent<EntityStateMachine>().SetNextState(new CrowdControlSlamGround());
        Time.Simulate(0.1f);
    }

    [Fact]
    public void EnforcerBringsEveryPlayersAlliesThatCannotMoveButNoPlacedTurrets()
    {
        var enforcer = World.Player("Enf", Vector3.zero, World.EnforcerBody).Body;
        var b = World.Player("B", new Vector3(50f, 0f, 0f));
        var at = new Vector3(60f, 0f, 0f);
        // B is at x 50 and the summons are at x 60. The bought turret must end at the Enforcer's
        // feet, while the engineer turret, the flower and the drone stay at x 60.
        var turret = World.Buy(World.Turret, b.Body).GetBody();
        var engi = Summon(World.Asset(Paths.RoR2_Base_Engi.EngiTurretBody_prefab), b.Body, at);
        var flower = Summon(World.Asset(Paths.RoR2_Base_Treebot.ProliferationFlowerTurretBody_prefab), b.Body, at);
        var drone = Summon(World.Drone.bodyPrefab, b.Body, at);
        Slam(enforcer);
        Assert.Equal(enforcer.footPosition, turret.footPosition);
        Assert.All(new[] { engi, flower, drone }, ally => Assert.Equal(at, ally.footPosition));
    }

    [Fact]
    public void EnforcerNotPlayedByAPlayerBringsHisOwnMinionsOnly()
    {
        // Summoned without an owner, this Enforcer has no player; his own drone at x 60 must come
        // to him, but B's turret must not.
        var enforcer = Summon(World.EnforcerBody, null, Vector3.zero);
        var own = Summon(World.Drone.bodyPrefab, enforcer, new Vector3(60f, 0f, 0f));
        var b = World.Player("B", new Vector3(50f, 0f, 0f));
        var turret = World.Buy(World.Turret, b.Body).GetBody();
        Slam(enforcer);
        Assert.Equal(enforcer.footPosition, own.footPosition);
        Assert.NotEqual(enforcer.footPosition, turret.footPosition);
    }
}
