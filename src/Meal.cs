/*
 * Holds one pickup and a count for one character master.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BriviTo.CoolerMultiplayer
{
    internal struct Meal
    {
        public CharacterMaster master;
        public PickupIndex pickup;
        public int count;
    }
}
