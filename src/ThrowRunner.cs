/*
 * Keeps one hidden, persistent MonoBehaviour that drives the mod's per-frame work and hosts
 * coroutines started by ThrowNetwork. Once per second it reapplies the Harmony patches if the
 * landmine Start method no longer has a patch owned by its id. It then ticks or registers each
 * subsystem every frame.
 */
using HarmonyLib; using LorsaLio.Behaviours; using LorsaLio.Patches; using UnityEngine;
namespace LorsaLio { internal sealed class ThrowRunner : MonoBehaviour { internal static ThrowRunner Instance; private static readonly System.Reflection.MethodInfo MineStart=AccessTools.Method(typeof(Landmine),"Start"); private float nextCheck;
 /// <summary>
 /// Builds the host only once. HideAndDontSave and DontDestroyOnLoad keep it alive across scene
 /// loads.
 /// </summary>
 internal static void Create(){if(Instance!=null)return;GameObject host=new GameObject("LorsaLio.ThrowController"){hideFlags=HideFlags.HideAndDontSave};Object.DontDestroyOnLoad(host);Instance=host.AddComponent<ThrowRunner>();Plugin.Log.LogInfo("[Lifecycle] Persistent throw controller created.");}
 /// <summary>
 /// When the patch is missing, everything under that Harmony id is unpatched before the listed
 /// classes are patched again, so partial leftovers don't stack with the fresh patches.
 /// </summary>
 private void Update(){if(Time.realtimeSinceStartup>=nextCheck){nextCheck=Time.realtimeSinceStartup+1f;HarmonyLib.Patches info=Harmony.GetPatchInfo(MineStart);if(info==null||!info.Owners.Contains("galrorex.landmines")){Harmony harmony=new Harmony("galrorex.landmines");harmony.UnpatchAll(harmony.Id);harmony.PatchAll(typeof(LandminePatch));harmony.PatchAll(typeof(PlayerControllerBPatch));harmony.PatchAll(typeof(Tp2Controls));harmony.PatchAll(typeof(RescueProtection));harmony.PatchAll(typeof(RescueDeathPermission));harmony.PatchAll(typeof(CardEscapeControls));harmony.PatchAll(typeof(AbductionMovement));harmony.PatchAll(typeof(BeeControls));harmony.PatchAll(typeof(ConfigLayout));harmony.PatchAll(typeof(LeviathanMineControls));Plugin.Log.LogWarning("[Lifecycle] Mine replacement patches were missing; restored.");}}TsundereMine.Tick();BriviniaExtras.Tick();CoinSystem.Tick();ParrySystem.Tick();ThrowNetwork.EnsureRegistered();MineVariants.EnsureRegistered();TpMine.EnsureRegistered();RareScreamer.EnsureRegistered();AnvilMine.EnsureRegistered();MimicMine.EnsureRegistered();BloomMine.EnsureRegistered();OutdoorPuma.EnsureRegistered();Tp2Mine.EnsureRegistered();AbductionMine.EnsureRegistered();TerminalFirework.Tick();MineDiagnostics.Tick();EnemyMineEffects.Tick();DemonCoreMine.Tick();BeeMine.Tick();CardMine.Tick();AmbushMine.Tick();CheatHud.Tick();}
 /// <summary>
 /// Runs after every Update of the frame, for cleanup and late ticks.
 /// </summary>
 private void LateUpdate(){DisarmHold.Cleanup();BeeMine.LateTick();}} }
