/*
 * Moves a character body to another body's feet and plays the game's teleport effect where it
 * leaves and where it lands. The move runs directly when this peer has effective authority over
 * the body, and is otherwise sent by RPC to the client that owns it.
 */
using RoR2;
using UnityEngine;

namespace BriviTo.CoolerMultiplayer
{
    internal static class BodyTeleport
    {
        internal static void Teleport(CharacterBody body, CharacterBody target, bool groupTeleport)
        {
            Vector3 destination = target.footPosition;
            SpawnEffect(body, body.corePosition);

            // Rotation is kept, and minions follow and state machines reset only when
            // groupTeleport is true.
            TeleportHelper.TeleportBodyArgs args = new TeleportHelper.TeleportBodyArgs
            {
                body = body,
                targetPosition = destination,
                targetRotation = body.transform.rotation,
                teleportMinions = groupTeleport,
                resetStateMachines = groupTeleport
            };

            if (Util.HasEffectiveAuthority(body.gameObject))
            {
                args.forceOutOfVehicle = true;
                TeleportHelper.TeleportBody(args);
            }
            else
            {
                body.CallRpcTeleportWithLocalAuthority(args);
            }

            // The arrival effect is lifted from the feet to the body's centre by its core-to-foot
            // offset; for example, feet at height 10 with a 1 unit offset put it at 11.
            SpawnEffect(body, destination + (body.corePosition - body.footPosition));
        }

        internal static void SpawnEffect(CharacterBody body, Vector3 position)
        {
            GameObject effect = Run.instance.GetTeleportEffectPrefab(body.gameObject);
            // When the run has no teleport effect for this body, nothing is spawned.
            if (effect)
            {
                EffectManager.SpawnEffect(effect, new EffectData
                {
                    origin = position,
                    rotation = Quaternion.identity,
                    scale = body.radius,
                }, true);
            }
        }
    }
}
