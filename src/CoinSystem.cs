/*
 * Runs a networked coin toss and relay. The local player holds the forward mouse button to charge,
 * releases it to toss coins, then holds the back button to fire a mine that passes through each
 * coin in turn toward a selected target. Tick is polled each frame: it rebinds the message handler
 * when the network manager changes, retries deferred visuals, expires throws, and turns input into
 * server calls or client requests. On the server, BeginCharge, Toss and Shoot check each request,
 * compute the paths and broadcast them through All. Clients rebuild the same State in Receive and
 * animate it against the shared server time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using LorsaLio.Behaviours;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorsaLio;

internal static class CoinSystem
{
    /// <summary>
    /// One channel carries every message kind: 0, 1, 2 and 4 go from client to server, while 3, 5,
    /// 6, 7 and 8 go from server to clients.
    /// </summary>
    private const string Channel = "galrorex.landmines.coin.v4";
    private static NetworkManager manager;
    /// <summary>
    /// Keyed by the owner's client id, so a player has at most one throw at a time. State.Id is the
    /// separate serial that the messages carry.
    /// </summary>
    private static readonly Dictionary<ulong, State> active = new();
    /// <summary>
    /// charges holds the server time each owner began charging. cooldowns holds the server time
    /// before which that owner cannot start a new charge.
    /// </summary>
    private static readonly Dictionary<ulong, double> charges = new(), cooldowns = new();
    /// <summary>
    /// Ids of mine NetworkObjects whose kind 7 effect arrived before the object existed locally.
    /// Tick retries each one until its visualDeadline passes.
    /// </summary>
    private static readonly Dictionary<ulong, int> pendingVisual = new();
    private static readonly Dictionary<ulong, double> visualDeadline = new(), pendingHide = new();
    /// <summary>
    /// A shared scratch list, so that dictionaries are never changed while they are being iterated.
    /// </summary>
    private static readonly List<ulong> remove = new();
    /// <summary>
    /// Explosion tokens that have already been played. Blast uses this set to drop repeats.
    /// </summary>
    private static readonly HashSet<ulong> blasts = new();
    /// <summary>
    /// Only the server increments this, in Toss. Clients take Ids from messages.
    /// </summary>
    private static ulong serial = 1;
    private static bool charging, claimedMouse4;
    /// <summary>
    /// ulong.MaxValue means no target is selected.
    /// </summary>
    private static ulong target = ulong.MaxValue;
    private static double localCharge;
    private static float nextPreview, nextShotRequest;
    private static string preview;

    /// <summary>
    /// Lets All append a body specific to each kind after the shared kind and id header.
    /// </summary>
    private delegate void Payload(ref FastBufferWriter writer);

    /// <summary>
    /// One throw. The per-coin arrays have Count entries, while Visual and Punched have Count + 1,
    /// where index 0 is the marker at the player's head and index i + 1 is coin i. Shot stays below
    /// zero until the throw is fired; after that it is the server time at which the chain starts.
    /// </summary>
    private sealed class State
    {
        internal ulong Id, Owner, Target;
        internal int Count;
        internal Vector3 Origin, Forward, Attacker;
        internal Vector3[] Hits, Floors;
        internal float[] Travel, Roofs;
        internal float BaseSpeed;
        internal double[] LaunchTimes, HitTimes;
        internal double Start;
        internal GameObject[] Visual;
        internal bool[] Tossed, Punched, Dropped;
        internal bool Launched;
        /// <summary>
        /// Valid only after HitTimes is filled. For example, a last hit at 1.2 gives 1.3.
        /// </summary>
        internal double FinalTime => HitTimes[Count - 1] + .1;
        internal double Shot = -1;
    }

    internal static bool Busy(ulong owner) => active.ContainsKey(owner) || charges.ContainsKey(owner);
    /// <summary>
    /// True while a back-button press belongs to this system, while charging, or while the local
    /// player has a live throw.
    /// </summary>
    internal static bool SuppressParry => claimedMouse4 || charging || (GameNetworkManager.Instance?.localPlayerController != null && active.ContainsKey(GameNetworkManager.Instance.localPlayerController.actualClientId));
    /// <summary>
    /// Server time gives the host and the clients one shared timeline. Without a manager it falls
    /// back to the local clock.
    /// </summary>
    private static double Now => manager != null ? manager.ServerTime.Time : Time.realtimeSinceStartup;

    private static bool Ready(PlayerControllerB p) => BriviniaCheats.Allowed(p) && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase &&
        !p.isTypingChat && !p.inTerminalMenu && !p.inSpecialMenu && !p.inSpecialInteractAnimation && !p.isClimbingLadder &&
        (p.quickMenuManager == null || !p.quickMenuManager.isMenuOpen);
    private static CustomMine Find(ulong id) => manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) ? o.GetComponent<CustomMine>() : null;

    internal static void Tick()
    {
        var net = NetworkManager.Singleton;
        // A manager that is not listening counts as absent, so a disconnect takes the reset path
        // below.
        if (net != null && !net.IsListening) net = null;
        if (manager != net)
        {
            if (manager != null && manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            // Visuals are destroyed before the maps are cleared, so no coin objects are left
            // behind across sessions.
            foreach (var state in active.Values) Release(state);
            active.Clear(); charges.Clear(); cooldowns.Clear(); pendingVisual.Clear(); visualDeadline.Clear(); pendingHide.Clear(); blasts.Clear();
            manager = net; charging = claimedMouse4 = false; CheatHud.Coin = null; CheatHud.Charge = -1f;
            if (manager != null) manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        }
        if (manager == null) return;
        remove.Clear();
        // A deferred visual is applied once its mine exists locally. It is dropped at its
        // deadline, or at once if it has no deadline.
        foreach (var pair in pendingVisual)
        {
            var m = Find(pair.Key);
            if (m != null) { CoinEffects.Projectile(m, pair.Value); remove.Add(pair.Key); }
            else if (!visualDeadline.TryGetValue(pair.Key, out var due) || Now > due) remove.Add(pair.Key);
        }
        foreach (var id in remove) { pendingVisual.Remove(id); visualDeadline.Remove(id); }
        remove.Clear();
        foreach (var pair in pendingHide)
        {
            var m = Find(pair.Key);
            if (m != null) { CoinEffects.Hide(m); remove.Add(pair.Key); }
            else if (Now > pair.Value) remove.Add(pair.Key);
        }
        foreach (var id in remove) pendingHide.Remove(id);
        var p = GameNetworkManager.Instance?.localPlayerController; var mouse = Mouse.current;
        // The claim on the back button lasts only until the button is released.
        if (mouse == null || !mouse.backButton.isPressed) claimedMouse4 = false;
        remove.Clear();
        foreach (var pair in active)
        {
            var s = pair.Value; var owner = Tp2Mine.Player(s.Owner);
            bool alive = owner != null && !owner.isPlayerDead && owner.isPlayerControlled && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;
            // Only on the owning machine, leaving Ready before firing (for example, opening chat)
            // cancels the throw.
            if (alive && owner.IsOwner && s.Shot < 0 && !Ready(owner)) alive = false;
            // An unfired throw lives 5 s on the server and 6 s on clients, so on clients the
            // server's kind 8 end message normally arrives first. A fired throw ends 1.1 s after
            // FinalTime. For example, a FinalTime of 1.3 means it ends at Shot + 2.4.
            double expires = s.Shot < 0 ? s.Start + 5 + (manager.IsServer ? 0 : 1) : s.Shot + s.FinalTime + 1.1;
            // The server launches the real mine only once, when the chain finishes. Launched
            // guards against a second launch.
            if (!alive || Now >= expires) remove.Add(pair.Key);
            else { Animate(s, owner); if (manager.IsServer && s.Shot >= 0 && !s.Launched && Now >= s.Shot + s.FinalTime) { s.Launched = true; ThrowRunner.Instance.StartCoroutine(Launch(s)); } }
        }
        foreach (var id in remove) { var s = active[id]; Release(s); active.Remove(id); if (manager.IsServer) SendEnd(s); }
        if (manager.IsServer)
        {
            remove.Clear();
            // A charge is dropped if its owner stops being Ready or holds it for more than 15 s.
            foreach (var pair in charges) if (!Ready(Tp2Mine.Player(pair.Key)) || Now - pair.Value > 15) remove.Add(pair.Key);
            foreach (var id in remove) charges.Remove(id);
        }
        // The HUD is reset on every tick, and the code below sets it again only when it applies.
        CheatHud.Coin = null; CheatHud.Charge = -1f;
        if (p == null || !p.IsOwner || mouse == null) return;
        // Losing Ready mid-charge cancels the charge locally, and also on the server, either
        // directly or through kind 2.
        if (!Ready(p)) { if (charging) { charging = false; if (manager.IsServer) charges.Remove(p.actualClientId); else Client(2, 0, Vector3.zero); } return; }
        if (active.TryGetValue(p.actualClientId, out var own))
        {
            // Target selection and the preview text are refreshed at most every 0.1 s.
            if (Time.unscaledTime >= nextPreview)
            {
                nextPreview = Time.unscaledTime + .1f; target = BriviniaCheats.SelectTarget(p, p.gameplayCamera.transform.forward);
                string name = target == TestingTargetApi.TargetId && TestingTargetApi.Point(out _) ? "Training dummy" : Tp2Mine.Player(target)?.playerUsername;
                preview = own.Shot >= 0 ? "COIN CHAIN: " + (own.Count + 1) + " MINES" : "COINS READY: " + (name ?? "NO TARGET") + "\nHold Mouse4 to relay";
            }
            CheatHud.Coin = preview;
            // Firing opens 0.65 s after Start, when the head marker appears and Shoot accepts the
            // request. Requests are throttled to one every 0.15 s.
            if (own.Shot < 0 && Now - own.Start >= .65 && mouse.backButton.isPressed && Time.unscaledTime >= nextShotRequest)
            {
                claimedMouse4 = true; nextShotRequest = Time.unscaledTime + .15f;
                target = BriviniaCheats.SelectTarget(p, p.gameplayCamera.transform.forward);
                if (target != ulong.MaxValue) { if (manager.IsServer) Shoot(p.actualClientId, own.Id, target); else Client(4, own.Id, Vector3.zero, target); }
            }
            return;
        }
        if (mouse.forwardButton.wasPressedThisFrame && !charging) { charging = true; localCharge = Now; if (manager.IsServer) BeginCharge(p.actualClientId); else Client(0, 0, Vector3.zero); }
        if (!charging) return;
        // If the button is up without a release event this frame, the release was missed, so the
        // charge is cancelled rather than tossed.
        if (!mouse.forwardButton.isPressed && !mouse.forwardButton.wasReleasedThisFrame) { charging = false; if (manager.IsServer) charges.Remove(p.actualClientId); else Client(2, 0, Vector3.zero); return; }
        var gap = Now - localCharge; CheatHud.Charge = Mathf.Clamp01((float)(gap / CoinPlan.ChargeSeconds)); CheatHud.Coin = "COIN CHARGE: " + CoinPlan.Count(gap) + " / 4\nRelease Mouse5 to toss";
        if (mouse.forwardButton.wasReleasedThisFrame)
        {
            charging = false; CheatHud.Charge = -1;
            if (manager.IsServer) Toss(p.actualClientId, p.gameplayCamera.transform.forward); else Client(1, 0, p.gameplayCamera.transform.forward);
        }
    }

    private static void BeginCharge(ulong owner)
    {
        // Refused while the owner is not Ready, already has a charge or throw, or is still on
        // cooldown.
        if (!Ready(Tp2Mine.Player(owner)) || Busy(owner) || cooldowns.TryGetValue(owner, out var cooldown) && Now < cooldown) return;
        charges[owner] = Now;
    }

    private static void Toss(ulong owner, Vector3 view)
    {
        // The charge is used up before any check, so a toss that fails still needs a fresh charge.
        if (!charges.TryGetValue(owner, out var start)) return; charges.Remove(owner);
        var p = Tp2Mine.Player(owner); if (!Ready(p) || active.ContainsKey(owner) || !Finite(view) || view.sqrMagnitude < .5f) return;
        // Start is set 0.1 s ahead. Origin sits 0.45 m in front of the camera and 0.1 m below it.
        var s = new State { Id = serial++, Owner = owner, Count = CoinPlan.Count(Now - start), Start = Now + .1, Origin = p.gameplayCamera.transform.position + p.gameplayCamera.transform.forward * .45f - Vector3.up * .1f };
        // The aim is flattened to the horizontal. When the player looks almost straight up or
        // down, it falls back to the body's facing.
        view.Normalize(); s.Forward = new Vector3(view.x, 0, view.z).normalized; if (s.Forward.sqrMagnitude < .01f) s.Forward = p.transform.forward;
        var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // An origin that is inside geometry aborts the toss, without a cooldown.
        if (Physics.Linecast(p.gameplayCamera.transform.position, s.Origin, mask, QueryTriggerInteraction.Ignore)) return;
        s.Travel = new float[s.Count]; s.Roofs = new float[s.Count];
        for (int i = 0; i < s.Count; i++)
        {
            var d = Direction(s, i);
            // How far each coin may drift and rise is limited by sphere casts. For example, a wall
            // 5 m away gives 4.85, and no hit gives the 14 m maximum.
            s.Travel[i] = Physics.SphereCast(s.Origin, .2f, d, out var hit, 14f, mask, QueryTriggerInteraction.Ignore) ? Mathf.Max(.15f, hit.distance - .15f) : 14f;
            s.Roofs[i] = Physics.SphereCast(s.Origin, .2f, Vector3.up, out var roof, 3f, mask, QueryTriggerInteraction.Ignore) ? Mathf.Max(.15f, roof.distance - .15f) : 3f;
        }
        cooldowns[owner] = Now + 2.5; Begin(s);
        // The fixed body is 8 + 4 + 12 + 12 + 8 = 44 bytes, then 8 bytes per coin. This matches
        // the reads in Receive.
        All(3, s.Id, (ref FastBufferWriter w) => { w.WriteValueSafe(ref s.Owner); w.WriteValueSafe(ref s.Count); w.WriteValueSafe(ref s.Origin); w.WriteValueSafe(ref s.Forward); w.WriteValueSafe(ref s.Start); for (int i = 0; i < s.Count; i++) { w.WriteValueSafe(ref s.Travel[i]); w.WriteValueSafe(ref s.Roofs[i]); } });
    }

    private static bool Finite(Vector3 v) => !(float.IsNaN(v.sqrMagnitude) || float.IsInfinity(v.sqrMagnitude));
    /// <summary>
    /// Coins fan out sideways around Forward. For Count 3 the base offsets are −0.3, 0 and 0.3,
    /// plus a sampled jitter within ±0.175. Every input here comes from the kind 3 message.
    /// </summary>
    private static Vector3 Direction(State s, int i) => (s.Forward + Vector3.Cross(Vector3.up, s.Forward) * ((i - (s.Count - 1) * .5f) * .3f + (float)(CoinPlan.Sample(s.Id, i, 6) - .5) * .35f)).normalized;
    /// <summary>
    /// Age is counted from each coin's own spawn offset. Horizontal drift is capped at Travel, and
    /// vertical lift is capped at Roofs.
    /// </summary>
    private static Vector3 Coin(State s, int i, double time) { float age = Mathf.Max(0, (float)(time - s.Start - CoinPlan.SpawnAt(s.Id, i))); return s.Origin + Direction(s, i) * Mathf.Min(s.Travel[i], (float)CoinPlan.Drift(age, s.Id, i)) + Vector3.up * Mathf.Min(s.Roofs[i], (float)CoinPlan.Lift(age, s.Id, i)); }
    private static Vector3 Head(State s, PlayerControllerB p)
    {
        // The marker floats up to 0.9 m above the eye, or just below any ceiling, and sways 0.15 m
        // from side to side.
        var eye = p.gameplayCamera.transform.position; float roof = Physics.SphereCast(eye, .2f, Vector3.up, out var hit, .9f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? Mathf.Max(.15f, hit.distance - .1f) : .9f;
        return eye + Vector3.up * roof + s.Forward * .35f + Vector3.Cross(Vector3.up, s.Forward) * Mathf.Sin((float)(Now - s.Start) * 3) * .15f;
    }

    private static void Begin(State s)
    {
        // A duplicate kind 3 message, or the server's own echo, cannot replace a live throw.
        if (active.ContainsKey(s.Owner)) return;
        s.Visual = new GameObject[s.Count + 1]; s.Tossed = new bool[s.Count]; s.Punched = new bool[s.Count + 1]; s.Dropped = new bool[s.Count];
        for (int i = 0; i < s.Visual.Length; i++)
        {
            // Hidden copies of the mine model, scaled to 12%, are used as coin visuals.
            var visual = new GameObject("Coin.RelayMine" + i); visual.transform.localScale = Plugin.customMinePrefab.transform.lossyScale * .12f;
            MimicMine.CopyRenderer(Plugin.customMinePrefab.transform, visual); MimicMine.CopyVisualChildren(Plugin.customMinePrefab.transform, visual.transform);
            visual.transform.position = s.Origin; CoinEffects.Ribbon(visual); visual.SetActive(false); s.Visual[i] = visual;
        }
        // Resetting nextPreview forces the HUD text to refresh on the next tick.
        active[s.Owner] = s; nextPreview = 0;
    }

    private static void Animate(State s, PlayerControllerB p)
    {
        double time = Now - s.Start;
        // Each coin's toss sound plays once, when it spawns.
        for (int i = 0; i < s.Count; i++) if (!s.Tossed[i] && time >= CoinPlan.SpawnAt(s.Id, i)) { s.Tossed[i] = true; CoinEffects.Sound(false, Coin(s, i, Now)); }
        if (s.Shot < 0)
        {
            for (int i = 0; i < s.Count; i++) { s.Visual[i + 1].SetActive(time >= CoinPlan.SpawnAt(s.Id, i)); s.Visual[i + 1].transform.position = Coin(s, i, Now); }
            s.Visual[0].SetActive(time >= .65); s.Visual[0].transform.position = Head(s, p);
        }
        else
        {
            double after = Now - s.Shot;
            for (int i = 0; i <= s.Count; i++)
            {
                // Segment i is the flight toward coin i. It starts when the previous coin is hit,
                // or at 0 for the first segment, and leaves at LaunchTimes[i].
                double stop = i < s.Count ? s.LaunchTimes[i] : s.FinalTime, begin = i == 0 ? 0 : s.HitTimes[i - 1];
                if (!s.Punched[i] && after >= begin) { s.Punched[i] = true; CoinEffects.Sound(true, i == 0 ? s.Attacker : s.Hits[i - 1]); CoinEffects.Flash(i == 0 ? s.Attacker : s.Hits[i - 1], i + 1); }
                // The extra visual follows the last coin until that coin is hit, then stays at the
                // hit point until FinalTime.
                if (i == s.Count) { s.Visual[i].SetActive(after < s.FinalTime); s.Visual[i].transform.position = after < s.HitTimes[i - 1] ? Coin(s, i - 1, Now) : s.Hits[i - 1]; continue; }
                // Stage 1 waits at the launch point, stage 2 flies to the hit, and stage 3 covers
                // a 0.1 s pause, a 0.025 s drop and a 0.65 s linger. For example, a hit at 0.8
                // gives stage 3 from 0.8 to 1.575.
                double hitTime = s.HitTimes[i], stage = after < stop ? 1 : after < hitTime ? 2 : after < hitTime + .1 + .025 + .65 ? 3 : 0;
                var visual = s.Visual[i];
                if (stage == 1) { visual.SetActive(true); visual.transform.position = i == 0 ? s.Attacker : after >= s.HitTimes[i - 1] ? s.Hits[i - 1] : Coin(s, i - 1, Now); }
                else if (stage == 2) { visual.SetActive(true); var from = i == 0 ? s.Attacker : s.Hits[i - 1]; float t = Mathf.Clamp01((float)((after - stop) / Math.Max(.0001, hitTime - stop))); visual.transform.position = Vector3.Lerp(from, s.Hits[i], t); }
                else
                {
                    float t = Mathf.Clamp01((float)((after - hitTime - .1) / .025));
                    visual.SetActive(after < hitTime + .1 + .025 + .65);
                    var from = s.Hits[i]; var to = s.Floors[i];
                    // The beam from the hit down to the floor fires once per coin.
                    if (after >= hitTime + .1 && !s.Dropped[i]) { s.Dropped[i] = true; CoinEffects.Beam(from, to, .16f, .035f); }
                    visual.transform.position = Vector3.Lerp(from, to, t); visual.SetActive(after < hitTime + .1 + .025);
                }
            }
        }
        for (int i = 0; i < s.Visual.Length; i++)
        {
            var visual = s.Visual[i];
            if (visual == null || !visual.activeSelf) continue;
            double local = s.Shot < 0 ? time : CoinPlan.SpinTime(time, Now - s.Shot, i, s.Count, s.HitTimes);
            // Spin rates fall between 260 and 490 degrees per second, sampled for each visual.
            float speed = 260 + (float)CoinPlan.Sample(s.Id, i, 7) * 230;
            visual.transform.rotation = Quaternion.Euler(Plugin.customMinePrefab.GetComponent<CustomMine>().itemProperties.restingRotation) * Quaternion.AngleAxis((float)local * speed + (float)CoinPlan.Sample(s.Id, i, 8) * 180, Vector3.forward);
        }
    }

    private static void Shoot(ulong owner, ulong id, ulong selected)
    {
        // Shots are accepted only between 0.65 s and 4.8 s after Start, which is inside the 5 s
        // server expiry.
        if (!active.TryGetValue(owner, out var s) || s.Id != id || s.Shot >= 0 || !Ready(Tp2Mine.Player(owner)) || Now - s.Start < .65 || Now - s.Start > 4.8 || !BriviniaCheats.ValidTarget(Tp2Mine.Player(owner), selected)) return;
        s.Shot = Now + .1; s.Target = selected; s.Attacker = Head(s, Tp2Mine.Player(owner)); s.Hits = new Vector3[s.Count]; s.Floors = new Vector3[s.Count]; s.BaseSpeed = Plugin.ThrowSpeed.Value;
        s.LaunchTimes = new double[s.Count]; s.HitTimes = new double[s.Count];
        for (int coin = 0; coin < s.Count; coin++)
        {
            // Each later segment launches 0.1 s after the previous coin is hit, starting from that
            // hit point.
            s.LaunchTimes[coin] = coin == 0 ? 0 : s.HitTimes[coin - 1] + .1; var from = coin == 0 ? s.Attacker : s.Hits[coin - 1]; double launch = s.LaunchTimes[coin]; double speed = CoinPlan.Speed(s.BaseSpeed, coin);
            // Intercept finds when a projectile launched at this time meets the moving coin. If it
            // returns NaN, Shot is reset so that a later request can try again.
            double impact = CoinPlan.Intercept(launch, speed, t => Vector3.Distance(from, Coin(s, coin, s.Shot + t)));
            if (double.IsNaN(impact)) { s.Shot = -1; return; }
            s.HitTimes[coin] = impact; s.Hits[coin] = Coin(s, coin, s.Shot + impact);
            // The floor point is kept at least 0.1 m below the hit.
            s.Floors[coin] = GroundBelow(s.Hits[coin]); s.Floors[coin].y = Mathf.Min(s.Floors[coin].y, s.Hits[coin].y - .1f);
        }
        // The fixed body is 8 + 8 + 12 + 4 = 32 bytes, then 40 bytes per coin. This matches
        // Receive.
        All(5, s.Id, (ref FastBufferWriter w) => { w.WriteValueSafe(ref s.Shot); w.WriteValueSafe(ref selected); w.WriteValueSafe(ref s.Attacker); w.WriteValueSafe(ref s.BaseSpeed); for (int coin = 0; coin < s.Count; coin++) { w.WriteValueSafe(ref s.Hits[coin]); w.WriteValueSafe(ref s.Floors[coin]); w.WriteValueSafe(ref s.LaunchTimes[coin]); w.WriteValueSafe(ref s.HitTimes[coin]); } });
    }

    private static Vector3 GroundBelow(Vector3 point)
    {
        var hits = Physics.RaycastAll(point, Vector3.down, 60, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted nearest first.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            var col = hit.collider;
            // Players, enemies, items and bodies are skipped, so the drop lands on the world
            // itself.
            if (col.GetComponentInParent<PlayerControllerB>() != null || col.GetComponentInParent<EnemyAI>() != null || col.GetComponentInParent<GrabbableObject>() != null || col.GetComponentInParent<DeadBodyInfo>() != null) continue;
            return hit.point + Vector3.up * .05f;
        }
        // When nothing is below, the point falls back to 15 m under the hit.
        return point + Vector3.down * 15;
    }

    private static IEnumerator Launch(State s)
    {
        // Runs as a coroutine. It spawns one mine at the last hit, with its colliders and Landmine
        // components disabled.
        if (!Ready(Tp2Mine.Player(s.Owner))) yield break;
        var destination = ParrySystem.Destination(s.Target, s.Owner, s.Hits[s.Count - 1]);
        if (!BriviniaCheats.AimPoint(destination, out var aim)) yield break;
        var from = s.Hits[s.Count - 1]; var mineObj = UnityEngine.Object.Instantiate(Plugin.customMinePrefab, from, Quaternion.identity); mineObj.transform.localScale = Plugin.customMinePrefab.transform.lossyScale * .12f;
        var mine = mineObj.GetComponent<CustomMine>(); mine.QuietDiagnostics = true; mine.SetTestingVariant(1); mine.SilenceForCoin(); mine.WaitForLaunch();
        foreach (var col in mineObj.GetComponentsInChildren<Collider>(true)) col.enabled = false;
        foreach (var md in mineObj.GetComponentsInChildren<Landmine>(true)) md.enabled = false;
        mineObj.GetComponent<NetworkObject>().Spawn();
        // One frame passes after Spawn before the mine is launched.
        yield return null;
        if (mine == null) yield break;
        if (manager == null || !Ready(Tp2Mine.Player(s.Owner))) { mine.Cleanup(); yield break; }
        // If the target's aim point is gone, the mine retargets with no target selected.
        if (!BriviniaCheats.AimPoint(destination, out aim)) destination = ParrySystem.Destination(ulong.MaxValue, s.Owner, from);
        if (!BriviniaCheats.AimPoint(destination, out aim)) { mine.Cleanup(); yield break; }
        mine.Launch(from, (aim - from).normalized, s.Owner); mine.CoinShot(destination, s.Owner, s.Count + 1, s.Id, CoinPlan.Speed(s.BaseSpeed, s.Count)); CoinEffects.Projectile(mine, s.Count + 1);
        // Kind 7 lets clients apply the same projectile look, with level Count + 1.
        All(7, mine.NetworkObjectId, (ref FastBufferWriter w) => { int visual = s.Count + 1; w.WriteValueSafe(ref visual); });
    }

    private static void Release(State s) { if (s.Visual != null) foreach (var visual in s.Visual) if (visual != null) UnityEngine.Object.Destroy(visual); }
    private static void SendEnd(State s) => All(8, s.Id, null);

    internal static void Detonate(CustomMine mine)
    {
        // Runs on the server only. Clearing CoinInstant makes each mine detonate once.
        if (manager == null || !manager.IsServer || !mine.CoinInstant) return;
        int total = mine.CoinTotal; var point = mine.transform.position; var origin = mine.CoinOrigin; mine.CoinInstant = false;
        All(6, mine.NetworkObjectId, (ref FastBufferWriter w) => { w.WriteValueSafe(ref point); w.WriteValueSafe(ref total); w.WriteValueSafe(ref mine.CoinToken); w.WriteValueSafe(ref origin); });
        Blast(mine.NetworkObjectId, mine.CoinToken, origin, point, total);
    }

    private static void Blast(ulong id, ulong token, Vector3 origin, Vector3 point, int total)
    {
        // Totals outside 2 to 5 (Count + 1 for counts 1 to 4) are ignored, and so are repeated
        // tokens.
        if (total < 2 || total > 5 || !blasts.Add(token)) return;
        // If the mine is not present locally, it is hidden once it appears, for up to 3 s. Any
        // pending projectile visual is cancelled.
        var mine = Find(id); if (mine == null) pendingHide[id] = Now + 3; pendingVisual.Remove(id); visualDeadline.Remove(id);
        CoinEffects.Beam(origin, point, .16f, .035f + total*.005f); CoinEffects.Explode(mine, point, total);
    }

    private static void All(byte kind, ulong id, Payload body)
    {
        if (manager == null || !manager.IsServer) return;
        foreach (var client in manager.ConnectedClientsIds)
        {
            // The local client is skipped because the server has already applied the change
            // itself.
            if (client == manager.LocalClientId) continue;
            var message = new FastBufferWriter(512, Allocator.Temp, -1);
            try
            {
                message.WriteValueSafe(ref kind); message.WriteValueSafe(ref id); body?.Invoke(ref message);
                manager.CustomMessagingManager.SendNamedMessage(Channel, client, message);
            }
            finally { message.Dispose(); }
        }
    }
    private static void Client(byte kind, ulong id, Vector3 direction, ulong selected = 0)
    {
        // Kind 1 adds the view direction and kind 4 adds the throw id and target. Kinds 0 and 2
        // send only the kind.
        using var message = new FastBufferWriter(32, Allocator.Temp, -1); message.WriteValueSafe(ref kind); if (kind == 1) message.WriteValueSafe(ref direction); if (kind == 4) { message.WriteValueSafe(ref id); message.WriteValueSafe(ref selected); }
        manager.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, message);
    }

    private static void Receive(ulong sender, FastBufferReader r)
    {
        if (!r.TryBeginRead(1)) return; r.ReadValueSafe(out byte kind);
        // The server trusts only the sender id, so each request acts on the sender's own charge or
        // throw.
        if (manager.IsServer)
        {
            if (kind == 0) { BeginCharge(sender); return; }
            if (kind == 1 && r.TryBeginRead(12)) { r.ReadValueSafe(out Vector3 d); Toss(sender, d); return; }
            if (kind == 2) { charges.Remove(sender); return; }
            if (kind == 4 && r.TryBeginRead(16)) { r.ReadValueSafe(out ulong shotId); r.ReadValueSafe(out ulong selected); Shoot(sender, shotId, selected); }
            return;
        }
        // Clients accept messages from the server only.
        if (sender != NetworkManager.ServerClientId || !r.TryBeginRead(8)) return; r.ReadValueSafe(out ulong id);
        if (kind == 3 && r.TryBeginRead(44))
        {
            var s = new State { Id = id }; r.ReadValueSafe(out s.Owner); r.ReadValueSafe(out s.Count); r.ReadValueSafe(out s.Origin); r.ReadValueSafe(out s.Forward); r.ReadValueSafe(out s.Start);
            // The count is bounded to 1 to 4 before the per-coin arrays are allocated.
            if (s.Count < 1 || s.Count > 4 || !r.TryBeginRead(s.Count * 8)) return;
            s.Travel = new float[s.Count]; s.Roofs = new float[s.Count]; for (int i = 0; i < s.Count; i++) { r.ReadValueSafe(out s.Travel[i]); r.ReadValueSafe(out s.Roofs[i]); }
            Begin(s); return;
        }
        if (kind == 5)
        {
            // The throw is found by its Id, because active is keyed by owner.
            State s = null; foreach (var pair in active) if (pair.Value.Id == id) { s = pair.Value; break; }
            if (s == null || !r.TryBeginRead(32 + s.Count * 40)) return;
            r.ReadValueSafe(out s.Shot); r.ReadValueSafe(out s.Target); r.ReadValueSafe(out s.Attacker); r.ReadValueSafe(out s.BaseSpeed);
            s.LaunchTimes = new double[s.Count]; s.HitTimes = new double[s.Count]; s.Hits = new Vector3[s.Count]; s.Floors = new Vector3[s.Count];
            for (int coin = 0; coin < s.Count; coin++) { r.ReadValueSafe(out s.Hits[coin]); r.ReadValueSafe(out s.Floors[coin]); r.ReadValueSafe(out s.LaunchTimes[coin]); r.ReadValueSafe(out s.HitTimes[coin]); }
            return;
        }
        if (kind == 6 && r.TryBeginRead(36)) { r.ReadValueSafe(out Vector3 point); r.ReadValueSafe(out int total); r.ReadValueSafe(out ulong token); r.ReadValueSafe(out Vector3 origin); Blast(id, token, origin, point, total); return; }
        if (kind == 7 && r.TryBeginRead(4)) { r.ReadValueSafe(out int visual); if (visual >= 2 && visual <= 5) { pendingVisual[id] = visual; visualDeadline[id] = Now + 3; } return; }
        // Kind 8 ends the throw whose Id matches and destroys its visuals.
        if (kind == 8) { ulong key = ulong.MaxValue; foreach (var pair in active) if (pair.Value.Id == id) { Release(pair.Value); key = pair.Key; break; } if (key != ulong.MaxValue) active.Remove(key); }
    }
}
