/*
 * Lists the variants that need a target player and resolves that player: the holder if there is
 * one, otherwise the client in TpTarget, returned only if controlled and alive.
 */
using UnityEngine;
using LorsaLio.Behaviours;

namespace LorsaLio;

internal static class MineActivator
{
    internal static bool RequiresPlayer(int variant) =>
        variant == 5 || variant == 6 || variant == 8 || variant == 9 || variant == 10 || variant == 11 || variant == 13;

    internal static GameNetcodeStuff.PlayerControllerB Resolve(CustomMine mine)
    {
        if (mine == null || StartOfRound.Instance == null) return null;
        ulong selected = mine.playerHeldBy != null ? mine.playerHeldBy.actualClientId : mine.TpTarget;
        // MaxValue marks no target.
        if (selected == ulong.MaxValue) return null;
        foreach (GameNetcodeStuff.PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.actualClientId == selected && player.isPlayerControlled && !player.isPlayerDead)
                return player;
        return null;
    }
}
