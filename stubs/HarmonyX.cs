// Stand-in for HarmonyX's Harmony.PatchAll(Type), which the real Harmony (Lib.Harmony) lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Patches the hooks of one class, each named by its own HarmonyPatch attribute.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
