// Stand-in for the engine's networking (Unity.Netcode): a networked behaviour and whether this
// machine owns it.
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsOwner;
    }
}
