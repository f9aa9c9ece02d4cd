/*
 * Each test reloads the plug-in's own config file the way the plug-in does at start, then inspects
 * the saved text, the bound values and the backup files left beside it. The constructor starts a
 * round and snapshots the live file. Load writes a given text and runs, in order,
 * ConfigMigration.Apply, ConfigLayout.PrepareStable and a Save. It returns the final text and
 * keeps the text as it stood after migration alone in migrated. Dispose writes the snapshot back,
 * reloads it into the bound entries and deletes every .bak, so each test starts from the same file
 * with no backups.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LorsaLio;
using Xunit;

namespace LorsaLio.Tests;

/// <summary>Old .cfg files loaded the way Plugin.Awake loads them; the live file is put back afterwards.</summary>
public class ConfigTests : IDisposable
{
    /// <summary>
    /// Shared with Plugin.Config, so writes here change the live settings the rest of the tests
    /// read.
    /// </summary>
    private readonly ConfigFile config;
    private readonly string path, original;
    /// <summary>
    /// The file text between migration and layout, so a test can check that old names are gone
    /// before the layout step rewrites the file.
    /// </summary>
    private string migrated;

    public ConfigTests()
    {
        Game.NewRound();
        config = Game.Plugin.Config;
        path = config.ConfigFilePath;
        // Saving first makes the snapshot hold every bound entry as the file would be written, so
        // restoring it in Dispose round-trips cleanly.
        config.Save();
        original = File.ReadAllText(path);
    }

    public void Dispose()
    {
        File.WriteAllText(path, original);
        // Reload after the rewrite, or the in-memory entries would keep the values the test
        // loaded.
        config.Reload();
        // The backup assertions count *.bak files with Single and Empty, so leftovers from one
        // test would fail the next.
        foreach (string bak in Directory.GetFiles(Path.GetDirectoryName(path), "*.bak")) File.Delete(bak);
    }

    /// <summary>Writes the file and runs Awake's steps on it: migration, stable layout, the final Save.</summary>
    private string Load(string text)
    {
        File.WriteAllText(path, text);
        ConfigMigration.Apply(config);
        migrated = File.ReadAllText(path);
        ConfigLayout.PrepareStable(config);
        config.Save();
        return File.ReadAllText(path);
    }

    /// <summary>
    /// Keeps section headers and key lines in file order and reduces each to its name:
    /// "NormalLandMineWeight = 20" gives "NormalLandMineWeight", "[Variants]" stays "[Variants]".
    /// Comparing these arrays checks both which keys exist and their order.
    /// </summary>
    private static string[] Keys(string text) =>
        text.Split('\n').Where(l => l.StartsWith("[") || l.Contains(" = ")).Select(l => l.Split('=')[0].Trim()).ToArray();

    private string Template => File.ReadAllText(Path.Combine(ResourcePack.Directory, "config", "galrorex.landmines.stable.cfg"));

    [Fact]
    public void LegacyNamesAreRenamedKeepingValues()
    {
        // Legacy weights land on VariantWeights indices 0, 3 and 9, and the Tp2 voice gain keeps
        // 2.5 through the section rename.
        const string legacy = "[DemonCore]\nNukeExplosionVolumeMultiplier = 3\n[Tp2]\nVoiceGain = 2.5\n[Variants]\n" +
            "MicroLandmineWeight = 7\nNukeLandMineWeight = 4\nTpMine2Weight = 9\n";
        string saved = Load(legacy);
        Assert.Equal(new[] { 7f, 4f, 9f }, new[] { Plugin.VariantWeights[0].Value, Plugin.VariantWeights[3].Value, Plugin.VariantWeights[9].Value });
        Assert.Equal(2.5f, Plugin.Tp2VoiceGain.Value);
        foreach (string line in new[] { "FakeLandMineWeight = 7", "DemonCoreLandMineWeight = 4", "RescueLandMineWeight = 9", "[RescueLandMine]" })
            Assert.Contains(line, saved);
        // Checked in both the migrated and final text, so an old name must not survive either
        // step.
        foreach (string gone in new[] { "Nuke", "Micro", "TpMine2", "[Tp2]" }) Assert.DoesNotContain(gone, saved + migrated);
        // The backup holds the exact pre-migration text, and only one such backup is made.
        Assert.Equal(legacy, File.ReadAllText(path + ".pre-migration.bak"));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "*.pre-migration.bak"));
    }

    [Fact]
    public void NamesOnlyInCommentsOrValuesAreNotMigrated()
    {
        // Old names appear only in comment lines, as a value, or after a leading space before the
        // header, so nothing matches, no backup is written and the text is left as it was.
        File.WriteAllText(path, "## MicroLandmineWeight = 1\n[Variants]\n# TpMine2Weight = 3\nNote = NukeLandMineWeight\n [Tp2]\n");
        ConfigMigration.Apply(config);
        Assert.False(File.Exists(path + ".pre-migration.bak"));
        Assert.Contains("Note = NukeLandMineWeight\n [Tp2]", File.ReadAllText(path));
    }

    [Fact]
    public void ShuffledFileTakesTheStableLayoutAndSaveKeepsIt()
    {
        // Mixes a known value, an unknown key in a known section and an unknown section, in an
        // order unlike the template.
        const string shuffled = "[Abduction]\nSoundGain = 0.5\n[Variants]\nBogus = 1\nAmbushLandMineWeight = 2\nNormalLandMineWeight = 20\n[Unknown]\nFoo = 1\n";
        string saved = Load(shuffled);
        // Equal key lists mean the layout matches the template exactly, with keys missing from the
        // template dropped.
        Assert.Equal(Keys(Template), Keys(saved));
        Assert.Contains("NormalLandMineWeight = 20\n", saved);
        Assert.Equal(0.5f, Plugin.AbductionSoundGain.Value);
        Assert.Equal(shuffled, File.ReadAllText(path + ".before-stable-profile.bak"));
        // Only the layout backup exists, since no legacy name triggered migration.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "*.bak"));

        // Setting a value saves the file; the key order must still match the template afterwards.
        Plugin.VariantWeights[1].Value = 30f;
        saved = File.ReadAllText(path);
        Assert.Equal(Keys(Template), Keys(saved));
        Assert.Contains("NormalLandMineWeight = 30\n", saved);
    }

    [Fact]
    public void NormalisedFileIsLeftWithoutBackup()
    {
        // The snapshot is already in stable form, so loading it changes nothing and makes no
        // backup.
        Load(original);
        Assert.Equal(original, File.ReadAllText(path));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path), "*.bak"));
    }

    [Theory]
    [InlineData("[Tp2]\nVoiceGain = 2\n", "[Tp2]\nVoiceGain = 3\n", ".pre-migration.bak")]
    [InlineData("[Variants]\nBogus = 1\n", "[Variants]\nBogus = 2\n", ".before-stable-profile.bak")]
    public void FirstBackupIsNeverOverwritten(string first, string second, string backup)
    {
        Load(first);
        Load(second);
        // The second Load differs from the first, yet the backup still holds the first text.
        Assert.Equal(first, File.ReadAllText(path + backup));
    }

    [Fact]
    public void OtherConfigFilesKeepTheirOwnLayout()
    {
        // A separate file that shares a section name with the plug-in's config must keep its own
        // key after Save.
        var other = new ConfigFile(Path.Combine(Game.Root, "other.cfg"), false);
        other.Bind("Variants", "Zed", 1);
        other.Save();
        Assert.Contains("Zed = 1", File.ReadAllText(other.ConfigFilePath));
    }
}
