using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using LorsaLio.Behaviours;
using UnityEngine;

namespace LorsaLio.Patches
{
    /// <summary>
    /// Stepping, detonation and the variant dispatch of the Landmine inside a CustomMine. Any other
    /// landmine keeps the game's behaviour.
    /// </summary>
    [HarmonyPatch]
    internal static class LandminePatch
    {
        private static readonly AccessTools.FieldRef<Landmine, bool> Armed = AccessTools.FieldRefAccess<Landmine, bool>("mineActivated");

        /// <summary>
        /// The game's own private trigger, copied by a reverse patch: it sets the mine off on this
        /// peer as if the player had stepped off it.
        /// </summary>
        [HarmonyReversePatch, HarmonyPatch(typeof(Landmine), "TriggerMineOnLocalClientByExiting")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void TriggerMineOnLocalClientByExiting(Landmine instance) =>
            throw new NotImplementedException("Replaced by the Harmony reverse patch.");

        /// <summary>
        /// ThrowRunner's watchdog looks for this patch. The press clip is repaired here and again on
        /// every press, since the native clip may not be loaded yet.
        /// </summary>
        [HarmonyPatch(typeof(Landmine), "Start"), HarmonyPostfix]
        private static void Arm(Landmine __instance)
        {
            if (Owner(__instance) != null) MinePressAudio.Repair(__instance);
        }

        /// <summary>
        /// Records who stepped on the mine: a player as TpTarget, an enemy as EnemyActivator.
        /// Returning false skips the native press.
        /// </summary>
        [HarmonyPatch(typeof(Landmine), "OnTriggerEnter"), HarmonyPrefix]
        private static bool Step(Landmine __instance, Collider other)
        {
            CustomMine mine = Owner(__instance);
            if (mine == null) return true;
            if (mine.BlockMineTrigger || other == null) return false;
            // Only an armed mine is pressed, so only its stepper becomes the activator.
            if (__instance.hasExploded || !Armed(__instance)) return true;
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (player != null && !player.isPlayerDead)
            {
                mine.TpTarget = player.actualClientId;
                // Rescue and Abduction start their sequence on the step itself instead of
                // detonating. Only the stepping player's own peer asks, as the game presses only
                // for its local player.
                if (mine.Variant == 9 || mine.Variant == 10)
                {
                    if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == player)
                    {
                        if (mine.Variant == 9) Tp2Mine.RequestStep(mine);
                        else AbductionMine.RequestStep(mine);
                    }
                    return false;
                }
            }
            else if (player == null)
            {
                EnemyAICollisionDetect detect = other.GetComponent<EnemyAICollisionDetect>();
                EnemyAI enemy = detect != null && detect.mainScript != null ? detect.mainScript : other.GetComponentInParent<EnemyAI>();
                if (enemy != null && !enemy.isEnemyDead) mine.EnemyActivator = enemy.NetworkObjectId;
            }
            MinePressAudio.Repair(__instance);
            return true;
        }

        [HarmonyPatch(typeof(Landmine), "OnTriggerExit"), HarmonyPrefix]
        private static bool Leave(Landmine __instance)
        {
            CustomMine mine = Owner(__instance);
            return mine == null || !mine.BlockMineTrigger;
        }

        /// <summary>
        /// Runs on each peer that sees the mine go off. Every entry point decides itself whether it
        /// runs on the server or on this peer, and only once per mine; variants without an effect
        /// of their own make the native explosion, scaled.
        /// </summary>
        [HarmonyPatch(typeof(Landmine), "Detonate"), HarmonyPrefix]
        private static bool Blast(Landmine __instance)
        {
            CustomMine mine = Owner(__instance);
            if (mine == null) return true;
            __instance.hasExploded = true;
            RareScreamer.TryTrigger(mine);
            int variant = mine.Variant;
            // A variant that needs a player and has none falls back to the enemy's effect, or to
            // the ordinary untargeted explosion.
            if (MineActivator.RequiresPlayer(variant) && MineActivator.Resolve(mine) == null)
            {
                if (mine.EnemyActivator != ulong.MaxValue) EnemyMineEffects.Activate(mine);
                else WorldMineExplosion.Activate(mine);
                return false;
            }
            switch (variant)
            {
                case 3: DemonCoreMine.Activate(mine); return false;
                case 4: ChompCall.Activate(mine); return false;
                case 5: TpMine.Activate(mine); return false;
                case 6: AnvilMine.Activate(mine); return false;
                case 8: BloomMine.Activate(mine); return false;
                case 9: Tp2Mine.Activate(mine); return false;
                case 10: AbductionMine.Activate(mine); return false;
                case 11: BeeMine.Activate(mine); return false;
                case 12: LeviathanMine.Activate(mine); return false;
                case 13: if (mine.IsServer) CardMine.Begin(mine, MineActivator.Resolve(mine)); return false;
                case 14: if (mine.IsServer) AmbushMine.Begin(mine, MineActivator.Resolve(mine)); return false;
            }
            // 0 Fake shows the blast only; 2 Super and 7 Mimic scale damage and radius; an
            // unassigned mine explodes as a normal one.
            float scale = variant == 0 ? 0f : variant == 7 ? Plugin.MimicExplosion.Value
                : variant > 0 && variant < MineVariants.Multipliers.Length ? MineVariants.Multipliers[variant] : 1f;
            if (__instance.mineAudio != null && __instance.mineDetonate != null)
                __instance.mineAudio.PlayOneShot(__instance.mineDetonate);
            if (__instance.mineFarAudio != null && __instance.mineDetonateFar != null)
                __instance.mineFarAudio.PlayOneShot(__instance.mineDetonateFar);
            // The stock particles, scaled by CustomMine.ApplyExplosionFx, are the blast's visual.
            if (__instance.explosionParticle != null) __instance.explosionParticle.Play();
            MineDiagnostics.Explosion(__instance.transform.position + Vector3.up, true, 5.7f * scale, 6f * scale,
                Mathf.RoundToInt(50 * scale), 0f, null, false, mine.QuietDiagnostics);
            mine.Cleanup();
            return false;
        }

        private static CustomMine Owner(Landmine landmine) =>
            landmine != null ? landmine.GetComponentInParent<CustomMine>() : null;
    }
}
