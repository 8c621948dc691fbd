// Stand-in for the game's basic types: catalogs of items, equipment and pickups, inventories,
// chat and console, language strings, colours, the game's own assets, and the extensions it adds
// to the network reader and writer. Written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HG
{
    public static class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, T value)
        {
            Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = value;
        }
    }
}

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public enum ItemIndex { None = -1 }

    public enum EquipmentIndex { None = -1 }

    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;

        public PickupIndex(int value) => this.value = value;

        public static readonly PickupIndex none = new PickupIndex(-1);

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    public struct UniquePickup : IEquatable<UniquePickup>
    {
        public PickupIndex pickupIndex;

        public UniquePickup(PickupIndex pickupIndex) => this.pickupIndex = pickupIndex;

        public bool Equals(UniquePickup other) => pickupIndex == other.pickupIndex;
        public override bool Equals(object obj) => obj is UniquePickup other && Equals(other);
        public override int GetHashCode() => pickupIndex.GetHashCode();
    }

    public sealed class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public static class PickupCatalog
    {
        private static PickupDef[] pickupDefs = new PickupDef[0];

        internal static PickupIndex Add(ItemIndex itemIndex, EquipmentIndex equipmentIndex)
        {
            var def = new PickupDef { pickupIndex = new PickupIndex(pickupDefs.Length), itemIndex = itemIndex, equipmentIndex = equipmentIndex };
            HG.ArrayUtils.ArrayAppend(ref pickupDefs, def);
            return def.pickupIndex;
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) =>
            (uint)pickupIndex.value < (uint)pickupDefs.Length ? pickupDefs[pickupIndex.value] : null;

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) =>
            pickupDefs.FirstOrDefault(d => d.itemIndex == itemIndex && itemIndex != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) =>
            pickupDefs.FirstOrDefault(d => d.equipmentIndex == equipmentIndex && equipmentIndex != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
        public ItemTier tier = ItemTier.NoTier;
        public string nameToken, pickupToken, descriptionToken;
    }

    public static class ItemCatalog
    {
        private static ItemDef[] itemDefs = new ItemDef[0];

        /// <summary>Stand-in: what the game's content loading does for each item.</summary>
        public static ItemDef Register(ItemDef itemDef)
        {
            itemDef.itemIndex = (ItemIndex)itemDefs.Length;
            HG.ArrayUtils.ArrayAppend(ref itemDefs, itemDef);
            PickupCatalog.Add(itemDef.itemIndex, EquipmentIndex.None);
            return itemDef;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) =>
            (uint)itemIndex < (uint)itemDefs.Length ? itemDefs[(int)itemIndex] : null;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
    }

    public static class EquipmentCatalog
    {
        private static int count;

        /// <summary>Stand-in: what the game's content loading does for each equipment.</summary>
        public static EquipmentDef Register(EquipmentDef equipmentDef)
        {
            equipmentDef.equipmentIndex = (EquipmentIndex)count++;
            PickupCatalog.Add(ItemIndex.None, equipmentDef.equipmentIndex);
            return equipmentDef;
        }
    }

    public struct EquipmentState
    {
        public readonly EquipmentIndex equipmentIndex;

        public EquipmentState(EquipmentIndex equipmentIndex) => this.equipmentIndex = equipmentIndex;

        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None);
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef TreasureCache = Item("TreasureCache", ItemTier.Tier1);
            public static readonly ItemDef ScrapWhite = Item("ScrapWhite", ItemTier.Tier1);
            public static readonly ItemDef ScrapGreen = Item("ScrapGreen", ItemTier.Tier2);
            public static readonly ItemDef ScrapRed = Item("ScrapRed", ItemTier.Tier3);
            public static readonly ItemDef ScrapYellow = Item("ScrapYellow", ItemTier.Boss);
        }

        internal static ItemDef Item(string name, ItemTier tier)
        {
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = name;
            item.tier = tier;
            item.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            item.pickupToken = "ITEM_" + name.ToUpperInvariant() + "_PICKUP";
            item.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
            return ItemCatalog.Register(item);
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static readonly ItemDef TreasureCacheVoid = RoR2Content.Item("TreasureCacheVoid", ItemTier.Tier1);
        }
    }

    public static class DLC3Content
    {
        public static class Items
        {
            public static readonly ItemDef DroneUpgradeHidden = RoR2Content.Item("DroneUpgradeHidden", ItemTier.NoTier);
        }
    }

    public class Inventory : NetworkBehaviour
    {
        private readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<(uint slot, uint set), EquipmentState> equipment = new Dictionary<(uint, uint), EquipmentState>();

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public uint activeEquipmentSlot, activeEquipmentSet;

        public int GetItemCountPermanent(ItemIndex itemIndex) => itemStacks.TryGetValue(itemIndex, out var count) ? count : 0;

        // No item here is temporary, so the effective count is the permanent one.
        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountPermanent(itemDef.itemIndex) : 0;

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0)
                return;
            if (!itemAcquisitionOrder.Contains(itemIndex))
                itemAcquisitionOrder.Add(itemIndex);
            itemStacks[itemIndex] = GetItemCountPermanent(itemIndex) + count;
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            int left = GetItemCountPermanent(itemIndex) - count;
            if (left > 0)
                itemStacks[itemIndex] = left;
            else
            {
                itemStacks.Remove(itemIndex);
                itemAcquisitionOrder.Remove(itemIndex);
            }
        }

        public void CopyItemsFrom(Inventory other)
        {
            foreach (var item in other.itemAcquisitionOrder)
                GiveItemPermanent(item, other.GetItemCountPermanent(item));
        }

        public void SetEquipment(EquipmentState equipmentState, uint slot, uint set) => equipment[(slot, set)] = equipmentState;

        private EquipmentState GetEquipment(uint slot, uint set) => equipment.TryGetValue((slot, set), out var state) ? state : EquipmentState.empty;

        public int equipmentSlotCount => equipment.Count == 0 ? 1 : (int)equipment.Keys.Max(k => k.slot) + 1;

        public int accessibleEquipmentSetCount => equipment.Count == 0 ? 1 : (int)equipment.Keys.Max(k => k.set) + 1;

        public EquipmentState nextSlotEquipmentState => GetEquipment((activeEquipmentSlot + 1) % (uint)equipmentSlotCount, activeEquipmentSet);

        public EquipmentState nextSetEquipmentState => GetEquipment(activeEquipmentSlot, (activeEquipmentSet + 1) % (uint)accessibleEquipmentSetCount);

        // The other slot's equipment, which a second slot holds.
        public EquipmentState alternateEquipmentState => equipmentSlotCount > 1 ? nextSlotEquipmentState : EquipmentState.empty;

        public void RemoveEquipment(EquipmentIndex equipmentIndex)
        {
            foreach (var key in equipment.Where(p => p.Value.equipmentIndex == equipmentIndex).Select(p => p.Key).ToArray())
                equipment.Remove(key);
        }

        // Nothing here disables equipment, so it is always usable.
        public void SetEquipmentDisabled(bool disabled) { }
    }

    public static class Language
    {
        // The stand-in has no language files, and a token with no string shows as itself.
        public static string GetString(string token) => token;
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { Interactable }

        private static readonly Color32[] colors = { new Color32(235, 232, 122, 255) };

        public static Color32 GetColor(ColorIndex colorIndex) => colors[(int)colorIndex];
    }

    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) =>
            NetworkIdentity.spawned.TryGetValue(networkInstanceId, out var identity) && identity ? identity.gameObject : null;

        public static bool HasEffectiveAuthority(GameObject gameObject) =>
            gameObject && gameObject.GetComponent<NetworkIdentity>() && gameObject.GetComponent<NetworkIdentity>().hasAuthority;

        public static string GenerateColoredString(string str, Color32 color) =>
            $"<color=#{color.r:X2}{color.g:X2}{color.b:X2}>{str}</color>";
    }

    public static class Chat
    {
        private static readonly List<string> log = new List<string>();

        public static ReadOnlyCollection<string> readOnlyLog => log.AsReadOnly();

        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public sealed class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;

            public override string ConstructChatString() => Language.GetString(baseToken);
        }

        public sealed class UserChatMessage : ChatMessageBase
        {
            public GameObject sender;
            public string text;

            public override string ConstructChatString()
            {
                var user = sender ? sender.GetComponent<NetworkUser>() : null;
                return (user ? user.userName : "") + ": " + text;
            }
        }

        public static void AddMessage(string message) => log.Add(message);

        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message.ConstructChatString());
    }

    /// <summary>The game's console: runs a command line as the user who sent it.</summary>
    public sealed class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }

        private void Awake() => instance = this;

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            // The recordSubmit flag is ignored in this stub, while the game's console adds the
            // submitted line to its command history when the flag is set.
            int split = cmd.IndexOf(' ');
            string name = split < 0 ? cmd : cmd.Substring(0, split);
            string args = split < 0 ? "" : cmd.Substring(split + 1).Trim().Trim('"');
            // "say" is the one command the stand-in knows.
            if (name == "say" && sender)
                Chat.SendBroadcastChat(new Chat.UserChatMessage { sender = sender.gameObject, text = args });
        }
    }

    public static class NetworkExtensions
    {
        public static void Write(this NetworkWriter writer, PickupIndex value) => writer.WritePackedUInt32((uint)(value.value + 1));

        public static PickupIndex ReadPickupIndex(this NetworkReader reader) => new PickupIndex((int)reader.ReadPackedUInt32() - 1);

        public static void Write(this NetworkWriter writer, ref UniquePickup value) => writer.Write(value.pickupIndex);

        public static UniquePickup ReadUniquePickup(this NetworkReader reader) => new UniquePickup(reader.ReadPickupIndex());
    }

    // The game's random number generator; nothing here draws from it.
    public sealed class Xoroshiro128Plus
    {
        /// <summary>
        /// The seed is ignored and the generator keeps no state here, unlike the game's generator,
        /// which seeds its internal state from this value.
        /// </summary>
        public Xoroshiro128Plus(ulong seed) { }
    }

    public static class RoR2Application
    {
        public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(0);
    }

    /// <summary>
    /// The game's own assets as Addressables serves them; art the stand-in has no copy of is a
    /// blank placeholder.
    /// </summary>
    internal static class GameAssets
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        internal static Object Load(string key)
        {
            if (!loaded.TryGetValue(key, out var asset))
                loaded[key] = asset = Create(key);
            return asset;
        }

        private static Object Create(string key)
        {
            switch (key)
            {
                case RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC3_Drone_Tech.DroneBall_asset:
                case RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC3_Drone_Tech.Command_asset:
                    var skill = ScriptableObject.CreateInstance<Skills.SkillDef>();
                    skill.icon = new Sprite { name = key };
                    return skill;
                case RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Drones.Turret1_asset:
                    var turret = ScriptableObject.CreateInstance<DroneDef>();
                    turret.name = "Turret1";
                    turret.nameToken = "TURRET1_BODY_NAME";
                    turret.bodyPrefab = BodyPrefab("Turret1Body");
                    turret.masterPrefab = MasterPrefab("Turret1Master", turret.bodyPrefab);
                    turret.droneBrokenSpawnCard = ScriptableObject.CreateInstance<SpawnCard>();
                    return turret;
                case RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_UI.AllyCard_prefab:
                    var card = Prefab("AllyCard");
                    card.AddComponent<UI.AllyCardController>().portraitIconImage = card.AddComponent<UnityEngine.UI.RawImage>();
                    return card;
                case RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_UI.ScoreboardStrip_prefab:
                    var strip = Prefab("ScoreboardStrip");
                    strip.AddComponent<UI.ScoreboardStrip>();
                    return strip;
                case RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Engi.EngiTurretBody_prefab:
                    return BodyPrefab("EngiTurretBody");
                case RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Treebot.ProliferationFlowerTurretBody_prefab:
                    return BodyPrefab("ProliferationFlowerTurretBody");
            }
            // A key with no case above gives null in this stub, whereas Addressables reports a key
            // it cannot find as an error instead of returning an asset.
            return null;
        }

        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }

        // Turrets stand where they are placed.
        private static GameObject BodyPrefab(string name)
        {
            var prefab = Prefab(name);
            prefab.AddComponent<CharacterBody>().moveSpeed = 0f;
            return prefab;
        }

        private static GameObject MasterPrefab(string name, GameObject bodyPrefab)
        {
            var prefab = Prefab(name);
            prefab.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            return prefab;
        }
    }
}

namespace RoR2BepInExPack.GameAssetPathsBetter
{
    public static class RoR2_DLC3_Drone_Tech
    {
        public const string DroneBall_asset = "RoR2/DLC3/Drone Tech/DroneBall.asset";
        public const string Command_asset = "RoR2/DLC3/Drone Tech/Command.asset";
    }

    public static class RoR2_Base_Drones
    {
        public const string Turret1_asset = "RoR2/Base/Drones/Turret1.asset";
    }

    public static class RoR2_Base_UI
    {
        public const string AllyCard_prefab = "RoR2/Base/UI/AllyCard.prefab";
        public const string ScoreboardStrip_prefab = "RoR2/Base/UI/ScoreboardStrip.prefab";
    }

    public static class RoR2_Base_Engi
    {
        public const string EngiTurretBody_prefab = "RoR2/Base/Engi/EngiTurretBody.prefab";
    }

    public static class RoR2_Base_Treebot
    {
        public const string ProliferationFlowerTurretBody_prefab = "RoR2/Base/Treebot/ProliferationFlowerTurretBody.prefab";
    }
}
