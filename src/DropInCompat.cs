/*
 * When a local player's network user starts during an active run, waits one second and, if that
 * user still has no character master, submits a chat command asking for the survivor list. Loaded
 * checks the plugin registry for the GUID.
 */
using BepInEx.Bootstrap;
using RoR2;
using System.Collections;
using UnityEngine;

namespace BriviTo.CoolerMultiplayer
{
    internal static class DropInCompat
    {
        internal const string PluginGuid = "com.niwith.DropInMultiplayer";

        internal static bool Loaded => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        internal static void Init()
        {
            NetworkUser.onPostNetworkUserStart += OnUserStart;
        }

        private static void OnUserStart(NetworkUser user)
        {
            if (user.isLocalPlayer && Run.instance)
            {
                user.StartCoroutine(ListSurvivors(user));
            }
        }

        private static IEnumerator ListSurvivors(NetworkUser user)
        {
            // The delay gives the master time to be assigned before the check below.
            yield return new WaitForSeconds(1f);

            if (Run.instance && !user.master)
            {
                Console.instance.SubmitCmd(user, "say \"/list_survivors\"", false);
            }
        }
    }
}
