// Stand-in for the game's pickup stations: the picker menu and its prompt, the Wandering Chef
// (slots, recipes, cooking states) and the scrapper (scrapping states), and the orbs that carry
// items to an inventory. Ticked by the engine's fixed update. Written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.MealPrep;
using EntityStates.Scrapper;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    /// <summary>Sits on a menu panel and tells the station when the panel closes.</summary>
    public sealed class OnDestroyCallback : MonoBehaviour { }

    /// <summary>Who is using a station's menu.</summary>
    public sealed class NetworkUIPromptController : NetworkBehaviour
    {
        private CharacterMaster _currentParticipantMaster;

        public Action<NetworkReader> messageFromClientHandler;

        public CharacterMaster currentParticipantMaster
        {
            get => _currentParticipantMaster;
            set => SetParticipantMaster(value);
        }

        public bool inUse => currentParticipantMaster;

        public void SetParticipantMaster(CharacterMaster newParticipantMaster)
        {
            _currentParticipantMaster = newParticipantMaster;
            SetDirtyBit(1u);
        }

        public void SetParticipantMasterFromInteractor(Interactor interactor)
        {
            var body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            SetParticipantMaster(body ? body.master : null);
        }
    }

    [RequireComponent(typeof(NetworkUIPromptController))]
    public class PickupPickerController : NetworkBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public const uint optionsDirtyBit = 1u, availableDirtyBit = 2u;

        public float cutoffDistance = 10f;
        public bool allowRemoteOpInteraction;
        public bool available = true;
        public Option[] options = new Option[0];
        public readonly UnityEvent<Interactor> onServerInteractionBegin = new UnityEvent<Interactor>();
        public readonly UnityEvent<int> onPickupSelected = new UnityEvent<int>();
        public readonly UnityEvent<UniquePickup> onUniquePickupSelected = new UnityEvent<UniquePickup>();

        public NetworkUIPromptController networkUIPromptController => GetComponent<NetworkUIPromptController>();

        public void OnInteractionBegin(Interactor activator)
        {
            onServerInteractionBegin.Invoke(activator);
            networkUIPromptController.SetParticipantMasterFromInteractor(activator);
        }

        public Interactability GetInteractability(Interactor activator)
        {
            if (activator.isRemoteOp && !allowRemoteOpInteraction || !available || networkUIPromptController.inUse)
                return Interactability.Disabled;
            return Interactability.Available;
        }

        // The server closes the menu for a participant who is gone or out of reach.
        private void FixedUpdate()
        {
            var master = networkUIPromptController.currentParticipantMaster;
            if (!NetworkServer.active || !master)
                return;
            var body = master.GetBody();
            if (!body || (body.inputBank.aimOrigin - transform.position).sqrMagnitude > cutoffDistance * cutoffDistance)
                networkUIPromptController.SetParticipantMaster(null);
        }

        public void SubmitChoice(int choiceIndex)
        {
            if ((uint)choiceIndex >= (uint)options.Length || !options[choiceIndex].available)
                return;
            Option option = options[choiceIndex];
            onPickupSelected.Invoke(option.pickup.pickupIndex.value);
            onUniquePickupSelected.Invoke(option.pickup);
        }

        public void OnPanelDestroyed(OnDestroyCallback callback) => networkUIPromptController.SetParticipantMaster(null);

        public void SetAvailable(bool newAvailable)
        {
            available = newAvailable;
            SetDirtyBit(availableDirtyBit);
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            uint bits = initialState ? uint.MaxValue : syncVarDirtyBits;
            writer.WritePackedUInt32(bits);
            if ((bits & optionsDirtyBit) != 0)
            {
                writer.WritePackedUInt32((uint)options.Length);
                for (int i = 0; i < options.Length; i++)
                {
                    writer.Write(ref options[i].pickup);
                    writer.Write(options[i].available);
                }
            }
            if ((bits & availableDirtyBit) != 0)
                writer.Write(available);
            return bits != 0;
        }

        // One option for each item the interactor holds.
        public List<Option> GetGeneratedOptionsFromInteractor(Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var inventory = body ? body.inventory : null;
            var list = new List<Option>();
            if (inventory)
                foreach (var item in inventory.itemAcquisitionOrder)
                    list.Add(new Option { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(item)), available = true });
            return list;
        }

        public void SetOptionsInternal(Option[] newOptions)
        {
            options = newOptions;
            SetDirtyBit(optionsDirtyBit);
        }

        public void SetOptionsFromInteractor(Interactor activator) => SetOptionsInternal(GetGeneratedOptionsFromInteractor(activator).ToArray());
    }

    /// <summary>The chef's menu: its ingredient slots, and the recipe they make.</summary>
    public class CraftingController : PickupPickerController
    {
        public const uint ingredientsDirtyBit = 4u;

        private PickupIndex[] _ingredients;
        private PickupIndex result = PickupIndex.none;
        private int amountToDrop;

        public int ingredientCount = 2;
        public readonly UnityEvent<Interactor, PickupIndex[], PickupIndex, int> OnResultConfirmed = new UnityEvent<Interactor, PickupIndex[], PickupIndex, int>();

        public PickupIndex[] ingredients => _ingredients;

        public CraftableCatalog.RecipeEntry bestFitRecipe { get; private set; }

        private void Awake()
        {
            _ingredients = Enumerable.Repeat(PickupIndex.none, ingredientCount).ToArray();
            onServerInteractionBegin.AddListener(SetOptionsFromInteractor);
            onUniquePickupSelected.AddListener(pickup => SetSlot(Math.Max(0, Array.IndexOf(_ingredients, PickupIndex.none)), pickup.pickupIndex));
            // A confirmed recipe empties the slots for the next order.
            OnResultConfirmed.AddListener((activator, items, reward, count) =>
            {
                for (int i = 0; i < _ingredients.Length; i++)
                    ClearSlot(i);
            });
        }

        public void SetSlot(int index, PickupIndex pickup)
        {
            _ingredients[index] = pickup;
            UpdateSlotAndDirty();
        }

        public void ClearSlot(int index)
        {
            if (!NetworkServer.active)
                return;
            _ingredients[index] = PickupIndex.none;
            UpdateSlotAndDirty();
        }

        // The recipe that the filled slots make, if any.
        private void UpdateSlot()
        {
            bestFitRecipe = Array.IndexOf(_ingredients, PickupIndex.none) >= 0 ? null
                : CraftableCatalog.FindRecipesThatCanAcceptIngredients(_ingredients).FirstOrDefault(r => CraftableCatalog.ValidateRecipe(r, _ingredients));
            result = bestFitRecipe != null ? bestFitRecipe.result : PickupIndex.none;
            amountToDrop = bestFitRecipe != null ? bestFitRecipe.amountToDrop : 0;
        }

        private void UpdateSlotAndDirty()
        {
            UpdateSlot();
            SetDirtyBit(ingredientsDirtyBit);
        }

        public void ConfirmSelection()
        {
            var master = networkUIPromptController.currentParticipantMaster;
            var body = master ? master.GetBody() : null;
            if (bestFitRecipe != null && body)
                OnResultConfirmed.Invoke(body.GetComponent<Interactor>(), (PickupIndex[])_ingredients.Clone(), result, amountToDrop);
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            bool changed = base.OnSerialize(writer, initialState);
            if (!initialState && (syncVarDirtyBits & ingredientsDirtyBit) == 0)
                return changed;
            foreach (var ingredient in _ingredients)
                writer.Write(ingredient);
            return true;
        }
    }

    public static class CraftableCatalog
    {
        public sealed class RecipeEntry
        {
            public PickupIndex[] ingredients;
            public PickupIndex result;
            public int amountToDrop = 1;
            public EntitlementDef requiredEntitlement;
        }

        private static RecipeEntry[] recipes = new RecipeEntry[0];

        /// <summary>Stand-in: what the game's content loading does for each recipe.</summary>
        public static void Register(RecipeEntry recipe) => HG.ArrayUtils.ArrayAppend(ref recipes, recipe);

        // Every given ingredient has a place in the recipe.
        public static RecipeEntry[] FindRecipesThatCanAcceptIngredients(PickupIndex[] ingredients) =>
            recipes.Where(r => Fits(ingredients.Where(i => i != PickupIndex.none), r.ingredients)).ToArray();

        public static void FilterByEntitlement(ref RecipeEntry[] recipes) =>
            recipes = recipes.Where(r => !r.requiredEntitlement || EntitlementManager.OwnsEntitlement(r.requiredEntitlement)).ToArray();

        public static bool ValidateRecipe(RecipeEntry recipe, PickupIndex[] ingredients) =>
            ingredients.Length == recipe.ingredients.Length && Fits(ingredients, recipe.ingredients);

        private static bool Fits(IEnumerable<PickupIndex> given, PickupIndex[] wanted)
        {
            var left = wanted.ToList();
            return given.All(left.Remove);
        }
    }

    /// <summary>The chef's kitchen: takes the ingredients of a confirmed recipe and cooks it.</summary>
    public sealed class MealPrepController : NetworkBehaviour
    {
        public EntityStateMachine esm => GetComponent<EntityStateMachine>();

        public CraftingController craftingController => GetComponent<CraftingController>();

        private void Awake() => craftingController.OnResultConfirmed.AddListener(BeginCookingServer);

        public bool IsAffordable(PickupIndex[] itemsToTake, CharacterBody body)
        {
            var inventory = body ? body.inventory : null;
            return inventory && itemsToTake.GroupBy(p => p).All(g =>
            {
                var def = PickupCatalog.GetPickupDef(g.Key);
                return def != null && inventory.GetItemCountPermanent(def.itemIndex) >= g.Count();
            });
        }

        public void BeginCookingServer(Interactor activator, PickupIndex[] itemsToTake, PickupIndex reward, int count)
        {
            if (!NetworkServer.active)
                return;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!IsAffordable(itemsToTake, body))
                return;
            for (int i = 0; i < itemsToTake.Length; i++)
                body.inventory.RemoveItemPermanent(PickupCatalog.GetPickupDef(itemsToTake[i]).itemIndex, 1);
            esm.SetNextState(new WaitToBeginCooking
            {
                pickupsToTake = new List<PickupIndex>(itemsToTake),
                pickupToDrop = reward,
                amountToDrop = count,
            });
        }

        // The orb that shows an ingredient flying in is only seen: nothing is drawn here.
        public void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, PickupIndex pickupIndex) { }
    }

    /// <summary>The scrapper: takes the chosen item and drops scrap of its tier.</summary>
    [RequireComponent(typeof(PickupPickerController))]
    public sealed class ScrapperController : NetworkBehaviour
    {
        private Interactor interactor;

        /// <summary>The items taken and not yet dropped as scrap.</summary>
        public readonly List<ItemIndex> itemsEaten = new List<ItemIndex>();

        public EntityStateMachine esm => GetComponent<EntityStateMachine>();

        private void Awake()
        {
            var picker = GetComponent<PickupPickerController>();
            picker.onServerInteractionBegin.AddListener(AssignPotentialInteractor);
            picker.onServerInteractionBegin.AddListener(picker.SetOptionsFromInteractor);
            picker.onUniquePickupSelected.AddListener(BeginScrapping);
        }

        public void AssignPotentialInteractor(Interactor potentialInteractor) => interactor = potentialInteractor;

        public void BeginScrapping(UniquePickup pickup)
        {
            if (!NetworkServer.active)
                return;
            CharacterBody body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            // The choice is taken as it comes: the menu offered only what the player holds.
            if (!body || def == null)
                return;
            body.inventory.RemoveItemPermanent(def.itemIndex, 1);
            itemsEaten.Add(def.itemIndex);
            esm.SetNextState(new WaitToBeginScrapping());
        }
    }
}

namespace RoR2.Orbs
{
    public class Orb
    {
        public Vector3 origin;
        public float duration;

        public virtual void OnArrival() { }
    }

    /// <summary>Lands each orb once its travel time has passed.</summary>
    public sealed class OrbManager : MonoBehaviour
    {
        private static OrbManager instance;
        private readonly List<(Orb orb, float arrival)> orbs = new List<(Orb, float)>();

        public static void AddOrb(Orb orb)
        {
            if (!instance)
                instance = new GameObject("OrbManager").AddComponent<OrbManager>();
            instance.orbs.Add((orb, Time.fixedTime + orb.duration));
        }

        private void FixedUpdate()
        {
            foreach (var arrived in orbs.Where(o => o.arrival <= Time.fixedTime).ToArray())
            {
                orbs.Remove(arrived);
                arrived.orb.OnArrival();
            }
        }
    }

    public sealed class ItemTransferOrb : Orb
    {
        public struct DispatchArgs
        {
            public Vector3 origin;
            public Inventory inventoryToGrantTo;
            public ItemIndex itemIndex;
            public int permanentCount;
            public bool isPickup;
            public float travelDuration;
            public Action<ItemTransferOrb> onArrivalBehavior;
        }

        public Inventory inventoryToGrantTo;
        public ItemIndex itemIndex;
        public int permanentCount;
        public Action<ItemTransferOrb> onArrivalBehavior = DefaultOnArrivalBehavior;

        public static ItemTransferOrb DispatchItemTransferOrb(DispatchArgs args)
        {
            var orb = new ItemTransferOrb
            {
                origin = args.origin,
                duration = args.travelDuration,
                inventoryToGrantTo = args.inventoryToGrantTo,
                itemIndex = args.itemIndex,
                permanentCount = args.permanentCount,
                onArrivalBehavior = args.onArrivalBehavior ?? DefaultOnArrivalBehavior,
            };
            OrbManager.AddOrb(orb);
            return orb;
        }

        public static void DefaultOnArrivalBehavior(ItemTransferOrb orb)
        {
            if (orb.inventoryToGrantTo)
                orb.inventoryToGrantTo.GiveItemPermanent(orb.itemIndex, orb.permanentCount);
        }

        public override void OnArrival() => onArrivalBehavior(this);
    }
}

namespace EntityStates.MealPrep
{
    public class MealPrepBaseState : EntityState
    {
        protected MealPrepController mealPrep => GetComponent<MealPrepController>();

        // Declared on this state, where the plug-in hooks it.
        public override void OnEnter() => base.OnEnter();
    }

    public class Idle : MealPrepBaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active)
                mealPrep.craftingController.SetAvailable(true);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class WaitToBeginCooking : MealPrepBaseState
    {
        public static float duration = 0.5f;
        public List<PickupIndex> pickupsToTake;
        public PickupIndex pickupToDrop;
        public int amountToDrop;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!NetworkServer.active)
                return;
            mealPrep.craftingController.SetAvailable(false);
            foreach (var pickup in pickupsToTake)
                mealPrep.CreateItemTakenOrb(transform.position, gameObject, pickup);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= duration)
                outer.SetNextState(new Cooking { pickupToDrop = pickupToDrop, amountToDrop = amountToDrop });
        }
    }

    public class Cooking : MealPrepBaseState
    {
        public static float duration = 2f;
        public PickupIndex pickupToDrop;
        public int amountToDrop;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= duration)
                outer.SetNextState(new CookingToIdle { pickupToDrop = pickupToDrop, amountToDrop = amountToDrop });
        }
    }

    public class CookingToIdle : MealPrepBaseState
    {
        public static float duration = 1f, dropInterval = 0.2f;
        public static float dropUpVelocityStrength = 15f, dropForwardVelocityStrength = 3f;
        public static GameObject muzzleflashEffectPrefab;
        public static string muzzleString = "Muzzle";
        public PickupIndex pickupToDrop;
        public int amountToDrop;
        private int itemsDropped;

        // Declared on this state, where the plug-in hooks it.
        public override void OnEnter() => base.OnEnter();

        // One meal each drop interval, then back to idle.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!NetworkServer.active)
                return;
            if (itemsDropped < amountToDrop && fixedAge >= itemsDropped * dropInterval)
            {
                DropItem();
                itemsDropped++;
            }
            if (itemsDropped >= amountToDrop && fixedAge >= duration)
                outer.SetNextState(new Idle());
        }

        private void DropItem()
        {
            Transform muzzle = transform;
            PickupDropletController.CreatePickupDroplet(pickupToDrop, muzzle.position + Vector3.up,
                Vector3.up * dropUpVelocityStrength + muzzle.forward * dropForwardVelocityStrength);
        }
    }
}

namespace EntityStates.Scrapper
{
    public class ScrapperBaseState : EntityState
    {
        protected ScrapperController scrapperController => GetComponent<ScrapperController>();
    }

    public class WaitToBeginScrapping : ScrapperBaseState
    {
        public static float duration = 0.5f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active)
                GetComponent<PickupPickerController>().SetAvailable(false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= duration)
                outer.SetNextState(new Scrapping());
        }
    }

    public class Scrapping : ScrapperBaseState
    {
        public static float duration = 1f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= duration)
                outer.SetNextState(new ScrappingToIdle());
        }
    }

    public class ScrappingToIdle : ScrapperBaseState
    {
        public static float duration = 1f;
        public bool foundValidScrap;

        public override void OnEnter()
        {
            base.OnEnter();
            foundValidScrap = scrapperController.itemsEaten.Count > 0;
        }

        // Drops one scrap of the matching tier for each item taken, then goes back to idle.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!NetworkServer.active)
                return;
            var eaten = scrapperController.itemsEaten;
            if (eaten.Count > 0)
            {
                var scrap = ScrapFor(ItemCatalog.GetItemDef(eaten[0]).tier);
                eaten.RemoveAt(0);
                if (scrap)
                    PickupDropletController.CreatePickupDroplet(PickupCatalog.FindPickupIndex(scrap.itemIndex), transform.position + Vector3.up, Vector3.up * 15f);
            }
            else if (fixedAge >= duration)
            {
                GetComponent<PickupPickerController>().SetAvailable(true);
                outer.SetNextState(new Idle());
            }
        }

        private static ItemDef ScrapFor(ItemTier tier) => tier switch
        {
            ItemTier.Tier1 => RoR2Content.Items.ScrapWhite,
            ItemTier.Tier2 => RoR2Content.Items.ScrapGreen,
            ItemTier.Tier3 => RoR2Content.Items.ScrapRed,
            ItemTier.Boss => RoR2Content.Items.ScrapYellow,
            _ => null,
        };
    }
}
