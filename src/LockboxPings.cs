/*
 * Rewrites the chat lines a ping indicator posts, so pings on boxes paid for with a key item name
 * the players holding that key. An IL hook inserts a call before each Chat.AddMessage(string) call
 * in RebuildPing, passing the message and the indicator. AddKeyHolders maps the pinged
 * PurchaseInteraction's cost type to a key item and adds the holders' names. The local player's
 * name is wrapped in a color tag.
 */
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.UI;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BriviTo.CoolerMultiplayer
{
    internal static class LockboxPings
    {
        internal static void Init()
        {
            IL.RoR2.UI.PingIndicator.RebuildPing += EditChatLines;
        }

        private static void EditChatLines(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            int patched = 0;
            while (cursor.TryGotoNext(x => x.MatchCall(addMessage)))
            {
                // The line is already on the stack when the cursor reaches the call.
                cursor.Emit(OpCodes.Ldarg_0);
                // The delegate consumes the message and the indicator and leaves the rewritten
                // string where AddMessage expects its argument; Index++ then steps past the call
                // so the loop finds the next one.
                cursor.EmitDelegate<System.Func<string, PingIndicator, string>>(AddKeyHolders);
                cursor.Index++;
                patched++;
            }

            if (patched == 0)
            {
                CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, lockbox pings won't list key holders.");
            }
        }

        private static readonly MethodInfo addMessage = typeof(Chat).GetMethod("AddMessage", new[] { typeof(string) });

        private static string AddKeyHolders(string line, PingIndicator ping)
        {
            ItemDef key = KeyFor(ping.pingTarget);
            if (!key)
            {
                return line;
            }

            string holders = KeyHolders(key);
            if (holders == null)
            {
                return line;
            }

            // Holders go before the last period: "X pinged a box." becomes "X pinged a box (for A,
            // or B)."; with no period they are appended followed by one.
            int period = line.LastIndexOf('.');
            return period >= 0
                ? line.Insert(period, " (for " + holders + ")")
                : line + " (for " + holders + ").";
        }

        private static ItemDef KeyFor(GameObject target)
        {
            if (!target || !target.TryGetComponent(out PurchaseInteraction interaction))
            {
                return null;
            }

            switch (interaction.costType)
            {
                case CostTypeIndex.TreasureCacheItem:
                    return RoR2Content.Items.TreasureCache;
                case CostTypeIndex.TreasureCacheVoidItem:
                    return DLC1Content.Items.TreasureCacheVoid;
            }

            return null;
        }

        private const string NameColor = "<color=#AAE6F0>";

        private static string KeyHolders(ItemDef key)
        {
            LocalUser local = LocalUserManager.GetFirstLocalUser();
            PlayerCharacterMasterController mine = local != null ? local.cachedMasterController : null;

            List<string> names = new List<string>();
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                // Players without the key are skipped; if none remain, null leaves the chat line
                // unchanged.
                if (player.master.inventory.GetItemCountEffective(key) == 0)
                {
                    continue;
                }

                string name = player.GetDisplayName();
                names.Add(player == mine ? NameColor + name + "</color>" : name);
            }

            if (names.Count == 0)
            {
                return null;
            }
            if (names.Count > 1)
            {
                // With several holders the last gets "or ": A, B becomes "A, or B"; a single
                // holder gets no prefix.
                names[names.Count - 1] = "or " + names[names.Count - 1];
            }

            return string.Join(", ", names);
        }
    }
}
