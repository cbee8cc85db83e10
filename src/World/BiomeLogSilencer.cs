using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EquivalentExchange.World
{
    /// <summary>
    /// Транспилер Player.UpdateBiome: вырезает запись "GetBiome error" в лог (загрузку строки и
    /// следующий за ней вызов статического метода лога); остальное тело метода не меняется.
    /// </summary>
    public static class BiomeLogSilencer
    {
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var labels = new List<Label>();
            bool skipping = false;
            foreach (var ci in instructions)
            {
                if (!skipping && ci.opcode == OpCodes.Ldstr && (ci.operand as string)?.StartsWith("GetBiome error") == true)
                    skipping = true;
                if (skipping)
                {
                    // Метки вырезанных инструкций переходят на следующую оставшуюся.
                    labels.AddRange(ci.labels);
                    // The log call is static and returns nothing, so it takes the string off the
                    // stack and the stack stays balanced without both.
                    if (ci.opcode == OpCodes.Call && ci.operand is MethodInfo m && m.IsStatic && m.ReturnType == typeof(void))
                        skipping = false;
                    continue;
                }
                ci.labels.AddRange(labels);
                labels.Clear();
                yield return ci;
            }
        }
    }
}
