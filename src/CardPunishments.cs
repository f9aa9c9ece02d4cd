/*
 * Runs timed, card-triggered death effects on a chosen player and the visuals that go with them.
 * Begin maps a kind number to one effect: a launch, a thwomp drop, a lightning strike, a countdown
 * blast or an anvil. Each coroutine rechecks InRound and the player's state every frame and
 * usually ends in Kill, which only acts on the client that owns that player. CardThwomp follows a
 * shared server-time schedule: the server announces the drop lock and the impact through CardMine,
 * and each peer applies them through LockDrop and ApplyImpact, matched by seed. Crushed victims
 * get a FlatCardCorpse, which swaps the body's skinned meshes for squashed static copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using DunGen;
using TMPro;

namespace LorsaLio
{
    /// <summary>
    /// Static entry points and coroutines for the punishment effects; the coroutines run on
    /// ThrowRunner.Instance, so they outlive any single effect object.
    /// </summary>
    internal static class CardPunishments
    {
        /// <summary>
        /// True only while networking is listening and the ship has left its ship phase; every
        /// effect loop tests it each frame and stops once the round ends.
        /// </summary>
        internal static bool InRound => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;

        /// <summary>
        /// Dispatches one punishment. It is a no-op when the round is not running or the target is
        /// missing or already dead. Kinds with no branch here do nothing.
        /// </summary>
        internal static void Begin(ulong target, int kind, int seed, Vector3 point, bool indoors, float launchHeight, CardThwomp.Settings thwomp)
        {
            PlayerControllerB player = Tp2Mine.Player(target);
            if (!InRound || player == null || player.isPlayerDead)
            {
                return;
            }
            Plugin.Log.LogInfo($"[Cards] Punishment={kind}, target={target}, indoors={indoors}.");
            // Kind 1 takes the same path as kind 3, the thwomp.
            if (kind == 1)
            {
                kind = 3;
            }
            // Launch moves the character controller directly, so it starts only on the client that
            // owns the player.
            if (kind == 2 && player.IsOwner)
            {
                ThrowRunner.Instance.StartCoroutine(Launch(player, indoors, seed, launchHeight));
            }
            if (kind == 3)
            {
                CardThwomp.Begin(target, seed, point, thwomp);
            }
            if (kind == 4)
            {
                ThrowRunner.Instance.StartCoroutine(Lightning(player, seed));
            }
            if (kind == 5)
            {
                ThrowRunner.Instance.StartCoroutine(Countdown(player));
            }
            // The anvil is started only on the server; other peers get nothing from this branch.
            if (kind == 6 && NetworkManager.Singleton.IsServer)
            {
                AnvilMine.ActivateCard(player);
            }
        }

        /// <summary>
        /// Only the owning client calls KillPlayer, so every peer can run the same coroutine and
        /// the death still happens once. Calls for a dead or unowned player are ignored.
        /// </summary>
        internal static void Kill(PlayerControllerB player, CauseOfDeath cause, Vector3 force)
        {
            if (InRound && player != null && player.IsOwner && !player.isPlayerDead)
            {
                player.KillPlayer(force, true, cause, 0, Vector3.zero, false);
            }
        }

        /// <summary>
        /// Builds a flat-colour material, using HDRP Unlit when it exists and Unlit/Color
        /// otherwise. HDRP Unlit reads _UnlitColor rather than the main colour, so that property is
        /// set too. The caller owns the material and must destroy it.
        /// </summary>
        private static Material Material(Color color)
        {
            Material material = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
            material.color = color;
            if (material.HasProperty("_UnlitColor"))
            {
                material.SetColor("_UnlitColor", color);
            }
            return material;
        }

        /// <summary>
        /// Outdoors, flings the player straight up and lets them fall hard. Indoors, dashes them
        /// sideways into a wall, chosen from seeded random rays, and kills them on contact.
        /// </summary>
        private static IEnumerator Launch(PlayerControllerB player, bool indoors, int seed, float height)
        {
            if (!InRound || player == null || player.isPlayerDead)
            {
                yield break;
            }
            if (!indoors)
            {
                // The starting speed that, with the 35 m/s² deceleration below, peaks at exactly
                // height: for height 10, speed = sqrt(700) ≈ 26.5 m/s.
                float speed = Mathf.Sqrt(2f * 35f * height);
                float began = Time.realtimeSinceStartup;
                while (InRound && player != null && !player.isPlayerDead && Time.realtimeSinceStartup - began < 8f)
                {
                    float age = Time.realtimeSinceStartup - began;
                    if (speed > 0f)
                    {
                        player.thisController.Move(Vector3.up * speed * Time.deltaTime);
                        speed -= 35f * Time.deltaTime;
                        // Both fall values are cleared while rising, so the climb itself is never
                        // counted as a fall.
                        player.fallValue = player.fallValueUncapped = 0f;
                    }
                    else
                    {
                        // Once descending, both fall values are held at -50 or lower, so landing
                        // registers a fall at least that steep.
                        player.fallValue = Mathf.Min(player.fallValue, -50f);
                        player.fallValueUncapped = Mathf.Min(player.fallValueUncapped, -50f);
                        // The 0.7 s guard covers a launch with zero height. There, speed starts at
                        // 0 and the player is grounded on the first frame, so without the guard
                        // the loop would exit at once.
                        if (player.thisController.isGrounded && age > 0.7f)
                        {
                            break;
                        }
                    }
                    yield return null;
                }
                yield break;
            }
            // The seed makes every peer pick the same direction from the same 24 random angles.
            System.Random random = new System.Random(seed);
            Vector3 direction = Vector3.forward;
            float score = -1f;
            Vector3 origin = player.transform.position + Vector3.up;
            for (int i = 0; i < 24; i++)
            {
                float angle = (float)(random.NextDouble() * Math.PI * 2.0);
                Vector3 candidate = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                if (Physics.SphereCast(origin, 0.25f, candidate, out RaycastHit wall, 35f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) && Mathf.Abs(wall.normal.y) < 0.5f)
                {
                    // Only near-vertical surfaces count. Walls farther than 1 m score 100 minus
                    // their distance, so the nearest of them wins: a wall at 4 m scores 96 and one
                    // at 20 m scores 80. Walls within 1 m score negative. If nothing is hit, the
                    // dash goes along world forward.
                    float value = wall.distance > 1f ? 100f - wall.distance : -wall.distance;
                    if (value > score)
                    {
                        score = value;
                        direction = candidate;
                    }
                }
            }
            // Dashes at 30 m/s for at most 3 s of real time.
            float until = Time.realtimeSinceStartup + 3f;
            while (InRound && player != null && !player.isPlayerDead && Time.realtimeSinceStartup < until)
            {
                float step = 30f * Time.deltaTime;
                // A sphere cast one step plus 0.15 m ahead catches a wall before the move would
                // stop short. The player is snapped to 0.1 m from it and killed.
                if (Physics.SphereCast(player.transform.position + Vector3.up, 0.25f, direction, out RaycastHit barricade, step + 0.15f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) && Mathf.Abs(barricade.normal.y) < 0.5f)
                {
                    player.thisController.Move(direction * Mathf.Max(0f, barricade.distance - 0.1f));
                    Kill(player, CauseOfDeath.Bludgeoning, direction * 35f);
                    yield break;
                }
                // Side collision flags from the move itself are a second way to detect a wall the
                // cast missed.
                CollisionFlags hit = player.thisController.Move(direction * step);
                if ((hit & CollisionFlags.Sides) != 0)
                {
                    Kill(player, CauseOfDeath.Bludgeoning, direction * 35f);
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Shows a flickering column of static above the player for 1.2 s, then a tall bolt,
        /// thunder, an explosion and an electrocution kill at the player's last position.
        /// </summary>
        private static IEnumerator Lightning(PlayerControllerB player, int seed)
        {
            GameObject root = new GameObject("Obnelor.Lightning");
            // Colour channels above 1 make the line brighter than plain white under HDR rendering.
            Material material = Material(new Color(5f, 7f, 12f));
            LineRenderer line = root.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.positionCount = 14;
            line.startWidth = 0.12f;
            line.endWidth = 0.04f;
            line.enabled = false;
            float start = Time.realtimeSinceStartup;
            System.Random random = new System.Random(seed);
            try
            {
                while (InRound && player != null && !player.isPlayerDead && Time.realtimeSinceStartup - start < 1.2f)
                {
                    // The line shows in one of every three 1/12 s slices: for example, visible
                    // during 0–0.083 s, hidden until 0.25 s.
                    line.enabled = (int)((Time.realtimeSinceStartup - start) * 12f) % 3 == 0;
                    for (int i = 0; i < 14; i++)
                    {
                        line.SetPosition(i, player.transform.position + Vector3.up * (1f + i * 0.12f) + new Vector3((float)random.NextDouble() - 0.5f, 0f, (float)random.NextDouble() - 0.5f) * 0.7f);
                    }
                    yield return null;
                }
                if (!InRound || player == null || player.isPlayerDead)
                {
                    yield break;
                }
                Vector3 point = player.transform.position;
                line.enabled = true;
                line.startWidth = 0.5f;
                for (int i = 0; i < 14; i++)
                {
                    // Points rise 5 m apart, so the bolt reaches 65 m. The ground point stays
                    // exactly on the player, and the points above are jittered up to ±1.5 m on x
                    // and z.
                    line.SetPosition(i, point + Vector3.up * (i * 5) + new Vector3(i == 0 ? 0f : (float)random.NextDouble() * 3f - 1.5f, 0f, i == 0 ? 0f : (float)random.NextDouble() * 3f - 1.5f));
                }
                Thunder(point);
                Kill(player, CauseOfDeath.Electrocution, Vector3.down * 4f);
                Burst(point, 4f);
                // Holds the bolt on screen for 0.25 s before the finally block removes it.
                yield return new WaitForSecondsRealtime(0.25f);
            }
            finally
            {
                // Runs on every exit of the iterator, including the early yield break, so the
                // object and material are not left behind.
                if (root != null)
                {
                    UnityEngine.Object.Destroy(root);
                }
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
        }

        /// <summary>
        /// Floats red text above the player, facing the local camera, for 2.2 s, then blasts and
        /// kills them if they are still alive.
        /// </summary>
        private static IEnumerator Countdown(PlayerControllerB player)
        {
            GameObject root = new GameObject("Obnelor.Countdown");
            TextMeshPro text = root.AddComponent<TextMeshPro>();
            if (HUDManager.Instance != null)
            {
                text.font = HUDManager.Instance.controlTipLines[0].font;
            }
            text.fontSize = 4f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.red;
            float start = Time.realtimeSinceStartup;
            try
            {
                while (InRound && player != null && !player.isPlayerDead && Time.realtimeSinceStartup - start < 2.2f)
                {
                    float age = Time.realtimeSinceStartup - start;
                    root.transform.position = player.transform.position + Vector3.up * 2.6f;
                    PlayerControllerB viewer = GameNetworkManager.Instance?.localPlayerController;
                    if (viewer != null)
                    {
                        // TextMeshPro reads correctly when its forward axis points away from the
                        // viewer, hence the direction from the camera to the text.
                        root.transform.rotation = Quaternion.LookRotation(root.transform.position - viewer.gameplayCamera.transform.position);
                    }
                    // The label changes at 1 s and 2 s of age.
                    text.text = age < 1f ? "10" : age < 2f ? "9" : "0";
                    yield return null;
                }
                if (InRound && player != null && !player.isPlayerDead)
                {
                    // Burst is called with radius 6, which passes 3.6 and 6 to the explosion. The
                    // blast kill follows.
                    Burst(player.transform.position, 6f);
                    Kill(player, CauseOfDeath.Blast, Vector3.up * 5f);
                }
            }
            finally
            {
                if (root != null)
                {
                    UnityEngine.Object.Destroy(root);
                }
            }
        }

        /// <summary>
        /// Passes 60% of the radius and the full radius to MineDiagnostics.Explosion, raised 1 m
        /// above the given position.
        /// </summary>
        private static void Burst(Vector3 position, float radius)
        {
            MineDiagnostics.Explosion(position + Vector3.up, true, radius * 0.6f, radius, 70, 0f, null, false, false);
        }

        /// <summary>
        /// Plays the first strike clip found on any StormyWeather, including inactive ones, from a
        /// temporary 3D source that is destroyed once the clip ends. If none is found, it stays
        /// silent.
        /// </summary>
        private static void Thunder(Vector3 point)
        {
            foreach (StormyWeather storm in Resources.FindObjectsOfTypeAll<StormyWeather>())
            {
                if (storm.strikeSFX != null && storm.strikeSFX.Length > 0 && storm.strikeSFX[0] != null)
                {
                    GameObject sound = new GameObject("Obnelor.ThunderAudio") { transform = { position = point } };
                    AudioSource audio = sound.AddComponent<AudioSource>();
                    audio.spatialBlend = 1f;
                    audio.spatialize = false;
                    audio.minDistance = 3f;
                    audio.maxDistance = 70f;
                    audio.rolloffMode = AudioRolloffMode.Linear;
                    // Borrows the custom mine's audio mixer group, if it has one, so this sound is
                    // routed the same way.
                    Landmine m = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
                    if (m != null && m.mineAudio != null)
                    {
                        audio.outputAudioMixerGroup = m.mineAudio.outputAudioMixerGroup;
                    }
                    audio.PlayOneShot(storm.strikeSFX[0]);
                    UnityEngine.Object.Destroy(sound, storm.strikeSFX[0].length + 0.2f);
                    return;
                }
            }
        }
    }
    /// <summary>
    /// Lives on a dead body and replaces its skinned renderers with flattened, baked static copies.
    /// Destroying the component restores the originals and frees the baked meshes.
    /// </summary>
    internal sealed class FlatCardCorpse : MonoBehaviour
    {
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Renderer> hidden = new List<Renderer>();
        private Transform anchor;
        private GameObject visual;

        /// <summary>
        /// Adds at most one flattener per body; null bodies and bodies already flattened are
        /// skipped.
        /// </summary>
        internal static void Attach(DeadBodyInfo body)
        {
            if (body == null || body.GetComponent<FlatCardCorpse>() != null)
            {
                return;
            }
            body.gameObject.AddComponent<FlatCardCorpse>().Build(body);
        }

        private void Build(DeadBodyInfo body)
        {
            // The first body part is the anchor, so the flat copy follows where the ragdoll
            // actually lies; the body's own transform is used when there are no parts.
            anchor = body.bodyParts != null && body.bodyParts.Length > 0 ? body.bodyParts[0].transform : body.transform;
            visual = new GameObject("Obnelor.FlattenedCorpse");
            visual.transform.position = anchor.position;
            foreach (SkinnedMeshRenderer smr in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null)
                {
                    continue;
                }
                Mesh source = new Mesh();
                smr.BakeMesh(source);
                Vector3[] vertices = source.vertices;
                float lowest = float.MaxValue;
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Baked vertices are moved to world space and made relative to the anchor. The
                    // visual sits at the anchor with no rotation, so these offsets work as its
                    // local coordinates.
                    vertices[i] = smr.transform.TransformPoint(vertices[i]) - anchor.position;
                    lowest = Mathf.Min(lowest, vertices[i].y);
                }
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Spreads the mesh 1.8 times wider on x and z and squashes height to 10% above
                    // its lowest vertex. With lowest 0, a vertex at 1.7 m ends at 0.17 m.
                    vertices[i] = new Vector3(vertices[i].x * 1.8f, lowest + (vertices[i].y - lowest) * 0.1f, vertices[i].z * 1.8f);
                }
                source.vertices = vertices;
                source.RecalculateNormals();
                source.RecalculateBounds();
                meshes.Add(source);
                GameObject part = new GameObject(smr.name);
                part.transform.SetParent(visual.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = source;
                part.AddComponent<MeshRenderer>().sharedMaterials = smr.sharedMaterials;
                hidden.Add(smr);
                // Rendering is switched off rather than disabling the renderer, so OnDestroy can
                // switch it back on.
                smr.forceRenderingOff = true;
            }
            // Parented with world position kept, so the already placed copy then moves with the
            // anchor.
            visual.transform.SetParent(anchor, true);
        }

        /// <summary>
        /// Undoes Build: removes the visual, shows the hidden renderers again and destroys each
        /// baked mesh it made.
        /// </summary>
        private void OnDestroy()
        {
            if (visual != null)
            {
                UnityEngine.Object.Destroy(visual);
            }
            foreach (Renderer renderer in hidden)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = false;
                }
            }
            foreach (Mesh mesh in meshes)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
        }
    }

    /// <summary>
    /// A block that hovers above a target, drops, holds on the ground and rises away, timed by
    /// server time so peers stay in step. One instance exists per seed.
    /// </summary>
    internal sealed class CardThwomp : MonoBehaviour
    {
        /// <summary>
        /// Timing and size parameters shared by every peer for one drop. Start is an absolute
        /// server time; the others are durations in seconds, a height and a scale.
        /// </summary>
        internal struct Settings
        {
            internal double Start;
            internal float Hover;
            internal float Fall;
            internal float Hold;
            internal float Rise;
            internal float Height;
            internal float Size;

            internal static Settings Current
            {
                // Starts 0.2 s after the current server time and reads the remaining values from
                // the plugin's config entries.
                get { return new Settings { Start = Now + 0.2d, Hover = Plugin.CardThwompHover.Value, Fall = Plugin.CardThwompFall.Value, Hold = Plugin.CardThwompHold.Value, Rise = Plugin.CardThwompRise.Value, Height = Plugin.CardThwompHeight.Value, Size = Plugin.CardThwompSize.Value }; }
            }

            /// <summary>
            /// The field order here must match Read exactly, since values are written without tags.
            /// </summary>
            internal void Write(ref FastBufferWriter writer)
            {
                writer.WriteValueSafe(ref Start); writer.WriteValueSafe(ref Hover); writer.WriteValueSafe(ref Fall); writer.WriteValueSafe(ref Hold); writer.WriteValueSafe(ref Rise); writer.WriteValueSafe(ref Height); writer.WriteValueSafe(ref Size);
            }

            internal static Settings Read(ref FastBufferReader reader)
            {
                Settings result = new Settings();
                reader.ReadValueSafe(out result.Start); reader.ReadValueSafe(out result.Hover); reader.ReadValueSafe(out result.Fall); reader.ReadValueSafe(out result.Hold); reader.ReadValueSafe(out result.Rise); reader.ReadValueSafe(out result.Height); reader.ReadValueSafe(out result.Size);
                return result;
            }
        }

        private static readonly List<Mesh> meshes = new List<Mesh>();
        private static readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Live thwomps by seed. LockDrop and ApplyImpact find their target here, and Begin uses it
        /// to refuse duplicates.
        /// </summary>
        private static readonly Dictionary<int, CardThwomp> active = new Dictionary<int, CardThwomp>();
        private static AudioClip sound;
        private Settings settings;
        private PlayerControllerB target;
        private int seed;
        private Vector3 ground;
        private bool locked;
        private bool impact;
        private bool voiced;
        /// <summary>
        /// Network server time when a NetworkManager exists, so every peer measures age from the
        /// same clock; otherwise local real time.
        /// </summary>
        private static double Now => NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.realtimeSinceStartup;

        /// <summary>
        /// Loads the impact clip from the resource pack. On failure it logs and leaves sound null,
        /// which Voice treats as silence.
        /// </summary>
        internal static IEnumerator LoadSound()
        {
            string file = Path.Combine(ResourcePack.Directory, "thwomp", "thwomp.mp3");
            // The local path is turned into a file URI. Plus signs are escaped so they stay
            // literal characters in the request URL.
            using (UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri.Replace("+", "%2B"), AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    sound = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
                }
                else
                {
                    Plugin.Log.LogError("[Thwomp] Cannot load supplied MP3: " + request.error);
                }
            }
        }

        /// <summary>
        /// Reads the thwomp's meshes and textures once into static caches. A later call returns at
        /// once once meshes are cached.
        /// </summary>
        private static void LoadModel()
        {
            // An earlier failed load left the caches empty, so the next Begin tries again.
            if (meshes.Count > 0)
            {
                return;
            }
            List<Mesh> localMeshes = new List<Mesh>();
            List<Material> localMaterials = new List<Material>();
            List<Texture2D> localTextures = new List<Texture2D>();
            try
            {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(ResourcePack.Directory, "thwomp", "model.bin"))))
            {
                // The file must start with a fixed header value and declare between 1 and 16
                // parts.
                if (reader.ReadUInt32() != 0x31485452u)
                {
                    throw new InvalidDataException("Thwomp mesh header");
                }
                int count = reader.ReadInt32();
                if (count < 1 || count > 16)
                {
                    throw new InvalidDataException("Thwomp material count");
                }
                for (int part = 0; part < count; part++)
                {
                    string texture = reader.ReadString();
                    int vertexCount = reader.ReadInt32();
                    // Vertices are stored unindexed, three per triangle, so the count must be a
                    // positive multiple of 3 and stay below Unity's 16-bit index limit. The
                    // texture name must be a bare file name inside the thwomp folder.
                    if (vertexCount < 3 || vertexCount > 65000 || vertexCount % 3 != 0 || Path.GetFileName(texture) != texture)
                    {
                        throw new InvalidDataException("Thwomp mesh count/path");
                    }
                    Vector3[] vertices = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    int[] triangles = new int[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        // The index buffer is simply 0..n-1, since every triangle has its own
                        // three vertices.
                        triangles[i] = i;
                    }
                    Mesh mesh = new Mesh { name = "Thwomp.Part" + part };
                    mesh.vertices = vertices;
                    mesh.uv = uvs;
                    mesh.triangles = triangles;
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    localMeshes.Add(mesh);
                    // A 2×2 placeholder; LoadImage resizes it to the image it decodes.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    localTextures.Add(tex);
                    if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(ResourcePack.Directory, "thwomp", texture)), true))
                    {
                        throw new InvalidDataException(texture);
                    }
                    tex.filterMode = FilterMode.Point;
                    tex.wrapMode = TextureWrapMode.Repeat;
                    // Falls back from HDRP Lit to HDRP Unlit to the built-in Unlit/Texture. The
                    // texture is then attached through whichever colour-map property the chosen
                    // shader has.
                    Material material = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Texture"));
                    localMaterials.Add(material);
                    if (material.HasProperty("_BaseColorMap"))
                    {
                        material.SetTexture("_BaseColorMap", tex);
                        material.SetColor("_BaseColor", Color.white);
                        material.SetFloat("_Smoothness", 0.15f);
                    }
                    else if (material.HasProperty("_UnlitColorMap"))
                    {
                        material.SetTexture("_UnlitColorMap", tex);
                        material.SetColor("_UnlitColor", Color.white);
                    }
                    else
                    {
                        material.mainTexture = tex;
                    }
                    // A cull mode of 0 turns backface culling off, drawing both sides of every
                    // face.
                    if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", 0f);
                }
            }
            // The caches are filled only after every part loads. A partial model is never cached.
            meshes.AddRange(localMeshes);
            materials.AddRange(localMaterials);
            Plugin.Log.LogInfo("[Thwomp] Supplied OBJ mesh/textures loaded (44 triangles).");
            }
            catch
            {
                // Frees everything made so far and rethrows; Begin catches and logs it.
                foreach (Mesh mesh in localMeshes) UnityEngine.Object.Destroy(mesh);
                foreach (Material material in localMaterials) UnityEngine.Object.Destroy(material);
                foreach (Texture2D texture in localTextures) UnityEngine.Object.Destroy(texture);
                throw;
            }
        }

        /// <summary>
        /// Creates the thwomp for a seed on this peer. It does nothing if one is already active,
        /// and logs instead of throwing if the model cannot load.
        /// </summary>
        internal static void Begin(ulong playerId, int seed, Vector3 point, Settings settings)
        {
            if (active.ContainsKey(seed))
            {
                return;
            }
            try
            {
            LoadModel();
            GameObject root = new GameObject("Obnelor.Thwomp");
            CardThwomp component = root.AddComponent<CardThwomp>();
            component.seed = seed;
            component.settings = settings;
            component.target = Tp2Mine.Player(playerId);
            component.ground = Ground(point);
            // Starts at the configured height above the ground found beneath the given point.
            root.transform.position = component.ground + Vector3.up * settings.Height;
            // The yaw is turned 180° from the target's facing; without a target it is 0.
            root.transform.rotation = Quaternion.Euler(0f, component.target != null ? component.target.transform.eulerAngles.y + 180f : 0f, 0f);
            root.transform.localScale = Vector3.one * settings.Size;
            for (int i = 0; i < meshes.Count; i++)
            {
                GameObject part = new GameObject("Thwomp.Part" + i);
                part.transform.SetParent(root.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                part.AddComponent<MeshRenderer>().sharedMaterial = materials[i];
            }
            active.Add(seed, component);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Thwomp] Cannot create model: " + e);
            }
        }

        /// <summary>
        /// Finds the surface up to 19.5 m below the point, starting 0.5 m above it; with no hit,
        /// the point itself is used.
        /// </summary>
        private static Vector3 Ground(Vector3 point)
        {
            if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 20f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            return point;
        }

        /// <summary>
        /// Applies the server's drop position on this peer and marks it locked, so Update stops
        /// following the target.
        /// </summary>
        internal static void LockDrop(int seed, Vector3 point)
        {
            CardThwomp thwomp;
            if (active.TryGetValue(seed, out thwomp))
            {
                thwomp.ground = point;
                thwomp.locked = true;
            }
        }

        /// <summary>
        /// Applies the server's impact: it snaps the thwomp to the point and plays the sound once.
        /// It then kills and flattens each listed victim, even when this peer has no thwomp for the
        /// seed.
        /// </summary>
        internal static void ApplyImpact(int seed, Vector3 point, ulong[] victims)
        {
            CardThwomp thwomp;
            if (active.TryGetValue(seed, out thwomp))
            {
                thwomp.ground = point;
                thwomp.impact = true;
                thwomp.transform.position = point;
                if (!thwomp.voiced)
                {
                    thwomp.Voice(point);
                }
            }
            // Kill only takes effect on each victim's owner, but Flatten runs everywhere, so every
            // peer gets the squashed corpse.
            foreach (ulong id in victims)
            {
                PlayerControllerB player = Tp2Mine.Player(id);
                if (player != null)
                {
                    CardPunishments.Kill(player, CauseOfDeath.Crushing, Vector3.down * 3f);
                    ThrowRunner.Instance.StartCoroutine(Flatten(player));
                }
            }
        }

        /// <summary>
        /// Waits up to 5 s for the dead body to appear after the kill, then adds the flattener.
        /// </summary>
        private static IEnumerator Flatten(PlayerControllerB player)
        {
            float until = Time.realtimeSinceStartup + 5f;
            while (CardPunishments.InRound && player != null && player.deadBody == null && Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
            // One extra frame lets the new body finish setting up before its meshes are baked.
            yield return null;
            if (CardPunishments.InRound && player != null && player.deadBody != null)
            {
                FlatCardCorpse.Attach(player.deadBody);
            }
        }

        /// <summary>
        /// voiced is set before the null check, so a missing clip still counts as voiced and is not
        /// tried again.
        /// </summary>
        private void Voice(Vector3 point)
        {
            voiced = true;
            if (sound == null)
            {
                return;
            }
            GameObject root = new GameObject("Thwomp.ImpactSound") { transform = { position = point } };
            AudioSource audio = root.AddComponent<AudioSource>();
            audio.spatialBlend = 1f;
            audio.spatialize = false;
            audio.minDistance = 3f;
            audio.maxDistance = 45f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            Landmine m = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
            if (m != null && m.mineAudio != null)
            {
                audio.outputAudioMixerGroup = m.mineAudio.outputAudioMixerGroup;
            }
            audio.PlayOneShot(sound, Plugin.CardThwompGain.Value);
            UnityEngine.Object.Destroy(root, sound.length + 0.2f);
        }

        /// <summary>
        /// Drives the timeline by age since Start: hover, then fall, hold and rise. It destroys the
        /// object when the round ends or the rise completes.
        /// </summary>
        private void Update()
        {
            if (!CardPunishments.InRound)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            double age = Now - settings.Start;
            // While hovering, the drop point follows the living target's ground position.
            if (age < settings.Hover)
            {
                if (target != null && !target.isPlayerDead)
                {
                    ground = Ground(target.transform.position);
                }
                transform.position = ground + Vector3.up * settings.Height;
                return;
            }
            // Each peer sets locked once hover ends. Only the server broadcasts the final ground,
            // which LockDrop then applies on the others.
            if (!locked)
            {
                locked = true;
                if (NetworkManager.Singleton.IsServer)
                {
                    CardMine.SendThwompDrop(seed, ground);
                }
            }
            if (age < settings.Hover + settings.Fall)
            {
                // The height falls with t², so the drop speeds up. With height 10 and fall 0.5, at
                // 0.25 s into the fall t = 0.5 and the height is 10 × 0.75 = 7.5.
                float t = Mathf.Clamp01((float)(age - settings.Hover) / settings.Fall);
                transform.position = ground + Vector3.up * settings.Height * (1f - t * t);
                return;
            }
            // Only the server announces the impact, and only once. Other peers learn of it through
            // ApplyImpact.
            if (!impact && NetworkManager.Singleton.IsServer)
            {
                impact = true;
                CardMine.SendThwompImpact(seed, ground, transform.rotation, settings.Size * 0.948485f * 0.5f + 0.3f);
            }
            double holdEnd = settings.Hover + settings.Fall + settings.Hold;
            if (age < holdEnd)
            {
                transform.position = ground;
                return;
            }
            // SmoothStep eases the climb back to the full height before the object is destroyed.
            float rise = Mathf.Clamp01((float)(age - holdEnd) / settings.Rise);
            transform.position = ground + Vector3.up * settings.Height * Mathf.SmoothStep(0f, 1f, rise);
            if (rise >= 1f)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// The entry is removed only if it still points to this instance, so a different thwomp
        /// stored under the same seed stays registered.
        /// </summary>
        private void OnDestroy()
        {
            CardThwomp thwomp;
            if (active.TryGetValue(seed, out thwomp) && thwomp == this)
            {
                active.Remove(seed);
            }
        }
    }
}
