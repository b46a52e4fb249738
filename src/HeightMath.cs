/*
 * Turns an asked-for height offset into one the rig may apply by clamping it between bounds taken
 * from the player's real eye height and the configured minimum and maximum eye heights. Bounds
 * computes that range, ClampOffset and Nudge apply it, and EyeHeight adds the offset back to get
 * the shown height. All of these are pure functions of their arguments.
 */
using UnityEngine;

namespace Dravirix
{
    // Pure maths, kept apart from the Unity rig code so it can be reasoned
    // about on its own. Keep this file free of anything not in UnityEngine.
    public static class HeightMath
    {
        // Bound on the asked amount while the player's real eye height is not
        // known yet.
        public const float RequestLimit = 12f;

        // `requested` is the asked offset, `realEyeHeight` is the player's
        // standing eye height with no offset (rig local Y of the head node, in
        // metres), min and max the configured eye heights. The displayed height
        // is realEyeHeight + result.
        public static float ClampOffset(
            float requested,
            float realEyeHeight,
            float minEyeHeight,
            float maxEyeHeight)
        {
            // A height this small means the body has not been sized yet.
            // Report the raw request rather than a bound from zero.
            if (realEyeHeight < 0.1f)
            {
                return requested;
            }

            // Example: with real 1.6, min 0.6 and max 2.2 the bounds are -1.0..0.6, so a request
            // of 0.8 becomes 0.6 and the eye sits at 2.2.
            Bounds(realEyeHeight, minEyeHeight, maxEyeHeight, out float low, out float high);
            return Mathf.Clamp(requested, low, high);
        }

        public static void Bounds(
            float realEyeHeight,
            float minEyeHeight,
            float maxEyeHeight,
            out float low,
            out float high)
        {
            if (realEyeHeight < 0.1f)
            {
                low = -RequestLimit;
                high = RequestLimit;
                return;
            }

            // Both bounds always include 0, so the real height is always allowed: a player whose
            // real eye height is 2.3 with max 2.2 gets high = 0, not -0.1.
            low = Mathf.Min(0f, minEyeHeight - realEyeHeight);
            high = Mathf.Max(0f, maxEyeHeight - realEyeHeight);
        }

        // Moves a requested offset one step and clamps it, so a press that hits
        // the limit is visibly a no-op rather than silently adding nothing on top.
        public static float Nudge(
            float requested,
            float delta,
            float realEyeHeight,
            float minEyeHeight,
            float maxEyeHeight)
        {
            Bounds(realEyeHeight, minEyeHeight, maxEyeHeight, out float low, out float high);
            // Clamping before stepping first pulls a stale out-of-range request, such as 12 asked
            // before the body was sized, back to the edge, so a single press moves away from the
            // limit.
            float clamped = Mathf.Clamp(requested, low, high);
            return Mathf.Clamp(clamped + delta, low, high);
        }

        public static float EyeHeight(float realEyeHeight, float offset)
        {
            return realEyeHeight + offset;
        }
    }
}
