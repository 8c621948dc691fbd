/*
 * Extends two survivors' minion handling to drones owned by other players. For the operator
 * (DroneTechController), IL hooks swap GetMinionBodies in GetAllDrones for a list that adds every
 * player-owned drone. They also redirect the owner of newly started player drones to the
 * controller. Both apply only when exactly one network user prefers that body. Commanding or
 * activating a drone makes the controller its leader and broadcasts LeadMessage so clients set the
 * same leader. For the enforcer slam, a player's allies become all stationary player-owned minions
 * except bodies matching the listed placeable prefabs.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2BepInExPack.GameAssetPathsBetter;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Networking;
using MonoMod.Cil;
using Mono.Cecil.Cil;

namespace BriviTo.CoolerMultiplayer
{
    internal static class SharedDrones
    {
        private sealed class LeadMessage : INetMessage
        {
            /// <summary>
            /// Network ids of the drone's DroneCommandReceiver object and of the leader's
            /// DroneTechController object, written and read in this order.
            /// </summary>
            NetworkInstanceId drone;
            NetworkInstanceId leader;

            /// <summary>
            /// The parameterless constructor lets the networking API create an instance before
            /// Deserialize fills it.
            /// </summary>
            public LeadMessage() { }

            public LeadMessage(NetworkInstanceId drone, NetworkInstanceId leader)
            {
                this.drone = drone;
                this.leader = leader;
            }

            public void Serialize(NetworkWriter writer)
            {
                writer.Write(drone);
                writer.Write(leader);
            }

            public void Deserialize(NetworkReader reader)
            {
                drone = reader.ReadNetworkId();
                leader = reader.ReadNetworkId();
            }

            public void OnReceived()
            {
                // The server already set the leader in Lead before sending, so only clients apply
                // it; messages whose objects cannot be found are ignored.
                if (NetworkServer.active)
                {
                    return;
                }

                DroneCommandReceiver receiver = NetworkLookup.Find<DroneCommandReceiver>(drone);
                DroneTechController controller = NetworkLookup.Find<DroneTechController>(leader);
                if (receiver && controller)
                {
                    SetLeader(receiver, controller);
                }
            }
        }

        internal static void InitOperator()
        {
            NetworkingAPI.RegisterMessageType<LeadMessage>();

            IL.DroneTechController.GetAllDrones += AddPlayerDronesForOperator;
            IL.DroneTechController.OnBodyStartGlobal += AcceptPlayerDrones;
            On.DroneTechController.CommandHeadbuttInternal += CommandHeadbutt;
            On.DroneTechController.CommandHeadbuttFollowInternal += CommandHeadbuttFollow;
            On.DroneTechController.CommandFollowInternal += CommandFollow;
            On.EntityStates.DroneTech.Weapon.Activate.OnEnter += ActivateEnter;
        }

        internal static void InitEnforcer()
        {
            IL.EntityStates.Enforcer.CrowdControlSlamGround.SummonAlliesServer += AddPlayerAllies;

            // Loaded later, when the hook has to ask the minion list whether one of its
            // entries is a placeable the player built rather than a drone they deployed.
            string[] placeables =
            {
                RoR2_Base_Engi.EngiTurretBody_prefab,
                RoR2_Base_Treebot.ProliferationFlowerTurretBody_prefab,
            };

            foreach (string placeable in placeables)
            {
                // Each completed load adds the prefab's CharacterBody; until then, PlacedOnPurpose
                // matches nothing for that prefab.
                Addressables.LoadAssetAsync<GameObject>(placeable).Completed += loaded => placedOnPurpose.Add(loaded.Result.GetComponent<CharacterBody>());
            }
        }

        private static void AddPlayerAllies(ILContext il)
        {
            // For a player, every player-owned minion whose moveSpeed is at most float.Epsilon
            // counts, minus placeable prefabs; any other body keeps its own minions.
            ReplaceMinionBodies(il, body => body.isPlayerControlled
                ? CharacterBody.readOnlyInstancesList
                        .Where(minion => OwnedByPlayer(minion) && minion.moveSpeed <= float.Epsilon
                                         && !PlacedOnPurpose(minion))
                        .ToArray()
                : body.GetMinionBodies());
        }

        private static bool PlacedOnPurpose(CharacterBody minion)
        {
            // Compares body indices because the list holds prefab bodies, not live instances.
            return placedOnPurpose.Exists(prefab => prefab.bodyIndex == minion.bodyIndex);
        }

        private static readonly List<CharacterBody> placedOnPurpose = new List<CharacterBody>();

        private static void AddPlayerDronesForOperator(ILContext il)
        {
            ReplaceMinionBodies(il, body => SoleOperator(body)
                ? WithPlayerDrones(body)
                : body.GetMinionBodies());
        }

        private static void ReplaceMinionBodies(ILContext il, System.Func<CharacterBody, CharacterBody[]> minionBodies)
        {
            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(x => x.MatchCallvirt<CharacterBody>("GetMinionBodies")))
            {
                CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, other players' drones won't be shared.");
                return;
            }

            // The call is replaced rather than wrapped: the CharacterBody it would have taken
            // stays on the stack for the delegate, which returns the array in its place.
            cursor.NopNext();
            cursor.EmitDelegate(minionBodies);
        }

        private static CharacterBody[] WithPlayerDrones(CharacterBody body)
        {
            // Union removes duplicates, so a drone in both lists appears once.
            return body.GetMinionBodies().Union(PlayerDrones()).ToArray();
        }

        private static bool SoleOperator(CharacterBody body)
        {
            int operators = 0;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                // Counts network users whose preferred body is this body's index; e.g. two players
                // both choosing it gives 2, and sharing is off.
                if (user.bodyIndexPreference == body.bodyIndex)
                {
                    operators++;
                }
            }
            return operators == 1;
        }

        private static void AcceptPlayerDrones(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After, x => x.MatchCallvirt<CharacterBody>("GetOwnerBody")))
            {
                CoolerMultiplayerPlugin.Log.LogError(il.Method.Name + " IL hook failed, new drones from other players won't be shared.");
                return;
            }

            // After GetOwnerBody the owner is on the stack. The delegate also gets argument 1 as
            // the drone and this as the controller. It returns the controller's body as the owner
            // when that body is the sole operator and the drone is player-owned.
            cursor.Emit(OpCodes.Ldarg_1);
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate((CharacterBody owner, CharacterBody drone, DroneTechController controller) =>
                SoleOperator(controller.characterBody) && OwnedByPlayer(drone) ? controller.characterBody : owner);
        }

        private static IEnumerable<CharacterBody> PlayerDrones()
        {
            return CharacterBody.readOnlyInstancesList
                .Where(body => DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex) != DroneIndex.None && OwnedByPlayer(body));
        }

        private static bool OwnedByPlayer(CharacterBody body)
        {
            CharacterMaster owner = body.master ? body.master.minionOwnership.ownerMaster : null;
            // A body counts as player-owned when its master's owner master has a
            // PlayerCharacterMasterController.
            return owner && owner.playerCharacterMasterController;
        }

        private static void Lead(DroneTechController controller, GameObject drone)
        {
            // Nothing happens for a missing object, one without a DroneCommandReceiver, or a drone
            // already led by this controller's body, which also avoids resending the message.
            if (!drone || !drone.TryGetComponent(out DroneCommandReceiver receiver)
                || receiver.leaderBody == controller.characterBody)
            {
                return;
            }

            SetLeader(receiver, controller);
            new LeadMessage(receiver.netId, controller.netId).Send(NetworkDestination.Clients);
        }

        private static void SetLeader(DroneCommandReceiver receiver, DroneTechController controller)
        {
            receiver.leaderBody = controller.characterBody;
            receiver.leaderController = controller;
        }

        private static void CommandHeadbutt(On.DroneTechController.orig_CommandHeadbuttInternal orig, DroneTechController self, GameObject droneBody, HurtBoxReference hurtBox, Vector3 position)
        {
            // Each command hook sets the leader before orig, so the command runs with this
            // controller as leader.
            Lead(self, droneBody);
            orig(self, droneBody, hurtBox, position);
        }

        private static void CommandHeadbuttFollow(On.DroneTechController.orig_CommandHeadbuttFollowInternal orig, DroneTechController self, GameObject droneBody)
        {
            Lead(self, droneBody);
            orig(self, droneBody);
        }

        private static void CommandFollow(On.DroneTechController.orig_CommandFollowInternal orig, DroneTechController self, bool shouldFollow, GameObject droneBody)
        {
            Lead(self, droneBody);
            orig(self, shouldFollow, droneBody);
        }

        private static void ActivateEnter(On.EntityStates.DroneTech.Weapon.Activate.orig_OnEnter orig, EntityStates.DroneTech.Weapon.Activate self)
        {
            orig(self);
            // Only the side with authority over the drone assigns the leader.
            if (self.drone.hasAuthority)
            {
                Lead(self.droneController, self.drone.characterBody.gameObject);
            }
        }
    }
}
