/*
 * Tests a cooking station built from CraftingController, MealPrepController and an
 * EntityStateMachine that starts in Idle. The recipes are registered once for the whole class;
 * each test gets a fresh station. Order drives a player through the menu. The tests check that
 * ingredients leave the inventory on confirm and that item meals arrive in the orderer's inventory
 * after cooking. They also check that equipment meals drop at the orderer, that a second player
 * can join a cook under way, and that invalid orders take nothing.
 */
using System.Linq;
using Idle = EntityStates.MealPrep.Idle;
using SerializableEntityStateType = EntityStates.SerializableEntityStateType;
using EntityStates.MealPrep;
using RoR2;
using UnityEngine;
using Xunit;

public class ChefTests : GameTest
{
    /// <summary>
    /// Dlc is granted in the static constructor and Unowned never is, so recipes tied to Unowned
    /// must not cook.
    /// </summary>
    private static readonly ItemDef Egg = World.Item("Egg"), Flour = World.Item("Flour"), Cake = World.Item("Cake");
    private static readonly EquipmentDef Sandwich = EquipmentCatalog.Register(new EquipmentDef { name = "Sandwich" });
    private static readonly EntitlementDef Dlc = new EntitlementDef(), Unowned = new EntitlementDef();

    /// <summary>
    /// Cake comes from Egg and Flour, and Sandwich from Egg and Egg, both needing Dlc. A second
    /// Cake recipe from Flour and Flour needs Unowned.
    /// </summary>
    static ChefTests()
    {
        Recipe(Dlc, PickupCatalog.FindPickupIndex(Cake.itemIndex), Egg, Flour);
        Recipe(Dlc, PickupCatalog.FindPickupIndex(Sandwich.equipmentIndex), Egg, Egg);
        Recipe(Unowned, PickupCatalog.FindPickupIndex(Cake.itemIndex), Flour, Flour);
        EntitlementManager.GrantEntitlement(Dlc);
    }

    private static void Recipe(EntitlementDef entitlement, PickupIndex result, params ItemDef[] ingredients) =>
        CraftableCatalog.Register(new CraftableCatalog.RecipeEntry
        {
            ingredients = ingredients.Select(i => PickupCatalog.FindPickupIndex(i.itemIndex)).ToArray(),
            result = result,
            requiredEntitlement = entitlement,
        });

    private readonly CraftingController chef;

    /// <summary>
    /// Both the initial and the main state are Idle, the state the last test expects after failed
    /// orders.
    /// </summary>
    public ChefTests()
    {
        var station = new GameObject("Chef");
        chef = station.AddComponent<CraftingController>();
        station.AddComponent<MealPrepController>();
        var machine = station.AddComponent<EntityStateMachine>();
        machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
        Time.Simulate(0.1f);
    }

    private EntityStateMachine Machine => chef.GetComponent<EntityStateMachine>();

    /// <summary>
    /// Every player stands at x 2. Repeating an item gives one more of it, so Cook("A", Flour,
    /// Flour) gives two Flour.
    /// </summary>
    private static Player Cook(string name, params ItemDef[] items)
    {
        var player = World.Player(name, new Vector3(2f, 0f, 0f));
        foreach (var item in items)
            player.Inventory.GiveItemPermanent(item.itemIndex, 1);
        return player;
    }

    // The player uses the chef, picks the chosen options into the slots, confirms and closes the menu.
    private void Order(Player player, params int[] choices)
    {
        player.Interactor.AttemptInteraction(chef.gameObject);
        foreach (var choice in choices)
            chef.SubmitChoice(choice);
        chef.ConfirmSelection();
        chef.OnPanelDestroyed(null);
    }

    /// <summary>
    /// Counts the pickup droplets of that kind lying in the world.
    /// </summary>
    private static int Droplets(PickupIndex pickup) =>
        Object.FindObjectsOfType<GenericPickupController>().Count(d => d.pickup.pickupIndex == pickup);

    /// <summary>
    /// The ingredients must be gone right after confirming, and after 6 s the Cake must be in A's
    /// inventory rather than on the ground.
    /// </summary>
    [Fact]
    public void MealGoesToTheInventoryOfWhoeverOrderedIt()
    {
        var a = Cook("A", Egg, Flour);
        Order(a, 0, 1);
        Assert.Equal(0, a.Inventory.GetItemCountPermanent(Egg.itemIndex) + a.Inventory.GetItemCountPermanent(Flour.itemIndex));
        Time.Simulate(6f);
        Assert.Equal(1, a.Inventory.GetItemCountPermanent(Cake.itemIndex));
        Assert.Equal(0, Droplets(PickupCatalog.FindPickupIndex(Cake.itemIndex)));
    }

    /// <summary>
    /// B orders while the machine is in Cooking. The same Cooking instance must still run
    /// afterwards, so B's order joins it instead of restarting it. B's Egg is taken at once, and
    /// each player ends with one Cake.
    /// </summary>
    [Fact]
    public void SecondPlayerJoinsTheCookUnderWayAndEachGetsTheirOwnMeal()
    {
        var a = Cook("A", Egg, Flour);
        var b = Cook("B", Egg, Flour);
        Order(a, 0, 1);
        Time.Simulate(1f);
        var cooking = Machine.state;
        Assert.IsType<Cooking>(cooking);
        b.Interactor.AttemptInteraction(chef.gameObject);
        chef.ClearAllDirtyBits();
        chef.SubmitChoice(0);
        chef.SubmitChoice(1);
        // Slot picks stay with the picking player: they are not sent to the others.
        Assert.Equal(0u, chef.syncVarDirtyBits & CraftingController.ingredientsDirtyBit);
        chef.ConfirmSelection();
        Time.Simulate(0.1f);
        Assert.Same(cooking, Machine.state);
        Assert.Equal(0, b.Inventory.GetItemCountPermanent(Egg.itemIndex));
        Time.Simulate(6f);
        Assert.Equal(1, a.Inventory.GetItemCountPermanent(Cake.itemIndex));
        Assert.Equal(1, b.Inventory.GetItemCountPermanent(Cake.itemIndex));
    }

    /// <summary>
    /// An equipment meal is expected as a droplet one unit above the orderer's core position.
    /// </summary>
    [Fact]
    public void EquipmentMealLandsAtTheOrderersFeet()
    {
        var a = Cook("A", Egg, Egg);
        Order(a, 0, 0);
        Time.Simulate(6f);
        var sandwich = PickupCatalog.FindPickupIndex(Sandwich.equipmentIndex);
        var droplet = Object.FindObjectsOfType<GenericPickupController>().Single(d => d.pickup.pickupIndex == sandwich);
        Assert.Equal(a.Body.corePosition + Vector3.up, droplet.transform.position);
    }

    /// <summary>
    /// A holds Egg, Flour×2 and Cake, so option 0 is Egg, 1 is Flour and 2 is Cake. The three
    /// orders are Egg with an empty slot, Egg with Cake, and Flour with Flour. After 6 s the
    /// machine must be in Idle, with counts 1, 2 and 1 unchanged.
    /// </summary>
    [Fact]
    public void OrderWithAnEmptySlotOrNoRecipeCooksNothingAndTakesNothing()
    {
        var a = Cook("A", Egg, Flour, Flour, Cake);
        Order(a, 0);
        chef.ClearSlot(0);
        // Egg and Cake is no recipe; Flour and Flour is one of content the player doesn't own.
        Order(a, 0, 2);
        chef.ClearSlot(0);
        chef.ClearSlot(1);
        Order(a, 1, 1);
        Time.Simulate(6f);
        Assert.IsType<Idle>(Machine.state);
        Assert.Equal(new[] { 1, 2, 1 }, new[] { Egg, Flour, Cake }.Select(i => a.Inventory.GetItemCountPermanent(i.itemIndex)));
    }
}
