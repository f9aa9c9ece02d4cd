/*
 * Loads an Ogg Vorbis clip from the resource folder and plays it as 2D sound on the local machine.
 * Play returns silently until Load has produced the clip, and also when the local player is
 * missing, dead or not the given target.
 */
using System;
using System.Collections;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Networking;

namespace LorsaLio
{
    internal static class ScreamerAudio
    {
        private static AudioClip clip;

        internal static IEnumerator Load()
        {
            string path = Path.Combine(ResourcePack.Directory, "screamer.ogg");
            if (!File.Exists(path))
            {
                Plugin.Log.LogError("Missing screamer.ogg next to the mod DLL.");
                yield break;
            }

            using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogError("Cannot load screamer audio: " + request.error);
                yield break;
            }

            clip = DownloadHandlerAudioClip.GetContent(request);
            Plugin.Log.LogInfo($"[Screamer] Audio loaded: {clip.length:F2}s, channels={clip.channels}");
        }

        /// <summary>
        /// Callers can pass any client id. Only the client whose local player has that id plays the
        /// sound.
        /// </summary>
        internal static void Play(ulong target)
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (clip == null || local == null || local.actualClientId != target || local.isPlayerDead) return;

            GameObject holder = new("LandmineScreamerAudio");
            AudioSource source = holder.AddComponent<AudioSource>();
            // Volume is fixed at 1, so the ScreamerVolume scale given to PlayOneShot alone sets
            // the loudness.
            source.spatialBlend = 0f; source.playOnAwake = false; source.volume = 1f;
            source.PlayOneShot(clip, Plugin.ScreamerVolume.Value);
            // The holder is destroyed 0.2 s after the clip ends, so a 2.5 s clip is removed at 2.7
            // s.
            UnityEngine.Object.Destroy(holder, clip.length + 0.2f);
        }
    }
}
