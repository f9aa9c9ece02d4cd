/*
 * Turns a landmine item into a throwable prop whose flight, chase and detonation the server
 * simulates and other clients replay from snapshots. Launch, Parry, CoinShot, Guide and
 * BeginFollowing set up state. FixedUpdate (server, while flying) and UpdateFollowing (server,
 * while following) advance it and pass snapshots to ThrowNetwork. ReceiveFlight, ReceiveFollow and
 * ReceiveDetonation apply those snapshots on other machines, and LateUpdate draws interpolated
 * positions. The flags flying, waiting, exploding, Following, Evasive and AbductionTriggered
 * choose the path Update and LateUpdate take, and keep the native Landmine disarmed while set.
 * After landing, OnHitGround re-arms the mine later through DelayedEnable, which the flight, wait,
 * follow and evasion paths cancel.
 */
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace LorsaLio.Behaviours
{
    internal class CustomMine : PhysicsProp
    {
        /// <summary>
        /// Reflection handles on Landmine instance fields, public or not; each is null if the field
        /// is absent, which is why most writes go through ?.SetValue.
        /// </summary>
        private static readonly FieldInfo LocalOnMine = AccessField("localPlayerOnMine");
        private static readonly FieldInfo MineActivated = AccessField("mineActivated");
        /// <summary>
        /// -1 means no variant applied yet; ApplyVariant only accepts a new variant while this is
        /// negative.
        /// </summary>
        internal int Variant = -1;
        internal int PickupVoice = -1;
        /// <summary>
        /// ulong.MaxValue is the "no client" sentinel for this and the other client-id fields
        /// below.
        /// </summary>
        internal ulong TpTarget = ulong.MaxValue;
        internal ulong EnemyActivator = ulong.MaxValue;
        internal bool QuietDiagnostics;
        private readonly RemoteMotion remoteMotion = new();
        /// <summary>
        /// Client whose aim point FixedUpdate steers toward while age is below guideUntil; MaxValue
        /// disables steering.
        /// </summary>
        private ulong guidedTarget = ulong.MaxValue;
        private float guideUntil = 2.5f, lastParryAge;
        internal ulong ParryOwner = ulong.MaxValue, AssignedReturn = ulong.MaxValue;
        internal bool Evasive;
        internal Vector3 EvasionPosition;
        internal Quaternion EvasionRotation;
        /// <summary>
        /// Freezes the mine where it stands: LateUpdate pins the transform to the saved pose and
        /// Update keeps the native mine quiet until EndEvasion.
        /// </summary>
        internal void BeginEvasion()
        {
            Evasive = true;
            grabbable = grabbableToEnemies = false;
            EvasionPosition = transform.position;
            EvasionRotation = transform.rotation;
            SetMineEnabled(false);
            QuietNativeState();
            CancelInvoke(nameof(DelayedEnable));
        }
        internal void EndEvasion(Vector3 point)
        {
            Evasive = false;
            // A mine that exploded or was picked up during evasion is not dropped back to the
            // ground.
            if (!IsExploding && !isHeld) Land(point);
        }
        /// <summary>
        /// Clears the native activated and player-on-mine flags without touching the component's
        /// enabled state, so the mine will not fire from stale contact.
        /// </summary>
        internal void QuietNativeState()
        {
            if (Mine != null)
            {
                MineActivated?.SetValue(Mine, false);
                LocalOnMine?.SetValue(Mine, false);
            }
        }
        internal void ApplyVariant(byte variant)
        {
            // Out-of-range variants and a second call are ignored; SetTestingVariant resets
            // Variant to -1 first when it needs to change type.
            if (Variant >= 0 || variant >= MineVariants.Names.Length) return;
            Variant = variant;
            // Item is a ScriptableObject, so Instantiate makes a private copy; renaming it and
            // setting scrap value does not touch the shared asset used by other mines.
            variantItem = Instantiate(itemProperties);
            variantItem.itemName = "LandMine";
            itemProperties = variantItem;
            // Only variant 7 keeps a scrap value; that variant also gets the MimicMine component
            // below.
            if (variant != 7) SetScrapValue(0);
            ApplyExplosionFx();
            foreach (ScanNodeProperties scan in GetComponentsInChildren<ScanNodeProperties>(true))
                scan.headerText = "LandMine";
            if (variant == 7)
            {
                Mimic = gameObject.AddComponent<MimicMine>();
                Mimic.Initialize(this);
            }
            if (!QuietDiagnostics)
                Plugin.Log.LogInfo($"[Variant] mine={NetworkObjectId}, type={MineVariants.Names[variant]}, multiplier={MineVariants.Multipliers[variant]}");
        }
        /// <summary>
        /// Swaps the variant on a live mine: removes any MimicMine, undoes the particle changes,
        /// clears every per-variant trigger flag, then reapplies through ApplyVariant.
        /// </summary>
        internal void SetTestingVariant(byte variant)
        {
            if (Mimic != null)
            {
                Mimic.StopAllCoroutines();
                Mimic.Reveal();
                Mimic.enabled = false;
                Destroy(Mimic);
                Mimic = null;
            }
            // Kept so the old Item copy can be destroyed after ApplyVariant creates its
            // replacement.
            Item previousItem = variantItem;
            if (Mine != null && Mine.explosionParticle != null)
            {
                Landmine prefab = Plugin.customMinePrefab.GetComponentInChildren<Landmine>(true);
                if (prefab != null && prefab.explosionParticle != null)
                    Mine.explosionParticle.transform.localScale = prefab.explosionParticle.transform.localScale;
                // Variants in the hidden-particle list disable these renderers, so they are turned
                // back on before the new variant decides.
                foreach (ParticleSystemRenderer renderer in Mine.explosionParticle.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    renderer.enabled = true;
            }
            AmbushTriggered = LeviathanTriggered = ChompTriggered = TpTriggered = RareRolled = AnvilTriggered = BloomTriggered = Tp2Triggered = AbductionTriggered = UntargetedExplosion = false;
            TpTarget = EnemyActivator = ulong.MaxValue;
            // A held mine switched to variant 7 is flagged to wait for a drop.
            TestingMimicAwaitDrop = variant == 7 && isHeld;
            // Cleared so ApplyExplosionFx runs again for the new variant.
            fxApplied = false;
            Variant = -1;
            ApplyVariant(variant);
            if (previousItem != null && previousItem != variantItem) Destroy(previousItem);
            if (variant != 7) SetScrapValue(0);
        }
        internal bool AbductionTriggered;
        internal bool ChompTriggered, LeviathanTriggered, AmbushTriggered, UntargetedExplosion, TpTriggered, RareRolled, AnvilTriggered, BloomTriggered, Tp2Triggered;
        internal float NextVariantRequest;
        private Item variantItem;
        internal MimicMine Mimic;
        internal bool TestingMimicAwaitDrop;
        private bool fxApplied;
        /// <summary>
        /// Runs once per variant (fxApplied), retried from Update until the Landmine and its
        /// explosion particle exist. Listed variants hide the explosion particles entirely; any
        /// other variant scales them by its multiplier.
        /// </summary>
        private void ApplyExplosionFx()
        {
            if (fxApplied || Variant < 0 || Mine == null || Mine.explosionParticle == null) return;
            Transform fx = Mine.explosionParticle.transform;
            if (Variant == 3 || Variant == 4 || Variant == 5 || Variant == 8 || Variant == 9 || Variant == 10 || Variant == 11 || Variant == 12 || Variant == 13 || Variant == 14)
            {
                foreach (ParticleSystem particle in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystemRenderer renderer = particle.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null) renderer.enabled = false;
                }
                fxApplied = true;
            }
            else if (fx == transform || fx == Mine.transform)
            {
                if (!QuietDiagnostics)
                    Plugin.Log.LogWarning("Explosion particle shares mine transform; visual scaling skipped to preserve colliders.");
                fxApplied = true;
            }
            else
            {
                foreach (ParticleSystem particle in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particle.main;
                    // Hierarchy scaling makes the particles follow the parent scale set on the
                    // next line.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // Example: a multiplier of 2 on a localScale of (1,1,1) gives (2,2,2).
                fx.localScale *= MineVariants.Multipliers[Variant];
                fxApplied = true;
            }
        }
        private static FieldInfo AccessField(string name) =>
            typeof(Landmine).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        public override void Start()
        {
            base.Start();
            // Scrap value is zeroed again after base.Start, except for variant 7.
            if (Variant != 7) SetScrapValue(0);
            mine = GetComponentInChildren<Landmine>(true);
        }
        /// <summary>
        /// Lazily finds and caches the child Landmine; a Unity-destroyed reference compares false
        /// and triggers a new lookup.
        /// </summary>
        private Landmine Mine => mine ? mine : mine = GetComponentInChildren<Landmine>(true);
        /// <summary>
        /// Parry returns go to AssignedReturn when set, else back to the thrower.
        /// </summary>
        internal ulong ParryReturnTarget => AssignedReturn == ulong.MaxValue ? thrower : AssignedReturn;
        internal bool InFlight => flying && !exploding;
        /// <summary>
        /// Server-side reaction to a parry: the defender becomes owner and thrower, and mode
        /// selects the flight. Mode 2 drops the mine straight down slowly without guidance; mode 3
        /// sends it at 48 units/s with fast steering; any other mode sends it at 16 units/s.
        /// lastParryAge restarts the 12 s flight timeout.
        /// </summary>
        internal void Parry(GameNetcodeStuff.PlayerControllerB defender, int mode, ulong target)
        {
            QuietDiagnostics = true;
            lastParryAge = age;
            ParryOwner = defender.actualClientId;
            AssignedReturn = target;
            returning = returnPlanned = false;
            thrower = ParryOwner;
            throwerCleared = false;
            shieldDrop = mode == 2;
            parryFlight = !shieldDrop;
            ParryPower = mode == 3;
            // A shield drop clears guidance so the mine just falls.
            guidedTarget = shieldDrop ? ulong.MaxValue : target;
            guideUntil = age + 2.5f;
            if (shieldDrop) velocity = Vector3.down * 0.5f;
            else if (BriviniaCheats.AimPoint(target, out Vector3 aim))
            {
                Vector3 direction = (aim - flightPosition).normalized;
                // Adds a slight sideways component (0.12 of the perpendicular) before normalising,
                // giving a curved path the guidance in FixedUpdate then bends back onto the
                // target.
                Vector3 side = Vector3.Cross(Vector3.up, direction);
                velocity = (direction + side * 0.12f).normalized * (mode == 3 ? 48f : 16f);
            }
            ThrowNetwork.Broadcast(this);
        }
        /// <summary>
        /// Redirects the mine at a player and slows it to 8 units/s, with a longer 4 s guidance
        /// window so the slower mine still steers onto them.
        /// </summary>
        internal void Incoming(ulong player, ulong returnTo)
        {
            AssignedReturn = returnTo; guidedTarget = player;
            returning = returnPlanned = false; guideUntil = age + 4f;
            velocity = velocity.normalized * 8f;
        }
        /// <summary>
        /// Unlike QuietNativeState, this also disables the Landmine component itself.
        /// </summary>
        internal void SilenceForCoin()
        {
            if (Mine != null)
            {
                MineActivated?.SetValue(Mine, false);
                LocalOnMine?.SetValue(Mine, false);
                Mine.enabled = false;
            }
        }
        /// <summary>
        /// Sets up a straight coin-driven shot: guidance is set and then disabled by guideUntil =
        /// age, so FixedUpdate moves in a straight line at the given speed. Detonate hands
        /// coin-shot mines to CoinSystem instead of exploding them locally.
        /// </summary>
        internal void CoinShot(ulong target, ulong owner, int total, ulong token, float speed)
        {
            Guide(target);
            CoinInstant = true;
            CoinTotal = total;
            CoinToken = token;
            ParryPower = false;
            ParryOwner = owner;
            AssignedReturn = target;
            parryFlight = false;
            guideUntil = age;
            CoinOrigin = flightPosition;
            if (BriviniaCheats.AimPoint(target, out Vector3 aim))
                velocity = (aim - flightPosition).normalized * speed;
        }
        internal void Guide(ulong target)
        {
            guidedTarget = target;
            guideUntil = age + 2.5f;
            returning = returnPlanned = false;
            // Keeps the current direction but raises speed to at least 16 or the configured throw
            // speed, whichever is larger.
            velocity = velocity.normalized * Mathf.Max(16f, Plugin.ThrowSpeed.Value);
        }
        private ulong scatterVictim = ulong.MaxValue;
        private List<Vector3> followPath = new();
        internal bool Following;
        internal bool DisarmRequested;
        private ulong followOwner;
        internal void ScatterReturn() {
            scatterReturn = true;
        }
        /// <summary>
        /// Chooses the player a returning mine flies to. Normally that is the live thrower. With
        /// scatterReturn it is the cached victim if still alive and not the thrower, otherwise the
        /// nearest living non-thrower to the mine, cached for later frames. Before the return time,
        /// and while not returning, the scatter branch yields null so no victim is chosen early.
        /// </summary>
        private GameNetcodeStuff.PlayerControllerB ReturnTarget()
        {
            if (scatterReturn)
            {
                if (!returning && age < returnAt) return null;
                GameNetcodeStuff.PlayerControllerB cached = Tp2Mine.Player(scatterVictim);
                if (cached != null && cached.isPlayerControlled && !cached.isPlayerDead && cached.actualClientId != thrower) return cached;
                GameNetcodeStuff.PlayerControllerB nearest = null;
                float nearestSqrDistance = float.PositiveInfinity;
                if (StartOfRound.Instance != null)
                    foreach (GameNetcodeStuff.PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                    {
                        if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.actualClientId == thrower) continue;
                        float sqrDistance = (player.transform.position - flightPosition).sqrMagnitude;
                        if (sqrDistance < nearestSqrDistance) { nearestSqrDistance = sqrDistance; nearest = player; }
                    }
                // An empty search stores the sentinel, so the next call searches again.
                scatterVictim = nearest == null ? ulong.MaxValue : nearest.actualClientId;
                return nearest;
            }
            if (StartOfRound.Instance == null) return null;
            foreach (GameNetcodeStuff.PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                if (player != null && player.isPlayerControlled && !player.isPlayerDead && player.actualClientId == thrower)
                    return player;
            return null;
        }
        /// <summary>
        /// Client handler for a return ("screamer") start: drops old interpolation samples and uses
        /// a short 0.02 s interpolation delay for 0.3 s so the sudden turn shows at once.
        /// </summary>
        internal void ReceiveScreamer(Vector3 position, float time, ulong target)
        {
            remoteMotion.Clear();
            fastRemoteUntil = Time.realtimeSinceStartup + 0.3f;
            ReceiveFlight(position, time, false);
            // Set again because ReceiveFlight zeroes fastRemoteUntil when the mine was not yet
            // flying.
            fastRemoteUntil = Time.realtimeSinceStartup + 0.3f;
            ScreamerAudio.Play(target);
        }
        private float nextPath, nextFollowSnapshot, followStarted, nextTimerBeep;
        private AudioSource timerAudio;
        private static AudioClip timerClip;
        /// <summary>
        /// Plays one beep for a chasing mine; progress 0..1 raises pitch from 1.0 to 1.3. The clip
        /// is generated once and shared by all mines; each mine creates its own 3D AudioSource on
        /// first use.
        /// </summary>
        internal void PlayTimerBeep(float progress)
        {
            if (!Following || IsExploding || !Plugin.TimerBeepEnabled.Value) return;
            if (timerClip == null)
            {
                // 3087 samples at 44100 Hz is about 0.07 s of sound.
                const int count = 3087;
                float[] data = new float[count];
                for (int i = 0; i < count; i++)
                {
                    // Fades in over the first 220 samples and out over the last 440 to avoid
                    // clicks at the clip edges.
                    float envelope = Mathf.Min(1f, i / 220f) * Mathf.Min(1f, (count - 1 - i) / 440f);
                    data[i] = Mathf.Sin(8796.46f * i / 44100f) * envelope * 0.6f;
                }
                timerClip = AudioClip.Create("LandmineTimerBeep", count, 1, 44100, false);
                timerClip.SetData(data, 0);
            }
            if (timerAudio == null)
            {
                GameObject audioObject = new GameObject("LandmineTimerAudio");
                audioObject.transform.SetParent(transform, false);
                timerAudio = audioObject.AddComponent<AudioSource>();
                timerAudio.playOnAwake = false;
                timerAudio.spatialBlend = 1f;
                timerAudio.spatialize = false;
                timerAudio.minDistance = 2f;
                timerAudio.maxDistance = 30f;
                timerAudio.rolloffMode = AudioRolloffMode.Linear;
                // Routes the beep through the same mixer group as the native mine audio when
                // available.
                if (Mine != null && Mine.mineAudio != null) timerAudio.outputAudioMixerGroup = Mine.mineAudio.outputAudioMixerGroup;
            }
            timerAudio.pitch = Mathf.Lerp(1f, 1.3f, Mathf.Clamp01(progress));
            timerAudio.PlayOneShot(timerClip, Plugin.TimerBeepVolume.Value);
        }
        /// <summary>
        /// Native mine triggering is suppressed in these states; unlike RequestPending it also
        /// includes variant 7.
        /// </summary>
        internal bool BlockMineTrigger => Evasive || flying || waiting || exploding || Following || Variant == 7 || AbductionTriggered;
        /// <summary>
        /// True while any launch, flight, explosion, chase, evasion or abduction is under way;
        /// OnHitGround and DelayedEnable refuse to arm the mine then.
        /// </summary>
        internal bool RequestPending => Evasive || waiting || flying || exploding || Following || AbductionTriggered;
        private float age, lastSnapshot, pendingUntil;
        private ulong thrower;
        private bool throwerCleared;
        private Landmine mine;
        private bool flying, waiting, exploding, returnPlanned, returning, parryFlight, shieldDrop;
        internal bool ParryPower;
        internal bool CoinInstant;
        internal int CoinTotal;
        internal ulong CoinToken;
        internal Vector3 CoinOrigin;
        private bool scatterReturn;
        private float fastRemoteUntil, returnAt, returnEnd;
        private Vector3 velocity, flightPosition;
        private Quaternion flightRotation;
        internal Vector3 FlightPosition => flightPosition;
        internal float FlightAge => age;
        /// <summary>
        /// Counts both this script's explosion flag and the native Landmine having already
        /// exploded.
        /// </summary>
        internal bool IsExploding => exploding || Mine != null && Mine.hasExploded;
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            // Variant 7 ignores use entirely.
            if (Variant == 7) return;
            // The holder is recorded as the teleport target before the mine is triggered by use.
            if (playerHeldBy != null) TpTarget = playerHeldBy.actualClientId;
            base.ItemActivate(used, buttonDown);
            if (buttonDown && !exploding && Mine != null)
                LorsaLio.Patches.LandminePatch.TriggerMineOnLocalClientByExiting(Mine);
        }
        /// <summary>
        /// Marks a throw as requested but not yet launched; the mine cannot be grabbed and Update
        /// cancels the request after 3 real seconds if Launch never arrives.
        /// </summary>
        internal void WaitForLaunch()
        {
            waiting = true;
            grabbable = grabbableToEnemies = false;
            pendingUntil = Time.realtimeSinceStartup + 3f;
            CancelInvoke(nameof(DelayedEnable));
        }
        internal void CancelLaunch()
        {
            waiting = false;
            // Grabbing is only restored when no flight or explosion has begun meanwhile.
            if (!flying && !exploding) grabbable = grabbableToEnemies = true;
            if (!isHeld && !flying && !exploding) FallToGround(false);
        }
        /// <summary>
        /// Server-side throw start. Resets every parry, coin, guidance and scatter field left from
        /// an earlier flight, then sets velocity from throw speed plus upward boost. It may
        /// schedule a return toward the thrower and broadcasts the first snapshot.
        /// </summary>
        internal void Launch(Vector3 origin, Vector3 direction, ulong client)
        {
            scatterReturn = false;
            scatterVictim = ulong.MaxValue;
            guidedTarget = ulong.MaxValue;
            // With age reset to 0 this is a 2.5 s window, but guidedTarget is cleared above so no
            // steering happens.
            guideUntil = 2.5f;
            CoinInstant = false;
            CoinTotal = 0;
            parryFlight = shieldDrop = ParryPower = false;
            lastParryAge = 0f;
            ParryOwner = AssignedReturn = ulong.MaxValue;
            TpTarget = client;
            Following = false;
            waiting = false;
            flying = true;
            exploding = false;
            thrower = client;
            throwerCleared = false;
            flightPosition = origin;
            flightRotation = Quaternion.Euler(itemProperties.restingRotation);
            velocity = direction.normalized * Plugin.ThrowSpeed.Value + Vector3.up * Plugin.UpwardBoost.Value;
            age = lastSnapshot = 0f;
            returning = false;
            returnPlanned = Plugin.ScreamerEnabled.Value && ThrowNetwork.Roll(Plugin.ScreamerChance.Value);
            // Return time is drawn between the configured min and max; Max keeps the upper bound
            // from falling below the minimum (min 2, max 1 gives exactly 2).
            returnAt = UnityEngine.Random.Range(Plugin.ReturnDelayMin.Value, Mathf.Max(Plugin.ReturnDelayMin.Value, Plugin.ReturnDelayMax.Value));
            PrepareFlight();
            ThrowNetwork.Broadcast(this);
        }
        /// <summary>
        /// Detaches the mine from any holder, disarms the native mine and places it at the flight
        /// start, on both server and receiving clients.
        /// </summary>
        private void PrepareFlight()
        {
            CancelInvoke(nameof(DelayedEnable));
            grabbable = grabbableToEnemies = false;
            parentObject = null;
            isHeld = isHeldByEnemy = false;
            playerHeldBy = null;
            hasHitGround = false;
            if (Mine != null)
            {
                SetMineEnabled(false);
                LocalOnMine?.SetValue(Mine, false);
            }
            transform.position = flightPosition;
        }
        /// <summary>
        /// Applies a server snapshot on a client; a landed snapshot finishes the flight. The first
        /// snapshot of a new flight starts it locally with fresh interpolation.
        /// </summary>
        internal void ReceiveFlight(Vector3 position, float time, bool landed)
        {
            // Snapshots arriving after an explosion are ignored so they cannot move the explosion.
            if (IsExploding) return;
            flightPosition = position;
            age = time;
            if (landed) { Land(position); return; }
            if (!flying)
            {
                remoteMotion.Clear();
                fastRemoteUntil = 0f;
                flying = true; waiting = false;
                flightRotation = Quaternion.Euler(itemProperties.restingRotation);
                PrepareFlight();
            }
            remoteMotion.Add(position, time, Time.realtimeSinceStartup);
        }
        /// <summary>
        /// Per-frame state machine. Abduction and evasion stop everything else. Chase and flight
        /// states keep the native mine disarmed every frame and skip the base item update, so
        /// vanilla falling does not fight the scripted position.
        /// </summary>
        public override void Update()
        {
            if (AbductionTriggered) return;
            if (Evasive)
            {
                CancelInvoke(nameof(DelayedEnable));
                QuietNativeState();
                return;
            }
            // Variant behaviour and particle setup run every frame the mine is not evading or
            // abducted.
            MineVariants.UpdateMine(this);
            ApplyExplosionFx();
            if (isHeld)
            {
                // Picking up a chasing mine ends the chase locally.
                Following = false;
                remoteMotion.Clear();
            }
            if (!isHeld && !waiting) DisarmRequested = false;
            if (Following)
            {
                CancelInvoke(nameof(DelayedEnable));
                if (Mine != null) { SetMineEnabled(false); LocalOnMine?.SetValue(Mine, false); }
                // Only the server advances the chase; clients move by ReceiveFollow snapshots
                // drawn in LateUpdate.
                if (IsServer) UpdateFollowing();
                return;
            }
            if (waiting && Time.realtimeSinceStartup > pendingUntil) CancelLaunch();
            if (flying || waiting)
            {
                if (Mine != null && !Mine.hasExploded)
                {
                    CancelInvoke(nameof(DelayedEnable));
                    SetMineEnabled(false);
                    LocalOnMine?.SetValue(Mine, false);
                }
            }
            // Vanilla item physics runs only when the mine is idle.
            if (!flying && !waiting && !exploding) base.Update();
        }
        /// <summary>
        /// While flying, exploding or chasing, positions come from flightPosition or interpolated
        /// samples instead of the parent.
        /// </summary>
        public override void LateUpdate()
        {
            // Evasion pins the pose saved by BeginEvasion every frame.
            if (Evasive) { transform.SetPositionAndRotation(EvasionPosition, EvasionRotation); return; }
            if (AbductionTriggered) return;
            if (flying || exploding || Following)
            {
                parentObject = null;
                Vector3 drawPosition = flightPosition;
                float drawAge = age;
                // Clients draw an interpolated position a short delay behind the newest sample;
                // the server draws its own simulation directly.
                if (!IsServer && !exploding && remoteMotion.HasSamples)
                {
                    float delay = Time.realtimeSinceStartup < fastRemoteUntil ? 0.02f : Plugin.RemoteInterpolationDelay.Value;
                    drawPosition = remoteMotion.Evaluate(Time.realtimeSinceStartup, delay, out drawAge);
                }
                transform.position = drawPosition;
                // Spin is derived from flight age, so the server and clients show the same angle
                // for the same age.
                transform.rotation = flightRotation * Quaternion.AngleAxis(drawAge * Plugin.SpinSpeed.Value, Vector3.up);
                // The radar icon is moved too, since the item is unparented during flight.
                if (radarIcon != null) radarIcon.position = drawPosition;
            }
            else base.LateUpdate();
        }
        /// <summary>
        /// Server-only flight step, run at the physics rate. It chooses the next position: straight
        /// coin flight, steered flight toward guidedTarget, a timed return to a player, or
        /// ballistic fall. It then checks parries, overlaps and a sphere sweep to decide between
        /// exploding, bouncing, landing and flying on, and ends with a timeout and snapshot
        /// broadcast.
        /// </summary>
        private void FixedUpdate()
        {
            if (AbductionTriggered) return;
            if (!flying || !IsServer) return;
            // A coin shot that reaches the ship phase, or has no round, is cancelled and hidden
            // rather than detonated.
            if (CoinInstant && (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase))
            {
                CoinInstant = false;
                CoinEffects.Hide(this);
                return;
            }
            float deltaTime = Time.fixedDeltaTime;
            // Coin shots use a sweep radius of at most 0.035.
            float castRadius = CoinInstant ? Mathf.Min(Plugin.CastRadius.Value, 0.035f) : Plugin.CastRadius.Value;
            GameNetcodeStuff.PlayerControllerB target = ReturnTarget();
            // The return fires once, at returnAt; if no target exists then, the planned return is
            // dropped.
            if (returnPlanned && !returning && age >= returnAt)
            {
                returnPlanned = false;
                if (target != null)
                {
                    returning = true;
                    // Return lasts ReturnDuration seconds of flight age; the move below is timed
                    // to reach the target at returnEnd.
                    returnEnd = age + Plugin.ReturnDuration.Value;
                    throwerCleared = true;
                    ScreamerAudio.Play(target.actualClientId);
                    ThrowNetwork.BroadcastScreamer(this, target.actualClientId);
                    if (!QuietDiagnostics)
                        Plugin.Log.LogInfo($"[Screamer] Return mine={NetworkObjectId}, target={thrower}, age={age:F2}, duration={Plugin.ReturnDuration.Value:F2}s");
                }
            }
            // Returning stops if the target vanished, or 0.3 s after the planned arrival; this
            // also guarantees target is non-null in the returning branch below.
            if (returning && target == null) returning = false;
            else if (returning && age > returnEnd + 0.3f) returning = false;
            // A parried mine whose target no longer has an aim point is handed a new destination
            // and a fresh 2.5 s guidance window.
            if (parryFlight && guidedTarget != ulong.MaxValue && !BriviniaCheats.AimPoint(guidedTarget, out _))
            {
                guidedTarget = ParrySystem.Destination(ulong.MaxValue, ParryOwner, flightPosition);
                guideUntil = age + 2.5f;
            }
            Vector3 next;
            if (CoinInstant) next = flightPosition + velocity * deltaTime;
            else if (guidedTarget != ulong.MaxValue && age < guideUntil && BriviniaCheats.AimPoint(guidedTarget, out Vector3 aim))
            {
                Vector3 desired = aim - flightPosition;
                float speed = velocity.magnitude;
                // Turns the heading by at most 1.05 rad/s, or 6 rad/s for power parries, keeping
                // speed unchanged.
                velocity = Vector3.RotateTowards(velocity.normalized, desired.normalized, (ParryPower || CoinInstant ? 6f : 1.05f) * deltaTime, 0f) * speed;
                next = flightPosition + velocity * deltaTime;
            }
            else if (returning)
            {
                Vector3 chest = target.gameplayCamera.transform.position - Vector3.up * 0.15f;
                // Moves a share of the remaining distance sized to arrive exactly at returnEnd.
                // Example: 6 m away, dt 0.02 s, 0.5 s left gives a 0.24 m step. Max stops division
                // by zero once time runs out.
                next = Vector3.MoveTowards(flightPosition, chest, Vector3.Distance(flightPosition, chest) * deltaTime / Mathf.Max(deltaTime, returnEnd - age));
                // Velocity is rebuilt from the step so a bounce or timeout after the return
                // continues naturally.
                velocity = (next - flightPosition) / deltaTime;
            }
            else
            {
                // Constant-acceleration step: position gets v·dt plus ½·g·dt², then velocity loses
                // g·dt.
                next = flightPosition + velocity * deltaTime + Vector3.down * (0.5f * Plugin.Gravity.Value * deltaTime * deltaTime);
                velocity += Vector3.down * (Plugin.Gravity.Value * deltaTime);
            }
            // A successful parry takes over the mine for this step; shield drops cannot be
            // parried.
            if (!shieldDrop && ParrySystem.Try(this, flightPosition, next)) return;
            Vector3 travel = next - flightPosition;
            float distance = travel.magnitude;
            bool redirected = false;
            // The overlap at the current position catches bodies already touching the mine, which
            // a sweep starting inside them would miss.
            Collider[] contacts = Physics.OverlapSphere(flightPosition, castRadius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            bool launcherContact = false;
            foreach (Collider contact in contacts)
            {
                GameNetcodeStuff.PlayerControllerB owner = contact.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
                if (owner != null && owner.actualClientId == thrower && IsPlayerBody(contact, owner)) launcherContact = true;
            }
            // The thrower becomes hittable after 0.2 s of flight once the mine no longer touches
            // their body, so a throw cannot blow up in the thrower's hands.
            if (!throwerCleared && age >= 0.2f && !launcherContact) throwerCleared = true;
            foreach (Collider hit in contacts)
            {
                if (IsScanCollider(hit)) continue;
                if (TestingTargetApi.IsTarget(hit) && !shieldDrop) { HitTestingTarget(); return; }
                GameNetcodeStuff.PlayerControllerB player = hit.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
                // Non-body colliders, dead players, the parry owner and every player during a
                // shield drop are ignored.
                if (player == null || !IsPlayerBody(hit, player) || player.isPlayerDead || shieldDrop || player.actualClientId == ParryOwner) continue;
                if (player.actualClientId == thrower && !throwerCleared) continue;
                transform.position = flightPosition;
                TpTarget = player.actualClientId;
                Detonate($"overlapping player {player.playerUsername}, collider={hit.name}, time={age:F2}s, playerId={player.actualClientId}, throwerId={thrower}");
                return;
            }

            if (distance > 0.0001f)
            {
                RaycastHit[] casts = Physics.SphereCastAll(flightPosition, castRadius, travel / distance, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
                // Hits are sorted nearest first so the first qualifying hit along the path decides
                // the outcome.
                Array.Sort(casts, (a, b) => a.distance.CompareTo(b.distance));

                foreach (RaycastHit info in casts)
                {
                    Collider collider = info.collider;
                    // The mine's own colliders and scan-node colliders are skipped.
                    if (collider == null || collider.transform.IsChildOf(transform) || IsScanCollider(collider)) continue;
                    if (TestingTargetApi.IsTarget(collider) && !shieldDrop)
                    {
                        flightPosition += travel.normalized * Mathf.Max(0f, info.distance);
                        HitTestingTarget();
                        return;
                    }
                    GameNetcodeStuff.PlayerControllerB player = collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
                    if (player != null)
                    {
                        bool sameThrower = player.actualClientId == thrower;
                        if (IsPlayerBody(collider, player) && !player.isPlayerDead && !shieldDrop && player.actualClientId != ParryOwner && (!sameThrower || throwerCleared))
                        {
                            // The mine is moved to the hit point before detonating so the blast
                            // appears where the player was struck.
                            flightPosition += travel.normalized * Mathf.Max(0f, info.distance);
                            TpTarget = player.actualClientId;
                            transform.position = flightPosition;
                            Detonate("player " + player.playerUsername);
                            return;
                        }
                        // Any other collider belonging to a player never stops the mine.
                        continue;
                    }
                    // Only solid colliders that are not items, enemies or dead bodies count as
                    // surfaces to bounce or land on.
                    bool obstruction = !collider.isTrigger &&
                        collider.GetComponentInParent<GrabbableObject>() == null &&
                        collider.GetComponentInParent<EnemyAI>() == null &&
                        collider.GetComponentInParent<DeadBodyInfo>() == null;
                    if (!obstruction) continue;
                    // Coin shots explode on any surface instead of bouncing.
                    if (CoinInstant)
                    {
                        transform.position = flightPosition + travel.normalized * Mathf.Max(0f, info.distance);
                        Detonate("coin contact");
                        return;
                    }
                    Vector3 normal = info.normal;
                    // Refines the normal with a ray against the same collider; if the ray misses,
                    // the sweep normal is kept.
                    if (collider.Raycast(new Ray(flightPosition, travel.normalized), out RaycastHit exactHit, distance + castRadius)) normal = exactHit.normal;
                    // A zero normal, which the sweep reports for shapes already overlapping at the
                    // start, is skipped.
                    if (normal.sqrMagnitude < 0.5f) continue;
                    // Angle from straight up: 0 is flat floor, 90 a vertical wall, above 90 a
                    // downward-facing surface such as a ceiling.
                    float impactAngle = Vector3.Angle(normal, Vector3.up);
                    // Stops 0.01 short of the contact so the mine is not placed inside the
                    // surface.
                    flightPosition += travel.normalized * Mathf.Max(0f, info.distance - 0.01f);
                    transform.position = flightPosition;
                    if (impactAngle > 90f)
                    {
                        // Ceiling hits bounce with 40% speed and at least 1 unit/s downward, so
                        // the mine cannot stick or climb along a ceiling.
                        velocity = Vector3.Reflect(velocity, normal) * 0.4f;
                        velocity.y = Mathf.Min(velocity.y, -1f);
                        flightPosition += normal * 0.03f;
                        redirected = true;
                        break;
                    }
                    if (shieldDrop)
                    {
                        // A shield-dropped mine lands on floors and slopes under 70°; on steeper
                        // faces it is pushed 0.05 off and falls straight down.
                        if (impactAngle < 70f) { Land(flightPosition); ThrowNetwork.Broadcast(this, landed: true); }
                        else { velocity = Vector3.down; flightPosition += normal * 0.05f; redirected = true; }
                        if (!flying) return;
                        break;
                    }
                    // Up to 15° uses the floor chance, under 70° the slope chance, otherwise the
                    // wall chance. A chance of 100 or more explodes without a roll; 0 never does.
                    float chance = impactAngle <= 15f ? Plugin.FloorPercent.Value : impactAngle < 70f ? Plugin.SlopePercent.Value : Plugin.WallPercent.Value;
                    bool explodes = chance >= 100f || chance > 0f && ThrowNetwork.Roll(chance);
                    if (!QuietDiagnostics)
                        Plugin.Log.LogInfo($"[Frisbee] Impact {collider.name}: layer={collider.gameObject.layer}, flightTime={age:F2}s, angle={impactAngle:F1}, chance={chance:F0}%, explode={explodes}");
                    if (explodes)
                    {
                        Detonate("surface impact");
                        return;
                    }
                    if (impactAngle >= 70f)
                    {
                        // Wall: abruptly become a gravity prop at the contact point.
                        StopFlight(flightPosition);
                        ThrowNetwork.Broadcast(this, landed: true, abruptStop: true);
                        return;
                    }
                    // Floor: resting pose appears for every client before vanilla ground physics.
                    Land(flightPosition);
                    ThrowNetwork.Broadcast(this, landed: true);
                    return;
                }
                // A redirected mine has already been moved by the bounce, so the planned next
                // position is discarded.
                if (flying && !redirected) flightPosition = next;
            }

            age += deltaTime;
            transform.position = flightPosition;
            // The 12 s limit counts from the latest parry, so each parry gives the mine a fresh
            // flight budget.
            if (age - lastParryAge > 12f)
            {
                if (CoinInstant) { Detonate("coin flight timeout"); return; }
                StopFlight(flightPosition);
                ThrowNetwork.Broadcast(this, landed: true, abruptStop: true);
                if (!QuietDiagnostics)
                    Plugin.Log.LogWarning("[Frisbee] Flight timeout; returning to normal drop.");
            }
            else if (age - lastSnapshot >= (returning ? 0.02f : 0.05f))
            {
                lastSnapshot = age;
                ThrowNetwork.Broadcast(this);
            }
        }
        private void HitTestingTarget()
        {
            // Training targets clear the teleport and enemy activators before the explosion.
            transform.position = flightPosition; TpTarget = EnemyActivator = ulong.MaxValue;
            Detonate("training target impact");
        }
        /// <summary>
        /// Ends a flight as a resting item: uses the resting pose with the current yaw, and sets
        /// the fall fields so the base item logic treats it as already on the floor. It then calls
        /// OnHitGround to schedule re-arming.
        /// </summary>
        private void Land(Vector3 position)
        {
            remoteMotion.Clear();
            flying = waiting = false;
            ParryPower = false;
            if (Mine != null)
            {
                SetMineEnabled(false);
                LocalOnMine?.SetValue(Mine, false);
            }
            flightPosition = position;
            transform.position = position;
            transform.rotation = Quaternion.Euler(itemProperties.restingRotation.x, transform.eulerAngles.y, itemProperties.restingRotation.z);
            startFallingPosition = targetFloorPosition = transform.localPosition;
            fallTime = 1f;
            reachedFloorTarget = hasHitGround = true;
            grabbable = grabbableToEnemies = true;
            OnHitGround();
        }
        /// <summary>
        /// Ends a flight mid-air and lets vanilla falling carry the mine down from its current
        /// position.
        /// </summary>
        internal void StopFlight(Vector3 position)
        {
            remoteMotion.Clear();
            flying = waiting = false;
            ParryPower = false;
            flightPosition = position;
            transform.position = position;
            grabbable = grabbableToEnemies = true;
            parentObject = null;
            startFallingPosition = transform.localPosition;
            FallToGround(false);
        }
        /// <summary>
        /// Client mirror of Detonate: stops motion at the server's blast point and blocks
        /// re-arming; the explosion itself is not triggered here.
        /// </summary>
        internal void ReceiveDetonation(Vector3 position)
        {
            remoteMotion.Clear();
            Following = false;
            flightPosition = position;
            flying = waiting = false;
            exploding = true;
            transform.position = position;
            CancelInvoke(nameof(DelayedEnable));
        }
        /// <summary>
        /// Server or local detonation entry. Chasing mines, and mines without a Landmine or already
        /// exploding, are ignored. Coin shots are handed to CoinSystem on the server only, and
        /// clients do nothing for them here. Otherwise the blast is reported to ParrySystem on the
        /// server, the state is broadcast, and the native mine is triggered locally.
        /// </summary>
        internal void Detonate(string reason)
        {
            if (Following) return;
            if (Mine == null || Mine.hasExploded || exploding) return;
            if (CoinInstant)
            {
                if (IsServer) CoinSystem.Detonate(this);
                return;
            }
            if (IsServer)
                ParrySystem.Blast(this);
            flying = waiting = false;
            exploding = true;
            flightPosition = transform.position;
            CancelInvoke(nameof(DelayedEnable));
            if (!QuietDiagnostics)
                Plugin.Log.LogInfo("[Frisbee] Detonation: " + reason);
            ThrowNetwork.Broadcast(this, exploding: true);
            LorsaLio.Patches.LandminePatch.TriggerMineOnLocalClientByExiting(Mine);
        }
        /// <summary>
        /// Runs when vanilla physics lands the item and from Land; it arms the mine 1.75 s later
        /// unless held or another request is pending.
        /// </summary>
        public override void OnHitGround()
        {
            if (RequestPending) return;
            hasHitGround = true;
            // A mine resting on the ground no longer remembers who threw or activated it.
            if (!isHeld) { TpTarget = EnemyActivator = ulong.MaxValue; }
            CancelInvoke(nameof(DelayedEnable));
            if (!RequestPending && !isHeld) Invoke(nameof(DelayedEnable), 1.75f);
        }
        public override void SetControlTipsForItem() =>
            HUDManager.Instance.ChangeControlTipMultiple(new[] { "Detonate : [LMB]", "Throw : [Z]" }, true, itemProperties);
        /// <summary>
        /// Disarms the mine as soon as it is grabbed so it cannot fire in the player's hands.
        /// </summary>
        public void EarlyGrabItem()
        {
            CancelInvoke(nameof(DelayedEnable));
            if (Mine == null) return;
            SetMineEnabled(false);
            LocalOnMine?.SetValue(Mine, false);
        }
        /// <summary>
        /// Server start of a chase after the given client. The mine first rises 0.9 units if that
        /// path is clear, then UpdateFollowing moves it.
        /// </summary>
        internal void BeginFollowing(ulong client)
        {
            TpTarget = client;
            followOwner = client;
            waiting = flying = false;
            Following = true;
            parentObject = null;
            flightPosition = transform.position;
            Vector3 upward = flightPosition + Vector3.up * 0.9f;
            if (FollowPath.Clear(flightPosition, upward, this)) flightPosition = upward;
            flightRotation = transform.rotation;
            age = 0f;
            followStarted = Time.realtimeSinceStartup;
            nextTimerBeep = nextPath = nextFollowSnapshot = 0f;
            CancelInvoke(nameof(DelayedEnable));
            grabbable = grabbableToEnemies = false;
            if (!QuietDiagnostics)
                Plugin.Log.LogInfo($"[Chase] mine={NetworkObjectId}, player={followOwner}, timer={Plugin.FollowDuration.Value}s, speed={Plugin.FollowSpeed.Value} -> {Plugin.FollowMaxSpeed.Value}");
            ThrowNetwork.BroadcastFollow(this);
        }
        /// <summary>
        /// Client handler for chase snapshots; ignored if the mine is held or exploded. The first
        /// one resets interpolation and keeps the current rotation.
        /// </summary>
        internal void ReceiveFollow(Vector3 position, float time)
        {
            if (isHeld || IsExploding) return;
            if (!Following) { flightRotation = transform.rotation; remoteMotion.Clear(); }
            Following = true;
            flying = waiting = false;
            parentObject = null;
            flightPosition = position;
            age = time;
            remoteMotion.Add(position, time, Time.realtimeSinceStartup);
            grabbable = grabbableToEnemies = false;
            CancelInvoke(nameof(DelayedEnable));
        }
        /// <summary>
        /// Server chase step, called from Update. The mine accelerates along a rebuilt path toward
        /// the followed player's chest height and explodes when the timer ends. Example with
        /// FollowDuration 10 at age 5: urgency 0.5, squared 0.25, so speed is a quarter of the way
        /// from FollowSpeed to FollowMaxSpeed. Beeps then come every 0.78 s.
        /// </summary>
        private void UpdateFollowing()
        {
            age = Time.realtimeSinceStartup - followStarted;
            if (age >= Plugin.FollowDuration.Value)
            {
                Following = false;
                transform.position = flightPosition;
                Detonate("chase timer expired after " + age.ToString("F2") + "s");
                return;
            }
            float urgency = Mathf.Clamp01(age / Plugin.FollowDuration.Value);
            if (age >= nextTimerBeep)
            {
                PlayTimerBeep(urgency);
                ThrowNetwork.BroadcastTimerBeep(this, urgency);
                // Beep gap shrinks from 1 s toward 0.12 s as urgency squared rises.
                nextTimerBeep = age + Mathf.Lerp(1f, 0.12f, urgency * urgency);
            }
            // Max keeps the top speed from falling below the base chase speed.
            float chaseSpeed = Mathf.Lerp(Plugin.FollowSpeed.Value, Mathf.Max(Plugin.FollowSpeed.Value, Plugin.FollowMaxSpeed.Value), urgency * urgency);
            GameNetcodeStuff.PlayerControllerB followedPlayer = null;
            if (StartOfRound.Instance != null)
                foreach (GameNetcodeStuff.PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                    if (player != null && player.isPlayerControlled && !player.isPlayerDead && player.actualClientId == followOwner) followedPlayer = player;
            if (followedPlayer != null)
            {
                Vector3 target = followedPlayer.transform.position + Vector3.up * 0.9f;
                // The path is rebuilt every second, or every 0.25 s in the last 2 s of the chase.
                if (Time.realtimeSinceStartup >= nextPath)
                {
                    nextPath = Time.realtimeSinceStartup + (Plugin.FollowDuration.Value - age <= 2f ? 0.25f : 1f);
                    followPath = FollowPath.Build(flightPosition, target, this);
                }
                // The mine stops within 1 unit of the target point and waits while the path is
                // empty.
                if (Vector3.Distance(flightPosition, target) > 1f && followPath.Count > 0)
                {
                    Vector3 waypoint = followPath[0];
                    Vector3 previous = flightPosition;
                    Vector3 next = Vector3.MoveTowards(previous, waypoint, chaseSpeed * Time.deltaTime);
                    if (FollowPath.Clear(previous, next, this)) flightPosition = next;
                    else nextPath = Mathf.Min(nextPath, Time.realtimeSinceStartup + 0.2f);
                    // Waypoints are consumed once within 0.15 units.
                    if (Vector3.Distance(flightPosition, waypoint) < 0.15f) followPath.RemoveAt(0);
                }
            }
            transform.position = flightPosition;
            if (Time.realtimeSinceStartup >= nextFollowSnapshot)
            {
                nextFollowSnapshot = Time.realtimeSinceStartup + 0.05f;
                ThrowNetwork.BroadcastFollow(this);
            }
        }
        /// <summary>
        /// Invoked 1.75 s after landing; re-checks that the mine is still free and unexploded
        /// before arming.
        /// </summary>
        private void DelayedEnable()
        {
            if (!isHeld && !isHeldByEnemy && !RequestPending && Mine != null && !Mine.hasExploded)
                SetMineEnabled(true);
        }
        private void SetMineEnabled(bool enabled)
        {
            // Disabling only goes through the native toggle when mineDeactivate exists; otherwise
            // only the activated flag is cleared.
            if (enabled || Mine.mineDeactivate != null) Mine.ToggleMineEnabledLocalClient(enabled);
            else MineActivated.SetValue(Mine, false);
        }
        private static bool IsScanCollider(Collider collider) =>
            collider != null && collider.GetComponentInParent<ScanNodeProperties>() != null;
        /// <summary>
        /// Counts only the character controller or a solid player collider as a body; colliders
        /// whose names start with LineOfSight never count.
        /// </summary>
        private static bool IsPlayerBody(Collider collider, GameNetcodeStuff.PlayerControllerB player)
        {
            if (collider.name.StartsWith("LineOfSight", StringComparison.Ordinal)) return false;
            return collider == player.thisController ||
                collider == player.playerCollider && !collider.isTrigger;
        }
        /// <summary>
        /// Despawns the network object 1 s later on the server, cancelling any pending re-arm
        /// first.
        /// </summary>
        public void Cleanup()
        {
            CancelInvoke(nameof(DelayedEnable));
            Invoke(nameof(DelayedCleanup), 1f);
        }
        internal void BeginAbduction()
        {
            AbductionTriggered = true;
            // Cancels every pending Invoke on this mine, including re-arming and a pending
            // DelayedCleanup.
            CancelInvoke();
            DestroyObjectInHand(playerHeldBy);
            flying = waiting = exploding = Following = false;
            isHeld = isHeldByEnemy = false;
            playerHeldBy = null;
            parentObject = null;
            grabbable = grabbableToEnemies = false;
            remoteMotion.Clear();
            if (Mine != null) { SetMineEnabled(false); LocalOnMine?.SetValue(Mine, false); }
        }
        /// <summary>
        /// Undoes a failed abduction unless one already succeeded: clears the exploded flag and
        /// re-arms only a mine on the ground and not held.
        /// </summary>
        internal void CancelAbductionAttempt()
        {
            if (AbductionTriggered) return;
            flying = waiting = exploding = false;
            grabbable = grabbableToEnemies = true;
            CancelInvoke(nameof(DelayedEnable));
            if (Mine != null) { Mine.hasExploded = false; LocalOnMine?.SetValue(Mine, false); SetMineEnabled(!isHeld && hasHitGround); }
            if (!isHeld) FallToGround(false);
        }
        /// <summary>
        /// Only the server despawns, and only a spawned network object.
        /// </summary>
        private void DelayedCleanup() { if (IsServer && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(); }
    }
}
