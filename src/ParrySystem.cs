/*
 * Lets players deflect incoming mines by holding the mouse back button; the owning server decides
 * each parry. Clients report their held state over one named message channel, and the server keeps
 * a Guard per client id. When a mine flies, the server calls Try, which picks a guarding player
 * near the path, redirects the mine and sends sound or effect events to every other client. Tick
 * must run every frame: it rebinds the message handler whenever the active NetworkManager changes
 * and refreshes both the HUD and the held state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using LorsaLio.Behaviours;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;

namespace LorsaLio;

static class ParrySystem
{
    const string Channel = "galrorex.landmines.parry.v2";
    /// <summary>
    /// Held-state record per client id; only the server fills it, and it is emptied on network
    /// changes and outside a round.
    /// </summary>
    static readonly Dictionary<ulong, Guard> guards = new();
    /// <summary>
    /// Clip slots in the order parry, shield, win, so mode n plays sounds[n-1]; a slot stays null
    /// if its file fails to load.
    /// </summary>
    static readonly AudioClip[] sounds = new AudioClip[3];
    static NetworkManager manager;
    static bool sentHeld;
    /// <summary>
    /// nextSend limits how often the held state is resent; localStarted is when the current local
    /// press began, used only for the HUD.
    /// </summary>
    static float nextSend, localStarted;
    internal static int TestMode;
    /// <summary>
    /// Server time keeps the guard windows in one clock shared across peers; before networking
    /// starts it falls back to real time.
    /// </summary>
    static double Now => manager == null ? Time.realtimeSinceStartup : manager.ServerTime.Time;
    /// <summary>
    /// Coroutine that loads the three clips one after another; each load failure is logged and the
    /// remaining clips still load.
    /// </summary>
    internal static IEnumerator Load()
    {
        var names = new[]{"parry","shield","win"};
        for (int i=0;i<3;i++)
        {
            var path = System.IO.Path.Combine(ResourcePack.Directory,"sherycheats",names[i]+".mp3");
            // Escapes '+' as %2B in the file URI before it is requested.
            var uri = new Uri(path).AbsoluteUri.Replace("+","%2B");
            using var request = UnityWebRequestMultimedia.GetAudioClip(uri,AudioType.MPEG);
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
                sounds[i] = DownloadHandlerAudioClip.GetContent(request);
            else Plugin.Log.LogError($"[Audio] Cannot load supplied parry clip: {request.error}");
        }
    }
    sealed class Guard
    {
        internal double Start, Expires, NextPress; internal int Forced; internal bool Held;
    }
    /// <summary>
    /// Common gate used by the local input, State and Try: a guard only counts for a live,
    /// controlled player in a round who is not in chat, a menu, the terminal, a special animation
    /// or on a ladder.
    /// </summary>
    static bool Ready(PlayerControllerB p) => p != null && p.isPlayerControlled && !p.isPlayerDead && !CoinSystem.Busy(p.actualClientId) &&
        StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase && !p.isTypingChat && !p.inTerminalMenu && !p.inSpecialMenu &&
        !p.inSpecialInteractAnimation && !p.isClimbingLadder &&
        (p.quickMenuManager == null || !p.quickMenuManager.isMenuOpen);
    internal static void Tick()
    {
        var current = NetworkManager.Singleton;
        // A manager that is not listening counts as no network, so a stopped session clears state
        // like a disconnect.
        if (current != null && !current.IsListening) current = null;
        if (manager != current)
        {
            if (manager != null && manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            // Guards and send timing belong to the old session, so they are reset before the
            // handler is registered on the new one.
            guards.Clear(); sentHeld = false; nextSend = 0; manager = current;
            if (manager != null) manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel,Receive);
        }
        if (manager == null) { CheatHud.Parry = null; return; }
        if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) guards.Clear();
        var p = GameNetworkManager.Instance?.localPlayerController;
        bool held = p != null && p.IsOwner && Ready(p) && !CoinSystem.SuppressParry &&
            Mouse.current != null && Mouse.current.backButton.isPressed;
        if (held && !sentHeld) localStarted = Time.unscaledTime;
        bool brivinia = BriviniaCheats.Allowed(p);
        // Players who are not brivinia always see the normal mode (1); TestMode only applies in
        // solo testing.
        int hudMode = brivinia ? ParryRules.Mode(Time.unscaledTime - localStarted, TestingTargetApi.Solo ? TestMode : 0) : 1;
        CheatHud.Parry = held && (brivinia || ParryRules.PublicWindow(Time.unscaledTime - localStarted)) ? hudMode == 3 ? "PARRY ACTIVE: WIN" : hudMode == 1 ? "PARRY ACTIVE: NORMAL" : "PARRY ACTIVE: SHIELD" : null;
        // A change is sent at once; an unchanged held state is resent every 0.15 s so the server's
        // 0.6 s expiry keeps moving, and an unchanged release is not resent.
        if (held == sentHeld && (!held || Time.unscaledTime < nextSend)) return;
        sentHeld = held; nextSend = Time.unscaledTime + .15f;
        // The host applies its own state directly, because it does not send messages to itself.
        if (manager.IsServer) State(manager.LocalClientId,held,TestMode);
        else using (var writer = new FastBufferWriter(6,Allocator.Temp))
        {
            // Payload is kind 0, a bool and an int, 6 bytes, which matches the writer size and the
            // 5 bytes the server checks for after kind.
            byte kind=0; writer.WriteValueSafe(in kind); writer.WriteValueSafe(in held); writer.WriteValueSafe(in TestMode);
            manager.CustomMessagingManager.SendNamedMessage(Channel,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);
        }
    }
    /// <summary>
    /// Runs only on the server and keeps the guard for sender in step with its reports, with
    /// different release rules for brivinia and other players.
    /// </summary>
    static void State(ulong sender, bool held, int forced)
    {
        var p = Tp2Mine.Player(sender);
        if (!Ready(p)) { guards.Remove(sender); return; }
        bool brivinia = BriviniaCheats.Allowed(p);
        if (!guards.TryGetValue(sender,out var g)) guards[sender]=g=new Guard();
        if (!held)
        {
            // For other players the guard is kept on release, so NextPress still throttles a quick
            // re-press.
            if (brivinia) guards.Remove(sender); else g.Held=false;
            return;
        }
        // A fresh press starts a guard; for brivinia players a hold that went stale past Expires
        // also restarts it.
        if (!g.Held || brivinia && Now > g.Expires)
        {
            g.Held=true;
            // A re-press within 0.25 s of the last start gets an infinite elapsed time instead of
            // a new window, so it is held but has no fresh start.
            if (!brivinia && Now < g.NextPress) { g.Start=double.NegativeInfinity; g.Expires=Now+.6; return; }
            g.Start=Now; g.NextPress=Now+.25;
        }
        g.Expires=Now+.6;
        // Forced modes 0 to 3 are honoured only for brivinia players in solo testing; any other
        // value becomes 0.
        g.Forced=brivinia && TestingTargetApi.Solo && forced>=0 && forced<=3 ? forced : 0;
    }
    /// <summary>
    /// Server only: returns true after the first guarding player who can deflect the mine segment
    /// from→to, so at most one player parries per call.
    /// </summary>
    internal static bool Try(CustomMine mine, Vector3 from, Vector3 to)
    {
        if (manager == null || !manager.IsServer) return false;
        foreach (var pair in guards)
        {
            var p = Tp2Mine.Player(pair.Key); var g = pair.Value;
            if (Now > g.Expires || !Ready(p) || mine.ParryOwner == pair.Key) continue;
            bool brivinia = BriviniaCheats.Allowed(p);
            double elapsed = Now - g.Start;
            if (!brivinia && !ParryRules.PublicWindow(elapsed)) continue;
            var point = p.gameplayCamera.transform.position - Vector3.up*.25f;
            var direction = to - from; float lengthSq = direction.sqrMagnitude;
            // Closest point on the segment to the guard point. For example, from (0,0,0), to
            // (10,0,0) and point (4,1,0) give t 0.4 and hit (4,0,0), at a squared distance of 1,
            // inside the 2.25 limit.
            float t = lengthSq > .00001f ? Mathf.Clamp01(Vector3.Dot(point-from,direction)/lengthSq) : 0;
            var hit = from + direction*t;
            // The dot test rejects a player who is level with or behind the segment start; both
            // line checks require clear sight from player to hit and from mine start to hit.
            if ((hit-point).sqrMagnitude > 1.5f*1.5f || Vector3.Dot(direction,point-from) <= 0 ||
                Blocked(point,hit,p,mine) || Blocked(from,hit,p,mine)) continue;
            int mode = brivinia ? ParryRules.Mode(elapsed,g.Forced) : 1;
            var destination = Destination(mine.ParryReturnTarget,pair.Key,from);
            if (!brivinia && destination == ulong.MaxValue) continue;
            // With no destination, any mode that needs a target falls back to 2 (shield).
            if (mode != 2 && destination == ulong.MaxValue) mode = 2;
            // Non-brivinia guards are spent by a successful parry, so one press deflects one mine.
            if (!brivinia) g.Start=double.NegativeInfinity;
            mine.Parry(p,mode,destination);
            Feedback(mine,mode,from);
            Broadcast(1,mine.NetworkObjectId,mode,from);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Any hit counts as blocking unless it belongs to the defending player or to the mine's own
    /// hierarchy.
    /// </summary>
    static bool Blocked(Vector3 from, Vector3 to, PlayerControllerB defender, CustomMine mine)
    {
        if (!Physics.Linecast(from,to,out var hit,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore)) return false;
        return hit.collider.GetComponentInParent<PlayerControllerB>() != defender && !hit.collider.transform.IsChildOf(mine.transform);
    }
    /// <summary>
    /// Returns preferred when it is not excluded and has an aim point; otherwise the nearest live,
    /// controlled player other than exclude, replaced by the testing target if that is closer, or
    /// ulong.MaxValue if none qualifies.
    /// </summary>
    internal static ulong Destination(ulong preferred, ulong exclude, Vector3 from)
    {
        if (preferred != exclude && BriviniaCheats.AimPoint(preferred,out _)) return preferred;
        ulong best = ulong.MaxValue; float bestDistance = float.PositiveInfinity;
        if (StartOfRound.Instance != null) foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || player.actualClientId == exclude || player.isPlayerDead || !player.isPlayerControlled) continue;
            float distance = (player.transform.position-from).sqrMagnitude;
            if (distance < bestDistance) { bestDistance=distance; best=player.actualClientId; }
        }
        if (TestingTargetApi.Point(out var point) && (point-from).sqrMagnitude < bestDistance) best = TestingTargetApi.TargetId;
        return best;
    }
    internal static void Blast(CustomMine mine)
    {
        // ParryPower works as a one-shot flag, so each charged mine makes the giant effect only
        // once.
        if (!mine.ParryPower) return;
        mine.ParryPower=false; GiantFx(mine.transform.position); Broadcast(2,mine.NetworkObjectId,3,mine.transform.position);
    }
    static void Feedback(CustomMine mine, int mode, Vector3 point)
    {
        var clip = sounds[mode-1];
        if (clip != null)
        {
            // Temporary positioned object for a 3D sound with linear falloff from 2 to 35 m,
            // destroyed 0.2 s after the clip ends.
            var holder = new GameObject("Parry.Sound"){ transform={ position=point } };
            var source = holder.AddComponent<AudioSource>();
            source.playOnAwake=false; source.spatialBlend=1; source.minDistance=2; source.maxDistance=35; source.rolloffMode=AudioRolloffMode.Linear; source.dopplerLevel=0;
            source.clip=clip; source.Play(); UnityEngine.Object.Destroy(holder,clip.length+.2f);
        }
        // Win-mode parries add one glow trail per mine, and only when the mine has no glow yet.
        if (mode == 3 && mine != null && mine.GetComponent<ParryGlow>() == null) mine.gameObject.AddComponent<ParryGlow>();
    }
    static void GiantFx(Vector3 point)
    {
        var prefab = StartOfRound.Instance?.explosionPrefab; if (prefab == null) return;
        var fx = UnityEngine.Object.Instantiate(prefab,point,Quaternion.identity);
        // Only the explosion visuals are kept: sound is stopped and colliders are disabled, so the
        // effect does no damage.
        foreach (var source in fx.GetComponentsInChildren<AudioSource>(true)) { source.Stop(); source.enabled=false; }
        foreach (var hurt in fx.GetComponentsInChildren<Collider>(true)) hurt.enabled=false;
        fx.transform.localScale *= 50;
        foreach (var particles in fx.GetComponentsInChildren<ParticleSystem>(true))
        { var main=particles.main; main.scalingMode=ParticleSystemScalingMode.Hierarchy; particles.Play(false); }
        UnityEngine.Object.Destroy(fx, 8);
    }
    static void Broadcast(byte kind, ulong id, int mode, Vector3 point)
    {
        // Sends a 25-byte event (kind, object id, mode, point) to each connected client except the
        // host, which has already played it locally.
        if (manager == null || !manager.IsServer) return;
        foreach (var client in manager.ConnectedClientsIds)
        {
            if (client == manager.LocalClientId) continue;
            using var writer = new FastBufferWriter(32,Allocator.Temp);
            writer.WriteValueSafe(in kind); writer.WriteValueSafe(in id); writer.WriteValueSafe(in mode); writer.WriteValueSafe(in point);
            manager.CustomMessagingManager.SendNamedMessage(Channel,client,writer,NetworkDelivery.ReliableSequenced);
        }
    }
    static void Receive(ulong sender, FastBufferReader reader)
    {
        if (!reader.TryBeginRead(1)) return; reader.ReadValueSafe(out byte kind);
        if (manager.IsServer)
        {
            // The server accepts only kind 0 held reports and ignores any message too short for
            // the bool and int.
            if (kind != 0 || !reader.TryBeginRead(5)) return;
            reader.ReadValueSafe(out bool held); reader.ReadValueSafe(out int forced);
            State(sender,held,forced);
        }
        else
        {
            // Clients accept only kind 1 and 2 events from the server, and the 24 bytes after kind
            // must be present.
            if (sender != NetworkManager.ServerClientId || (kind != 1 && kind != 2) || !reader.TryBeginRead(24)) return;
            reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out int mode); reader.ReadValueSafe(out Vector3 point);
            if (kind == 2) { GiantFx(point); return; }
            // Mode is range-checked here because Feedback uses it as a clip index.
            if (mode < 1 || mode > 3) return;
            CustomMine mine = null;
            // The mine may not be spawned on this client; Feedback still plays the sound with a
            // null mine and skips the glow.
            if (manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) mine = no.GetComponent<CustomMine>();
            Feedback(mine,mode,point);
        }
    }
}

/// <summary>
/// Glow and short light trail added to a mine after a win-mode parry, lasting until the mine stops
/// flying.
/// </summary>
sealed class ParryGlow : MonoBehaviour
{
    CustomMine mine; GameObject root; Material material; float created;
    void Awake()
    {
        mine=GetComponent<CustomMine>(); created=Time.time;
        root=new GameObject("Parry.LightTrail"); root.transform.SetParent(transform,false);
        var light=root.AddComponent<Light>(); light.color=new Color(.4f,.8f,1); light.intensity=8; light.range=6;
        var visualLight=root.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        visualLight.SetIntensity(3000,UnityEngine.Rendering.HighDefinition.LightUnit.Candela);
        var trail=root.AddComponent<TrailRenderer>(); trail.time=.25f; trail.startWidth=.18f; trail.endWidth=0;
        material=new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color")); material.color=new Color(.4f,.9f,1);
        trail.sharedMaterial=material; trail.startColor=Color.white; trail.endColor=new Color(.2f,.6f,1,0);
    }
    /// <summary>
    /// The 0.2 s grace period keeps the glow from being removed before the mine's flight state is
    /// set.
    /// </summary>
    void Update() { if (mine == null || (Time.time-created > .2f && !mine.InFlight)) Destroy(this); }
    /// <summary>
    /// The child object and the material created in Awake are destroyed with the component, so
    /// neither outlives the glow.
    /// </summary>
    void OnDestroy() { if (root != null) Destroy(root); if (material != null) Destroy(material); }
}
