using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LorsaLio.Behaviours;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LorsaLio;

/// <summary>
/// Carries one player, with the mine they stepped on, along a precomputed path in three timed
/// phases: rise straight up, travel along the path at a fixed height, then descend. Initialize
/// records the player's controls, colliders, location flags and visor state. Lock enforces the ride
/// state every frame, and Restore puts the saved state back. Initialize reads Firework, so Firework
/// and FireworkLeaveBody must be set before it is called.
/// </summary>
internal sealed class AbductionRide : MonoBehaviour
{
    private PlayerControllerB player;
    private CustomMine mine;
    /// <summary>
    /// Position the player is put back at if the ride is interrupted; it is also handed to
    /// AbductionMine.Complete.
    /// </summary>
    private Vector3 recovery;
    private Vector3[] points;
    /// <summary>
    /// Cumulative path length at each point: lengths[i] is the distance from points[0] to
    /// points[i], and lengths[0] stays 0.
    /// </summary>
    private float[] lengths;
    /// <summary>
    /// Original enabled state of each player collider, so Restore can put back exactly what was on
    /// before the ride.
    /// </summary>
    private readonly Dictionary<Collider, bool> collisions = new Dictionary<Collider, bool>();
    private readonly Dictionary<Renderer, bool> visorVisibility = new Dictionary<Renderer, bool>();
    /// <summary>
    /// Ride start on the Tp2Mine.Now clock; each phase is measured as elapsed time from here.
    /// </summary>
    private double start;
    private float height;
    /// <summary>
    /// rise and down are phase durations in seconds as given by the caller, while travel is derived
    /// in Initialize.
    /// </summary>
    private float rise;
    private float down;
    private float travel;
    private float distance;
    internal ulong MineId;
    internal ulong PlayerId;
    internal bool Firework;
    internal bool FireworkLeaveBody;
    private bool initialized;
    private bool finished;
    /// <summary>
    /// Keeps the server from calling AbductionMine.Complete more than once while it waits for
    /// Finish.
    /// </summary>
    private bool completing;
    private bool oldMove;
    private bool oldInteract;
    private bool oldSpecial;
    private bool oldInside;
    private bool oldElevator;
    private bool oldHangar;
    private bool inside;
    /// <summary>
    /// Sprint meter at ride start; Lock keeps writing it back, so stamina stays frozen for the
    /// whole ride.
    /// </summary>
    private float stamina;
    internal bool Active => initialized && !finished;

    internal void Initialize(CustomMine m, ulong id, PlayerControllerB p, Vector3 safe, Vector3[] path,
        double time, float h, float speed, float up, float descent, bool interior)
    {
        player = p;
        mine = m;
        MineId = id;
        PlayerId = p.actualClientId;
        recovery = safe;
        points = path;
        start = time;
        height = h;
        rise = up;
        down = descent;
        inside = interior;
        oldMove = p.disableMoveInput;
        oldInteract = p.disableInteract;
        oldSpecial = p.inSpecialInteractAnimation;
        // A firework ride ends in death, and Restore runs before KillPlayer on that path, so the
        // player gets back unlocked controls rather than the captured ones.
        if (Firework)
        {
            oldMove = oldInteract = oldSpecial = false;
        }

        oldInside = p.isInsideFactory;
        oldElevator = p.isInElevator;
        oldHangar = p.isInHangarShipRoom;
        stamina = p.sprintMeter;
        // Only the owning client hides its visor, and each renderer's previous forceRenderingOff
        // value is kept for RestoreVisor.
        if (p.IsOwner && Plugin.AbductionHideVisor.Value && p.localVisor != null)
        {
            foreach (Renderer renderer in p.localVisor.GetComponentsInChildren<Renderer>(true))
            {
                visorVisibility[renderer] = renderer.forceRenderingOff;
                renderer.forceRenderingOff = true;
            }

            Plugin.Log.LogInfo("[Abduction] Hidden local visor renderers=" + visorVisibility.Count);
        }
        // Example: points (0,0,0), (3,0,4) and (3,0,10) give lengths 0, 5 and 11, with distance
        // 11; a path needs at least one point because points[0] is read later.
        lengths = new float[points.Length];
        for (int i = 1; i < points.Length; i++)
        {
            distance += Vector3.Distance(points[i - 1], points[i]);
            lengths[i] = distance;
        }

        // Travel time is distance divided by speed, with speed floored at 1 and the result at
        // least 0.2 s. For example, 11 m at speed 5 takes 2.2 s, speed 0.5 is treated as 1 (11 s),
        // and a zero-length path still takes 0.2 s.
        travel = Mathf.Max(0.2f, distance / Mathf.Max(1f, speed));
        // Inactive children are included so that nothing on the player can collide while the
        // player is moved by position.
        foreach (Collider collider in p.GetComponentsInChildren<Collider>(true))
        {
            collisions[collider] = collider.enabled;
            collider.enabled = false;
        }
        initialized = true;
        // The mine's physics, landmine logic, sounds and animation are switched off so it can be
        // carried beside the player; none of this is restored, because the server despawns the
        // mine at the end.
        if (mine != null)
        {
            mine.BeginAbduction();
            foreach (Collider collider in mine.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            foreach (Rigidbody body in mine.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            foreach (Landmine landmine in mine.GetComponentsInChildren<Landmine>(true))
            {
                landmine.enabled = false;
            }
            foreach (AudioSource source in mine.GetComponentsInChildren<AudioSource>(true))
            {
                source.Stop();
            }
            foreach (Animator animator in mine.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
            }
            mine.transform.rotation = Quaternion.Euler(mine.itemProperties.restingRotation);
        }

        if (!Firework && mine != null)
        {
            // Only a non-firework ride plays the abduction audio, anchored to the same start time
            // as the motion.
            AbductionAudio.Play(mine.transform, mine.GetComponentInChildren<Landmine>(true), start);
        }
        Lock();
        Plugin.Log.LogInfo(string.Format(
            "[Abduction] Ride ready player={0}, duration={1:F2}s; noclip enabled", PlayerId,
            rise + travel + down));
    }

    /// <summary>
    /// Reapplied from LateUpdate every frame so other code that resets these flags during the frame
    /// is overridden. It also keeps fall, velocity and sinking state at zero so nothing builds up
    /// while the transform is being set directly.
    /// </summary>
    private void Lock()
    {
        player.disableMoveInput = true;
        player.disableInteract = true;
        player.inSpecialInteractAnimation = true;
        player.isInsideFactory = inside;
        player.isInElevator = player.isInHangarShipRoom = false;
        player.fallValue = player.fallValueUncapped = player.averageVelocity = 0f;
        player.takingFallDamage = player.isFallingFromJump = player.isFallingNoJump = false;
        player.velocityLastFrame = player.externalForces = player.externalForceAutoFade = Vector3.zero;
        player.sprintMeter = stamina;
        player.isSinking = player.isUnderwater = false;
        player.sinkingValue = 0f;
        player.sourcesCausingSinking = 0;
        // Colliders are disabled again in case something re-enabled them, and destroyed ones are
        // skipped.
        foreach (KeyValuePair<Collider, bool> collision in collisions)
        {
            if (collision.Key != null)
            {
                collision.Key.enabled = false;
            }
        }

        foreach (KeyValuePair<Renderer, bool> visual in visorVisibility)
        {
            if (visual.Key != null)
            {
                visual.Key.forceRenderingOff = true;
            }
        }
    }

    private void LateUpdate()
    {
        if (!initialized || finished)
        {
            return;
        }

        // If the player died, lost control, networking stopped or the round returned to the ship,
        // the component is removed; OnDestroy then sees finished is false and returns the player
        // to recovery.
        if (player == null || player.isPlayerDead || !player.isPlayerControlled || NetworkManager.Singleton == null ||
            !NetworkManager.Singleton.IsListening || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
        {
            Destroy(this);
            return;
        }
        Lock();
        // Elapsed time is clamped so a start time slightly in the future holds the player at the
        // first point.
        float elapsed = Mathf.Max(0f, (float)(Tp2Mine.Now - start));
        Vector3 position;
        // Example with rise 1, travel 2.2, down 1, height 10 and distance 11: at 0.5 s the player
        // is 5 m above points[0]; at 2.1 s Along(5.5) is used at 10 m up; at 3.7 s the player is 5
        // m above the last point.
        if (elapsed < rise)
        {
            position = points[0] + Vector3.up * height * Mathf.SmoothStep(0f, 1f, elapsed / rise);
        }
        else if (elapsed < rise + travel)
        {
            position = Along(Mathf.Clamp01((elapsed - rise) / travel) * distance) + Vector3.up * height;
        }
        else
        {
            // A firework ride stays at full height above the end point instead of descending.
            position = points[points.Length - 1] + Vector3.up * height *
                (Firework ? 1f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - rise - travel) / down)));
        }

        player.transform.position = position;
        if (mine != null)
        {
            // parentObject is cleared every frame before the mine is placed 0.05 m under the
            // player.
            mine.parentObject = null;
            mine.transform.position = position - Vector3.up * 0.05f;
        }

        // A firework ride ends when travel ends: it bursts, restores collisions before the kill,
        // lets only the owner kill its own player, and lets only the server despawn the mine.
        if (Firework && elapsed >= rise + travel)
        {
            finished = true;
            TerminalFirework.Burst(position, mine);
            Restore();
            if (player.IsOwner)
            {
                player.KillPlayer(Vector3.zero, FireworkLeaveBody, CauseOfDeath.Blast, 0, Vector3.zero);
            }

            if (mine != null && mine.IsServer && mine.NetworkObject.IsSpawned)
            {
                mine.NetworkObject.Despawn(true);
            }

            Destroy(this);
        }
        else if (elapsed >= rise + travel + down && NetworkManager.Singleton.IsServer && !completing)
        {
            completing = true;
            AbductionMine.Complete(this, points[points.Length - 1], recovery);
        }
        else if (elapsed > rise + travel + down + 6f)
        {
            Plugin.Log.LogWarning("[Abduction] Finish timeout; restoring player");
            Destroy(this);
        }
    }

    /// <summary>
    /// Walks the cumulative lengths to the first segment that contains the requested length.
    /// Example: lengths 0, 5, 11 and length 8 give segment 2 at t = 3/6 = 0.5. The 0.001 floor
    /// avoids division by zero on duplicate points, and lengths past the end (or a single-point
    /// path) return the last point.
    /// </summary>
    private Vector3 Along(float length)
    {
        for (int i = 1; i < points.Length; i++)
        {
            if (length <= lengths[i])
            {
                return Vector3.Lerp(points[i - 1], points[i],
                    (length - lengths[i - 1]) / Mathf.Max(0.001f, lengths[i] - lengths[i - 1]));
            }
        }

        return points[points.Length - 1];
    }
    /// <summary>
    /// Ignored once finished; setting finished first stops OnDestroy from also moving the player
    /// back to recovery.
    /// </summary>
    internal void Finish(Vector3 position)
    {
        if (finished || player == null)
        {
            return;
        }

        finished = true;
        player.TeleportPlayer(position, false);
        player.isInsideFactory = inside;
        player.isInElevator = player.isInHangarShipRoom = false;
        player.serverPlayerPosition = position;
        Restore();
        if (mine != null && mine.IsServer && mine.NetworkObject.IsSpawned)
        {
            mine.NetworkObject.Despawn(true);
        }

        Plugin.Log.LogInfo(string.Format(
            "[Abduction] Landed player={0}, position={1}; collisions and controls restored", PlayerId, position));
        Destroy(this);
    }

    /// <summary>
    /// The visor is restored even when the player is gone. For a dead player, the character
    /// controller and the player collider stay disabled and the controls are left untouched.
    /// </summary>
    private void Restore()
    {
        RestoreVisor();
        if (player == null)
        {
            return;
        }

        foreach (KeyValuePair<Collider, bool> collision in collisions)
        {
            if (collision.Key != null)
            {
                collision.Key.enabled =
                    !(player.isPlayerDead &&
                      (collision.Key == player.thisController || collision.Key == player.playerCollider)) &&
                    collision.Value;
            }
        }
        if (player.isPlayerDead)
        {
            return;
        }
        player.disableMoveInput = oldMove;
        player.disableInteract = oldInteract;
        player.inSpecialInteractAnimation = oldSpecial;
        player.fallValue = player.fallValueUncapped = player.averageVelocity = 0f;
        player.takingFallDamage = player.isFallingFromJump = player.isFallingNoJump = false;
        player.velocityLastFrame = player.externalForces = player.externalForceAutoFade = Vector3.zero;
        player.sprintMeter = stamina;
    }

    /// <summary>
    /// Clearing the dictionary at the end makes a second call do nothing, since Restore can run
    /// twice (firework or Finish, then OnDestroy). The visor is realigned to its target point
    /// before it is shown again.
    /// </summary>
    private void RestoreVisor()
    {
        if (visorVisibility.Count == 0)
        {
            return;
        }

        if (player != null && !player.isPlayerDead && player.localVisor != null &&
            player.localVisorTargetPoint != null)
        {
            player.localVisor.SetPositionAndRotation(player.localVisorTargetPoint.position,
                player.localVisorTargetPoint.rotation);
        }

        foreach (KeyValuePair<Renderer, bool> visual in visorVisibility)
        {
            if (visual.Key != null)
            {
                visual.Key.forceRenderingOff = visual.Value;
            }
        }

        visorVisibility.Clear();
    }

    /// <summary>
    /// Runs on every removal path. If the ride did not finish, the player is put back at recovery
    /// with the location flags captured in Initialize.
    /// </summary>
    private void OnDestroy()
    {
        if (!initialized)
        {
            return;
        }

        if (!finished && player != null && !player.isPlayerDead)
        {
            player.transform.position = recovery;
            player.serverPlayerPosition = recovery;
            player.isInsideFactory = oldInside;
            player.isInElevator = oldElevator;
            player.isInHangarShipRoom = oldHangar;
            Plugin.Log.LogWarning("[Abduction] Interrupted; restored at origin player=" + PlayerId);
        }
        Restore();
        // Unlike the other despawn sites, this one also checks that NetworkObject is not null
        // before despawning.
        if (mine != null && mine.IsServer && mine.NetworkObject != null && mine.NetworkObject.IsSpawned)
        {
            mine.NetworkObject.Despawn(true);
        }
    }
}
/// <summary>
/// Holds the ambush clips as shared static fields; a clip that fails to load stays null and the
/// users of it skip it.
/// </summary>
internal static class AmbushAudio
{
    internal static AudioClip Sequence;
    internal static AudioClip Wind;
    internal static readonly AudioClip[] Impacts = new AudioClip[5];
    /// <summary>
    /// Must run as a coroutine; it yields after each file so the disk reads are spread over several
    /// frames. index copies i so each lambda writes its own slot.
    /// </summary>
    internal static IEnumerator Load()
    {
        LoadOne("sequence", clip => Sequence = clip);
        yield return null;
        LoadOne("wind", clip => Wind = clip);
        yield return null;
        for (int i = 0; i < 5; i++)
        {
            int index = i;
            LoadOne("impact" + i, clip => Impacts[index] = clip);
            yield return null;
        }
        Plugin.Log.LogInfo(
            "[Ambush] Approved v5 WAV sequence/impacts loaded; wind defaults to half reference volume.");
    }

    /// <summary>
    /// Catches and logs every exception so one bad file does not stop the rest from loading.
    /// </summary>
    private static void LoadOne(string name, Action<AudioClip> assign)
    {
        try
        {
            assign(ReadWav(Path.Combine(ResourcePack.Directory, "ambush", name + ".wav"), name));
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError("[Ambush] Cannot load " + name + ": " + exception);
        }
    }

    /// <summary>
    /// Walks the RIFF chunks and keeps the fmt fields and the data bytes. It accepts only
    /// uncompressed 16-bit PCM with one or two channels.
    /// </summary>
    private static AudioClip ReadWav(string path, string name)
    {
        using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
        {
            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
            {
                throw new InvalidDataException("Not RIFF");
            }

            // The declared RIFF size is skipped; the chunk walk relies on the real stream length
            // instead.
            reader.ReadUInt32();
            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
            {
                throw new InvalidDataException("Not WAV");
            }

            ushort format = 0, channels = 0, bits = 0;
            int rate = 0;
            byte[] bytes = null;
            // The loop continues only while a full 8-byte chunk header (id plus length) remains.
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
                uint length = reader.ReadUInt32();
                long limit = reader.BaseStream.Position + length;
                if (limit > reader.BaseStream.Length)
                {
                    throw new InvalidDataException("Truncated chunk");
                }

                if (id == "fmt ")
                {
                    format = reader.ReadUInt16();
                    channels = reader.ReadUInt16();
                    rate = reader.ReadInt32();
                    // Byte rate and block align are read past without being used.
                    reader.ReadInt32();
                    reader.ReadUInt16();
                    bits = reader.ReadUInt16();
                }
                else if (id == "data")
                {
                    bytes = reader.ReadBytes(checked((int)length));
                }

                // Jumping to the chunk end skips unknown chunks and any fmt extension bytes. The
                // odd-length pad byte is added, so a chunk of length 7 advances 8 bytes.
                reader.BaseStream.Position = limit + (length % 2u);
            }

            // The data must hold whole frames: for stereo, the byte count has to be a multiple of
            // 4.
            if (format != 1 || channels < 1 || channels > 2 || bits != 16 || rate <= 0 || bytes == null ||
                bytes.Length % (channels * 2) != 0)
            {
                throw new InvalidDataException("Expected PCM16 mono/stereo");
            }

            float[] samples = new float[bytes.Length / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // Each little-endian signed 16-bit sample becomes a float: bytes 00 80 give -32768
                // (-1.0), and FF 7F give 32767 (about 0.99997).
                samples[i] = (short)(bytes[i * 2] | bytes[i * 2 + 1] << 8) / 32768f;
            }

            // The clip length is in frames, so the interleaved sample count is divided by the
            // channel count.
            AudioClip clip = AudioClip.Create("Ambush." + name, samples.Length / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}

/// <summary>
/// Plays the ambush audio for the local client through three non-spatial sources under root. Tick
/// is called repeatedly with the sequence age; Impact schedules one impact sound; Cleanup undoes
/// the listener low-pass filter that Tick may have added.
/// </summary>
internal sealed class AmbushSoundSession
{
    private readonly Transform root;
    private readonly AudioSource sequence;
    private readonly AudioSource wind;
    private readonly AudioSource impact;
    private readonly AudioLowPassFilter impactFilter;
    private AudioLowPassFilter ears;
    private bool ownEars;
    private bool oldEnabled;
    private bool played;
    private bool impactPlayed;
    private float oldCutoff;
    private float oldResonance;
    /// <summary>
    /// A negative value means no impact has been scheduled yet.
    /// </summary>
    private double impactAt = -1;
    private float impactGain;
    internal AmbushSoundSession(Transform root)
    {
        this.root = root;
        // Sequence and impact bypass listener effects, so the ears filter muffles only the wind
        // and the game's own sounds.
        sequence = Source("ApprovedSequence", true);
        wind = Source("QuietWind", false);
        impact = Source("LocalImpact", true);
        impactFilter = impact.gameObject.AddComponent<AudioLowPassFilter>();
        impactFilter.enabled = false;
        wind.clip = AmbushAudio.Wind;
        wind.loop = true;
        wind.volume = 0f;
        // Wind loops from the start at zero volume, and Tick sets its level.
        if (wind.clip != null)
        {
            wind.Play();
        }
    }

    /// <summary>
    /// Parenting with worldPositionStays false places the new object at root's position.
    /// </summary>
    private AudioSource Source(string name, bool bypassListener)
    {
        GameObject go = new GameObject("Ambush." + name);
        go.transform.SetParent(root, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.spatialize = false;
        source.bypassListenerEffects = bypassListener;
        source.bypassReverbZones = true;
        return source;
    }

    internal void Tick(double sequenceAge, Vector3 comet, Vector3 impactPoint, bool inside)
    {
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        float volume = Plugin.AmbushVolume.Value;
        // Inside, the sequence drops to 24% of the configured volume.
        sequence.volume = volume * (inside ? 0.24f : 1f);
        if (local != null && local.gameplayCamera != null)
        {
            // The pan is the camera's right vector dotted with the direction to the comet, scaled
            // by 0.3: a comet straight to the right gives 0.3 and one straight ahead gives 0.
            Vector3 side = (comet - local.gameplayCamera.transform.position).normalized;
            sequence.panStereo = Mathf.Clamp(Vector3.Dot(local.gameplayCamera.transform.right, side) * 0.3f, -0.3f,
                0.3f);
        }
        // Starts only once; a late joiner seeks to the current age, and if the age is already past
        // the clip length nothing plays.
        if (!played && sequenceAge >= 0 && AmbushAudio.Sequence != null)
        {
            played = true;
            if (sequenceAge < AmbushAudio.Sequence.length)
            {
                sequence.clip = AmbushAudio.Sequence;
                sequence.time = (float)sequenceAge;
                sequence.Play();
            }
        }

        const double windEnd = 12.836598639;
        // The wind holds full level until windEnd and then fades linearly over 2 s, so 1 s after
        // windEnd it is at 0.5.
        float windEnvelope =
            sequenceAge > windEnd ? Mathf.Clamp01(1f - (float)(sequenceAge - windEnd) / 2f) : 1f;
        wind.volume = volume * Plugin.AmbushWindVolume.Value * (inside ? 0.3f : 1f) * windEnvelope;

        const double ripStart = 4.061496599, ripEnd = 6.961496599;
        // Muffle ramps from 0 to 1 over 0.35 s after ripStart, holds, then falls back to 0 over
        // 0.65 s after ripEnd; for example, ripStart + 0.175 gives 0.5.
        float muffle = (float)Math.Max(0, Math.Min(1, (sequenceAge - ripStart) / 0.35));
        muffle *= (float)(1 - Math.Max(0, Math.Min(1, (sequenceAge - ripEnd) / 0.65)));
        Muffle(muffle);
        // The impact plays once when the age reaches the time set by Impact, using the volume at
        // that moment.
        if (impactAt >= 0 && !impactPlayed && sequenceAge >= impactAt)
        {
            impactPlayed = true;
            if (impact.clip != null)
            {
                impact.volume = volume * impactGain;
                impact.Play();
            }
        }
    }

    /// <summary>
    /// Without a local player the distance is 0, so the impact counts as near.
    /// </summary>
    internal void Impact(Vector3 point, bool sheltered)
    {
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        float distance = local != null ? Vector3.Distance(local.transform.position, point) : 0f;
        bool near = distance <= Plugin.AmbushNearDistance.Value;
        // Near impacts choose clip 0, 2 or 4, and far impacts choose 1 or 3.
        int[] choices = near ? new[] {0, 2, 4} : new[] {1, 3};
        int selected = choices[Random.Range(0, choices.Length)];
        impact.clip = AmbushAudio.Impacts[selected];
        // The delay past the fixed base time grows with distance and is capped at 0.8 s: 171.5 m
        // adds 0.5 s, and 500 m adds 0.8 s.
        impactAt = 12.836598639 + Mathf.Clamp(distance / 343f, 0f, 0.8f);
        impactGain = near ? 1f : 0.52f;
        // Resulting gains are 1 when near and open, 0.52 when far, 0.45 when near and sheltered,
        // and 0.234 when far and sheltered; the cutoff is 950 Hz when sheltered, otherwise 1800
        // Hz.
        impactFilter.enabled = sheltered || !near;
        impactFilter.cutoffFrequency = sheltered ? 950f : 1800f;
        if (sheltered)
        {
            impactGain *= 0.45f;
        }

        Plugin.Log.LogInfo(string.Format("[Ambush] Local impact{0}, distance={1:F1}m, sheltered={2}.", selected,
            distance, sheltered));
    }

    /// <summary>
    /// On first use it finds the first enabled, active listener, reuses or adds its low-pass
    /// filter, and saves the filter's previous settings for RestoreEars.
    /// </summary>
    private void Muffle(float amount)
    {
        if (amount <= 0.0001f)
        {
            RestoreEars();
            return;
        }

        if (ears == null)
        {
            AudioListener listener = null;
            foreach (AudioListener candidate in Object.FindObjectsOfType<AudioListener>())
            {
                if (candidate.enabled && candidate.gameObject.activeInHierarchy)
                {
                    listener = candidate;
                    break;
                }
            }

            // With no listener, nothing happens this tick, and the next tick searches again.
            if (listener == null)
            {
                return;
            }

            ears = listener.GetComponent<AudioLowPassFilter>();
            ownEars = ears == null;
            if (ownEars)
            {
                ears = listener.gameObject.AddComponent<AudioLowPassFilter>();
            }

            oldEnabled = ears.enabled;
            oldCutoff = ears.cutoffFrequency;
            oldResonance = ears.lowpassResonanceQ;
        }
        ears.enabled = true;
        // The cutoff moves from 22000 Hz to 550 Hz as amount rises, so 0.5 gives 11275 Hz. An
        // already enabled filter the listener had is never opened past its own cutoff.
        ears.cutoffFrequency = Mathf.Min(oldEnabled && !ownEars ? oldCutoff : 22000f, Mathf.Lerp(22000f, 550f, amount));
        ears.lowpassResonanceQ = 1f;
    }

    /// <summary>
    /// Destroys the filter the session added, or puts back the saved settings of a filter that was
    /// already there.
    /// </summary>
    private void RestoreEars()
    {
        if (ears == null)
        {
            return;
        }

        if (ownEars)
        {
            Object.Destroy(ears);
        }
        else
        {
            ears.cutoffFrequency = oldCutoff;
            ears.lowpassResonanceQ = oldResonance;
            ears.enabled = oldEnabled;
        }

        ears = null;
    }

    /// <summary>
    /// Only the listener filter is undone here, so muffling does not outlast the session.
    /// </summary>
    internal void Cleanup()
    {
        RestoreEars();
    }
}
