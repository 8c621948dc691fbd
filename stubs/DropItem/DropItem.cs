// Stand-in for the DropItem plug-in (items given between players, a user's inventory lock, item
// dragging) and its addition (its own pickup replacement). Written from what DropItemCompat hooks.
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Dropitem
{
    [BepInPlugin("modauthor.dropitem", "DropItem", "1.0.0")]
    public sealed class DropItemPlugin : BaseUnityPlugin { }

    public static class Users
    {
        /// <summary>The users who have locked their inventory.</summary>
        public static readonly HashSet<NetworkInstanceId> lockedUserIds = new HashSet<NetworkInstanceId>();
    }

    public static class Give
    {
        // Gives the item to the user, unless they have locked their inventory.
        public static bool Give_Item(NetworkUser user, ItemIndex itemIndex)
        {
            if (Users.lockedUserIds.Contains(user.netId))
                return false;
            user.master.inventory.GiveItemPermanent(itemIndex, 1);
            return true;
        }
    }

    /// <summary>Sits on an item icon; dragging it shows the item under the pointer.</summary>
    public sealed class DragItem : MonoBehaviour, IBeginDragHandler
    {
        public RawImage dragIcon;

        public void OnBeginDrag(PointerEventData eventData)
        {
            RawImage image = GetComponent<RawImage>();
            dragIcon = new GameObject("DragIcon").AddComponent<RawImage>();
            dragIcon.texture = image ? image.texture : null;
        }
    }
}

namespace DropItemAddition
{
    [BepInPlugin("addonauthor.dropItemAddition", "DropItemAddition", "1.0.0")]
    [BepInDependency("modauthor.dropitem")]
    public sealed class DropItemAdditionPlugin : BaseUnityPlugin { }

    public static class DI
    {
        public static bool Users_IsLocked(NetworkUser user) => Dropitem.Users.lockedUserIds.Contains(user.netId);
    }

    public static class DropReplacement
    {
        // Gives a picked-up item to the user, unless they have locked their inventory.
        public static bool GiveItem(NetworkUser user, ItemIndex itemIndex)
        {
            if (DI.Users_IsLocked(user))
                return false;
            user.master.inventory.GiveItemPermanent(itemIndex, 1);
            return true;
        }
    }
}
