/*
 * Works as a Harmony transpiler helper on a method's instruction list. Rewrite copies the list,
 * finds the unique site that matches either mask pattern, and mutates that site in place. A
 * missing method, no site or a second site throws instead of returning partly patched code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimBuildCamera
{
    // Finds the single 50m placement-ray distance, whether its layer mask comes
    // from a local or from m_removeRayMask, and lets the replacement method
    // supply the distance instead.
    internal static class PlacementRayPatch
    {
        internal static List<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions,
            MethodInfo raycast,
            MethodInfo replacement)
        {
            if (raycast == null || replacement == null)
                throw new MissingMethodException("Build Camera placement ray methods could not be resolved.");

            var code = new List<CodeInstruction>(instructions);
            int found = -1;
            // The bound leaves room for the two instructions that follow; the field pattern also
            // checks for a third one.
            for (int index = 0; index + 2 < code.Count; index++)
            {
                if (code[index].opcode != OpCodes.Ldc_R4 || !(code[index].operand is float value) || value != 50f)
                    continue;

                int call = -1;
                if (LoadsLocal(code[index + 1].opcode)) call = index + 2;
                else if (index + 3 < code.Count
                    && code[index + 1].opcode == OpCodes.Ldarg_0
                    && code[index + 2].opcode == OpCodes.Ldfld
                    && code[index + 2].operand is FieldInfo field
                    && field.Name == "m_removeRayMask"
                    && field.FieldType == typeof(int))
                    call = index + 3;

                // Only a direct Call whose operand equals the given raycast method confirms a
                // site; a callvirt or any other method does not.
                if (call >= 0
                    && code[call].opcode == OpCodes.Call
                    && raycast.Equals(code[call].operand))
                {
                    if (found >= 0)
                        throw new InvalidOperationException("Build Camera found multiple placement-ray distance sites.");
                    found = index;
                }
            }

            if (found < 0)
                throw new InvalidOperationException("Build Camera could not find the expected 50m placement-ray argument.");

            // Load the instance and call the replacement in place of the constant.
            code[found].opcode = OpCodes.Ldarg_0;
            code[found].operand = null;
            // The replacement is called with the instance as its only argument and must leave a
            // float where the constant was; changing the existing instruction instead of replacing
            // it keeps any labels on it, so branches to that site still land there.
            code.Insert(found + 1, new CodeInstruction(OpCodes.Call, replacement));
            return code;
        }

        private static bool LoadsLocal(OpCode opcode)
        {
            // Covers each ldloc form; address loads of locals are not matched.
            return opcode == OpCodes.Ldloc || opcode == OpCodes.Ldloc_S || opcode == OpCodes.Ldloc_0
                || opcode == OpCodes.Ldloc_1 || opcode == OpCodes.Ldloc_2 || opcode == OpCodes.Ldloc_3;
        }
    }
}
