/*
 * Tests a scrapper station built from a picker, a scrapper controller and a state machine. Holder
 * puts a player 2 units away with one syringe, Pick opens the menu and submits choice 0, and Scrap
 * counts the white scrap pickups lying in the scene.
 */
using System.Linq;
using EntityStates.Scrapper;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class ScrapperTests : GameTest
{
    private static readonly ItemDef Syringe = World.Item("Syringe");
    private readonly PickupPickerController scrapper;

    public ScrapperTests()
    {
        var station = new GameObject("Scrapper");
        scrapper = station.AddComponent<PickupPickerController>();
        station.AddComponent<ScrapperController>();
        station.AddComponent<EntityStateMachine>();
        // The station runs for 0.1 simulated seconds before any test touches it.
        Time.Simulate(0.1f);
    }

    private static Player Holder(string name)
    {
        var player = World.Player(name, new Vector3(2f, 0f, 0f));
        player.Inventory.GiveItemPermanent(Syringe.itemIndex, 1);
        return player;
    }

    private void Pick(Player player)
    {
        player.Interactor.AttemptInteraction(scrapper.gameObject);
        scrapper.SubmitChoice(0);
    }

    /// <summary>
    /// Each finished scrap of one Tier1 item adds one pickup to this count.
    /// </summary>
    private static int Scrap() => Object.FindObjectsOfType<GenericPickupController>()
        .Count(d => d.pickup.pickupIndex == PickupCatalog.FindPickupIndex(RoR2Content.Items.ScrapWhite.itemIndex));

    [Fact]
    public void ChoiceIsScrappedOnTheServer()
    {
        var a = Holder("A");
        Pick(a);
        // The syringe leaves the inventory on submit, while the scrap appears only after 3 more
        // seconds.
        Assert.Equal(0, a.Inventory.GetItemCountPermanent(Syringe.itemIndex));
        Time.Simulate(3f);
        Assert.Equal(1, Scrap());
    }

    [Fact]
    public void SecondPlayerDoesNotRestartTheRunningScrap()
    {
        var a = Holder("A");
        var b = Holder("B");
        Pick(a);
        Time.Simulate(0.7f);
        var scrapping = scrapper.GetComponent<EntityStateMachine>().state;
        Assert.IsType<Scrapping>(scrapping);
        Pick(b);
        Time.Simulate(0.1f);
        // B's pick must leave the running Scrapping state object in place yet still take B's
        // syringe, and both scraps land, 2 in all.
        Assert.Same(scrapping, scrapper.GetComponent<EntityStateMachine>().state);
        Assert.Equal(0, b.Inventory.GetItemCountPermanent(Syringe.itemIndex));
        Time.Simulate(3f);
        Assert.Equal(2, Scrap());
    }

    [Fact]
    public void RequestForAnItemNotHeldOrFromOutOfReachTakesNothing()
    {
        var a = Holder("A");
        a.Interactor.AttemptInteraction(scrapper.gameObject);
        // A's choice comes after the syringe is gone, and B's comes after moving 30 units away, so
        // neither takes anything.
        a.Inventory.RemoveItemPermanent(Syringe.itemIndex);
        scrapper.SubmitChoice(0);
        var b = Holder("B");
        b.Interactor.AttemptInteraction(scrapper.gameObject);
        b.Body.transform.position = new Vector3(30f, 0f, 0f);
        scrapper.SubmitChoice(0);
        Time.Simulate(3f);
        Assert.Equal(1, b.Inventory.GetItemCountPermanent(Syringe.itemIndex));
        Assert.Equal(0, Scrap());
    }

    [Fact]
    public void WalkingOutOfReachClosesTheMenuOnTheClient()
    {
        var a = Holder("A");
        a.Interactor.AttemptInteraction(scrapper.gameObject);
        Assert.Equal(a.Master, scrapper.networkUIPromptController.currentParticipantMaster);
        // With the server off, the check runs as a client: moving away must clear the prompt's
        // participant.
        NetworkServer.active = false;
        a.Body.transform.position = new Vector3(30f, 0f, 0f);
        Time.Simulate(0.1f);
        Assert.False(scrapper.networkUIPromptController.currentParticipantMaster);
    }
}
