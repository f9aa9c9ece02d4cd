using GameNetcodeStuff;
using HarmonyLib;

namespace LorsaLio.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    internal static class RescueProtection
    {
        /// <summary>
        /// Returning false skips the damage while a rescue sequence on this player is protected.
        /// </summary>
        [HarmonyPrefix]
        private static bool Damage(PlayerControllerB __instance) => !Protected(__instance);

        internal static bool Protected(PlayerControllerB player)
        {
            Tp2Sequence sequence = player != null ? player.GetComponent<Tp2Sequence>() : null;
            return sequence != null && sequence.Protected;
        }
    }
}
