/*
 * Suppresses a player's look input while that player's CardEscapeSequence component is active.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LorsaLio;

[HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
static class CardEscapeControls {
    [HarmonyPrefix]
    static bool Look(PlayerControllerB __instance) {
        // Returning false skips the original PlayerLookInput; players without the component look
        // normally.
        return !(__instance.GetComponent<CardEscapeSequence>()?.Active ?? false);
    }
}
