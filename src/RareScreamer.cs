/*
 * Loads a 14-frame PNG animation and an MP3 clip from the extracted resource folder, then lets the
 * server roll a rare full-screen jumpscare for the player that MineActivator.Resolve returns for a
 * mine. When that player is the host's own, it is shown at once. Otherwise a named Netcode message
 * goes to that client, and the receiving client shows it only if the server sent it. Show does
 * nothing until Load has produced every frame and the clip, and the static showing flag keeps only
 * one overlay on screen at a time.
 */
using System;
using UnityEngine.Audio;
using System.Collections;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LorsaLio
{
    internal static class RareScreamer
    {
        /// <summary>
        /// Both sender and receiver register and send under this exact string, so changing it on
        /// one side alone breaks delivery.
        /// </summary>
        private const string Channel = "galrorex.landmines.rarescreamer.v1";
        /// <summary>
        /// Manager whose CustomMessagingManager currently holds the Receive handler, or null when
        /// none is listening.
        /// </summary>
        private static NetworkManager manager;
        /// <summary>
        /// Left null if any frame is missing or fails to decode, which makes Show skip the
        /// jumpscare.
        /// </summary>
        private static Texture2D[] frames;
        private static AudioClip clip;
        /// <summary>
        /// True while Animate runs, so triggers that overlap are ignored instead of stacking
        /// canvases.
        /// </summary>
        private static bool showing;

        /// <summary>
        /// The coroutine yields after each decoded PNG so loading is spread over frames. A missing
        /// or bad frame discards the whole array and stops before the audio, so a partial set is
        /// never used.
        /// </summary>
        internal static IEnumerator Load()
        {
            string root = Path.Combine(ResourcePack.Directory, "RareScreamer");
            frames = new Texture2D[14];
            for (int i = 0; i < frames.Length; i++)
            {
                // The format specifier produces frame_000.png through frame_013.png.
                string file = Path.Combine(root, "frames", $"frame_{i:000}.png");
                if (!File.Exists(file))
                {
                    Plugin.Log.LogError("[RareScreamer] Missing frame: " + file);
                    frames = null;
                    yield break;
                }
                // A 2x2 placeholder, because LoadImage resizes the texture to the PNG's own size.
                // Passing true also marks it non-readable.
                var frame = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!frame.LoadImage(File.ReadAllBytes(file), true))
                {
                    Plugin.Log.LogError("[RareScreamer] Invalid PNG: " + file);
                    frames = null;
                    yield break;
                }
                frames[i] = frame;
                yield return null;
            }

            string audio = Path.Combine(root, "scare.mp3");
            if (!File.Exists(audio))
            {
                Plugin.Log.LogError("[RareScreamer] Missing scare.mp3");
                yield break;
            }
            // AbsoluteUri turns the local path into a file URI that the web request accepts. The
            // using declaration disposes the request when the coroutine ends.
            using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(audio).AbsoluteUri, AudioType.MPEG);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogError("[RareScreamer] Audio load failed: " + request.error);
                yield break;
            }
            clip = DownloadHandlerAudioClip.GetContent(request);
            Plugin.Log.LogInfo("[RareScreamer] Loaded 14 transparent frames and original audio.");
        }

        /// <summary>
        /// Keeps the handler registered on whichever NetworkManager is listening now. A manager
        /// that is not listening counts as none. On a change it unregisters from the old manager
        /// and registers on the new one. Repeated calls with the same manager return at once.
        /// </summary>
        internal static void EnsureRegistered()
        {
            NetworkManager current = NetworkManager.Singleton;
            if (current != null && !current.IsListening) current = null;
            if (current == manager) return;
            if (manager != null && manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            manager = current;
            if (manager != null) manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        }

        internal static void TryTrigger(Behaviours.CustomMine mine)
        {
            // Only the server rolls. RareRolled is set before the chance check, so a failed roll
            // is never retried for this mine.
            if (!mine.IsServer || mine.RareRolled) return;
            mine.RareRolled = true;
            if (!Plugin.RareEnabled.Value || !ThrowNetwork.Roll(Plugin.RareChance.Value)) return;

            PlayerControllerB target = MineActivator.Resolve(mine);
            if (target == null) return;
            EnsureRegistered();
            if (manager == null) return;
            // The host's own player is shown locally instead of being sent a message addressed to
            // itself.
            if (target.actualClientId == manager.LocalClientId) Show();
            else
            {
                // The payload is just the mine's 8-byte network id. Receive never reads it. The
                // temp buffer is disposed after sending.
                using var message = new FastBufferWriter(sizeof(ulong), Unity.Collections.Allocator.Temp);
                ulong id = mine.NetworkObjectId;
                message.WriteValueSafe(in id);
                manager.CustomMessagingManager.SendNamedMessage(Channel, target.actualClientId, message);
            }
            Plugin.Log.LogInfo($"[RareScreamer] Triggered mine={mine.NetworkObjectId}, player={target.actualClientId}, chance={Plugin.RareChance.Value}%");
        }

        private static void Receive(ulong sender, FastBufferReader reader)
        {
            // Accepts messages only from the server. It also skips on a server, so a host shows
            // only through the local path in TryTrigger.
            if (sender == NetworkManager.ServerClientId && manager != null && !manager.IsServer) Show();
        }

        private static void Show()
        {
            if (showing) return;
            if (frames == null || clip == null || Array.Exists(frames, frame => frame == null))
            {
                Plugin.Log.LogWarning("[RareScreamer] Assets not ready; jumpscare skipped.");
                return;
            }
            // A static class cannot run coroutines, so it borrows ThrowRunner's MonoBehaviour.
            ThrowRunner.Instance.StartCoroutine(Animate());
        }

        /// <summary>
        /// Builds an overlay canvas, starts the clip, steps frames by real elapsed time, hides the
        /// image, then waits out the rest of the clip before destroying everything.
        /// </summary>
        private static IEnumerator Animate()
        {
            showing = true;
            var root = new GameObject("RareLandmineScreamer", typeof(Canvas));
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Close to the top of the sortingOrder range, so this canvas draws above the game's
            // other overlay canvases.
            canvas.sortingOrder = 32760;
            var overlay = new GameObject("FoxyOverlay", typeof(RectTransform), typeof(RawImage));
            overlay.transform.SetParent(root.transform, false);
            var rect = overlay.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Anchors 0 to 1 with zero offsets stretch the image over the whole screen.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var image = overlay.GetComponent<RawImage>();
            // Lets clicks pass through to the UI underneath.
            image.raycastTarget = false;

            var source = root.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // 0 makes the sound 2D, so its volume does not depend on where the listener is.
            source.spatialBlend = 0f;
            source.PlayOneShot(clip, Plugin.RareVolume.Value);

            // Real time ignores Time.timeScale, so a paused game still advances and ends the
            // animation.
            float start = Time.realtimeSinceStartup;
            float fps = Plugin.RareFps.Value;
            try
            {
                while (root != null)
                {
                    // The frame index comes from elapsed time. At 20 fps, 0.36 s gives frame 7 and
                    // 0.70 s gives 14, which ends the loop. A slow update can skip frames.
                    int frame = (int)((Time.realtimeSinceStartup - start) * fps);
                    if (frame >= frames.Length) break;
                    image.texture = frames[frame];
                    yield return null;
                }
                if (image != null) image.enabled = false;
                // With a 3.0 s clip and an animation that ended at 0.7 s, this waits the remaining
                // 2.3 s.
                float rest = clip.length - (Time.realtimeSinceStartup - start);
                if (rest > 0f) yield return new WaitForSecondsRealtime(rest);
            }
            finally
            {
                // The finally block also runs if the coroutine is stopped early, so the canvas is
                // removed and showing is reset.
                if (root != null) UnityEngine.Object.Destroy(root);
                showing = false;
            }
        }
    }
}
