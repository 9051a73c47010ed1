// Stand-in for Mirror, the game's networking: network behaviours and identities, the client's
// prefab table and the host's spawning. Own code: the members the plugin and the stand-in game call.
// The stand-in game is the host; one other client is played by the prefab table alone.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isLocalPlayer { get; set; }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private uint _assetId;
        public uint assetId { get => _assetId; set => _assetId = value; }
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }

        // The other client spawns its own copy of the object from its prefab table, by asset id.
        public static GameObject Spawn(GameObject obj)
        {
            uint assetId = obj.GetComponent<NetworkIdentity>().assetId;
            if (!NetworkClient.prefabs.TryGetValue(assetId, out GameObject prefab))
            {
                Console.WriteLine($"[Mirror] client: no prefab registered for asset id {assetId:X8}, the object isn't spawned.");
                return null;
            }
            GameObject copy = UnityEngine.Object.Instantiate(prefab);
            copy.transform.position = obj.transform.position;
            Console.WriteLine($"[Mirror] client: spawned '{copy.name}' from the prefab for asset id {assetId:X8}.");
            return copy;
        }
    }

    public static class NetworkClient
    {
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        public static void RegisterPrefab(GameObject prefab)
        {
            if (!prefab.TryGetComponent(out NetworkIdentity identity) || identity.assetId == 0)
                throw new ArgumentException($"Prefab '{prefab.name}' has no NetworkIdentity with an asset id.");
            prefabs[identity.assetId] = prefab;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        public void StartHost()
        {
            NetworkServer.active = true;
            foreach (GameObject prefab in spawnPrefabs) NetworkClient.RegisterPrefab(prefab);
            OnStartClient();
        }

        public virtual void OnStartClient() { }
    }
}
