/*
 * Stand-in for SteamVR's Unity plug-in (Valve.VR), a device driver that can't be had here: a hand's
 * pose component with the tracking origin it follows.
 */
using UnityEngine;

namespace Valve.VR
{
    public class SteamVR_Behaviour_Pose : MonoBehaviour
    {
        public Transform origin;
    }
}
