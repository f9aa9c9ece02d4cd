/*
 * Checks plugin startup. Awake must register the mine item, its network prefab and a shop entry at
 * 135, apply every Harmony patch class, create the throw runner, and save a config whose sections
 * and keys match the shipped stable template. A second test moves the resource pack away and
 * expects startup to stop before the loaded line is logged.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using LorsaLio;
using UnityEngine;
using Xunit;

namespace LorsaLio.Tests;

public class LoadTests
{
    [Fact]
    public void AwakeRegistersTheItemPatchesAndStableConfig()
    {
        Game.NewRound();
        Item item = Game.Plugin.customMineData;
        Assert.Equal("LandMine", item.itemName);
        Assert.Contains(NetworkPrefabs.Registered, prefab => prefab == Plugin.customMinePrefab);
        Assert.Contains(Items.ShopItems, shop => shop.Item == item && shop.Price == 135);
        // Collects the declaring type of every patch method owned by the plugin's Harmony id, one
        // entry per class.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == "galrorex.landmines").Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        // A patch class is a type with HarmonyPatch on itself, or with a HarmonyPatch method that
        // is not a reverse patch; reverse patches are left out because they are not listed among
        // the applied patches.
        System.Type[] patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0
            || t.GetMethods(AccessTools.all).Any(m => m.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0 && m.GetCustomAttributes(typeof(HarmonyReversePatch), false).Length == 0)).ToArray();
        // Adding or removing a patch class changes this count of ten and fails the test.
        Assert.Equal(10, patchClasses.Length);
        Assert.All(patchClasses, patchClass => Assert.Contains(patchClass, applied));
        Assert.NotNull(ThrowRunner.Instance);
        string saved = File.ReadAllText(Game.Plugin.Config.ConfigFilePath);
        string template = File.ReadAllText(Path.Combine(ResourcePack.Directory, "config", "galrorex.landmines.stable.cfg"));
        // Only section headers and key names are compared, so saved values and comment text may
        // differ from the template.
        Assert.Equal(Sections(template), Sections(saved));
    }

    [Fact]
    public void AwakeStopsWithoutTheResourcePack()
    {
        Game.NewRound();
        // The resource pack is looked for beside the plugin assembly, so moving this file
        // simulates its absence.
        string pack = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "LorsaLio.resources");
        Plugin first = Plugin.Instance;
        File.Move(pack, pack + ".away");
        try
        {
            GameObject manager = new GameObject("Second loader");
            // Startup may either throw FileNotFoundException or log the missing-pack message;
            // either result passes.
            var error = Record.Exception(() => manager.AddComponent<Plugin>());
            Assert.True(error is FileNotFoundException || LogHistory.Lines.Any(l => l.Contains("LorsaLio.resources must be next to the mod DLL.")),
                error?.ToString() ?? string.Join("\n", LogHistory.Lines));
            Assert.False(LogHistory.Lines.Any(l => l.Contains("0.1.4 loaded")));
        }
        finally
        {
            // Restoring Instance and the pack file keeps later tests running with the first plugin
            // and its resources.
            Plugin.Instance = first;
            File.Move(pack + ".away", pack);
        }
    }

    /// <summary>
    /// Keeps lines starting with "[" or containing " = " and takes the trimmed text before the
    /// first '='; for example "Price = 135" becomes "Price" and "[Shop]" stays "[Shop]".
    /// </summary>
    private static string[] Sections(string text) => text.Split('\n').Where(l => l.StartsWith("[") || l.Contains(" = ")).Select(l => l.Split('=')[0].Trim()).ToArray();
}
