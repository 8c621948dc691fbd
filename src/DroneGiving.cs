/*
 * Lets a player give one of their own drones to another player by dragging the drone's ally card
 * portrait onto another player's scoreboard strip or ally card. Init adds drag and drop components
 * to the loaded UI prefabs and loads the gunner turret def, which cannot be given. The drop calls
 * RequestGive, which checks CanGive and CanReceive locally and sends a GiveRequest. The server
 * checks both again and runs Give. Give summons a copy of the drone at the target, carries over
 * cooldown and upgrade tiers, destroys the original and broadcasts a chat line.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using RoR2BepInExPack.GameAssetPathsBetter;
using static R2API.Networking.NetworkingAPI;
using Object = UnityEngine.Object;

namespace BriviTo.CoolerMultiplayer;

internal static class DroneGiving
{
    /// <summary>
    /// Opening color tags. The chat text closes each one with &lt;/color&gt;.
    /// </summary>
    private const string MessageColor = "<color=#96EBAA>";
    private const string NameColor = "<color=#AAE6F0>";
    /// <summary>
    /// Assigned when the asynchronous load completes, and compared against in CanGive.
    /// </summary>
    private static DroneDef gunnerTurret;

    internal static void Init()
    {
        RegisterMessageType<GiveRequest>();
        // After the original builds the ally cards, the hook marks the manager's layout for
        // rebuild.
        On.RoR2.UI.AllyCardManager.BuildFromCharacterData += RelayoutAllyCards;
        Addressables.LoadAssetAsync<DroneDef>(RoR2_Base_Drones.Turret1_asset).Completed += handle =>
            gunnerTurret = handle.Result;
        Addressables.LoadAssetAsync<GameObject>(RoR2_Base_UI.AllyCard_prefab).Completed += handle =>
            AddDragSource(handle.Result);
        Addressables.LoadAssetAsync<GameObject>(RoR2_Base_UI.ScoreboardStrip_prefab).Completed += handle =>
            AddDropTarget(handle.Result);
    }

    private static void RelayoutAllyCards(On.RoR2.UI.AllyCardManager.orig_BuildFromCharacterData orig,
        AllyCardManager self, object characterDataSet)
    {
        orig(self, characterDataSet);
        LayoutRebuilder.MarkLayoutForRebuild(self.rectTransform);
    }

    /// <summary>
    /// The portrait is made a raycast target so pointer events reach the card. Each ally card
    /// becomes both a drag source and a drop target.
    /// </summary>
    private static void AddDragSource(GameObject card)
    {
        card.GetComponent<AllyCardController>().portraitIconImage.raycastTarget = true;
        card.AddComponent<DroneDragSource>();
        card.AddComponent<DroneDropTarget>();
    }

    private static void AddDropTarget(GameObject strip)
    {
        strip.AddComponent<DroneDropTarget>();
    }

    /// <summary>
    /// The drone must have a live body and belong to the giver, who must be a player. Its drone def
    /// must have a broken-drone spawn card and must not be the gunner turret. Used both on the
    /// client before sending and on the server on receipt.
    /// </summary>
    internal static bool CanGive(CharacterMaster drone, CharacterMaster giver)
    {
        var body = drone ? drone.GetBody() : null;
        if (!body || !body.healthComponent.alive || !giver || !giver.playerCharacterMasterController ||
            drone.minionOwnership.ownerMaster != giver) return false;
        var def = DroneDefOf(body);
        return def && def.droneBrokenSpawnCard && def != gunnerTurret;
    }

    /// <summary>
    /// Maps the body index to a drone index and then to a def. The def can be null for bodies that
    /// are not drones.
    /// </summary>
    private static DroneDef DroneDefOf(CharacterBody body) =>
        DroneCatalog.GetDroneDef(DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex));

    /// <summary>
    /// The target must be a player with a live body and must not be the giver.
    /// </summary>
    private static bool CanReceive(CharacterMaster target, CharacterMaster giver)
    {
        var body = target ? target.GetBody() : null;
        return body && body.healthComponent.alive && target != giver &&
            target.playerCharacterMasterController;
    }

    internal static void RequestGive(CharacterMaster drone, CharacterMaster giver,
        CharacterMaster target)
    {
        if (CanGive(drone, giver) && CanReceive(target, giver))
            new GiveRequest(drone.netId, giver.netId, target.netId).Send(NetworkDestination.Server);
    }

    /// <summary>
    /// Server side. The copy is summoned from the same master prefab at a safe spot near the
    /// target's feet, or at the feet themselves if none is found. It copies the original's
    /// inventory, and the target becomes its summoner.
    /// </summary>
    private static void Give(CharacterMaster drone, CharacterMaster giver,
        CharacterMaster target)
    {
        var droneBody = drone.GetBody();
        var targetBody = target.GetBody();
        var def = DroneDefOf(droneBody);
        // Displayed tier is the effective hidden upgrade count plus one, so 2 upgrades shows as
        // T3.
        var tier = drone.inventory.GetItemCountEffective(DLC3Content.Items.DroneUpgradeHidden) + 1;
        var summon = new MasterSummon()
        {
            masterPrefab = MasterCatalog.GetMasterPrefab(drone.masterIndex),
            position = TeleportHelper.FindSafeTeleportDestination(
                targetBody.footPosition, droneBody, RoR2Application.rng) ?? targetBody.footPosition,
            rotation = targetBody.transform.rotation,
            summonerBodyObject = targetBody.gameObject,
            ignoreTeamMemberLimit = true,
            useAmbientLevel = true,
            inventoryToCopy = drone.inventory
        };
        var newDrone = summon.Perform();
        // If the summon fails, the original drone is left untouched.
        if (!newDrone) return;
        JunkDrones.SaveCooldown(droneBody, newDrone);
        var hidden = DLC3Content.Items.DroneUpgradeHidden.itemIndex;
        // Any permanent tiers the copy has fewer of are given back. If the original has 3 and the
        // copy 1, 2 are added.
        var lostTiers = drone.inventory.GetItemCountPermanent(hidden) -
            newDrone.inventory.GetItemCountPermanent(hidden);
        if (lostTiers > 0) newDrone.inventory.GiveItemPermanent(hidden, lostTiers);

        BodyTeleport.SpawnEffect(droneBody, droneBody.corePosition);
        // The body is destroyed first, then the master object is destroyed across the network.
        drone.DestroyBody();
        NetworkServer.Destroy(drone.gameObject);
        var newBody = newDrone.GetBody();
        if (newBody) BodyTeleport.SpawnEffect(newBody, newBody.corePosition);
        // The tier suffix appears only above tier 1, and the name takes the drone def's color.
        var droneName = Util.GenerateColoredString(
            Language.GetString(def.nameToken) + (tier > 1 ? $" (T{tier})" : ""),
            ColorCatalog.GetColor(def.color));
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage
        {
            baseToken = MessageColor + PlayerName(giver) + " gave " + droneName +
                " to </color>" + PlayerName(target)
        });
    }

    private static string PlayerName(CharacterMaster master) =>
        NameColor + master.playerCharacterMasterController.GetDisplayName() + "</color>";

    /// <summary>
    /// The three ids are written and read in the same order: drone, giver, target.
    /// </summary>
    private sealed class GiveRequest : INetMessage
    {
        private NetworkInstanceId drone;
        private NetworkInstanceId giver;
        private NetworkInstanceId target;
        public GiveRequest() { }
        public GiveRequest(NetworkInstanceId drone, NetworkInstanceId giver,
            NetworkInstanceId target)
        {
            this.drone = drone;
            this.giver = giver;
            this.target = target;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(drone);
            writer.Write(giver);
            writer.Write(target);
        }

        public void Deserialize(NetworkReader reader)
        {
            drone = reader.ReadNetworkId();
            giver = reader.ReadNetworkId();
            target = reader.ReadNetworkId();
        }

        /// <summary>
        /// Runs on the server and resolves each id again. Give runs only if both checks still pass.
        /// </summary>
        public void OnReceived()
        {
            var droneMaster = NetworkLookup.Find<CharacterMaster>(drone);
            var giverMaster = NetworkLookup.Find<CharacterMaster>(giver);
            var targetMaster = NetworkLookup.Find<CharacterMaster>(target);
            if (CanGive(droneMaster, giverMaster) && CanReceive(targetMaster, giverMaster))
                Give(droneMaster, giverMaster, targetMaster);
        }
    }
}

/// <summary>
/// Starts a drag only with the left button and only for a drone the local player can give. It then
/// shows a translucent copy of the portrait under the HUD that follows the pointer. Drone and Giver
/// are captured at drag start and read by the drop target.
/// </summary>
internal sealed class DroneDragSource : MonoBehaviour, IBeginDragHandler, IDragHandler,
    IEndDragHandler
{
    private AllyCardController card;
    private HUD hud;
    private RectTransform ghost;

    internal CharacterMaster Drone { get; private set; }
    internal CharacterMaster Giver { get; private set; }

    private void Awake() => card = GetComponent<AllyCardController>();

    /// <summary>
    /// A nested canvas with override sorting draws one order above the root canvas, and it needs
    /// its own GraphicRaycaster to receive pointer events.
    /// </summary>
    private void Start()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = canvas.rootCanvas.sortingOrder + 1;
        gameObject.AddComponent<GraphicRaycaster>();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        hud = GetComponentInParent<HUD>();
        Drone = card.sourceMaster;
        Giver = hud ? hud.localUserViewer.cachedMaster : null;
        if (eventData.button != PointerEventData.InputButton.Left ||
            !DroneGiving.CanGive(Drone, Giver))
        {
            // Clearing pointerDrag cancels the gesture, so no drag, end-drag or drop follows.
            eventData.pointerDrag = null;
            return;
        }

        var image = new GameObject("DroneDragGhost").AddComponent<RawImage>();
        image.texture = card.portraitIconImage.texture;
        image.color = new Color(1f, 1f, 1f, 0.6f);
        image.raycastTarget = false;
        ghost = image.rectTransform;
        // Parented to the HUD main container and moved last so it draws above its siblings. It is
        // sized to match the card portrait.
        ghost.SetParent(hud.mainContainer.transform, false);
        ghost.SetAsLastSibling();
        ghost.sizeDelta = card.portraitIconImage.rectTransform.rect.size;
        // Positions the ghost under the pointer straight away instead of waiting for the first
        // drag event.
        OnDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        // Converts the screen position to a world point on the parent's plane. The ghost stays in
        // place if the conversion fails.
        if (ghost && RectTransformUtility.ScreenPointToWorldPointInRectangle(
            (RectTransform)ghost.parent, eventData.position,
            eventData.pressEventCamera, out var worldPoint))
        {
            ghost.position = worldPoint;
        }
    }

    public void OnEndDrag(PointerEventData eventData) => DestroyGhost();

    /// <summary>
    /// Removes the ghost even if the card is disabled in the middle of a drag.
    /// </summary>
    private void OnDisable() => DestroyGhost();

    private void DestroyGhost()
    {
        if (ghost) Object.Destroy(ghost.gameObject);
    }
}

/// <summary>
/// The drop target is the strip's master on a scoreboard strip, or the card's source master on an
/// ally card.
/// </summary>
internal sealed class DroneDropTarget : MonoBehaviour, IDropHandler
{
    private ScoreboardStrip strip;
    private AllyCardController card;

    private void Awake()
    {
        strip = GetComponent<ScoreboardStrip>();
        card = GetComponent<AllyCardController>();
    }

    public void OnDrop(PointerEventData eventData)
    {
        // Drops from anything other than a drone drag are ignored.
        var drag = eventData.pointerDrag ? eventData.pointerDrag.GetComponent<DroneDragSource>() : null;
        if (!drag) return;

        DroneGiving.RequestGive(drag.Drone, drag.Giver,
            strip ? strip.master : card.sourceMaster);
    }
}
