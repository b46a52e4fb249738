/*
 * Patches a fixed list of game methods with a Harmony transpiler that swaps every call to the
 * Transform.localPosition getter for a call to HeightRig.LocalPosition. Apply resolves the getter,
 * the replacement and the targets, and patches each target separately, so a missing or failing one
 * is logged and skipped. Transpile runs once per patched method while Harmony rewrites its
 * instructions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace Dravirix
{
    // Reroutes the Transform.localPosition reads in the game methods below
    // through HeightRig.LocalPosition, so they see the raised eye.
    internal static class HeightPatches
    {
        // Names for logging, in the order of the targets in Apply.
        private static readonly string[] TargetNames =
        {
            "FVRPlayerBody.PlayerEntityUpdate",
            "FVRMovementManager.UpdateSmoothLocomotion",
            "FVRMovementManager.FindValidPointCurved",
            "FVRMovementManager.FindValidPointCurvedForRotatedTeleport",
            "TacticalCardboardBox.FVRUpdate",
        };

        /// <summary>
        /// Resolved once so Transpile can compare call operands against it by reference.
        /// </summary>
        private static readonly MethodInfo LocalPositionGetter = AccessTools.PropertyGetter(
            typeof(Transform),
            "localPosition");

        private static readonly MethodInfo Replacement = AccessTools.Method(
            typeof(HeightRig),
            "LocalPosition");

        public static void Apply(Harmony harmony)
        {
            var transpileMethod = AccessTools.Method(typeof(HeightPatches), "Transpile");
            if (LocalPositionGetter == null || Replacement == null || transpileMethod == null)
            {
                QuickHeightAdjustment.Logger.LogWarning(
                    "height readers not patched: could not resolve Transform.localPosition.");
                return;
            }

            var targets = new MethodBase[]
            {
                AccessTools.Method(typeof(FVRPlayerBody), "PlayerEntityUpdate"),
                AccessTools.Method(typeof(FVRMovementManager), "UpdateSmoothLocomotion"),
                AccessTools.Method(typeof(FVRMovementManager), "FindValidPointCurved"),
                AccessTools.Method(typeof(FVRMovementManager), "FindValidPointCurvedForRotatedTeleport"),
                AccessTools.Method(typeof(TacticalCardboardBox), "FVRUpdate"),
            };

            var transpiler = new HarmonyMethod(transpileMethod);
            int patched = 0;

            for (int i = 0; i < targets.Length; i++)
            {
                var target = targets[i];
                if (target == null)
                {
                    // A missing method means this game build changed it.
                    // Log and carry on with the others.
                    QuickHeightAdjustment.Logger.LogWarning(
                        "height reader missing in this game build: " + TargetNames[i]);
                    continue;
                }

                try
                {
                    // Only a transpiler is passed; the prefix, postfix and finalizer slots are
                    // left null.
                    harmony.Patch(target, null, null, transpiler, null);
                    patched++;
                }
                catch (Exception e)
                {
                    QuickHeightAdjustment.Logger.LogWarning(
                        "height reader not patched: " + TargetNames[i] + " - " + e.Message);
                }
            }

            QuickHeightAdjustment.LogDebug(
                "height readers patched: " + patched + " of " + TargetNames.Length + ".");
        }

        private static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                // C# normally emits callvirt for instance property getters, so both call opcodes
                // are checked.
                if (instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                {
                    var called = instruction.operand as MethodInfo;
                    if (ReferenceEquals(called, LocalPositionGetter))
                    {
                        // The static replacement takes the Transform as its first argument, which
                        // is the instance already on the stack, and returns the same Vector3, so
                        // the stack shape is unchanged. It has to be a plain call because the
                        // replacement is static.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = Replacement;
                    }
                }
                yield return instruction;
            }
        }
    }
}
