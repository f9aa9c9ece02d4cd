/*
 * Ends a mine that exploded with no player activator. On the server, Activate broadcasts the
 * explosion, plays it locally and cleans the mine up. Play sounds the detonation, hides and
 * disables the mine and passes the blast to MineDiagnostics.Explosion. It returns early for a mine
 * already flagged UntargetedExplosion, so each mine goes through this path once.
 */
using UnityEngine;
using CustomMine = LorsaLio.Behaviours.CustomMine;

namespace LorsaLio;

internal static class WorldMineExplosion
{
    internal static void Activate(CustomMine mine)
    {
        if (!mine.IsServer || mine.UntargetedExplosion)
            return;
        Vector3 position = mine.transform.position;
        ThrowNetwork.BroadcastWorldExplosion(mine.NetworkObjectId, position);
        Play(mine, position);
        mine.Cleanup();
        Plugin.Log.LogInfo(
            $"[Activator] Mine={mine.NetworkObjectId}: no player activator, ordinary explosion at {position}."
        );
    }

    internal static void Play(CustomMine mine, Vector3 position)
    {
        if (mine && mine.UntargetedExplosion)
            return;
        // With no mine, such as one already gone on this client, the prefab's Landmine supplies
        // only the sound.
        Landmine landmine = mine
            ? mine.GetComponentInChildren<Landmine>(true)
            : Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
        GameObject holder = new("UntargetedMineExplosionAudio");
        holder.transform.position = position;
        AudioSource audio = holder.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialize = false;
        audio.spatialBlend = 1f;
        audio.minDistance = 2f;
        audio.maxDistance = 40f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        if (landmine && landmine.mineAudio)
            audio.outputAudioMixerGroup = landmine.mineAudio.outputAudioMixerGroup;
        if (landmine && landmine.mineDetonate)
            audio.PlayOneShot(landmine.mineDetonate);
        // The audio holder is removed after 5 s.
        Object.Destroy(holder, 5f);
        if (mine)
        {
            // Setting the flag first makes any later Activate or Play for this mine return
            // immediately.
            mine.UntargetedExplosion = true;
            mine.ReceiveDetonation(position);
            mine.BeginAbduction();
            foreach (Renderer renderer in mine.GetComponentsInChildren<Renderer>(true))
                renderer.forceRenderingOff = true;
            if (landmine)
            {
                // The inner Landmine is marked exploded and disabled along with the hidden
                // renderers.
                landmine.hasExploded = true;
                landmine.enabled = false;
            }
        }
        MineDiagnostics.Explosion(position + Vector3.up, true, 5.7f, 6f, 50, 0f, null, false, false);
    }
}
