/*
 * Patches EnvMan.SetEnv with a Harmony transpiler that inserts a call to VisualFraction right
 * after each read of m_smoothDayFraction, and rejects the patch unless exactly one read is found.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace ValheimBuildCamera
{ 
    public static partial class ClearBuildingView
    {
        [HarmonyLib.HarmonyPatch(typeof(EnvMan), "SetEnv")]
        private static class VisualEnvironment
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                FieldInfo fieldInfo = AccessTools.Field(typeof(EnvMan), "m_smoothDayFraction");
                int count = 0;
                foreach (CodeInstruction codeInstruction in instructions)
                {
                    yield return codeInstruction;
                    // The operand is compared with the resolved FieldInfo, so only loads of this
                    // exact field match.
                    if (codeInstruction.opcode == OpCodes.Ldfld && Equals(codeInstruction.operand, fieldInfo))
                    {
                        count++;
                        // The call is emitted after the original load, with the loaded value on
                        // top of the stack.
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ClearBuildingView), nameof(VisualFraction)));
                    }
                }

                // This runs only after every instruction has been enumerated, so zero or several
                // matches throw and fail the patch.
                if (count != 1)
                {
                    throw new InvalidOperationException("Expected one visual sun-angle day fraction in EnvMan.SetEnv; found " + count);
                }
            }
        }
    }
}
