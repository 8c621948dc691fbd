using BepInEx.Bootstrap;
using RoR2;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace BriviTo.CoolerMultiplayer
{
    internal static class QuickRestartCompat
    {
        internal const string PluginGuid = "com.IkalaGaming.QuickRestart";

        // Past this the restart goes ahead even with a stalled connection, so a client that
        // never reports ready cannot hold the host on the restart screen.
        private const float MaxWaitSeconds = 10f;

        internal static bool Loaded => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        /// <summary>
        /// Blocks new StartRun calls while a delayed start is still pending, so a run never starts
        /// twice. Holds the controller whose coroutine waits, so the block ends if it is destroyed.
        /// </summary>
        private static PreGameController waiting;

        internal static void Init()
        {
            On.RoR2.PreGameController.StartRun += StartRun;
        }

        private static void StartRun(On.RoR2.PreGameController.orig_StartRun orig, PreGameController self)
        {
            if (waiting)
            {
                return;
            }

            // Starts at once when every connection is ready, otherwise waits in a coroutine on the
            // controller.
            if (EveryoneLoaded())
            {
                orig(self);
                return;
            }

            self.StartCoroutine(StartWhenLoaded(orig, self));
        }

        private static IEnumerator StartWhenLoaded(On.RoR2.PreGameController.orig_StartRun orig, PreGameController self)
        {
            waiting = self;
            // Uses unscaled time, so a paused or slowed timescale does not stretch the limit.
            float giveUpAt = Time.unscaledTime + MaxWaitSeconds;
            yield return new WaitUntil(() => EveryoneLoaded() || Time.unscaledTime > giveUpAt);
            waiting = null;
            orig(self);
        }

        private static bool EveryoneLoaded()
        {
            foreach (NetworkConnection connection in NetworkServer.connections)
            {
                // Null slots appear in the connection list and are skipped.
                if (connection != null && !connection.isReady)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
