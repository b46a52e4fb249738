/*
 * Applies the height offset to the live player rig by inserting a node under the body root,
 * parenting the eye to it and repointing each hand's SteamVR pose origin at it, then moving that
 * node each frame. Tick is the single per-frame entry point: it follows body changes, attaches
 * only when a non-zero offset is wanted, clamps and eases the offset, stops rising under a
 * ceiling, and detaches once back at zero. Detach and Forget restore the rig and reset the shared
 * static state, and LocalPosition lets the patched game methods read the eye height with the
 * offset included.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Valve.VR;

namespace Dravirix
{
    // A node is inserted instead of writing into the rig: it carries the offset,
    // the eye is parented to it, and an offset of 0 reparents the eye straight
    // back, leaving the rig exactly as the game built it.
    internal static class HeightRig
    {
        private const string NodeName = "Dravirix_HeightOffset";

        // Radius of the upward probe used by the ceiling check.
        private const float ProbeRadius = 0.15f;

        /// <summary>
        /// The body that all the rig state belongs to; Tick compares it with the game's current
        /// body every frame.
        /// </summary>
        private static FVRPlayerBody _body;

        /// <summary>
        /// _node is the inserted offset node, _eye the eye transform reparented under it, and
        /// _eyeParent the parent it came from, which Detach uses to put it back.
        /// </summary>
        private static Transform _node;
        private static Transform _eye;
        private static Transform _eyeParent;

        // Each hand's SteamVR pose component and the origin it used to follow.
        // The tracking origin is what turns HMD position back into world height,
        // so it has to be repointed and restored on the same terms as the head.
        private static readonly List<KeyValuePair<SteamVR_Behaviour_Pose, Transform>> Poses =
            new List<KeyValuePair<SteamVR_Behaviour_Pose, Transform>>();

        /// <summary>
        /// _current is the offset applied to the node and _velocity the SmoothDamp state carried
        /// between frames; Tick recomputes the three flags for the readout and the log.
        /// </summary>
        private static float _current;
        private static float _velocity;
        private static bool _blocked;
        private static bool _atMin;
        private static bool _atMax;

        public static bool Attached { get { return _node != null; } }
        public static bool HasBody { get { return _body != null; } }
        public static float Current { get { return _current; } }
        public static bool Blocked { get { return _blocked; } }
        public static bool AtMin { get { return _atMin; } }
        public static bool AtMax { get { return _atMax; } }

        public static float RealEyeHeight
        {
            get
            {
                if (_body == null || _body.Head == null)
                {
                    // HeightMath treats zero as "not sized yet" and leaves requests unclamped.
                    return 0f;
                }
                // This is read directly from the transform, not through LocalPosition, so it stays
                // the height without the offset even when Head is the reparented eye.
                return _body.Head.localPosition.y;
            }
        }

        public static float AppliedEyeHeight
        {
            get { return HeightMath.EyeHeight(RealEyeHeight, _current); }
        }

        public static string DescribeLimit()
        {
            // Ceiling is reported first because it can stop a rise before either limit is reached.
            if (_blocked)
            {
                return " (blocked by ceiling)";
            }
            if (_atMin)
            {
                return " (at minimum height)";
            }
            if (_atMax)
            {
                return " (at maximum height)";
            }
            return string.Empty;
        }

        public static void Tick(
            float dt,
            float requested,
            bool enabled,
            float minEye,
            float maxEye,
            float smoothTime,
            bool ceilingCheck)
        {
            // This is null whenever the game manager is missing or throws, and the code below
            // treats that as having no body.
            var body = GetBody();
            if (body != _body)
            {
                // The body changed: give the old rig back and forget it before
                // following the new one.
                Detach();
                _body = body;
            }

            if (_body == null)
            {
                if (_node != null)
                {
                    Detach();
                }
                return;
            }

            // With the master switch off the target is 0, so the rig eases back down and then
            // detaches.
            float target = enabled ? requested : 0f;

            if (_node == null && Mathf.Abs(target) < 0.0005f)
            {
                // Nothing to do and nothing attached: leave the rig untouched.
                _current = 0f;
                _velocity = 0f;
                _blocked = false;
                _atMin = false;
                _atMax = false;
                return;
            }

            // Attach fails while the body has no Head; Tick then returns and tries again on the
            // next frame.
            if (_node == null && !Attach())
            {
                return;
            }

            if (_node == null)
            {
                return;
            }

            float real = RealEyeHeight;

            // At a limit when a small step past the clamped value is clamped
            // back to it.
            float clamped = HeightMath.ClampOffset(target, real, minEye, maxEye);
            // Example with real 1.6 and min 0.6: clamped is -1.0, and -1.005 clamps back to -1.0,
            // so _atMin is true; the 0.0001 slack absorbs float rounding.
            _atMin = HeightMath.ClampOffset(clamped - 0.005f, real, minEye, maxEye) >= clamped - 0.0001f;
            _atMax = HeightMath.ClampOffset(clamped + 0.005f, real, minEye, maxEye) <= clamped + 0.0001f;

            // Only a rise of more than half a millimetre is probed, over the distance still left
            // to climb. When blocked, the target is pinned to where the eye is now, so lowering is
            // never stopped.
            if (ceilingCheck && clamped > _current + 0.0005f && BlockedAbove(clamped - _current))
            {
                clamped = _current;
                _blocked = true;
            }
            else
            {
                _blocked = false;
            }

            // A smooth time at or near 0 jumps straight to the target, which is what a
            // TransitionSeconds of 0 asks for.
            if (smoothTime <= 0.001f)
            {
                _current = clamped;
                _velocity = 0f;
            }
            else
            {
                // This uses unlimited maximum speed and the caller's dt. Wherever _current is set
                // directly, _velocity is reset with it.
                _current = Mathf.SmoothDamp(
                    _current,
                    clamped,
                    ref _velocity,
                    smoothTime,
                    float.PositiveInfinity,
                    dt);
            }

            // SmoothDamp only approaches its target, so once within 0.2 mm and nearly still the
            // value is snapped exactly onto it, giving the readout and the detach test below a
            // settled value.
            if (Mathf.Abs(_current - clamped) < 0.0002f && Mathf.Abs(_velocity) < 0.005f)
            {
                _current = clamped;
                _velocity = 0f;
            }

            // The node sits at the body root's local origin, so its local Y is the offset itself.
            _node.localPosition = new Vector3(0f, _current, 0f);

            if (Mathf.Abs(target) < 0.0005f && Mathf.Abs(_current) < 0.0005f)
            {
                // Settled back to vanilla: give the rig back rather than leaving
                // an empty node in the hierarchy.
                Detach();
            }
        }

        // Replacement for Transform.localPosition in the patched height readers
        // (see HeightPatches), so they measure from the raised eye.
        public static Vector3 LocalPosition(Transform t)
        {
            // Any other transform's position passes through unchanged, so only reads of the eye
            // differ in the patched methods.
            Vector3 p = t.localPosition;

            // The eye now hangs under the node, so its own localPosition no longer includes the
            // offset. Adding _current restores it: for example, 1.6 + 0.4 reads as 2.0. Both the
            // reparented eye and the body's Head count, because they may be different objects.
            if (_node != null && (t == _eye || (_body != null && t == _body.Head)))
            {
                p.y += _current;
            }

            return p;
        }

        public static void Detach()
        {
            // This is taken before anything is cleared, so the debug line is written only when
            // something was restored.
            bool wasApplied = _eye != null || _node != null;

            try
            {
                if (_eye != null)
                {
                    // worldPositionStays false keeps the eye's local pose, so it goes back to the
                    // same place relative to its old parent.
                    _eye.SetParent(_eyeParent, false);
                }

                for (int i = 0; i < Poses.Count; i++)
                {
                    var pose = Poses[i].Key;
                    if (pose != null)
                    {
                        // The stored origin may itself be null; a pose destroyed along with the
                        // scene is skipped.
                        pose.origin = Poses[i].Value;
                    }
                }

                if (_node != null)
                {
                    UnityEngine.Object.Destroy(_node.gameObject);
                }

                if (wasApplied)
                {
                    QuickHeightAdjustment.LogDebug("height offset detached (rig back to vanilla).");
                }
            }
            catch (Exception e)
            {
                QuickHeightAdjustment.Logger.LogWarning(
                    "height offset detach failed: " + e.Message);
            }

            // This runs even after a failed restore, so the static state never keeps pointing at a
            // half-restored rig.
            Forget();
        }

        private static void Forget()
        {
            // _body is left alone; Tick sets it itself after detaching.
            Poses.Clear();
            _node = null;
            _eye = null;
            _eyeParent = null;
            _current = 0f;
            _velocity = 0f;
            _blocked = false;
            _atMin = false;
            _atMax = false;
        }

        private static FVRPlayerBody GetBody()
        {
            try
            {
                if (GM.Instance == null)
                {
                    return null;
                }
                return GM.CurrentPlayerBody;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Inserts the node under the body root, parents the eye to it, repoints
        // the hand pose origins at the node, and records where to put everything
        // back. Returns false if the body is not ready.
        private static bool Attach()
        {
            if (_body == null || _body.Head == null)
            {
                return false;
            }

            // The eye camera if there is one, otherwise the head anchor.
            var eye = _body.EyeCam != null ? _body.EyeCam.transform : _body.Head;
            var root = _body.transform;

            if (eye == null || root == null)
            {
                return false;
            }

            try
            {
                // The node takes zero local position under the root, and the eye keeps its own
                // local position under the node, so from now on the eye moves with the node's Y.
                _node = new GameObject(NodeName).transform;
                _node.SetParent(root, false);
                _node.localPosition = Vector3.zero;

                _eye = eye;
                _eyeParent = eye.parent;
                eye.SetParent(_node, false);

                // Hands are positioned by SteamVR from their pose origin, so
                // repoint each SteamVR_Behaviour_Pose origin at the node to make
                // the hands follow the offset.
                Poses.Clear();
                var movement = GetMovement();
                if (movement != null && movement.Hands != null)
                {
                    for (int i = 0; i < movement.Hands.Length; i++)
                    {
                        var hand = movement.Hands[i];
                        if (hand == null)
                        {
                            continue;
                        }

                        var pose = hand.GetComponent<SteamVR_Behaviour_Pose>();
                        if (pose == null)
                        {
                            QuickHeightAdjustment.Logger.LogWarning(
                                "height offset: hand '" + hand.name + "' has no SteamVR_Behaviour_Pose, it will not follow the offset.");
                            continue;
                        }

                        // The previous origin is stored before it is overwritten so Detach can
                        // hand it back, even when it was null.
                        Poses.Add(new KeyValuePair<SteamVR_Behaviour_Pose, Transform>(pose, pose.origin));
                        pose.origin = _node;
                    }
                }

                QuickHeightAdjustment.LogDebug(string.Format(
                    "height offset attached: root '{0}', eye '{1}' (parent was '{2}'), {3} hand pose(s) repointed.",
                    root.name,
                    eye.name,
                    _eyeParent != null ? _eyeParent.name : "none",
                    Poses.Count));

                if (_body.EyeCam != null && _body.EyeCam.transform != _body.Head)
                {
                    QuickHeightAdjustment.Logger.LogWarning(
                        "height offset: EyeCam and Head are different objects; the eye moves but the head anchor does not. Please report this.");
                }

                return true;
            }
            catch (Exception e)
            {
                QuickHeightAdjustment.Logger.LogWarning(
                    "height offset attach failed: " + e.Message);
                // Detach undoes whatever was set up before the failure and clears the state, so
                // the next Tick attempts a fresh attach.
                Detach();
                return false;
            }
        }

        private static FVRMovementManager GetMovement()
        {
            try
            {
                if (GM.Instance == null)
                {
                    return null;
                }
                return GM.CurrentMovementManager;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Sphere cast upward from the neck joint over the distance still to rise.
        private static bool BlockedAbove(float rise)
        {
            // With nothing left to climb, there is nothing to probe.
            if (rise <= 0.001f)
            {
                return false;
            }

            var movement = GetMovement();
            // Without the movement manager there is no layer mask, so the check reports clear.
            if (movement == null || _body == null || _body.NeckJointTransform == null)
            {
                return false;
            }

            RaycastHit hit;
            // The probe reaches 2 cm past the remaining rise, uses the movement manager's teleport
            // cast layers as the layers that count as ceiling, and ignores triggers.
            return Physics.SphereCast(
                _body.NeckJointTransform.position,
                ProbeRadius,
                Vector3.up,
                out hit,
                rise + 0.02f,
                movement.LM_TeleCast,
                QueryTriggerInteraction.Ignore);
        }
    }
}
