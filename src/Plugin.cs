/*
 * Sets up the plugin when BepInEx loads it. It binds the configuration entries into static fields,
 * loads the custom land mine item from an asset bundle, and alters its prefab. It then registers
 * the prefab for networking and as a shop item, applies Harmony patches and starts coroutines that
 * load sounds. Awake does all of this in one pass, and its order matters: every entry is bound
 * before any patch or coroutine starts, and the prefab is changed before it is registered. Config
 * file writes are held back during binding and flushed once at the end.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using LorsaLio.Behaviours;
using UnityEngine;

namespace LorsaLio;

/// <summary>
/// Plugin entry point. The BepInDependency attribute makes BepInEx load the LethalLib plugin first,
/// which the shop and network-prefab registration in Awake needs. GUID, NAME and VERSION feed the
/// BepInPlugin attribute, so they must stay compile-time constants.
/// </summary>
[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("evaisa.lethallib")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned as the first step of Awake, so it is null before BepInEx has run Awake on this
    /// component.
    /// </summary>
    public static Plugin Instance;
    /// <summary>
    /// Item definition loaded from the asset bundle in Awake. Its spawnPrefab is the object that
    /// gets the CustomMine component, the larger trigger colliders and the network registration.
    /// </summary>
    public Item customMineData;
    /// <summary>
    /// Static copy of customMineData.spawnPrefab, set only after the prefab has been fixed up and
    /// registered as a network prefab, so it never points at a half-prepared object.
    /// </summary>
    public static GameObject customMinePrefab;
    /// <summary>
    /// Also used as the Harmony instance id below, so the patches applied here are grouped under
    /// this plugin's identifier.
    /// </summary>
    public const string GUID = "galrorex.landmines";
    public const string NAME = "LorsaLio";
    public const string VERSION = "0.1.4";
    internal static bool IsTestBuild
    {
        get { return VERSION.Split('.').Length > 3; }
    }
    /// <summary>
    /// Config entries are stored in static fields so other code in the assembly can read them
    /// without a Plugin reference. Each one stays null until its Config.Bind call in Awake runs.
    /// Descriptions starting with "Host" or "Local" say which machine's value applies.
    /// </summary>
    internal static ConfigEntry<bool> TerminalFireworkEnabled;
    internal static ConfigEntry<bool> TerminalRemoveBody, AbductionHideVisor;
    internal static ConfigEntry<float> TerminalCheckInterval, TerminalChance, TerminalDistance, TerminalHeight, TerminalSpeed, TerminalFxScale, AbductionMinDistance, AbductionMaxDistance, AbductionHeight, AbductionSpeed, AbductionRise, AbductionDescent;
    internal static ConfigEntry<float> AbductionSoundGain;
    internal static ConfigEntry<float> LeviathanDelay, LeviathanLifetime;
    internal static ConfigEntry<bool> LeviathanIndoors;
    internal static ConfigEntry<float> PickupEvasionChance;
    internal static ConfigEntry<float> CardSpeed, CardTimeout, CardFeintChance, CardLaunchHeight, CardThwompHover, CardThwompFall, CardThwompHold, CardThwompRise, CardThwompHeight, CardThwompSize, CardThwompGain;
    internal static ConfigEntry<int> CardPunishmentMode;
    internal static ConfigEntry<bool> CardAllZiro;
    internal static ConfigEntry<float> CardEscapeDistance, CardEscapeRecall, CardEscapeInterval, CardEscapeRadius, CardEscapeHeight, CardEscapeScale, CardEscapeFx;
    internal static ConfigEntry<float> CardEscapeHold, CardEscapeReturnLook, CardEscapeLookUp, CardEscapeApproach, CardEscapeSky, CardEscapeDistanceScale, CardEscapeInteriorDistance, CardEscapeWarningPitch, CardEscapeBlastPitch;
    internal static ConfigEntry<int> CardScrap, CardHeal;
    internal static ConfigEntry<float> AmbushWarning, AmbushDiameter, AmbushSky, AmbushExplosionScale, AmbushVolume, AmbushCooldown, AmbushDeathDelay;
    internal static ConfigEntry<float> AmbushWindVolume, AmbushNearDistance;
    internal static ConfigEntry<float> Tp2VoiceGain, Tp2FlashGain, Tp2BellGain, Tp2MelodyGain, Tp2Height, Tp2Descent, Tp2VoiceAt, Tp2TeleportAt, Tp2FrameTime;
    internal static ConfigEntry<int> Tp2ValueMin, Tp2ValueMax;
    internal static ConfigEntry<bool> Tp2Reward;
    internal static ConfigEntry<bool> TpPumaDespawn, TpPumaGroundAttack;
    internal static ConfigEntry<float> TpPumaDespawnDelay, TpPumaChance, TpPumaDistance, TpPumaFacing;
    internal static ConfigEntry<float> BloomDelay, BloomGasScale, BloomGasDuration, BloomGasGain, BloomTargetRadius;
    internal static ConfigEntry<float> MimicInterval, MimicDelay, MimicScale, MimicLightHeight, MimicExplosion, MimicCashWeight, MimicGoldWeight;
    /// <summary>
    /// These frisbee entries are public rather than internal. All of them except EnableThrow are
    /// created through FloatSetting, which puts them in the "Frisbee" section and adds the
    /// description prefix.
    /// </summary>
    public static ConfigEntry<float> ThrowSpeed, UpwardBoost, Gravity, SpinSpeed, CastRadius, MisfirePercent, FloorPercent, SlopePercent, WallPercent;
    public static ConfigEntry<bool> EnableThrow;
    /// <summary>
    /// One entry per mine variant, in the same index order as MineVariants.Names. The array is
    /// allocated in Awake with exactly that length.
    /// </summary>
    internal static ConfigEntry<float>[] VariantWeights;
    internal static ConfigEntry<float> DisarmSeconds;
    internal static ConfigEntry<float> BeeDuration, BeeSpeed, BeeAttachTime, BeeHoverTime, BeeDropTime, BeeSpawnDelay, BeePopVolume;
    internal static ConfigEntry<int> BeeValueMin, BeeValueMax;
    internal static ConfigEntry<float> CoreRadius, CoreDuration, CoreMinDamage, CoreMaxDamage;
    internal static ConfigEntry<float> CoreLight, CoreNoise, CoreNoiseRamp, CoreHum;
    internal static ConfigEntry<bool> ScreamerEnabled, FollowEnabled;
    internal static ConfigEntry<float> FollowSpeed, FollowMaxSpeed, FollowDuration, FollowChance;
    internal static ConfigEntry<float> TimerBeepVolume;
    internal static ConfigEntry<bool> TimerBeepEnabled;
    internal static ConfigEntry<float> TpInsideChance, TpVolume;
    internal static ConfigEntry<float> AnvilDelayMin, AnvilDelayMax, AnvilHeight, AnvilFallTime, AnvilGain;
    internal static ConfigEntry<int> AnvilValueMin, AnvilValueMax;
    internal static ConfigEntry<bool> AnvilLeaveLoot;
    internal static ConfigEntry<float> RemoteInterpolationDelay;
    internal static ConfigEntry<bool> RareEnabled;
    internal static ConfigEntry<float> RareChance, RareVolume, RareFps;
    internal static ConfigEntry<float> ScreamerChance, ReturnDelayMin, ReturnDelayMax, ReturnDuration, ScreamerVolume;
    /// <summary>
    /// Set from BaseUnityPlugin.Logger in Awake, after ConfigMigration.Apply, so it is still null
    /// while the migration runs.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Field initializer, so the Harmony instance exists before Awake. It is used to patch only the
    /// types passed to PatchAll, one class at a time.
    /// </summary>
    private readonly Harmony harmony = new(GUID);

    /// <summary>
    /// Runs once when Unity wakes the plugin component. Any exception thrown here stops the rest of
    /// the setup: a missing bundle, item, prefab or Landmine component means no registration,
    /// patching or sound loading happens.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        // With SaveOnConfigSet off, the many Bind calls below do not write the file one by one.
        // The single Config.Save near the end writes everything, and the flag is switched back on
        // afterwards.
        Config.SaveOnConfigSet = false;

        // Runs on the config file as loaded, before any entry below is bound.
        ConfigMigration.Apply(Config);
        Log = Logger;
        // Must run before ResourcePack.Directory is read further down to build the asset bundle
        // path.
        ResourcePack.Initialize();
        if (!IsTestBuild) ConfigLayout.PrepareStable(Config);
        // Sized from MineVariants.Names, so adding a variant name adds a weight entry
        // automatically. The defaults array and MineVariants.Descriptions must then be at least as
        // long, or the loop's indexing throws.
        VariantWeights = new ConfigEntry<float>[MineVariants.Names.Length];
        // Default relative weights, matched to variants by position. Because they are relative, a
        // variant with 37.75 is picked 37.75 times as often as one with 1 when both are enabled.
        float[] variantDefaults = { 14f, 37.75f, 10f, 1f, 5f, 8f, 3f, 8f, 2f, 5f, 3f, 2f, 1f, 1f, 0.25f };
        // The key is the variant name with spaces removed plus "Weight", so a name "Foo Bar"
        // becomes "FooBarWeight" in the "Variants" section. Renaming a variant changes its key,
        // and an old value saved under the previous key is then not read.
        for (int i = 0; i < MineVariants.Names.Length; i++)
            VariantWeights[i] = Config.Bind("Variants", MineVariants.Names[i].Replace(" ", "") + "Weight", variantDefaults[i],
                new ConfigDescription(MineVariants.Descriptions[i] + " Relative spawn weight.", new AcceptableValueRange<float>(0f, 100f)));
        // AcceptableValueRange makes BepInEx clamp a value read from the file to the given bounds,
        // so later code can rely on these ranges holding.
        AbductionSoundGain = Config.Bind("Abduction", "SoundGain", 1f, new ConfigDescription("Local: abduction laugh volume.", new AcceptableValueRange<float>(0f, 1f)));
        LeviathanIndoors = Config.Bind("Leviathan", "AllowIndoors", true, "Host: allow the native emergence animation through indoor walls and ceilings.");
        LeviathanDelay = Config.Bind("Leviathan", "WarningDelaySeconds", 1f, new ConfigDescription("Host: delay before native rumble/attack; the worm adds its own warning.", new AcceptableValueRange<float>(0f, 10f)));
        LeviathanLifetime = Config.Bind("Leviathan", "MaxLifetimeSeconds", 35f, new ConfigDescription("Host: cleanup timeout for this single-attack worm.", new AcceptableValueRange<float>(10f, 120f)));
        PickupEvasionChance = Config.Bind("PickupEvasion", "ChancePercent", 5f,
            new ConfigDescription("Host: chance a mine dodges a pickup attempt.", new AcceptableValueRange<float>(0f, 100f)));
        // The "Cards" entries run from here to CardHeal. Several of them are marked as testing
        // switches, such as TestPunishment and TestAllZiro.
        CardSpeed = Config.Bind("Cards", "ApproachSpeed", 3f, new ConfigDescription("Host: mine approach speed (metres/second).", new AcceptableValueRange<float>(0.5f, 15f)));
        CardTimeout = Config.Bind("Cards", "ChoiceTimeoutSeconds", 0f, new ConfigDescription("Host: optional harmless choice timeout; 0 waits until chosen or round ends.", new AcceptableValueRange<float>(0f, 120f)));
        CardFeintChance = Config.Bind("Cards", "FalseGoodChancePercent", 33f, new ConfigDescription("Host: Ziro briefly pretends to be Rysu before burning away.", new AcceptableValueRange<float>(0f, 100f)));
        // An integer selector clamped to 0–6, with 0 meaning random. The meaning of each number
        // lives in the code that reads this entry; only the description records it here.
        CardPunishmentMode = Config.Bind("Cards", "TestPunishment", 0, new ConfigDescription("Host: 0=random; 2=launch, 3=Thwomp, 4=lightning, 5=countdown, 6=anvil. Retired slot1 also selects Thwomp.", new AcceptableValueRange<int>(0, 6)));
        CardAllZiro = Config.Bind("Cards", "TestAllZiro", false, "Host: testing only; all four cards are Ziro. Disable for normal odds.");
        // A distance of 0 turns the escape sequence off, so code reading this entry has to treat 0
        // as a switch rather than a real distance.
        CardEscapeDistance = Config.Bind("Cards", "EscapeDistance", 8f, new ConfigDescription("Host: distance from an unanswered offer that triggers forced Ziro; 0 disables.", new AcceptableValueRange<float>(0f, 50f)));
        CardEscapeRecall = Config.Bind("Cards", "EscapeRecallSeconds", 1.25f, new ConfigDescription("Host: time to pull the escaping player back.", new AcceptableValueRange<float>(0.3f, 4f)));
        CardEscapeInterval = Config.Bind("Cards", "EscapeMineIntervalSeconds", 0.45f, new ConfigDescription("Host: interval between the eight clockwise mine appearances.", new AcceptableValueRange<float>(0.2f, 2f)));
        CardEscapeRadius = Config.Bind("Cards", "EscapeRingRadius", 2.5f, new ConfigDescription("Host: surrounding mine radius; walls can shorten individual placements.", new AcceptableValueRange<float>(1.5f, 5f)));
        CardEscapeHeight = Config.Bind("Cards", "EscapeGiantHeight", 5f, new ConfigDescription("Host: minimum outdoor giant height; indoors uses a lower close reveal.", new AcceptableValueRange<float>(3f, 8f)));
        CardEscapeScale = Config.Bind("Cards", "EscapeGiantScale", 10f, new ConfigDescription("Host: giant mine model size multiplier.", new AcceptableValueRange<float>(4f, 20f)));
        CardEscapeFx = Config.Bind("Cards", "EscapeGiantExplosionVisualScale", 50f, new ConfigDescription("Host: giant explosion FX scale; damage and range remain vanilla.", new AcceptableValueRange<float>(1f, 100f)));
        CardEscapeHold = Config.Bind("Cards", "EscapeGiantHoldSeconds", 1.25f, new ConfigDescription("Host: pause to look at the giant before all nine detonate.", new AcceptableValueRange<float>(0.5f, 4f)));
        CardEscapeReturnLook = Config.Bind("Cards", "EscapeReturnLookSeconds", 0.8f, new ConfigDescription("Host: time to return the camera from the eighth mine to the first.", new AcceptableValueRange<float>(0.3f, 3f)));
        CardEscapeLookUp = Config.Bind("Cards", "EscapeLookUpSeconds", 1.6f, new ConfigDescription("Host: slow upward camera tilt toward the descending giant.", new AcceptableValueRange<float>(0.5f, 5f)));
        CardEscapeApproach = Config.Bind("Cards", "EscapeGiantApproachSeconds", 2f, new ConfigDescription("Host: giant's final approach during the upward reveal.", new AcceptableValueRange<float>(0.5f, 6f)));
        // The giant starts at this altitude and descends to its framed spot over
        // EscapeGiantApproachSeconds, while the camera tilts up over EscapeLookUpSeconds.
        CardEscapeSky = Config.Bind("Cards", "EscapeGiantSkyHeight", 45f, new ConfigDescription("Host: initial giant altitude; always above its final framed position.", new AcceptableValueRange<float>(20f, 120f)));
        CardEscapeDistanceScale = Config.Bind("Cards", "EscapeGiantDistanceMultiplier", 0.72f, new ConfigDescription("Host: final outdoor distance multiplier; lower brings the giant closer.", new AcceptableValueRange<float>(0.4f, 1.25f)));
        CardEscapeInteriorDistance = Config.Bind("Cards", "EscapeGiantInteriorDistance", 3f, new ConfigDescription("Host: close indoor/ship reveal distance, shortened if a wall is closer.", new AcceptableValueRange<float>(1.5f, 6f)));
        CardEscapeWarningPitch = Config.Bind("Cards", "EscapeGiantActivationPitch", 0.45f, new ConfigDescription("Host: lower pitch slows and deepens the activation sound; blast waits for it.", new AcceptableValueRange<float>(0.2f, 1f)));
        CardEscapeBlastPitch = Config.Bind("Cards", "EscapeGiantDetonationPitch", 0.5f, new ConfigDescription("Host: lower pitch for the giant's explosion audio only.", new AcceptableValueRange<float>(0.2f, 1f)));
        CardThwompHover = Config.Bind("Cards", "ThwompHoverSeconds", 0.6f, new ConfigDescription("Host: brief overhead pause before Thwomp drops.", new AcceptableValueRange<float>(0.1f, 5f)));
        CardThwompFall = Config.Bind("Cards", "ThwompFallSeconds", 0.28f, new ConfigDescription("Host: fast accelerating drop duration.", new AcceptableValueRange<float>(0.1f, 2f)));
        CardThwompHold = Config.Bind("Cards", "ThwompGroundSeconds", 2f, new ConfigDescription("Host: time on the ground before rising.", new AcceptableValueRange<float>(0.5f, 10f)));
        CardThwompRise = Config.Bind("Cards", "ThwompRiseSeconds", 2f, new ConfigDescription("Host: slow return ascent duration.", new AcceptableValueRange<float>(0.5f, 10f)));
        CardThwompHeight = Config.Bind("Cards", "ThwompDropHeight", 6f, new ConfigDescription("Host: overhead drop height in metres.", new AcceptableValueRange<float>(3f, 15f)));
        CardThwompSize = Config.Bind("Cards", "ThwompSize", 3.2f, new ConfigDescription("Host: model height in metres.", new AcceptableValueRange<float>(2f, 6f)));
        CardThwompGain = Config.Bind("Cards", "ThwompSoundVolume", 1f, new ConfigDescription("Local: supplied Thwomp sound volume.", new AcceptableValueRange<float>(0f, 3f)));
        // Outdoor launch height. It is bound separately from ThwompDropHeight, so the two effects
        // are tuned independently.
        CardLaunchHeight = Config.Bind("Cards", "LaunchHeight", 45f, new ConfigDescription("Host: outdoor launch height in metres.", new AcceptableValueRange<float>(25f, 80f)));
        CardScrap = Config.Bind("Cards", "ScrapValue", 30, new ConfigDescription("Host: value of the scrap reward.", new AcceptableValueRange<int>(0, 500)));
        // The minimum of 1 means the healing card always restores at least one point of health.
        CardHeal = Config.Bind("Cards", "HealAmount", 20, new ConfigDescription("Host: health recovered by the healing card, capped at 100.", new AcceptableValueRange<int>(1, 100)));
        // The "Ambush" entries mix local audio and visual settings with host timing and explosion
        // settings. The description prefix tells which peer's value counts.
        AmbushWindVolume = Config.Bind("Ambush", "WindVolume", 0.5f, new ConfigDescription("Local: added wind volume relative to the audio preview; 0.5 is half.", new AcceptableValueRange<float>(0f, 1f)));
        AmbushNearDistance = Config.Bind("Ambush", "NearImpactDistance", 120f, new ConfigDescription("Local: impact0/2/4 within this distance, impact1/3 farther away (metres).", new AcceptableValueRange<float>(10f, 500f)));
        // The range starts at 8 seconds, so players always get at least that much warning, even if
        // the file holds a smaller value.
        AmbushWarning = Config.Bind("Ambush", "WarningSeconds", 10f, new ConfigDescription("Host: refuge head start before the audio/animation sequence; impact follows that sequence.", new AcceptableValueRange<float>(8f, 60f)));
        AmbushDiameter = Config.Bind("Ambush", "CometDiameter", 22f, new ConfigDescription("Host: final comet visual size in metres.", new AcceptableValueRange<float>(5f, 50f)));
        AmbushSky = Config.Bind("Ambush", "SkyTintStrength", 0.3f, new ConfigDescription("Local: subtle crimson outdoor color grading, restored after the event.", new AcceptableValueRange<float>(0f, 1f)));
        AmbushExplosionScale = Config.Bind("Ambush", "ExplosionScale", 20f, new ConfigDescription("Host: visual explosion scale; refuge rules determine deaths.", new AcceptableValueRange<float>(1f, 40f)));
        AmbushVolume = Config.Bind("Ambush", "AudioVolume", 1f, new ConfigDescription("Local: comet and impact audio volume.", new AcceptableValueRange<float>(0f, 2f)));
        // A cooldown of 0 lets a new ambush follow immediately after an impact.
        AmbushCooldown = Config.Bind("Ambush", "CooldownSeconds", 90f, new ConfigDescription("Host: delay after impact; cooldown activations queue one event, active events merge.", new AcceptableValueRange<float>(0f, 600f)));
        AmbushDeathDelay = Config.Bind("Ambush", "DeathDelaySeconds", 0.45f, new ConfigDescription("Host: visual delay before killing those exposed at impact; entering shelter afterwards does not save them.", new AcceptableValueRange<float>(0.1f, 2f)));
        // Bee pursuit timings. Attach, hover, drop and spawn delay form one sequence before the
        // bees appear, and DurationSeconds counts only from when they spawn.
        BeeDuration = Config.Bind("Bee", "DurationSeconds", 30f, new ConfigDescription("Host: pursuit duration, starting when bees spawn.", new AcceptableValueRange<float>(1f, 180f)));
        BeeSpeed = Config.Bind("Bee", "SpeedMultiplier", 0.35f, new ConfigDescription("Host: bee movement speed; 0.5 = half normal speed.", new AcceptableValueRange<float>(0.1f, 2f)));
        BeeAttachTime = Config.Bind("Bee", "AttachSeconds", 2.4f, new ConfigDescription("Host: time approaching the camera and rising above the head.", new AcceptableValueRange<float>(0.2f, 5f)));
        BeeHoverTime = Config.Bind("Bee", "HoverSeconds", 2f, new ConfigDescription("Host: time the raised hive follows the player before falling.", new AcceptableValueRange<float>(0f, 10f)));
        BeeDropTime = Config.Bind("Bee", "DropSeconds", 0.25f, new ConfigDescription("Host: fall duration onto the head.", new AcceptableValueRange<float>(0.1f, 2f)));
        BeeSpawnDelay = Config.Bind("Bee", "SpawnDelaySeconds", 2f, new ConfigDescription("Host: delay after head impact before bees spawn.", new AcceptableValueRange<float>(0f, 30f)));
        BeePopVolume = Config.Bind("Bee", "PopVolume", 1f, new ConfigDescription("Local: wet pop sound gain.", new AcceptableValueRange<float>(0f, 3f)));
        // Min and max are separate entries, each clamped only to its own 0–1000 range; nothing in
        // this method relates one to the other.
        BeeValueMin = Config.Bind("Bee", "HiveValueMin", 50, new ConfigDescription("Host: minimum hive scrap value.", new AcceptableValueRange<int>(0, 1000)));
        BeeValueMax = Config.Bind("Bee", "HiveValueMax", 150, new ConfigDescription("Host: maximum hive scrap value.", new AcceptableValueRange<int>(0, 1000)));
        // A 0 makes pickup instant. Because every peer reads its own copy, mismatched values make
        // players disagree on how long the hold takes.
        DisarmSeconds = Config.Bind("Disarm", "HoldSeconds", 2f, new ConfigDescription("Hold interaction to pick up a mine (except Mimics). 0 = instant. Use the same value on all players.", new AcceptableValueRange<float>(0f, 30f)));
        // TerminalFireworkEnabled turns the feature on or off. CheckIntervalSeconds and
        // ChancePercent set how often a capture is rolled: with 30 s and 2 %, about one capture is
        // expected per 25 minutes at the terminal.
        TerminalFireworkEnabled = Config.Bind("TerminalFirework", "Enabled", true, "Host: random abduction while using the terminal; only while landed.");
        TerminalRemoveBody = Config.Bind("TerminalFirework", "RemoveBody", false, "Host: set to false to allow ragdoll recovery.");
        TerminalCheckInterval = Config.Bind("TerminalFirework", "CheckIntervalSeconds", 30f, new ConfigDescription("Host: seconds between terminal checks.", new AcceptableValueRange<float>(1f, 600f)));
        TerminalChance = Config.Bind("TerminalFirework", "ChancePercent", 2f, new ConfigDescription("Host: capture chance per terminal check (%).", new AcceptableValueRange<float>(0f, 100f)));
        // TerminalDistance, TerminalHeight and TerminalSpeed shape the firework route. The player
        // goes from the doorway outward, then up, at TravelSpeed metres per second.
        TerminalDistance = Config.Bind("TerminalFirework", "OutsideDistance", 12f, new ConfigDescription("Straight travel from the fixed ship doorway toward outside.", new AcceptableValueRange<float>(2f, 60f)));
        TerminalHeight = Config.Bind("TerminalFirework", "SkyHeight", 15f, new ConfigDescription("Rise above the outside waypoint before the firework.", new AcceptableValueRange<float>(5f, 100f)));
        TerminalSpeed = Config.Bind("TerminalFirework", "TravelSpeed", 12f, new ConfigDescription("Host transport speed in metres per second.", new AcceptableValueRange<float>(1f, 50f)));
        TerminalFxScale = Config.Bind("TerminalFirework", "EffectScale", 1f, new ConfigDescription("Local: firework scale; 1 = four x4 explosions.", new AcceptableValueRange<float>(0.25f, 3f)));
        // MinDistance and MaxDistance have overlapping ranges (5–500 and 5–1000), so the file can
        // hold a minimum above the maximum.
        AbductionMinDistance = Config.Bind("Abduction", "MinDistance", 60f, new ConfigDescription("Host: minimum landing distance (metres).", new AcceptableValueRange<float>(5f, 500f)));
        AbductionMaxDistance = Config.Bind("Abduction", "MaxDistance", 150f, new ConfigDescription("Host: maximum landing distance (metres).", new AcceptableValueRange<float>(5f, 1000f)));
        AbductionHeight = Config.Bind("Abduction", "FloatHeight", 0.8f, new ConfigDescription("Host float height; obstacles may be crossed during the ride.", new AcceptableValueRange<float>(0.2f, 3f)));
        AbductionSpeed = Config.Bind("Abduction", "TravelSpeed", 16f, new ConfigDescription("Host travel speed in metres per second.", new AcceptableValueRange<float>(1f, 25f)));
        AbductionRise = Config.Bind("Abduction", "RiseSeconds", 1f, new ConfigDescription("Host rise duration.", new AcceptableValueRange<float>(0.2f, 5f)));
        AbductionDescent = Config.Bind("Abduction", "DescentSeconds", 1.2f, new ConfigDescription("Host descent duration.", new AcceptableValueRange<float>(0.2f, 5f)));
        AbductionHideVisor = Config.Bind("Abduction", "HideVisorDuringRide", true, "Local: hide visor during travel.");

        // "RescueLandMine" entries are stored in Tp2 fields. The four gains are local audio
        // volumes, while heights and times are host-driven.
        Tp2VoiceGain = Config.Bind("RescueLandMine", "VoiceGain", 1f, new ConfigDescription("Local: voice gain.", new AcceptableValueRange<float>(0f, 10f)));
        Tp2FlashGain = Config.Bind("RescueLandMine", "FlashGain", 1f, new ConfigDescription("Local flash audio gain.", new AcceptableValueRange<float>(0f, 10f)));
        Tp2BellGain = Config.Bind("RescueLandMine", "BellGain", 1f, new ConfigDescription("Local moving bell gain.", new AcceptableValueRange<float>(0f, 10f)));
        Tp2MelodyGain = Config.Bind("RescueLandMine", "MelodyGain", 1f, new ConfigDescription("Local moving melody gain.", new AcceptableValueRange<float>(0f, 10f)));
        // The float height is capped by headroom at both origin and destination, so the configured
        // value is an upper bound, not a guaranteed height.
        Tp2Height = Config.Bind("RescueLandMine", "FloatHeight", 1.2f, new ConfigDescription("Host float height; capped by headroom at origin and destination.", new AcceptableValueRange<float>(.1f, 2f)));
        Tp2Descent = Config.Bind("RescueLandMine", "DescentSeconds", 2f, new ConfigDescription("Host descent duration.", new AcceptableValueRange<float>(.5f, 10f)));
        Tp2VoiceAt = Config.Bind("RescueLandMine", "VoiceStartSeconds", 2.28f, new ConfigDescription("Host voice/frame start time.", new AcceptableValueRange<float>(0, 10)));
        // The default works out to 4 - 0.1 = 3.9 seconds, after the default voice start of 2.28
        // seconds. Both are clamped to their own ranges and are not checked against each other
        // here.
        Tp2TeleportAt = Config.Bind("RescueLandMine", "TeleportSeconds", 4 - 0.1f, new ConfigDescription("Host teleport time.", new AcceptableValueRange<float>(1.6f, 15f)));
        Tp2FrameTime = Config.Bind("RescueLandMine", "FrameSeconds", .5f, new ConfigDescription("Host time per frame.", new AcceptableValueRange<float>(.1f, 2f)));
        Tp2Reward = Config.Bind("RescueLandMine", "SpawnReward", true, "Host: drop random scrap after landing.");
        // RewardValueMax is described as inclusive. With the defaults, a reward can be worth
        // anything from 90 to 130.
        Tp2ValueMin = Config.Bind("RescueLandMine", "RewardValueMin", 90, new ConfigDescription("Host minimum reward value.", new AcceptableValueRange<int>(0, 1000)));
        Tp2ValueMax = Config.Bind("RescueLandMine", "RewardValueMax", 130, new ConfigDescription("Host maximum reward value, inclusive.", new AcceptableValueRange<int>(0, 1000)));
        // These entries control the Puma that can appear after an outdoor teleport. The despawn
        // switch and delay apply when the original target dies or disconnects.
        TpPumaDespawn = Config.Bind("Teleport", "PumaDespawnOnTargetDeath", true, "Host: despawn this TP Puma when its original player dies or disconnects.");
        TpPumaDespawnDelay = Config.Bind("Teleport", "PumaDespawnDelaySeconds", 2f, new ConfigDescription("Host delay after original target death or disconnect.", new AcceptableValueRange<float>(0f, 30f)));
        TpPumaGroundAttack = Config.Bind("Teleport", "PumaGroundAttackWithoutTrees", true, "Host: use native ground attack when the map has no compatible Puma trees.");
        TpPumaChance = Config.Bind("Teleport", "OutdoorPumaChancePercent", 5f, new ConfigDescription("Host chance of Feiopar facing the player after an exterior teleport.", new AcceptableValueRange<float>(0f, 100f)));
        TpPumaDistance = Config.Bind("Teleport", "PumaSpawnDistance", 6f, new ConfigDescription("Host: preferred Puma distance (metres).", new AcceptableValueRange<float>(3f, 10f)));
        TpPumaFacing = Config.Bind("Teleport", "PumaFacingSeconds", 0.75f, new ConfigDescription("Initial facing time before normal AI takes over. Host setting.", new AcceptableValueRange<float>(0f, 3f)));
        // Bloom gas and transformation settings. Transformation follows the gas after
        // TransformDelaySeconds, and GasDurationSeconds caps how long the gas exists.
        BloomDelay = Config.Bind("Bloom", "TransformDelaySeconds", 3f, new ConfigDescription("Host delay between gas and transformation.", new AcceptableValueRange<float>(0.2f, 10f)));
        BloomGasScale = Config.Bind("Bloom", "GasScale", 2f, new ConfigDescription("Gas size multiplier; host sends value to clients.", new AcceptableValueRange<float>(0.5f, 5f)));
        BloomGasDuration = Config.Bind("Bloom", "GasDurationSeconds", 8f, new ConfigDescription("Gas lifetime cap; native fade animation still applies.", new AcceptableValueRange<float>(1f, 30f)));
        BloomGasGain = Config.Bind("Bloom", "GasSoundGain", 1f, new ConfigDescription("Spore Lizard puff audio gain; host setting.", new AcceptableValueRange<float>(0f, 5f)));
        // Used only when the activating player is unknown. A radius of 0 is allowed and leaves no
        // search area.
        BloomTargetRadius = Config.Bind("Bloom", "FallbackTargetRadius", 6f, new ConfigDescription("Host: target search radius if activator is unknown (metres).", new AcceptableValueRange<float>(0f, 15f)));
        // The two disguise weights are relative. With 50 and 50 each disguise is equally likely,
        // and when both are 0 the cash register is chosen.
        MimicCashWeight = Config.Bind("Mimic", "CashRegisterWeight", 50f, new ConfigDescription("Host disguise weight; both zero selects cash register.", new AcceptableValueRange<float>(0f, 100f)));
        MimicGoldWeight = Config.Bind("Mimic", "GoldBarWeight", 50f, new ConfigDescription("Host gold bar disguise weight.", new AcceptableValueRange<float>(0f, 100f)));
        // Marked as needing the same value on every peer, because each one times its own beeps and
        // lights from it.
        MimicInterval = Config.Bind("Mimic", "WarningIntervalMultiplier", 2f, new ConfigDescription("Idle beep and red light interval multiplier. Same CFG on all peers.", new AcceptableValueRange<float>(1f, 10f)));
        MimicDelay = Config.Bind("Mimic", "RevealDelaySeconds", 1f, new ConfigDescription("Host delay after pickup before triggering native explosion animation.", new AcceptableValueRange<float>(0.1f, 5f)));
        MimicScale = Config.Bind("Mimic", "DisguiseScale", 1f, new ConfigDescription("Disguise model scale. Local visual setting.", new AcceptableValueRange<float>(0.25f, 3f)));
        MimicLightHeight = Config.Bind("Mimic", "WarningLightHeight", 0.6f, new ConfigDescription("Raise native warning lights above disguise, in world metres. Local visual setting.", new AcceptableValueRange<float>(0f, 2f)));
        MimicExplosion = Config.Bind("Mimic", "ExplosionMultiplier", 1f, new ConfigDescription("Damage and explosion radius multiplier. Same CFG on all peers.", new AcceptableValueRange<float>(.25f, 10f)));
        // Kept as a local because it is only used below, to widen the mine's trigger colliders on
        // the prefab. A value of 1 leaves them at their original size.
        var groundSize = Config.Bind("GroundTrigger", "SizeMultiplier", 2f, new ConfigDescription("Ground trigger width; 1 = vanilla. Same value on all players.", new AcceptableValueRange<float>(1f, 4f)));
        // A delay of 0 turns smoothing off. The upper bound is 0.25 seconds.
        RemoteInterpolationDelay = Config.Bind("NetworkVisuals", "InterpolationDelaySeconds", 0.1f, new ConfigDescription("Local: movement smoothing delay; 0 = disabled.", new AcceptableValueRange<float>(0f, .25f)));
        // The Anvil float entries go through AnvilSetting, which picks a description from the key.
        AnvilDelayMin = AnvilSetting("DelayMinSeconds", 5, 0, 120);
        AnvilDelayMax = AnvilSetting("DelayMaxSeconds", 10, 0, 120);
        AnvilHeight = AnvilSetting("FallHeight", 3, .5f, 10);
        AnvilFallTime = AnvilSetting("FallDurationSeconds", .35f, .1f, 3);
        AnvilGain = AnvilSetting("SoundGain", 1, 0, 10);
        // Bound directly because LeaveLoot is a bool and AnvilSetting only creates float entries.
        AnvilLeaveLoot = Config.Bind("Anvil", "LeaveLoot", true, "Leave sellable cash register after impact.");
        AnvilValueMin = Config.Bind("Anvil", "ScrapValueMin", 100, new ConfigDescription("Cash register value minimum.", new AcceptableValueRange<int>(0, 1000)));
        AnvilValueMax = Config.Bind("Anvil", "ScrapValueMax", 180, new ConfigDescription("Cash register value maximum.", new AcceptableValueRange<int>(0, 1000)));
        // RareEnabled and RareChance decide on the host whether the jumpscare happens. RareVolume
        // and RareFps only change local playback.
        RareEnabled = Config.Bind("RareScreamer", "Enabled", true, "Independent jumpscare chance on any mine detonation. Host setting.");
        RareChance = Config.Bind("RareScreamer", "ChancePercent", .1f, new ConfigDescription("Host: jumpscare chance (%); 0.1 = 1 in 1000.", new AcceptableValueRange<float>(0f, 100f)));
        RareVolume = Config.Bind("RareScreamer", "SoundGain", 1f, new ConfigDescription("Local audio gain; 1 original.", new AcceptableValueRange<float>(0f, 10f)));
        RareFps = Config.Bind("RareScreamer", "AnimationFPS", 24f, new ConfigDescription("Local animation speed, 14 frames total.", new AcceptableValueRange<float>(5f, 60f)));
        // The interior chance is rolled on the host. With the default 40, about two teleports in
        // five go inside and the rest go outside.
        TpInsideChance = Config.Bind("Teleport", "InsideChancePercent", 40f, new ConfigDescription("Chance of interior destination; otherwise exterior. Host setting.", new AcceptableValueRange<float>(0f, 100f)));
        TpVolume = Config.Bind("Teleport", "SoundVolume", 1f, new ConfigDescription("Local: teleport sound gain.", new AcceptableValueRange<float>(0f, 10f)));
        // Only the beeps can be muted locally; the countdown itself follows the host.
        TimerBeepEnabled = Config.Bind("TimerAudio", "Enabled", true, "Local toggle for chase countdown beeps. Timing is controlled by host.");
        TimerBeepVolume = Config.Bind("TimerAudio", "Volume", .8f, new ConfigDescription("Local timer beep volume.", new AcceptableValueRange<float>(0f, 1f)));
        // Rebellion chase: speed goes from MinSpeed toward MaxSpeed until ExplosionAfterSeconds.
        // Both speed entries share the 0.2–40 range and are not ordered against each other.
        FollowEnabled = Config.Bind("Rebellion", "Enabled", true, "Enable chance of rebellion on confirmed grab. Host setting.");
        FollowChance = Config.Bind("Rebellion", "RebellionChancePercent", 3f, new ConfigDescription("Host: rebellion chance per pickup (%).", new AcceptableValueRange<float>(0f, 100f)));
        FollowSpeed = Config.Bind("Rebellion", "MinSpeed", 1.5f, new ConfigDescription("Initial chase speed in metres per second. Host setting.", new AcceptableValueRange<float>(0.2f, 40f)));
        FollowMaxSpeed = Config.Bind("Rebellion", "MaxSpeed", 10f, new ConfigDescription("Final chase speed in metres per second. Host setting.", new AcceptableValueRange<float>(0.2f, 40f)));
        FollowDuration = Config.Bind("Rebellion", "ExplosionAfterSeconds", 12f, new ConfigDescription("Host: seconds until chase explosion.", new AcceptableValueRange<float>(1f, 60f)));
        // The Screamer float entries are created through ScreamerSetting, which supplies the
        // section and range but keeps the caller's description text as given.
        ScreamerEnabled = Config.Bind("Screamer", "Enabled", true, "Enable surprise returns on Z throws. Host setting.");
        ScreamerChance = ScreamerSetting("ReturnChancePercent", 3, 0, 100, "Chance per successful Z throw. Host setting.");
        ReturnDelayMin = ScreamerSetting("ReturnDelayMinSeconds", .4f, .2f, 3, "Minimum normal flight time before returning. Host setting.");
        ReturnDelayMax = ScreamerSetting("ReturnDelayMaxSeconds", 1.2f, .2f, 3, "Maximum normal flight time before returning. Host setting.");
        // The minimum of 0.04 seconds stops the rush toward the face from being instant.
        ReturnDuration = ScreamerSetting("ReturnDurationSeconds", .1f, .04f, 1, "Time to rush toward the thrower's face. Collisions still apply. Host setting.");
        ScreamerVolume = ScreamerSetting("SoundVolume", 3, 0, 10, "Local: return screamer gain (thrower only).");
        // Demon core: damage per second scales between MinDamagePerSecond at the radius edge and
        // MaxDamagePerSecond near the core, and walls do not block it.
        CoreRadius = Config.Bind("DemonCore", "Radius", 20f, new ConfigDescription("Host: radiation radius (metres), ignores walls.", new AcceptableValueRange<float>(1f, 100f)));
        CoreDuration = Config.Bind("DemonCore", "DurationSeconds", 15f, new ConfigDescription("Host: active duration (seconds).", new AcceptableValueRange<float>(1f, 120f)));
        CoreMinDamage = Config.Bind("DemonCore", "MinDamagePerSecond", 5f, new ConfigDescription("Host: damage at the outer edge.", new AcceptableValueRange<float>(0f, 100f)));
        CoreMaxDamage = Config.Bind("DemonCore", "MaxDamagePerSecond", 25f, new ConfigDescription("Host: damage near the core.", new AcceptableValueRange<float>(0f, 200f)));
        // LightIntensity, NoiseOpacity, NoiseRampSeconds and HumVolume are local presentation
        // settings. Noise opacity is capped at 0.85, so the screen is never fully covered.
        CoreLight = Config.Bind("DemonCore", "LightIntensity", 400f, new ConfigDescription("Local: blue light strength; HDRP environment light uses 30 candela per unit.", new AcceptableValueRange<float>(0f, 2000f)));
        CoreNoise = Config.Bind("DemonCore", "NoiseOpacity", .6f, new ConfigDescription("Local: maximum screen noise opacity.", new AcceptableValueRange<float>(0f, .85f)));
        CoreNoiseRamp = Config.Bind("DemonCore", "NoiseRampSeconds", 4f, new ConfigDescription("Local: exposure time to full noise.", new AcceptableValueRange<float>(.1f, 20f)));
        CoreHum = Config.Bind("DemonCore", "HumVolume", 1f, new ConfigDescription("Local: microwave hum volume.", new AcceptableValueRange<float>(0f, 1f)));
        // Only the master switch is bound directly. The numeric throw settings below go through
        // FloatSetting.
        EnableThrow = Config.Bind("Frisbee", "Enabled", true, "Enable Z throws. Host settings control throws and probabilities.");
        ThrowSpeed = FloatSetting("ThrowSpeed", 12f, 1f, 40f, "Forward speed in metres per second.");
        UpwardBoost = FloatSetting("UpwardBoost", 3f, 0f, 15f, "Added vertical velocity.");
        Gravity = FloatSetting("Gravity", 8f, 1f, 30f, "Downward acceleration during flight.");
        SpinSpeed = FloatSetting("SpinDegreesPerSecond", 720f, 0f, 3000f, "Visual spin.");
        CastRadius = FloatSetting("CollisionRadius", .18f, .05f, .6f, "Radius for swept collision detection.");
        // Rolled per throw. With 2 %, about one throw in fifty detonates in hand.
        MisfirePercent = FloatSetting("MisfirePercent", 2f, 0f, 100f, "Chance Z detonates in your hand instead of throwing.");
        // Three surface bands by angle: floor 0–15, slope 15–70 and wall 70–90 degrees, each with
        // its own explosion chance.
        SlopePercent = FloatSetting("SlopeExplosionPercent", 10f, 0f, 100f, "Chance of explosion on a slope between 15 and 70 degrees.");
        FloorPercent = FloatSetting("FloorExplosionPercent", 0f, 0f, 100f, "Floor impact explosion chance (0-15 degrees).");
        WallPercent = FloatSetting("WallExplosionPercent", 100f, 0f, 100f, "Wall impact explosion chance (70-90 degrees).");
        // The bundle must sit in ResourcePack.Directory. Unity returns null when the file cannot
        // be loaded, which is turned into an exception that ends Awake.
        var bundle = AssetBundle.LoadFromFile(Path.Combine(ResourcePack.Directory, "LorsaLio.assets"));
        if (bundle == null) throw new InvalidOperationException("Cannot load LorsaLio.assets next to LorsaLio.dll");
        customMineData = bundle.LoadAsset<Item>("Assets/CustomLandmine.asset");
        // Both the item and its spawnPrefab are required, since every following step changes or
        // registers that prefab.
        if (customMineData == null || customMineData.spawnPrefab == null) throw new InvalidOperationException("CustomLandmine.asset or spawnPrefab is missing");
        // Overwrites the name and tooltips stored in the asset, so the bundled values for these
        // two fields are not shown.
        customMineData.itemName = "LandMine";
        customMineData.toolTips = new[]{"Detonate : [LMB]", "Throw : [Z]" };
        // Adds CustomMine to the prefab, so every spawned copy carries it. It is configured as
        // grabbable by players and enemies, linked to this item, and starts with scrap value 0.
        GrabbableObject custom = customMineData.spawnPrefab.AddComponent<CustomMine>();
        custom.grabbable = true; custom.grabbableToEnemies = true; custom.itemProperties = customMineData; custom.SetScrapValue(0);
        // The true argument includes inactive children, so the Landmine component is found even if
        // its object starts disabled.
        var landmine = customMineData.spawnPrefab.GetComponentInChildren<Landmine>(true);
        if (landmine == null) throw new InvalidOperationException("Landmine activation component missing");
        // Stops the mine's AudioSource from playing on its own when a copy spawns.
        if (landmine.mineAudio != null) landmine.mineAudio.playOnAwake = false;
        // Only trigger BoxColliders on the Landmine's own object are resized. X and Y are
        // multiplied and Z is left alone, so with the default 2 a 1×1×1 trigger becomes 2×2×1.
        foreach (var sensor in landmine.GetComponents<BoxCollider>()) if (sensor.isTrigger) { Vector3 s = sensor.size; sensor.size = new Vector3(s.x * groundSize.Value, s.y * groundSize.Value, s.z); }
        // Mixer groups are fixed and the prefab is registered with the network before the static
        // reference is published and the item goes into the shop.
        Utilities.FixMixerGroups(customMineData.spawnPrefab); NetworkPrefabs.RegisterNetworkPrefab(customMineData.spawnPrefab); customMinePrefab = customMineData.spawnPrefab;
        // The terminal node text shown for the shop entry. clearPreviousText makes the terminal
        // replace its screen rather than append.
        var shop = ScriptableObject.CreateInstance<TerminalNode>(); shop.clearPreviousText = true; shop.displayText = "An explosive land mine";
        // Registered with a price of 135 and no buy or info nodes of its own besides this one.
        Items.RegisterShopItem(customMineData, null, null, shop, 135);
        // Each PatchAll call applies only the patches declared on that one type.
        harmony.PatchAll(typeof(Patches.LandminePatch)); harmony.PatchAll(typeof(Patches.PlayerControllerBPatch));
        // ThrowRunner.Create has to come first, because every sound loader runs as a coroutine on
        // ThrowRunner.Instance. These loaders can still be running after Awake returns, so their
        // sounds may not be ready on the first frames. The remaining PatchAll calls apply one
        // patch class each.
        ThrowRunner.Create(); ThrowRunner.Instance.StartCoroutine(ScreamerAudio.Load()); ThrowRunner.Instance.StartCoroutine(AmbushAudio.Load()); ThrowRunner.Instance.StartCoroutine(CardThwomp.LoadSound()); ThrowRunner.Instance.StartCoroutine(CardAudio.Load()); ThrowRunner.Instance.StartCoroutine(ParrySystem.Load()); ThrowRunner.Instance.StartCoroutine(CoinEffects.Load()); ThrowRunner.Instance.StartCoroutine(TsundereMine.Load()); ThrowRunner.Instance.StartCoroutine(AbductionAudio.Load()); ThrowRunner.Instance.StartCoroutine(BeeMine.LoadAudio()); ThrowRunner.Instance.StartCoroutine(TpMine.LoadAudio()); ThrowRunner.Instance.StartCoroutine(RareScreamer.Load()); ThrowRunner.Instance.StartCoroutine(AnvilMine.LoadAudio()); ThrowRunner.Instance.StartCoroutine(Tp2Mine.Load()); harmony.PatchAll(typeof(Tp2Controls)); harmony.PatchAll(typeof(Patches.RescueProtection)); harmony.PatchAll(typeof(Patches.RescueDeathPermission)); harmony.PatchAll(typeof(CardEscapeControls)); harmony.PatchAll(typeof(AbductionMovement)); harmony.PatchAll(typeof(BeeControls)); harmony.PatchAll(typeof(ConfigLayout)); harmony.PatchAll(typeof(LeviathanMineControls));
        // Writes every entry bound above in one save, including new keys with their defaults.
        // Normal save-on-set behaviour is then restored.
        Config.Save();
        Config.SaveOnConfigSet = true;
        Logger.LogInfo($"{NAME} 0.1.4 loaded. Based on LootableLandmines by Ixvara; original MIT license retained.");
    }

    /// <summary>
    /// Binds one float in the "Anvil" section. The key picks a fixed description, and keys with no
    /// match get a generic one. Each key passed from Awake has its own case.
    /// </summary>
    private ConfigEntry<float> AnvilSetting(string key, float value, float min, float max) =>
        Config.Bind("Anvil", key, value, new ConfigDescription(key switch { "DelayMinSeconds" => "Host: minimum seconds before the cash register falls.", "DelayMaxSeconds" => "Host: maximum delay in seconds, at least DelayMinSeconds.", "FallHeight" => "Host: drop height (metres).", "FallDurationSeconds" => "Host: drop duration (seconds).", "SoundGain" => "Local: cash register sound gain.", _ => "Host: Anvil setting." }, new AcceptableValueRange<float>(min, max)));

    /// <summary>
    /// Binds one float in the "Screamer" section with the caller's description and range, adding no
    /// prefix.
    /// </summary>
    private ConfigEntry<float> ScreamerSetting(string key, float value, float min, float max, string description) =>
        Config.Bind("Screamer", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));

    /// <summary>
    /// Binds one float in the "Frisbee" section. Only SpinDegreesPerSecond is labelled a local
    /// visual setting; every other key gets the "Host: " prefix.
    /// </summary>
    private ConfigEntry<float> FloatSetting(string key, float value, float min, float max, string description)
    {
        description = (key is "SpinDegreesPerSecond" ? "Local visual: " : "Host: ") + description;
        return Config.Bind("Frisbee", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    }
}
