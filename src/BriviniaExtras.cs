using GameNetcodeStuff;
using UnityEngine.InputSystem;

namespace LorsaLio;

/// <summary>
/// Per-frame keys of the authorized players' extras, ticked by ThrowRunner.
/// </summary>
internal static class BriviniaExtras
{
    /// <summary>
    /// F10 cycles the forced parry result announced by TestingTargetApi.IncomingMine, for an
    /// authorized local player only.
    /// </summary>
    internal static void Tick()
    {
        if (Keyboard.current == null || !Keyboard.current.f10Key.wasPressedThisFrame) return;
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        if (!BriviniaCheats.Allowed(player)) return;
        Plugin.Log.LogInfo("[Parry] " + TestingTargetApi.CycleParry());
    }
}
