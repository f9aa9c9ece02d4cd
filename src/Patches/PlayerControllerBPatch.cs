using GameNetcodeStuff;
using HarmonyLib;
using LorsaLio.Behaviours;

namespace LorsaLio.Patches
{
    /// <summary>
    /// Joins the pick-up rules to the game's grab: the disarm hold and the pickup evasion gate it,
    /// and a CustomMine is disarmed as soon as its grab begins.
    /// </summary>
    [HarmonyPatch]
    internal static class PlayerControllerBPatch
    {
        /// <summary>
        /// Returning false holds the grab back. The hold gate is asked first: the evasion gate sends
        /// a pickup request, which only a completed hold may do.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject"), HarmonyPrefix]
        private static bool Grab(PlayerControllerB __instance)
        {
            if (!DisarmHold.AllowGrab(__instance) || !TsundereMine.AllowGrab(__instance)) return false;
            CustomMine mine = DisarmHold.AimedMine(__instance);
            if (mine != null) mine.EarlyGrabItem();
            return true;
        }

        /// <summary>
        /// Refreshes the hold every frame before ThrowRunner's LateUpdate cleans up a stale one;
        /// DisarmHold.Update ignores every player but the local one.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPostfix]
        private static void Hold(PlayerControllerB __instance) => DisarmHold.Update(__instance);
    }
}
