/*
 * Drives the visual, audio and timing side of a coin-throw and mine mechanic. CheatHud reads
 * static status strings and a charge value that other code sets, and turns them into a
 * bottom-right text block and a four-segment bar. ChompCall runs on the server for a triggered
 * mine: it flashes nearby players, passes the position to ThrowNetwork, and spawns a MouthDogAI
 * enemy on the NavMesh. CoinEffects loads two audio clips and spawns short-lived sounds, lights,
 * beams and explosion visuals, and turns mines into glowing projectiles or hides them; the three
 * MonoBehaviours own the trails, lights and materials those calls create. CoinPlan holds pure
 * timing and motion formulas that give the same output for the same seed and index.
 * CoinEffects.Load must finish before Sound can be heard, because clips that have not loaded stay
 * null and Play skips them.
 */
using System;
using System.Collections;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using LorsaLio.Behaviours;

namespace LorsaLio
{
    // Local on-screen status indicators.
    internal static class CheatHud
    {
        /// <summary>
        /// Each status line is hidden when null or empty; non-empty lines are stacked in the order
        /// Parry, Guided, Coin.
        /// </summary>
        internal static string Parry;
        internal static string Guided;
        internal static string Coin;
        /// <summary>
        /// A negative value hides the charge bar; values from 0 to 1 fill its four segments in
        /// turn.
        /// </summary>
        internal static float Charge = -1f;
        /// <summary>
        /// Built lazily the first time Charge is non-negative, then kept and only shown or hidden.
        /// </summary>
        private static GameObject bar;
        private static Image[] fills;

        private static GameObject root;
        private static TMP_Text text;
        /// <summary>
        /// The last text written to the TMP component; null forces a rebuild the next time anything
        /// is shown.
        /// </summary>
        private static string previous;

        /// <summary>
        /// Raw inputs from the last rebuild, compared by reference and value so an unchanged frame
        /// costs only a few string comparisons.
        /// </summary>
        private static string previousParry;
        private static string previousGuided;
        private static string previousCoin;

        /// <summary>
        /// Builds the overlay on first use, updates the bar, and rewrites the text only when the
        /// combined status has changed.
        /// </summary>
        internal static void Tick()
        {
            // With nothing to show, the overlay is deactivated but kept, and the caches are
            // cleared so the next visible frame rewrites the text.
            if (string.IsNullOrEmpty(Parry) && string.IsNullOrEmpty(Guided) && string.IsNullOrEmpty(Coin) && Charge < 0f)
            {
                if (root != null) root.SetActive(false);
                previous = null;
                previousParry = null;
                previousGuided = null;
                previousCoin = null;
                return;
            }

            // Requires the player's game UI (so a dedicated server never shows it).
            if (HUDManager.Instance == null)
                return;

            // Created once on demand; it borrows its font from the HUD's first control-tip line,
            // so HUDManager must exist, which the check above ensures.
            if (root == null)
            {
                root = new GameObject("Brivinia.PrivateIndicators", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                // Surviving scene loads keeps the static root reference valid, so the overlay is
                // never rebuilt.
                UnityEngine.Object.DontDestroyOnLoad(root);
                var overlay = root.GetComponent<Canvas>();
                overlay.renderMode = RenderMode.ScreenSpaceOverlay;
                // A very high sorting order draws this overlay above screen-space canvases that
                // have a lower order.
                overlay.sortingOrder = 32740;
                var scaler = root.GetComponent<CanvasScaler>();
                // Scales against a 1920x1080 reference, weighting width and height equally, so
                // positions stay proportional at other resolutions.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 0.5f;

                var go = new GameObject("Status", typeof(RectTransform), typeof(TextMeshProUGUI));
                go.transform.SetParent(root.transform, false);
                var rect = go.GetComponent<RectTransform>();
                // Bottom-right, as far as practical from the player's centred crosshair.
                rect.pivot = new Vector2(1, 0);
                rect.anchorMin = rect.anchorMax = new Vector2(1, 0);
                rect.anchoredPosition = new Vector2(-35, 160);
                rect.sizeDelta = new Vector2(750, 135);

                text = go.GetComponent<TextMeshProUGUI>();
                var label = HUDManager.Instance.controlTipLines[0];
                text.font = label.font;
                text.fontSize = 26;
                text.alignment = TextAlignmentOptions.BottomRight;
                text.color = new Color(0.5f, 0.9f, 1f);
                text.raycastTarget = false;
            }
            // The bar sits at y 310, just above the text box, which spans y 160 to 295, leaving a
            // 15-unit gap.
            if (Charge >= 0f && bar == null)
            {
                bar = new GameObject("CoinChargeSegments", typeof(RectTransform));
                bar.transform.SetParent(root.transform, false);
                var rect = bar.GetComponent<RectTransform>();
                rect.pivot = new Vector2(1, 0);
                rect.anchorMin = rect.anchorMax = new Vector2(1, 0);
                rect.anchoredPosition = new Vector2(-35, 310);
                rect.sizeDelta = new Vector2(396, 20);
                // Four 96-wide segments placed 100 apart leave 4-unit gaps; the last one ends at
                // 3*100+96 = 396, the bar's width.
                fills = new Image[4];
                for (var i = 0; i < 4; i++)
                {
                    var segment = new GameObject("Segment" + i, typeof(RectTransform), typeof(Image));
                    segment.transform.SetParent(bar.transform, false);
                    var segmentRect = segment.GetComponent<RectTransform>();
                    segmentRect.pivot = segmentRect.anchorMin = segmentRect.anchorMax = Vector2.zero;
                    segmentRect.anchoredPosition = new Vector2(i * 100f, 0);
                    segmentRect.sizeDelta = new Vector2(96, 20);

                    var background = segment.GetComponent<Image>();
                    background.color = new Color(0.08f, 0.12f, 0.18f, 0.9f);
                    background.raycastTarget = false;

                    var fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                    fillObject.transform.SetParent(segment.transform, false);
                    var fillRect = fillObject.GetComponent<RectTransform>();
                    fillRect.anchorMin = Vector2.zero;
                    fillRect.anchorMax = Vector2.one;
                    // The fill starts stretched over its whole segment; its anchorMax.x is then
                    // set each frame to the filled fraction.
                    fillRect.offsetMax = fillRect.offsetMin = Vector2.zero;
                    fills[i] = fillObject.GetComponent<Image>();
                    fills[i].color = new Color(0.4f, 0.85f, 1f);
                    fills[i].raycastTarget = false;
                }
            }
            if (bar != null)
            {
                bar.SetActive(Charge >= 0f);
                // Each segment i fills by Clamp01(Charge*4 - i); for Charge 0.6 that is 2.4,
                // giving fills of 1, 1, 0.4 and 0.
                if (Charge >= 0f)
                    for (var i = 0; i < 4; i++)
                        fills[i].rectTransform.anchorMax = new Vector2(Mathf.Clamp01(Charge * 4f - i), 1);
            }
            // Re-shows the overlay after an earlier empty frame hid it.
            if (!root.activeSelf)
                root.SetActive(true);

            // Compare the actual status text every frame and rebuild the
            // TMP mesh only when it has changed.
            if (previousParry == Parry && previousGuided == Guided && previousCoin == Coin && previous != null)
                return;
            previousParry = Parry;
            previousGuided = Guided;
            previousCoin = Coin;
            // Empty entries are skipped, so no blank line appears between the status lines.
            var state = Parry ?? "";
            if (!string.IsNullOrEmpty(Guided))
                state += (state.Length > 0 ? "\n" : "") + Guided;
            if (!string.IsNullOrEmpty(Coin))
                state += (state.Length > 0 ? "\n" : "") + Coin;
            // Inputs can change while the joined text stays the same, for example Parry going from
            // null to "", so the text is compared again before the mesh is rebuilt.
            if (previous == state)
                return;
            previous = state;
            text.text = state;
        }
    }

    /// <summary>
    /// Server-side handler for a mine's chomp: a local flash, a network broadcast, then a delayed
    /// enemy spawn.
    /// </summary>
    internal static class ChompCall
    {
        internal static void Activate(CustomMine mine)
        {
            // Acts only on the server, and only once per mine, because ChompTriggered is set
            // before any effect runs.
            if (!mine.IsServer || mine.ChompTriggered)
                return;
            mine.ChompTriggered = true;
            var position = mine.transform.position;
            Flash(position);
            ThrowNetwork.BroadcastChomp(position);
            // A mine outside the factory spawns an enemy flagged as outside.
            ThrowRunner.Instance.StartCoroutine(SpawnDog(position, !mine.isInFactory));
        }

        /// <summary>
        /// Applies a flash only for a living local player within 15 units of the position.
        /// </summary>
        internal static void Flash(Vector3 position)
        {
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player.isPlayerDead || HUDManager.Instance == null || Vector3.Distance(player.transform.position, position) > 15f)
                return;
            // The filter value is read before and after the game's stun explosion, so the flash
            // that explosion adds can be told apart from one already running.
            var before = HUDManager.Instance.flashFilter;
            StunGrenadeItem.StunExplosion(position, false, 1f, 0f, 1f, false, null, null, 0f);
            var after = HUDManager.Instance.flashFilter;
            // A stronger flash already in progress is left untouched.
            if (before > after)
            {
                HUDManager.Instance.flashFilter = before;
                return;
            }
            // Any new flash is handed to ShortFlash, which shortens it to under a second.
            if (after > 0f)
                ThrowRunner.Instance.StartCoroutine(ShortFlash(after));
        }

        // Holds the flash briefly, then fades it out; yields to any newer, stronger flash.
        private static IEnumerator ShortFlash(float strength)
        {
            // Real time is used, so the fade is unaffected by the game's time scale.
            var start = Time.realtimeSinceStartup;
            var last = strength;
            while (HUDManager.Instance != null)
            {
                var elapsed = Time.realtimeSinceStartup - start;
                // A filter more than 0.1 above the value last written means a newer, stronger
                // flash took over, so this fade stops without touching it.
                if (HUDManager.Instance.flashFilter > last + 0.1f)
                    yield break;
                // The flash holds full strength for 0.25 s, then fades linearly over 0.45 s; at
                // elapsed 0.475 it is strength * (1 - 0.225/0.45) = half strength.
                last = strength * Mathf.Clamp01(1f - Mathf.Max(0f, elapsed - 0.25f) / 0.45f);
                HUDManager.Instance.flashFilter = last;
                if (elapsed >= 0.7f)
                    yield break;
                yield return null;
            }
        }

        private static IEnumerator SpawnDog(Vector3 position, bool outside)
        {
            // After the short delay the server state is checked again before spawning.
            yield return new WaitForSeconds(0.15f);
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer || RoundManager.Instance == null)
                yield break;

            EnemyType dogType = null;
            // Takes the first loaded EnemyType whose prefab carries MouthDogAI;
            // FindObjectsOfTypeAll also finds assets that are not in the scene.
            foreach (var type in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (type.enemyPrefab != null && type.enemyPrefab.GetComponent<MouthDogAI>() != null)
                {
                    dogType = type;
                    break;
                }
            }
            UnityEngine.AI.NavMeshHit hit;
            // The spawn point is the nearest NavMesh point within 8 units on any area; if there is
            // none, or no dog type, nothing is spawned.
            if (dogType == null || !UnityEngine.AI.NavMesh.SamplePosition(position, out hit, 8f, -1))
            {
                Plugin.Log.LogError("[ChompCall] Cannot spawn dog: missing enemy prefab or nearby NavMesh.");
                yield break;
            }
            NetworkObjectReference reference = RoundManager.Instance.SpawnEnemyGameObject(hit.position, 0f, -1, dogType);
            NetworkObject spawned;
            // Clients receive the network id and outside flag, and the same flag is applied
            // locally on the server.
            if (reference.TryGet(out spawned, null))
            {
                var id = spawned.NetworkObjectId;
                ThrowNetwork.BroadcastDogLocation(id, outside);
                yield return ApplyDogLocation(id, outside);
                Plugin.Log.LogInfo(string.Format("[ChompCall] Spawned one Eyeless Dog id={0}, outside={1}, position={2}", id, outside, hit.position));
            }
        }

        // Waits up to three seconds for the spawned dog to appear locally.
        internal static IEnumerator ApplyDogLocation(ulong id, bool outside)
        {
            // Waits one frame first, then polls the spawned objects each frame until the id
            // appears or three real-time seconds pass, in which case it gives up silently.
            yield return null;
            var deadline = Time.realtimeSinceStartup + 3f;
            while (NetworkManager.Singleton != null && Time.realtimeSinceStartup < deadline)
            {
                NetworkObject networkObject;
                if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject))
                {
                    var dog = networkObject.GetComponent<MouthDogAI>();
                    if (dog != null)
                        dog.SetEnemyOutside(outside);
                    // Polling stops once the object is found, even if it has no MouthDogAI
                    // component.
                    yield break;
                }
                yield return null;
            }
        }
    }

    internal static class CoinEffects
    {
        /// <summary>
        /// Both stay null until Load succeeds; Play ignores null clips, so a missing file only
        /// means silence.
        /// </summary>
        private static AudioClip flip;
        private static AudioClip punch;

        internal static IEnumerator Load()
        {
            // The two clips are loaded one after the other from the resource pack's sherycheats
            // folder.
            foreach (var name in new[] { "coinflip", "punch_projectile" })
            {
                var path = Path.Combine(ResourcePack.Directory, "sherycheats", name + ".ogg");
                // The path becomes a file URI, and any '+' in it is sent percent-encoded as %2B.
                using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri.Replace("+", "%2B"), AudioType.OGGVORBIS))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        if (name == "coinflip")
                            flip = DownloadHandlerAudioClip.GetContent(request);
                        else
                            punch = DownloadHandlerAudioClip.GetContent(request);
                    }
                    else
                    {
                        // On failure the error is logged and the clip stays null.
                        Plugin.Log.LogError("[Audio] Cannot load supplied coin clip: " + request.error);
                    }
                }
            }
        }

        internal static void Sound(bool impact, Vector3 point)
        {
            Play(impact ? punch : flip, point);
        }

        internal static void Ribbon(GameObject visual)
        {
            visual.AddComponent<CoinRibbon>();
        }

        /// <summary>
        /// Plays a one-shot 3D sound at a point on its own temporary object.
        /// </summary>
        private static void Play(AudioClip clip, Vector3 point)
        {
            if (clip == null)
                return;
            var sound = new GameObject("Coin.Sound");
            sound.transform.position = point;
            var source = sound.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 2f;
            source.maxDistance = 40f;
            // Volume falls linearly from full at 2 units to silent at 40, with no Doppler shift.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            source.clip = clip;
            source.Play();
            // The object outlives the clip by 0.2 s, so playback is not cut short.
            UnityEngine.Object.Destroy(sound, clip.length + 0.2f);
        }

        internal static void Beam(Vector3 from, Vector3 to, float seconds, float width)
        {
            // CoinBeam.Init schedules the new object's destruction, so the caller owns nothing
            // afterwards.
            new GameObject("Coin.StraightRay").AddComponent<CoinBeam>().Init(from, to, seconds, width);
        }

        internal static void Flash(Vector3 point, int total)
        {
            var flash = new GameObject("Coin.ImpactFlash");
            flash.transform.position = point;
            var light = flash.AddComponent<Light>();
            light.color = new Color(0.5f, 0.85f, 1f);
            // Light grows with total: range 3+total and intensity 2000*total² candela, so total 2
            // gives range 5 and 8000 cd for 0.12 s.
            light.range = 3 + total;
            flash.AddComponent<HDAdditionalLightData>().SetIntensity(2000 * total * total, LightUnit.Candela);
            UnityEngine.Object.Destroy(flash, 0.12f);
        }

        // Turns a mine into a small, non-colliding, glowing projectile.
        internal static void Projectile(CustomMine mine, int total)
        {
            // Null mines and mines that are already exploding are left unchanged.
            if (mine == null || mine.IsExploding)
                return;
            mine.QuietDiagnostics = true;
            mine.SetTestingVariant(1);
            mine.SilenceForCoin();
            // The scale is taken from the prefab's world scale times VisualScale, so it does not
            // depend on the mine's current scale.
            mine.transform.localScale = Plugin.customMinePrefab.transform.lossyScale * CoinPlan.VisualScale;
            // Colliders and Landmine components are switched off, inactive children included, so
            // the projectile cannot trigger or block anything.
            foreach (var collider in mine.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var landmine in mine.GetComponentsInChildren<Landmine>(true))
                landmine.enabled = false;
            // The glow is added only once; a later call with a different total does not change an
            // existing glow.
            if (mine.GetComponent<CoinShotGlow>() == null)
                mine.gameObject.AddComponent<CoinShotGlow>().Total = total;
        }

        /// <summary>
        /// Removes a mine from play: it stops the glow, runs the mine's detonation and abduction
        /// steps, hides every renderer, and disables colliders and landmines.
        /// </summary>
        internal static void Hide(CustomMine mine)
        {
            if (mine == null)
                return;
            var glow = mine.GetComponent<CoinShotGlow>();
            if (glow != null)
                UnityEngine.Object.Destroy(glow);
            mine.UntargetedExplosion = true;
            mine.ReceiveDetonation(mine.transform.position);
            mine.BeginAbduction();
            foreach (var renderer in mine.GetComponentsInChildren<Renderer>(true))
                renderer.forceRenderingOff = true;
            foreach (var collider in mine.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var landmine in mine.GetComponentsInChildren<Landmine>(true))
            {
                // Marking each landmine as exploded as well as disabling it keeps it from counting
                // as live.
                landmine.hasExploded = true;
                landmine.enabled = false;
            }
            // Cleanup runs only on the server.
            if (mine.IsServer)
                mine.Cleanup();
        }

        /// <summary>
        /// Hides the mine, then plays the prefab's detonation sound and a visual-only copy of the
        /// game's explosion scaled by total.
        /// </summary>
        internal static void Explode(CustomMine mine, Vector3 point, int total)
        {
            Hide(mine);
            var landmine = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
            Play(landmine != null ? landmine.mineDetonate : null, point);
            var prefab = StartOfRound.Instance?.explosionPrefab;
            if (prefab != null)
            {
                var explosion = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
                // The explosion's own audio is stopped and its colliders are disabled, so the
                // single sound played above is the only audio and the copy touches nothing.
                foreach (var source in explosion.GetComponentsInChildren<AudioSource>(true))
                {
                    source.Stop();
                    source.enabled = false;
                }
                foreach (var collider in explosion.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
                explosion.transform.localScale *= total;
                foreach (var particles in explosion.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particles.main;
                    // Hierarchy scaling makes the particles follow the transform scale multiplied
                    // by total just above.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    particles.Play(false);
                }
                UnityEngine.Object.Destroy(explosion, 8f);
            }
            // The call into MineDiagnostics uses fixed arguments that are not scaled by total.
            MineDiagnostics.Explosion(point, false, 5.7f, 6f, 50, 0f, null, false, true);
        }
    }

    /// <summary>
    /// A thin cyan trail, lasting 0.35 s, that tapers from 0.025 to 0.002 wide and fades to
    /// transparent.
    /// </summary>
    internal sealed class CoinRibbon : MonoBehaviour
    {
        private Material material;
        private TrailRenderer trail;

        private void Awake()
        {
            trail = gameObject.AddComponent<TrailRenderer>();
            trail.time = 0.35f;
            trail.minVertexDistance = 0.025f;
            trail.startWidth = 0.025f;
            trail.endWidth = 0.002f;
            trail.startColor = new Color(0.5f, 0.9f, 1f, 0.8f);
            trail.endColor = new Color(0.2f, 0.6f, 1f, 0f);
            // HDRP/Unlit is used if it can be found, with Unlit/Color as the fallback.
            material = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
            // HDRP's unlit shader reads _UnlitColor; other shaders get the plain material colour.
            if (material.HasProperty("_UnlitColor"))
                material.SetColor("_UnlitColor", new Color(0.5f, 0.9f, 1f));
            else
                material.color = new Color(0.5f, 0.9f, 1f);
            trail.sharedMaterial = material;
            trail.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// Clearing on re-enable keeps the trail from drawing a streak from where the object was
        /// before.
        /// </summary>
        private void OnEnable()
        {
            if (trail != null)
                trail.Clear();
        }

        /// <summary>
        /// Each instance owns its material and destroys it along with itself.
        /// </summary>
        private void OnDestroy()
        {
            if (material != null)
                Destroy(material);
        }
    }

    /// <summary>
    /// A light and trail on a child of a projectile mine, sized by Total.
    /// </summary>
    internal sealed class CoinShotGlow : MonoBehaviour
    {
        /// <summary>
        /// Projectile assigns Total right after AddComponent, before Start runs, so Start sees the
        /// real value; 2 is used only if nothing assigns it.
        /// </summary>
        internal int Total = 2;
        private CustomMine mine;
        private Material material;
        private GameObject root;
        private float created;

        private void Start()
        {
            mine = GetComponent<CustomMine>();
            created = Time.time;
            root = new GameObject("Coin.FinalLightTrail");
            // As a child, the light and trail move with the mine and are removed in OnDestroy.
            root.transform.SetParent(transform, false);
            var light = root.AddComponent<Light>();
            light.color = new Color(0.5f, 0.85f, 1f);
            light.range = 5 + Total;
            // Total 3 gives range 8 and 2000*9 = 18000 cd.
            root.AddComponent<HDAdditionalLightData>().SetIntensity(2000 * Total * Total, LightUnit.Candela);
            var trail = root.AddComponent<TrailRenderer>();
            trail.time = 0.2f;
            // The trail width scales with Total: 0.012*3 = 0.036 for Total 3.
            trail.startWidth = 0.012f * Total;
            trail.endWidth = 0f;
            material = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
            material.color = new Color(0.6f, 0.9f, 1f);
            trail.sharedMaterial = material;
            trail.startColor = Color.white;
            trail.endColor = new Color(0.3f, 0.7f, 1f, 0f);
        }

        private void Update()
        {
            // && binds tighter than ||, so the glow is removed when the mine is gone, or when it
            // is over a second old and no longer in flight.
            if (mine == null || Time.time - created > 1f && !mine.InFlight)
                Destroy(this);
        }

        private void OnDestroy()
        {
            if (root != null)
                Destroy(root);
            if (material != null)
                Destroy(material);
        }
    }

    internal sealed class CoinBeam : MonoBehaviour
    {
        private Material material;

        /// <summary>
        /// Draws a two-point world-space line that narrows to 60% of width at its end, then
        /// destroys its own object after the given seconds.
        /// </summary>
        internal void Init(Vector3 from, Vector3 to, float seconds, float width)
        {
            var line = gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.startWidth = width;
            line.endWidth = width * 0.6f;
            line.shadowCastingMode = ShadowCastingMode.Off;
            material = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
            if (material.HasProperty("_UnlitColor"))
                material.SetColor("_UnlitColor", new Color(0.5f, 0.9f, 1f));
            else
                material.color = new Color(0.5f, 0.9f, 1f);
            line.sharedMaterial = material;
            Destroy(gameObject, seconds);
        }

        private void OnDestroy()
        {
            if (material != null)
                Destroy(material);
        }
    }

    /// <summary>
    /// Pure timing and motion formulas; the same seed and index always give the same values.
    /// </summary>
    internal static class CoinPlan
    {
        /// <summary>
        /// Holding this long gives the full count of four.
        /// </summary>
        internal const double ChargeSeconds = 2.2;
        internal const double ReadyDelay = 0.65;
        internal const double Lifetime = 5;
        internal const double Hold = 0.1, FallSeconds = 0.025;
        internal const float VisualScale = 0.12f;
        /// <summary>
        /// Count is ceil(held/2.2*4) clamped to 1..4; held 1.0 s gives ceil(1.82) = 2, and zero or
        /// negative time still gives 1.
        /// </summary>
        internal static int Count(double held)
        {
            return Math.Max(1, Math.Min(4, (int)Math.Ceiling(Math.Max(0, held) / ChargeSeconds * 4)));
        }
        /// <summary>
        /// Base speed is at least 1, times 1.5 per impact, up to 4 impacts; base 10 with 2 impacts
        /// gives 22.5.
        /// </summary>
        internal static float Speed(float baseSpeed, int impacts)
        {
            return Math.Max(1f, baseSpeed) * (float)Math.Pow(1.5, Math.Max(0, Math.Min(4, impacts)));
        }
        // First time after launch at which a projectile of the given speed reaches
        // the target distance; NaN if not within 128 seconds.
        internal static double Intercept(double launch, double speed, Func<double, double> distance)
        {
            // Doubles the window from 1 s (1, 2, 4, ... up to 128) until the projectile's range
            // speed*high reaches the distance at that time.
            double high = 1;
            while (high < 128 && distance(launch + high) > speed * high) high *= 2;
            if (distance(launch + high) > speed * high) return double.NaN;
            // Forty bisection steps then narrow the crossing, keeping end on the reached side; for
            // a constant distance of 30 and speed 10 the bracket is 4 s and end converges on
            // launch+3.
            double low = launch, end = launch + high;
            for (int i = 0; i < 40; i++)
            {
                double mid = (low + end) * 0.5;
                if (distance(mid) > speed * (mid - launch)) low = mid;
                else end = mid;
            }
            return end;
        }
        internal static double Sample(ulong seed, int index, uint salt)
        {
            // Folds the 64-bit seed to 32 bits, mixes in index+1 (so index 0 still changes the
            // hash) and salt, then mixes with shifts and multiplies.
            int h = unchecked((int)((uint)seed ^ (uint)(seed >> 32)));
            h ^= unchecked((index + 1) * (int)0x9E3779B9u);
            h ^= unchecked((int)salt);
            h = (h ^ (int)((uint)h >> 16)) * unchecked((int)0x7FEB352Du);
            h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x846CA68Bu);
            unchecked { h ^= (int)((uint)h >> 16); }
            // The low 24 bits divided by 2^24-1 give a value in [0, 1] inclusive; each salt gives
            // its own independent stream per index.
            return ((uint)h & 0xFFFFFFu) / 16777215.0;
        }
        internal static double SpawnAt(ulong seed, int index)
        {
            // Spawns are spaced 0.11 s apart with up to 0.05 s jitter; index 2 lands between 0.22
            // and 0.27.
            return index * 0.11 + Sample(seed, index, 1) * 0.05;
        }
        internal static double Drift(double age, ulong seed, int index)
        {
            age = Math.Max(0, age);
            // Eases from 0 toward a limit of 3 to 5.5 at a rate of 2.6 to 3.6 per second; negative
            // ages count as 0.
            return (3 + 2.5 * Sample(seed, index, 2)) * (1 - Math.Exp(-age * (2.6 + Sample(seed, index, 3))));
        }
        internal static double Lift(double age, ulong seed, int index)
        {
            age = Math.Max(0, age);
            // + binds before &, so (index + low seed bit) & 1 alternates low arcs (0.55 to 0.95)
            // and high arcs (1.40 to 1.95); an even seed gives index 0 a low arc.
            double high = (index + (int)(seed & 1) & 1) == 0 ? 0.55 + 0.40 * Sample(seed, index, 4) : 1.40 + 0.55 * Sample(seed, index, 4);
            // Rises toward that height, sags by 0.02*age², and never goes below -0.15.
            return Math.Max(-0.15, high * (1 - Math.Exp(-age * (4.8 + Sample(seed, index, 5)))) - 0.02 * age * age);
        }
        internal static double SpinTime(double age, double afterShot, int carrier,
                                        int coins, double[] hits)
        {
            // Up to Hold (0.1 s) is subtracted for each neighbouring hit that has already
            // happened; hits before carrier and at carrier are checked, so hits needs at least
            // coins entries. With afterShot 0.5 and hits[carrier-1] 0.45, 0.05 is subtracted.
            if (carrier > 0)
                age -= Math.Max(0, Math.Min(Hold, afterShot - hits[carrier - 1]));
            if (carrier < coins)
                age -= Math.Max(0, Math.Min(Hold, afterShot - hits[carrier]));
            return age;
        }
    }
}
