using GameNetcodeStuff;
using HarmonyLib;

namespace LorsaLio.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB), "AllowPlayerDeath")]
    internal static class RescueDeathPermission
    {
        /// <summary>
        /// The game asks this before killing the player, so a protected rescue keeps them alive.
        /// </summary>
        [HarmonyPostfix]
        private static void Allow(PlayerControllerB __instance, ref bool __result)
        {
            if (__result && RescueProtection.Protected(__instance)) __result = false;
        }
    }
}
