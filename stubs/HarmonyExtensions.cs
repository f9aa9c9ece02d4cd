// Stand-in for the loader's Harmony build (HarmonyX), which has Harmony.PatchAll(Type); Lib.Harmony lacks it.
using System;

namespace HarmonyLib
{
    public static partial class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
