/*
 * Checks the plugin's upkeep while a round runs, against a simulated game. It covers a watchdog
 * that re-applies Harmony patches removed from Landmine.Start, a state logger spaced at least
 * three seconds apart, the host logging a client's diagnostics message, and the private HUD's
 * status text and coin charge segments. Each test starts with Game.NewRound and advances time with
 * Game.Seconds, Game.Until or Engine.Step. Results are read from the log history, Harmony's patch
 * info or scene objects found by path. Button presses are released in finally blocks so no input
 * stays held into the next test.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using LorsaLio;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LorsaLio.Tests;

public class LifecycleTests
{
    /// <summary>
    /// Harmony owner id the plugin's patches are registered under; both the patch count and the
    /// unpatch below filter on it.
    /// </summary>
    private const string Owner = "galrorex.landmines";

    /// <summary>
    /// Sums prefixes, postfixes, transpilers and finalizers owned by Owner over every patched
    /// method, so the watchdog test can tell a full restore from one that applied patches twice.
    /// </summary>
    private static int OwnPatches() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
        .Sum(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers).Count(p => p.owner == Owner));

    [Fact]
    public void WatchdogRestoresARemovedMinePatchOnce()
    {
        Game.NewRound();
        var start = AccessTools.Method(typeof(Landmine), "Start");
        // Waiting just past one second lets a watchdog check run while the patches are intact, so
        // the next assert shows it reports nothing when nothing is missing.
        Game.Seconds(1.1f);
        Assert.False(Game.Logged("patches were missing"));
        int before = OwnPatches();
        // Passing Owner removes only this plugin's patches on Start and leaves other owners'
        // patches alone.
        new Harmony(Owner).Unpatch(start, HarmonyPatchType.All, Owner);
        // GetPatchInfo can return null once a method has no patches left, hence the empty-array
        // fallback.
        Assert.DoesNotContain(Owner, Harmony.GetPatchInfo(start)?.Owners.ToArray() ?? new string[0]);
        Assert.True(Game.Until(() => Game.Logged("[Lifecycle] Mine replacement patches were missing; restored."), 1.05f));
        Assert.Contains(Owner, Harmony.GetPatchInfo(start).Owners);
        // An equal total shows the restore put back the removed patches without doubling the ones
        // still applied elsewhere.
        Assert.Equal(before, OwnPatches());
    }

    /// <summary>
    /// Returns an empty string when no diagnostics state line has been logged, which the
    /// Assert.Empty checks rely on.
    /// </summary>
    private static string StateLines() => string.Join("\n", LogHistory.Lines.Where(l => l.Contains("[MineDiagnostics] State ")));

    [Fact]
    public void DiagnosticsLogsStateChangesAtMostEveryThreeSeconds()
    {
        var player = Game.NewRound();
        Assert.Contains("version=0.1.4", StateLines());
        Assert.Contains("hp=100,", StateLines());
        // Clearing the history makes the following checks see only lines written after the health
        // change.
        LogHistory.Lines.Clear();
        player.health = 60;
        // At 2.8 s after the change nothing is logged, and by 3.1 s the new hp shows, so a change
        // waits for the three-second spacing instead of logging at once.
        Game.Seconds(2.8f);
        Assert.Empty(StateLines());
        Game.Seconds(0.3f);
        Assert.Contains("hp=60,", StateLines());
        LogHistory.Lines.Clear();
        // With nothing changed, 3.2 s pass with no state line: the interval elapsing alone does
        // not trigger a log.
        Game.Seconds(3.2f);
        Assert.Empty(StateLines());
    }

    [Fact]
    public void HostLogsAClientsDiagnosticsReport()
    {
        Game.NewRound();
        Game.AddPlayer(1, new Vector3(5f, 0.5f, 0f));
        using var writer = new FastBufferWriter(64, Allocator.Temp);
        // The second argument is Netcode's oneByteChars flag, so the string goes out in two-byte
        // characters.
        writer.WriteValueSafe("State hp=5", false);
        // Receive makes the message arrive as if sent by client 1; the host's log line carries
        // that sender id.
        NetworkManager.Singleton.CustomMessagingManager.Receive(1, "galrorex.landmines.diagnostics.v1", writer.ToArray());
        Assert.True(Game.Logged("[MineDiagnostics] Client=1: State hp=5"));
    }

    /// <summary>
    /// GameObject.Find returns null for a missing or inactive object, so a null Hud means no status
    /// text is showing.
    /// </summary>
    private static string Hud => GameObject.Find("Brivinia.PrivateIndicators/Status")?.GetComponent<TMP_Text>().text;

    [Fact]
    public void HudShowsParryOnlyInsideTheWindow()
    {
        Game.NewRound();
        Assert.Null(Hud);
        try
        {
            // One step after pressing the back button the parry text shows, and two steps later it
            // is gone, so the window ends within three frames.
            Mouse.current.backButton.Press(true);
            Engine.Step();
            Assert.Equal("PARRY ACTIVE: NORMAL", Hud);
            Engine.Step(2);
            Assert.Null(Hud);
        }
        finally { Mouse.current.backButton.Press(false); Engine.Step(); }
    }

    [Fact]
    // Coin and guided states need BriviniaCheats: Mouse5 is refused, and the HUD is shown their texts directly.
    public void HudJoinsGuidedAndCoinAndFillsTheChargeBar()
    {
        Game.NewRound();
        try
        {
            Mouse.current.forwardButton.Press(true);
            // Half a second of the held forward button still shows no text, so the button alone
            // produces no status here.
            Game.Seconds(0.5f);
            Assert.Null(Hud);
            CheatHud.Guided = "GUIDED";
            CheatHud.Coin = "COIN";
            CheatHud.Charge = 0.5f;
            // Tick applies the CheatHud values; the two texts are joined with a newline in
            // guided-then-coin order.
            CheatHud.Tick();
            Assert.Equal("GUIDED\nCOIN", Hud);
            float Fill(int i) => GameObject.Find($"Brivinia.PrivateIndicators/CoinChargeSegments/Segment{i}/Fill").GetComponent<RectTransform>().anchorMax.x;
            // Each Fill's anchorMax.x is 1 when full and 0 when empty; a charge of 0.5 over four
            // segments gives 0.5 × 4 = 2 full segments.
            Assert.Equal(new[] { 1f, 1f, 0f, 0f }, Enumerable.Range(0, 4).Select(Fill));
            CheatHud.Coin = null;
            // A charge of -1 removes the segment bar, as the null Find below shows.
            CheatHud.Charge = -1f;
            CheatHud.Tick();
            Assert.Equal("GUIDED", Hud);
            Assert.Null(GameObject.Find("Brivinia.PrivateIndicators/CoinChargeSegments"));
            CheatHud.Guided = null;
            CheatHud.Tick();
            Assert.Null(Hud);
        }
        finally
        {
            // The CheatHud fields are static, so they are reset here or later tests would start
            // with these texts showing.
            CheatHud.Guided = CheatHud.Coin = null;
            CheatHud.Charge = -1f;
            Mouse.current.forwardButton.Press(false);
            Engine.Step();
        }
    }
}
