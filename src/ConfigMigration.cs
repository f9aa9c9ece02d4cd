using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace LorsaLio
{
    /// <summary>
    /// Renames this mod's retired config section and entry identifiers to their current names,
    /// keeping a one-time backup of the original file.
    /// </summary>
    internal static class ConfigMigration
    {
        /// <summary>
        /// Each pattern is anchored at a line start and, for entries, requires a following '=', so
        /// names inside descriptions or values are not renamed.
        /// </summary>
        internal static string RenameLegacy(string text)
        {
            // This only touches this standalone pack's retired identifiers. Unknown settings and
            // the description fields of renamed entries remain untouched.
            text = Regex.Replace(text, @"(?m)^\[Tp2\]\s*$", "[RescueLandMine]");
            text = Regex.Replace(text, @"(?m)^MicroLandmineWeight(?=\s*=)", "FakeLandMineWeight");
            text = Regex.Replace(text, @"(?m)^NukeLandMineWeight(?=\s*=)", "DemonCoreLandMineWeight");
            // Removes the whole retired entry, including its line break.
            text = Regex.Replace(text, @"(?m)^NukeExplosionVolumeMultiplier\s*=.*\r?\n?", "");
            return Regex.Replace(text, @"(?m)^TpMine2Weight(?=\s*=)", "RescueLandMineWeight");
        }

        internal static void Apply(ConfigFile config)
        {
            if (!File.Exists(config.ConfigFilePath)) return;

            string text = File.ReadAllText(config.ConfigFilePath);
            string migrated = RenameLegacy(text);
            if (migrated == text) return;

            string backup = config.ConfigFilePath + ".pre-migration.bak";
            if (!File.Exists(backup)) File.Copy(config.ConfigFilePath, backup);
            // An existing backup is never overwritten, so it always holds the file before the
            // first migration.
            File.WriteAllText(config.ConfigFilePath, migrated);
            config.Reload();
        }
    }
}
