/*
 * Resolves a network instance id to a component of type T on the found object, and an interactor
 * to the master of its CharacterBody; each returns null when a step in the chain is missing.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BriviTo.CoolerMultiplayer
{
    internal static class NetworkLookup
    {
        internal static T Find<T>(NetworkInstanceId id) where T : Component
        {
            GameObject found = Util.FindNetworkObject(id);
            return found ? found.GetComponent<T>() : null;
        }

        internal static CharacterMaster MasterOf(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            return body ? body.master : null;
        }
    }
}
