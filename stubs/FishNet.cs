// Stand-in for FishNet, the game's networking: only which machine hosts the match.
using FishNet.Managing;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>The game's network manager once one exists, else null.</summary>
        public static NetworkManager NetworkManager { get; internal set; }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>True on the machine that hosts the match.</summary>
        public bool IsServer { get; set; }

        private void Awake() => InstanceFinder.NetworkManager = this;
    }
}
