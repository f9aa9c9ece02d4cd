using GameNetcodeStuff;
using UnityEngine;

namespace LorsaLio;

/// <summary>
/// Access check and aiming for the authorized players' extras: the guided throw, the coin relay,
/// the forced parry modes and the incoming test mine. A target is a player's actualClientId or the
/// training dummy's TestingTargetApi.TargetId; ulong.MaxValue means none.
/// </summary>
internal static class BriviniaCheats
{
    /// <summary>
    /// Half-angle of the cone around the aim direction in which SelectTarget looks for a target.
    /// </summary>
    private const float SightAngle = 30f;

    /// <summary>
    /// Decided by the player's playerSteamId. The authorized ids are not part of this source, so
    /// the check stays in force and no player, null included, passes it here.
    /// </summary>
    internal static bool Allowed(PlayerControllerB player) => false;

    /// <summary>
    /// The target closest to the aim direction within SightAngle whose aim point is in plain view
    /// from the camera: the training dummy or a living, controlled player other than self.
    /// </summary>
    internal static ulong SelectTarget(PlayerControllerB self, Vector3 forward)
    {
        if (self == null || self.gameplayCamera == null || StartOfRound.Instance == null || forward.sqrMagnitude < 0.0001f)
            return ulong.MaxValue;
        Vector3 eye = self.gameplayCamera.transform.position;
        ulong best = ulong.MaxValue;
        float bestAngle = SightAngle;
        if (TestingTargetApi.Point(out Vector3 dummy) && InSight(eye, dummy, null))
            Consider(TestingTargetApi.TargetId, Vector3.Angle(forward, dummy - eye), ref best, ref bestAngle);
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || player == self || player.actualClientId == self.actualClientId ||
                !AimPoint(player.actualClientId, out Vector3 chest) || !InSight(eye, chest, player)) continue;
            Consider(player.actualClientId, Vector3.Angle(forward, chest - eye), ref best, ref bestAngle);
        }
        return best;
    }

    private static void Consider(ulong id, float angle, ref ulong best, ref float bestAngle)
    {
        if (angle > bestAngle) return;
        best = id;
        bestAngle = angle;
    }

    /// <summary>
    /// A blocked line still counts as in sight when the first thing hit is the target itself (the
    /// dummy when player is null).
    /// </summary>
    private static bool InSight(Vector3 eye, Vector3 point, PlayerControllerB player)
    {
        if (!Physics.Linecast(eye, point, out RaycastHit hit, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            return true;
        return player != null ? hit.collider.GetComponentInParent<PlayerControllerB>() == player : TestingTargetApi.IsTarget(hit.collider);
    }

    /// <summary>
    /// The dummy's chest point, or a living, controlled player's chest, 0.15 below the camera as
    /// the screamer return aims. Runs every physics step of a guided flight.
    /// </summary>
    internal static bool AimPoint(ulong target, out Vector3 point)
    {
        point = Vector3.zero;
        if (target == ulong.MaxValue) return false;
        if (target == TestingTargetApi.TargetId) return TestingTargetApi.Point(out point);
        PlayerControllerB player = Tp2Mine.Player(target);
        if (player == null || player.isPlayerDead) return false;
        point = player.gameplayCamera != null
            ? player.gameplayCamera.transform.position - Vector3.up * 0.15f
            : player.transform.position + Vector3.up * 1.5f;
        return true;
    }

    /// <summary>
    /// Host check that the thrower may attack the target: none and the thrower are refused.
    /// </summary>
    internal static bool ValidTarget(PlayerControllerB thrower, ulong target) =>
        thrower != null && target != ulong.MaxValue && target != thrower.actualClientId && AimPoint(target, out _);
}
