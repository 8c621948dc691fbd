// Stand-in for the game's HUD pieces the plug-in reaches (ally cards, scoreboard strips, item
// icons and their tooltips, pings) and for the arena triggers of its scenes. Nothing is drawn:
// the UI holds what it would show. Written from what the plug-in calls.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2.UI
{
    public sealed class HUD : MonoBehaviour
    {
        public LocalUser localUserViewer;
        public GameObject mainContainer;

        public CharacterMaster targetMaster => localUserViewer?.cachedMaster;
    }

    public sealed class AllyCardController : MonoBehaviour
    {
        public RawImage portraitIconImage;
        public CharacterMaster sourceMaster;
    }

    public sealed class ScoreboardStrip : MonoBehaviour
    {
        public CharacterMaster master;
    }

    /// <summary>The list of ally cards on the HUD.</summary>
    public sealed class AllyCardManager : MonoBehaviour
    {
        private readonly List<AllyCardController> cards = new List<AllyCardController>();

        public RectTransform rectTransform => transform as RectTransform;

        // One card made from the ally card prefab for each ally master.
        public void BuildFromCharacterData(object characterDataSet)
        {
            var masters = ((IEnumerable<CharacterMaster>)characterDataSet).ToList();
            foreach (var card in cards.Where(c => !masters.Contains(c.sourceMaster)).ToArray())
            {
                cards.Remove(card);
                Object.Destroy(card.gameObject);
            }
            foreach (var master in masters.Where(m => !cards.Any(c => c.sourceMaster == m)))
            {
                var prefab = Addressables.LoadAssetAsync<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_UI.AllyCard_prefab).Result;
                var card = Object.Instantiate(prefab).GetComponent<AllyCardController>();
                card.transform.SetParent(transform, false);
                card.sourceMaster = master;
                cards.Add(card);
            }
        }
    }

    public sealed class TooltipProvider : MonoBehaviour
    {
        public string bodyToken, overrideBodyText;

        public string bodyText => overrideBodyText ?? Language.GetString(bodyToken);
    }

    /// <summary>The image of an item icon, loaded as the icon is shown.</summary>
    public sealed class AsyncRawImage
    {
        public RawImage renderer;
    }

    /// <summary>An item's icon; its image is on a child object.</summary>
    public sealed class ItemIcon : MonoBehaviour
    {
        public struct SetItemIndexArgs
        {
            public ItemIndex itemIndex;
        }

        public ItemIndex itemIndex = ItemIndex.None;
        public TooltipProvider tooltipProvider;
        public AsyncRawImage asyncRawImage;

        private void Awake()
        {
            var image = new GameObject("Image").AddComponent<RawImage>();
            image.transform.SetParent(transform, false);
            asyncRawImage = new AsyncRawImage { renderer = image };
            tooltipProvider = GetComponent<TooltipProvider>() ?? gameObject.AddComponent<TooltipProvider>();
        }

        public void SetItemIndex(SetItemIndexArgs args)
        {
            itemIndex = args.itemIndex;
            var item = ItemCatalog.GetItemDef(itemIndex);
            asyncRawImage.renderer.texture = new Texture { name = item ? item.name : "" };
            if (tooltipProvider)
            {
                tooltipProvider.bodyToken = item ? item.descriptionToken : null;
                tooltipProvider.overrideBodyText = null;
            }
        }
    }

    public sealed class PingIndicator : MonoBehaviour
    {
        public GameObject pingOwner;
        public GameObject pingTarget;

        // Says in chat who pinged what.
        public void RebuildPing()
        {
            var owner = pingOwner ? pingOwner.GetComponent<CharacterMaster>() : null;
            string ownerName = owner && owner.playerCharacterMasterController ? owner.playerCharacterMasterController.GetDisplayName() : "";
            Chat.AddMessage(string.Format("{0} pinged {1}.", ownerName, pingTarget ? pingTarget.name : "the ground"));
        }
    }
}

namespace RoR2
{
    /// <summary>Fires its event once every candidate body is inside.</summary>
    public sealed class MultiBodyTrigger : MonoBehaviour
    {
        public bool playerControlledOnly = true;
        public float radius = 20f;
        public readonly UnityEvent onAllQualifyingBodiesEnter = new UnityEvent();
        public List<CharacterBody> encounteredBodies = new List<CharacterBody>();
        public bool allCandidatesPreviouslyTriggering;

        private IEnumerable<CharacterBody> Candidates() => CharacterBody.readOnlyInstancesList
            .Where(b => b.healthComponent.alive && (!playerControlledOnly || b.isPlayerControlled));

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;
            var candidates = Candidates().ToList();
            SetEncounteredBodies(candidates.Where(b => (b.footPosition - transform.position).sqrMagnitude <= radius * radius).ToList(), candidates.Count);
        }

        public void SetEncounteredBodies(List<CharacterBody> newEncounteredBodies, int candidateCount)
        {
            encounteredBodies = newEncounteredBodies;
            bool all = newEncounteredBodies.Count > 0 && newEncounteredBodies.Count >= candidateCount;
            if (all && !allCandidatesPreviouslyTriggering)
                onAllQualifyingBodiesEnter.Invoke();
            allCandidatesPreviouslyTriggering = all;
        }

        // Sealing the arena: a candidate outside dies a void death.
        public void KillAllOutsideWithVoidDeath()
        {
            foreach (var body in Candidates().Where(b => !encounteredBodies.Contains(b)).ToArray())
                body.healthComponent.health = 0f;
        }
    }

    /// <summary>Starts once every living player is inside.</summary>
    public sealed class AllPlayersTrigger : MonoBehaviour
    {
        public float radius = 20f;
        public readonly UnityEvent onTriggerStart = new UnityEvent();
        private bool triggered;

        private void FixedUpdate()
        {
            if (!NetworkServer.active || triggered || !Run.instance)
                return;
            int inside = 0;
            var players = PlayerCharacterMasterController.instances;
            for (int i = 0; i < players.Count; i++)
            {
                CharacterBody body = players[i].master ? players[i].master.GetBody() : null;
                if (body && body.healthComponent.alive && (body.footPosition - transform.position).sqrMagnitude <= radius * radius)
                    inside++;
            }
            if (inside >= Run.instance.livingPlayerCount && inside > 0)
            {
                triggered = true;
                onTriggerStart.Invoke();
            }
        }
    }
}
