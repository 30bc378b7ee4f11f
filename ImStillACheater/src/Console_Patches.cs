using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

using HarmonyLib;

namespace ImStillACheater
{
    // Tell Harmony that this class contains methods to patch things.
    [HarmonyPatch(typeof(Console))]
    public class Console_Patches
    {
        // This method will be used to modify the target method.
        [HarmonyPatch("InputText")]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // This will hold the modified list.
            List<CodeInstruction> _modified = new List<CodeInstruction>(instructions);

            // Loop through the original code
            for (int i = 0; i < _modified.Count; i++)
            {
                // Check for the code instructions that we need to modify (easier to find with a decompiler, like dnSpy)
                if (_modified[i].opcode == OpCodes.Ldloc_1 && _modified[i + 1].opcode == OpCodes.Ldc_I4_0 && _modified[i + 2].opcode == OpCodes.Ldelem_Ref && 
                    _modified[i + 3].opcode == OpCodes.Ldstr && (string)_modified[i + 3].operand == "devcommands")
                {
                    // Swaps the literal that the console's first typed word is compared against,
                    // so the configured command replaces "devcommands". The config value is copied
                    // into the IL when the patch is applied in Awake, so a later change to the
                    // setting only takes effect after a restart.
                    _modified[i + 3].operand = ImStillACheater.CheaterCommandConfig.Value;

                    // Easiest to break once all the changes are made.
                    break;
                }
            }

            // Return the modified code
            return _modified.AsEnumerable();
        }
    }
}
