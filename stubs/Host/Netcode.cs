// Stand-in for Unity Netcode, which can't be had here: there is no network, so ownership is a
// plain flag that the scene sets and spawning has nothing to announce.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; set; }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public void Spawn(bool destroyWithScene = false)
        {
        }
    }
}
