/*
 * Loads one OGG laugh clip from the resource pack folder through a coroutine, and Play does
 * nothing until that load has succeeded. Play builds a child object with a 3D AudioSource under
 * the emitter, borrowing the mine's mixer group when it has one. It then runs a coroutine on
 * ThrowRunner that waits until Tp2Mine.Now reaches the scheduled start. At that point it seeks
 * past any time already elapsed, plays the clip and destroys the holder afterwards.
 */
using System.Collections;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace LorsaLio;

internal static class AbductionAudio {
    /// <summary>
    /// Stays null until Load succeeds, so Play and PlayAt return silently before then or after a
    /// failed load.
    /// </summary>
    private static AudioClip clip;

    internal static IEnumerator Load() {
        string path = Path.Combine(ResourcePack.Directory, "boo_laugh.ogg");
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
            new System.Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success) {
            Plugin.Log.LogError("[Abduction] Cannot load boo_laugh.ogg: " + request.error);
            yield break;
        }
        clip = DownloadHandlerAudioClip.GetContent(request);
        Plugin.Log.LogInfo($"[Abduction] Laugh loaded: {clip.length:F2}s.");
    }

    internal static void Play(Transform emitter, Landmine mine, double start) {
        if (clip == null || emitter == null) {
            return;
        }

        GameObject holder = new GameObject("AbductionMine.Laugh");
        holder.transform.SetParent(emitter, false);
        AudioSource audio = holder.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialize = false;
        audio.spatialBlend = 1f;
        audio.minDistance = 2f;
        audio.maxDistance = 30f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        if (mine != null && mine.mineAudio != null) {
            audio.outputAudioMixerGroup = mine.mineAudio.outputAudioMixerGroup;
        }
        ThrowRunner.Instance.StartCoroutine(PlayAt(audio, holder, start));
    }

    private static IEnumerator PlayAt(AudioSource audio, GameObject root, double start) {
        while (Tp2Mine.Now < start) {
            yield return null;
        }

        if (audio == null || clip == null) {
            yield break;
        }

        // Seeks by the lateness. With start 10.0 and Now 10.3, playback begins 0.3 s into the
        // clip. If the clip's whole length has already passed, nothing plays.
        float offset = Mathf.Max(0f, (float)(Tp2Mine.Now - start));
        if (offset < clip.length) {
            audio.clip = clip;
            audio.volume = Plugin.AbductionSoundGain.Value;
            audio.time = offset;
            audio.Play();
        }
        // With a 2.0 s clip and offset 0.3, the holder is destroyed after 1.7 + 0.2 = 1.9 s, and
        // never sooner than 0.3 s.
        Object.Destroy(root, Mathf.Max(0.1f, clip.length - offset) + 0.2f);
    }
}
