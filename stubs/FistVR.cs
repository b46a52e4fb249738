/*
 * Stand-in for the game's own classes (namespace FistVR), which can't be had here. The host builds
 * its scene from them and sets GM's statics. Each of the five height readers reads the current
 * player's Head.localPosition, the read that HeightPatches reroutes, and keeps the height it saw
 * in a public field so a host can show what the game saw.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public class GM : MonoBehaviour
    {
        public static GM Instance;
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRMovementManager CurrentMovementManager;
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public Camera EyeCam;
        public Transform NeckJointTransform;

        // The head height that PlayerEntityUpdate last saw.
        public float SeenHeadHeight;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerEntityUpdate()
        {
            SeenHeadHeight = GM.CurrentPlayerBody.Head.localPosition.y;
        }
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public GameObject[] Hands;
        public LayerMask LM_TeleCast;

        // The head height that the last of the three methods below saw.
        public float SeenHeadHeight;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSmoothLocomotion()
        {
            SeenHeadHeight = GM.CurrentPlayerBody.Head.localPosition.y;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindValidPointCurved()
        {
            SeenHeadHeight = GM.CurrentPlayerBody.Head.localPosition.y;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindValidPointCurvedForRotatedTeleport()
        {
            SeenHeadHeight = GM.CurrentPlayerBody.Head.localPosition.y;
        }
    }

    public class TacticalCardboardBox : MonoBehaviour
    {
        // The head height that FVRUpdate last saw.
        public float SeenHeadHeight;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FVRUpdate()
        {
            SeenHeadHeight = GM.CurrentPlayerBody.Head.localPosition.y;
        }
    }
}
