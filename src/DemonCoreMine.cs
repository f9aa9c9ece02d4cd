/*
 * Turns a triggered demon-core mine into a timed radiation source. The host creates each core and
 * sends its position, end time, radius and damage range to clients over one named message channel,
 * and every peer builds a glowing, humming marker for it. Tick must run repeatedly: it follows the
 * current network manager, drops expired cores, has the host radiate enemies, and damages the
 * local player and fades a screen-noise overlay by distance. Client triggers reach the host only
 * as requests, and all static state is reset whenever the manager changes or goes away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorsaLio.Behaviours;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace LorsaLio
{
    /// <summary>
    /// Runs the demon-core effect of a triggered demon-core landmine and keeps it in sync between
    /// the host and the clients.
    /// </summary>
    internal static class DemonCoreMine
    {
        /// <summary>
        /// Name under which Receive is registered for the current manager; every message begins
        /// with a kind byte and a network object id.
        /// </summary>
        private const string Channel = "galrorex.landmines.demoncore.v1";
        /// <summary>
        /// Only mines whose Variant equals this value are started, checked both where the trigger
        /// happens and again on the host.
        /// </summary>
        private const int DemonCoreMineKind = 3;
        /// <summary>
        /// One running core; End is an absolute server time, so host and clients expire it
        /// together, and Visual is the marker destroyed on expiry or reset.
        /// </summary>
        private sealed class Core
        {
            internal Vector3 Position;
            internal double End;
            internal float Radius;
            internal float MinDamage;
            internal float MaxDamage;
            internal GameObject Visual;
        }

        private static readonly Dictionary<ulong, Core> active = new Dictionary<ulong, Core>();
        /// <summary>
        /// Ids the host has already started, kept after expiry so a mine can never start twice in
        /// one session.
        /// </summary>
        private static readonly HashSet<ulong> triggered = new HashSet<ulong>();
        private static readonly List<ulong> expired = new List<ulong>();
        private static NetworkManager manager;
        private static UnityEngine.UI.RawImage noise;
        private static Texture2D noiseTexture;
        private static GameObject noiseRoot;
        private static readonly Color32[] pixels = new Color32[96 * 64];
        private static System.Random random = new System.Random();
        /// <summary>
        /// exposure counts seconds spent in noise range, damageDebt carries fractional damage
        /// between frames, and nextNoise and nextDamageTick are unscaled times.
        /// </summary>
        private static float exposure, damageDebt, noiseAlpha, nextNoise, nextDamageTick;
        private static AudioClip hum;
        /// <summary>
        /// Server time in seconds, shared by host and clients; valid only while manager is set.
        /// </summary>
        private static double Now { get { return manager.ServerTime.Time; } }

        internal static void Tick()
        {
            var current = NetworkManager.Singleton;
            // A manager that is not listening counts as none, so leaving a session clears all
            // state; so does a client that is not yet connected, whose requests could be dropped.
            if (current != null && (!current.IsListening || !current.IsServer && !current.IsConnectedClient)) current = null;
            // On any change of manager, the old handler is unregistered and cores, visuals, the
            // overlay and counters are discarded before the new manager is adopted.
            if (manager != current)
            {
                if (manager != null && manager.CustomMessagingManager != null)
                    manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
                foreach (var core in active.Values) UnityEngine.Object.Destroy(core.Visual);
                active.Clear();
                triggered.Clear();
                exposure = damageDebt = noiseAlpha = 0f;
                if (noiseRoot != null) UnityEngine.Object.Destroy(noiseRoot);
                if (noiseTexture != null) UnityEngine.Object.Destroy(noiseTexture);
                noiseRoot = null; noiseTexture = null; noise = null;
                manager = current;
                if (manager != null)
                {
                    manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
                    // A newly connected client asks the host with kind 2 and an unused id of 0 for
                    // cores that were already running.
                    if (!manager.IsServer) Send(2, 0);
                }
            }
            if (manager == null) return;

            expired.Clear();
            foreach (var pair in active) if (Now >= pair.Value.End) expired.Add(pair.Key);
            foreach (ulong id in expired)
            {
                UnityEngine.Object.Destroy(active[id].Visual);
                active.Remove(id);
            }

            if (manager.IsServer)
                EnemyMineEffects.Radiate(enemy =>
                {
                    float total = 0f;
                    foreach (var core in active.Values)
                        total += DemonCoreRanges.DamageRate(
                            Vector3.Distance(enemy.transform.position, core.Position), core.Radius, core.MinDamage, core.MaxDamage) * 0.1f;
                    return total;
                });

            var player = GameNetworkManager.Instance?.localPlayerController;
            float playerRate = 0f, playerNoise = 0f;
            // Only a living, player-controlled local player owned by this peer is affected; rates
            // from several cores add up, while noise follows the strongest core.
            if (player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead)
                foreach (var core in active.Values)
                {
                    float d = Vector3.Distance(player.transform.position, core.Position);
                    playerRate += DemonCoreRanges.DamageRate(d, core.Radius, core.MinDamage, core.MaxDamage);
                    playerNoise = Mathf.Max(playerNoise, DemonCoreRanges.NoiseStrength(d, core.Radius));
                }
            // Leaving noise range resets exposure, so the overlay's ramp starts over on return.
            exposure = playerNoise > 0f ? exposure + Time.deltaTime : 0f;

            if (playerRate > 0f)
            {
                // Damage accrues fractionally and whole points are dealt at most every 0.25 s; at
                // 10 per second the debt reaches about 2.5 between ticks, so 2 is dealt and 0.5
                // carried.
                damageDebt += playerRate * Time.deltaTime;
                int amount = Mathf.FloorToInt(damageDebt);
                if (amount > 0 && Time.unscaledTime >= nextDamageTick)
                {
                    nextDamageTick = Time.unscaledTime + 0.25f;
                    damageDebt -= amount;
                    player.DamagePlayer(amount, hasDamageSFX: true, callRPC: true, CauseOfDeath.Unknown, 0, false, Vector3.zero);
                }
            }
            else { damageDebt = 0f; nextDamageTick = 0f; }

            // Target opacity grows with exposure until CoreNoiseRamp seconds have passed: strength
            // 0.5 after 1 s of a 2 s ramp gives 0.25 times CoreNoise.
            float target = playerNoise * Mathf.Clamp01(exposure / Plugin.CoreNoiseRamp.Value) * Plugin.CoreNoise.Value;
            // Opacity moves at most 2 per second, so a fade from 0 to 0.85 takes about 0.43 s.
            noiseAlpha = Mathf.MoveTowards(noiseAlpha, target, Time.deltaTime * 2f);
            DrawNoise(noiseAlpha);
        }

        internal static void Activate(CustomMine mine)
        {
            // Ticking first adopts the current manager if a trigger arrives before any Tick has
            // done so.
            if (manager == null) Tick();
            if (manager == null || mine == null || mine.Variant != DemonCoreMineKind) return;
            // The host starts the core itself; a client sends a kind 0 request and waits for the
            // host's broadcast.
            if (manager.IsServer) Start(mine);
            else Send(0, mine.NetworkObjectId);
        }

        private static void Start(CustomMine mine)
        {
            // Unspawned mines and repeats are ignored; triggered.Add returns false for an id
            // already started.
            if (!mine.IsSpawned || !triggered.Add(mine.NetworkObjectId)) return;
            ulong id = mine.NetworkObjectId;
            var core = new Core
            {
                Position = mine.transform.position,
                End = Now + Plugin.CoreDuration.Value,
                Radius = Plugin.CoreRadius.Value,
                MinDamage = Plugin.CoreMinDamage.Value,
                MaxDamage = Mathf.Max(Plugin.CoreMinDamage.Value, Plugin.CoreMaxDamage.Value)
            };
            Add(id, core);
            // The host's own entry was added just above, so only other clients receive the core.
            foreach (ulong client in manager.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId) Broadcast(client, id, core);
            Plugin.Log.LogInfo($"[DemonCore] Activated mine={id}, radius={core.Radius}m, duration={Plugin.CoreDuration.Value}s, damage={core.MinDamage}-{core.MaxDamage}/s.");
            // Finish the hosting object here after the core broadcast.
            if (mine.IsSpawned) mine.Cleanup();
        }

        private static void Send(byte kind, ulong id)
        {
            // Nine bytes hold the kind byte and the 8-byte id; requests always go to the server.
            using (var writer = new FastBufferWriter(9, Allocator.Temp))
            {
                writer.WriteValueSafe(kind); writer.WriteValueSafe(id);
                manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer);
            }
        }

        private static void Broadcast(ulong client, ulong id, Core core)
        {
            // The payload is 41 bytes: kind 1, id 8, position 12, End 8 and three floats 12; the
            // field order must match the reads in Receive.
            using (var writer = new FastBufferWriter(64, Allocator.Temp))
            {
                byte kind = 1;
                writer.WriteValueSafe(kind); writer.WriteValueSafe(id); writer.WriteValueSafe(core.Position);
                writer.WriteValueSafe(core.End); writer.WriteValueSafe(core.Radius); writer.WriteValueSafe(core.MinDamage); writer.WriteValueSafe(core.MaxDamage);
                manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer);
            }
        }

        private static void Receive(ulong sender, FastBufferReader reader)
        {
            // Every message starts with kind and id, even kind 2, whose id is unused.
            reader.ReadValueSafe(out byte kind); reader.ReadValueSafe(out ulong id);
            if (manager.IsServer)
            {
                // Kind 2 is answered only to its sender and only with cores still running.
                if (kind == 2)
                {
                    foreach (var pair in active)
                        if (Now < pair.Value.End) Broadcast(sender, pair.Key, pair.Value);
                    return;
                }
                // Kind 0 names a mine by network object id; unknown ids and other kinds are
                // dropped, and the variant is checked again here.
                if (kind != 0 || !manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj)) return;
                var mine = obj.GetComponent<CustomMine>();
                if (mine != null && mine.Variant == DemonCoreMineKind) Start(mine);
            }
            else if (sender == NetworkManager.ServerClientId && kind == 1)
            {
                var core = new Core();
                reader.ReadValueSafe(out core.Position); reader.ReadValueSafe(out core.End); reader.ReadValueSafe(out core.Radius); reader.ReadValueSafe(out core.MinDamage); reader.ReadValueSafe(out core.MaxDamage); Add(id, core);
            }
        }

        private static void Add(ulong id, Core core)
        {
            // Duplicates are ignored, and a core whose End has already passed on this peer's clock
            // is never shown, such as a late reply to a kind 2 request.
            if (active.ContainsKey(id) || core.End <= Now) return;

            // Replace the abandoned landmine's visible body with the solid active marker.
            if (manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject abandoned))
            {
                var abandonedMine = abandoned.GetComponent<CustomMine>();
                if (abandonedMine != null) abandonedMine.BeginAbduction();
            }

            // All marker parts hang under this root, so destroying Visual removes the sphere,
            // light and sound together.
            var visual = new GameObject("DemonCoreLandMine.Active");
            visual.transform.position = core.Position;
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ball.transform.SetParent(visual.transform, false);
            ball.transform.localScale = Vector3.one * 0.35f;
            UnityEngine.Object.Destroy(ball.GetComponent<Collider>());
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("HDRP/Unlit");
            if (shader != null)
            {
                var material = new Material(shader);
                // Colour scales with CoreLight over 20: at 20 it is the base blue, at 40 each
                // channel doubles.
                var blue = new Color(0.08f, 0.35f, 1f) * (Plugin.CoreLight.Value / 20f);
                material.color = blue;
                if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", blue);
                if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor", blue); material.EnableKeyword("_EMISSION"); }
                if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", blue);
                ball.GetComponent<Renderer>().sharedMaterial = material;
                // Materials created with new are not destroyed with their objects, so this
                // component frees it when the marker goes.
                visual.AddComponent<DemonCoreMaterial>().Material = material;
            }

            var environmentGlow = new GameObject("DemonCore.BlueEnvironmentLight");
            environmentGlow.transform.SetParent(visual.transform, false);
            environmentGlow.transform.localPosition = Vector3.up * 0.6f;
            var glow = environmentGlow.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.05f, 0.25f, 1f);
            glow.shadows = LightShadows.None;
            var hdGlow = environmentGlow.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            // Intensity is CoreLight times 30 candela, 600 cd at 20, and the light reaches as far
            // as the damage radius.
            hdGlow.SetIntensity(Plugin.CoreLight.Value * 30f, UnityEngine.Rendering.HighDefinition.LightUnit.Candela);
            hdGlow.SetRange(core.Radius);
            hdGlow.affectDiffuse = hdGlow.affectSpecular = true;
            hdGlow.lightDimmer = 1f;
            hdGlow.volumetricDimmer = 1f;
            hdGlow.fadeDistance = Mathf.Max(100f, core.Radius * 2f);

            var hum3d = visual.AddComponent<AudioSource>();
            hum3d.playOnAwake = false;
            hum3d.spatialize = false;
            hum3d.spatialBlend = 1f;
            // The hum stays at full volume within minDistance and fades linearly to silence at the
            // warning radius; for radius 10 that is 2 and 10.5.
            hum3d.minDistance = Mathf.Min(2f, core.Radius * 0.5f);
            hum3d.maxDistance = DemonCoreRanges.WarningRadius(core.Radius);
            hum3d.rolloffMode = AudioRolloffMode.Linear;
            // One hum clip is built on first use and shared by every core.
            if (hum == null) hum = MakeHum();
            hum3d.clip = hum; hum3d.loop = true; hum3d.volume = Mathf.Clamp01(Plugin.CoreHum.Value); hum3d.Play();
            core.Visual = visual; active[id] = core;
        }

        private static AudioClip MakeHum()
        {
            // A 2 s mono clip of 44100 samples mixing 60, 120, 240 and 960 Hz tones with a 4 Hz
            // swell between 0.9 and 1.0; every tone completes whole cycles in 2 s, so the loop
            // joins in phase, and the peak stays below 0.48.
            const int rate = 22050, seconds = 2;
            var data = new float[rate * seconds];
            for (int i = 0; i < data.Length; i++)
            {
                double t = (double)i / rate;
                data[i] = (float)((0.24 * Math.Sin(60 * Math.PI * 2 * t) + 0.16 * Math.Sin(120 * Math.PI * 2 * t) + 0.05 * Math.Sin(240 * Math.PI * 2 * t) + 0.025 * Math.Sin(960 * Math.PI * 2 * t)) * (0.9 + 0.1 * Math.Sin(4 * Math.PI * 2 * t)));
            }
            var clip = AudioClip.Create("DemonCore.MicrowaveHum", data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Driven from Tick; the noise texture is redrawn at most 15 times per second while the
        // overlay's fade follows every frame.
        private static void DrawNoise(float alpha)
        {
            // Near-zero opacity only hides the overlay; the canvas is kept for reuse until Tick
            // destroys it on a manager change.
            if (alpha <= 0.001f)
            {
                if (noiseRoot != null) noiseRoot.SetActive(false);
                return;
            }
            if (noiseRoot == null)
            {
                // Built on first need: a full-screen overlay canvas kept across scene loads,
                // sorted at 250, whose image ignores raycasts.
                noiseRoot = new GameObject("DemonCore.RadiationNoise", typeof(RectTransform), typeof(Canvas));
                UnityEngine.Object.DontDestroyOnLoad(noiseRoot);
                var canvas = noiseRoot.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 250;
                var image = new GameObject("Noise", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
                image.transform.SetParent(noiseRoot.transform, false);
                noise = image.GetComponent<UnityEngine.UI.RawImage>();
                noise.raycastTarget = false;
                var rect = noise.rectTransform;
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
                // The 96 by 64 point-filtered texture matches pixels and is stretched over the
                // screen, giving coarse blocks.
                noiseTexture = new Texture2D(96, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
                noise.texture = noiseTexture;
            }
            noiseRoot.SetActive(true);

            // Redraw the coarse noise texture periodically and let the per-frame fade carry the
            // transition between redraws.
            noise.color = new Color(0.65f, 0.8f, 1f, Mathf.Clamp(alpha, 0f, 0.85f));
            if (Time.unscaledTime < nextNoise) return;
            nextNoise = Time.unscaledTime + 1f / 15f;
            for (int i = 0; i < pixels.Length; i++)
            {
                byte value = (byte)random.Next(256);
                pixels[i] = new Color32(value, value, value, 255);
            }
            noiseTexture.SetPixels32(pixels);
            noiseTexture.Apply(false);
        }
    }

    /// <summary>
    /// Owns the per-core material and destroys it along with the marker it sits on.
    /// </summary>
    internal sealed class DemonCoreMaterial : MonoBehaviour
    {
        internal Material Material;
        private void OnDestroy() { if (Material != null) Destroy(Material); }
    }

    /// <summary>
    /// Distances are measured spherically from the core. Damage and screen noise have separate
    /// distances: noise starts slightly beyond the damage radius and grows towards the core.
    /// </summary>
    internal static class DemonCoreRanges
    {
        internal static float WarningRadius(float radius)
        {
            // Noise reaches 5% past the damage radius: radius 10 gives 10.5.
            return radius * 1.05f;
        }

        internal static float DamageRate(float distance, float radius, float minimum, float maximum)
        {
            // Rate rises linearly from minimum at the radius edge to maximum at the centre; with
            // radius 10 and range 2 to 10, distance 5 gives 6 per second, and 10 or more gives 0.
            if (radius <= 0f || distance >= radius) return 0f;
            float nearness = Math.Max(0f, Math.Min(1f, 1f - distance / radius));
            return minimum + (maximum - minimum) * nearness;
        }

        internal static float NoiseStrength(float distance, float radius)
        {
            float warning = WarningRadius(radius);
            // A non-positive radius gives no noise; between radius and warning radius strength
            // falls from 0.15 to 0, so radius 10 at distance 10.25 gives 0.075.
            if (radius <= 0f || distance >= warning) return 0f;
            if (distance >= radius) return 0.15f * (warning - distance) / (warning - radius);
            // Inside the radius strength rises from 0.15 at the edge to 1 at the centre,
            // continuous with the outer band; distance 5 gives 0.575.
            float nearness = Math.Max(0f, Math.Min(1f, 1f - distance / radius));
            return 0.15f + 0.85f * nearness;
        }
    }
}
