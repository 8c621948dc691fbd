/*
 * Tests that dragging an ally card on the local player's HUD onto another player's scoreboard
 * strip or ally card moves a drone to that player, and that refused drags change nothing. The
 * constructor makes A the HUD's viewer. Drag replays the event system's handler calls, and Drone
 * reads back the lone minion a player leads.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Paths = RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_UI;

public class GiveDroneTests : GameTest
{
    private readonly Player a, b;
    private readonly HUD hud;

    public GiveDroneTests()
    {
        a = World.Player("A", Vector3.zero);
        b = World.Player("B", new Vector3(10f, 0f, 0f));
        // A's LocalUser points back to A, and the HUD below takes it as its viewer, so cards under
        // this HUD are on A's screen.
        a.User.localUser = new LocalUser { currentNetworkUser = a.User };
        hud = new GameObject("HUD").AddComponent<HUD>();
        hud.localUserViewer = a.User.localUser;
        hud.mainContainer = new GameObject("MainContainer");
        hud.mainContainer.AddComponent<RectTransform>();
        hud.mainContainer.transform.SetParent(hud.transform);
    }

    // An ally card on A's HUD, or a scoreboard strip, made from the game's prefab.
    private GameObject Card(CharacterMaster master)
    {
        var card = Object.Instantiate(World.Asset(Paths.AllyCard_prefab));
        card.GetComponent<AllyCardController>().sourceMaster = master;
        card.transform.SetParent(hud.transform);
        return card;
    }

    private GameObject Strip(CharacterMaster master)
    {
        var strip = Object.Instantiate(World.Asset(Paths.ScoreboardStrip_prefab));
        strip.GetComponent<ScoreboardStrip>().master = master;
        return strip;
    }

    // The event system's drag: begin on the card, then, unless that cancelled it, drag, drop and end.
    private static void Drag(GameObject card, GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        Time.Simulate(0.1f);
        // pointerDrag starts as the card; a begin-drag handler that refuses can clear it, which
        // the check below reads.
        var data = new PointerEventData(null) { button = button, pointerDrag = card };
        ExecuteEvents.Execute(card, data, ExecuteEvents.beginDragHandler);
        if (!data.pointerDrag)
            return;
        ExecuteEvents.Execute(card, data, ExecuteEvents.dragHandler);
        ExecuteEvents.Execute(target, data, ExecuteEvents.dropHandler);
        ExecuteEvents.Execute(card, data, ExecuteEvents.endDragHandler);
    }

    /// <summary>
    /// SingleOrDefault gives null when there are no minions and throws when there is more than one.
    /// </summary>
    private static CharacterBody Drone(Player owner) => owner.Body.GetMinionBodies().SingleOrDefault();

    [Fact]
    public void DraggingADroneOntoAnotherPlayersStripGivesItToThem()
    {
        var drone = World.Buy(World.Drone, a.Body);
        drone.inventory.GiveItemPermanent(DLC3Content.Items.DroneUpgradeHidden.itemIndex, 1);
        Drag(Card(drone), Strip(b.Master));
        // Unity's bool test is false for a destroyed object, so A's drone master must be gone.
        Assert.False(drone);
        var given = Drone(b);
        Assert.Equal(World.Drone.bodyPrefab.GetComponent<CharacterBody>().bodyIndex, given.bodyIndex);
        // Tags are stripped before comparing; the name is the nameToken that World gives the
        // Gunner Drone def.
        Assert.Equal("A gave Gunner Drone (T2) to B", Regex.Replace(Chat.readOnlyLog.Last(), "<[^>]*>", ""));
    }

    [Fact]
    public void GivenJunkDroneKeepsItsItemDropCooldown()
    {
        var drone = World.Buy(World.Junk, a.Body);
        // The primary fires once, starting its 10 second recharge. The 1 second wait, Drag's 0.1
        // and the 0.1 below make about 1.2 seconds, which is inside the asserted range of 1 to
        // 1.5, so a reset cooldown would fail.
        Time.Simulate(0.1f);
        Assert.True(drone.GetBody().skillLocator.primary.ExecuteIfReady());
        Time.Simulate(1f);
        Drag(Card(drone), Card(b.Master));
        Time.Simulate(0.1f);
        var primary = Drone(b).skillLocator.primary;
        Assert.Equal(0, primary.stock);
        Assert.InRange(primary.rechargeStopwatch, 1f, 1.5f);
    }

    [Fact]
    public void TurretsForeignOrDeadDronesOwnStripAndRightButtonGiveNothing()
    {
        var turret = World.Buy(World.Turret, a.Body);
        var foreign = World.Buy(World.Drone, b.Body);
        var dead = World.Buy(World.Drone, a.Body);
        // Zero health makes this drone dead while its objects stay in the scene.
        dead.GetBody().healthComponent.health = 0f;
        var drone = World.Buy(World.Drone, a.Body);
        // Any give posts a chat line, so an unchanged count means none of the drags below gave
        // anything.
        int chat = Chat.readOnlyLog.Count;
        Drag(Card(turret), Strip(b.Master));
        Drag(Card(foreign), Strip(b.Master));
        Drag(Card(dead), Strip(b.Master));
        Drag(Card(drone), Strip(a.Master));
        Drag(Card(drone), Strip(b.Master), PointerEventData.InputButton.Right);
        Assert.True(turret && foreign && dead && drone);
        Assert.Equal(chat, Chat.readOnlyLog.Count);
    }
}
