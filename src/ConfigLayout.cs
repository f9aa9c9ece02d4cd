using System;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace LorsaLio
{
    /// <summary>
    /// Formats only this pack's configuration file. The stable edition normalizes an existing saved
    /// file to the curated stable template, keeping a one-time backup of the original. Every later
    /// save of this pack's configuration restores the template layout with the current values.
    /// Failures are only logged; the game's Save is never cancelled.
    /// </summary>
    [HarmonyPatch(typeof(ConfigFile), "Save")]
    internal static class ConfigLayout
    {
        /// <summary>
        /// Does nothing when no saved file exists yet; writes only when the arranged text differs,
        /// so an already normalized file is left untouched.
        /// </summary>
        internal static void PrepareStable(ConfigFile config)
        {
            if (!File.Exists(config.ConfigFilePath)) return;

            string template = File.ReadAllText(Path.Combine(ResourcePack.Directory, "config", "galrorex.landmines.stable.cfg"));
            string saved = File.ReadAllText(config.ConfigFilePath);
            // Unknown entries and sections are dropped here, which is why the original is copied
            // to a backup first.
            string normalized = ConfigFormatting.Arrange(template, saved, retainExtraSettings: false);
            if (saved == normalized) return;

            string backup = config.ConfigFilePath + ".before-stable-profile.bak";
            // An existing backup is kept, so it always holds the file as it was before the first
            // normalization.
            if (!File.Exists(backup)) File.Copy(config.ConfigFilePath, backup);
            File.WriteAllText(config.ConfigFilePath, normalized, new UTF8Encoding(false));
            // Reloads so the in-memory entries match the rewritten file.
            config.Reload();
        }

        [HarmonyPostfix]
        private static void Saved(ConfigFile __instance)
        {
            // The patch applies to every ConfigFile, so other plugins' files are skipped.
            if (Plugin.Instance == null || __instance != Plugin.Instance.Config) return;
            try
            {
                string layout = Plugin.IsTestBuild ? "galrorex.landmines.cfg" : "galrorex.landmines.stable.cfg";
                string template = File.ReadAllText(Path.Combine(ResourcePack.Directory, "config", layout));
                string saved = File.ReadAllText(__instance.ConfigFilePath);
                // Only the test build keeps entries the template does not list.
                string arranged = ConfigFormatting.Arrange(template, saved, Plugin.IsTestBuild);
                if (saved != arranged)
                    File.WriteAllText(__instance.ConfigFilePath, arranged, new UTF8Encoding(false));
            }
            catch (Exception ex) { Plugin.Log?.LogError("[Config] Cannot restore configuration layout: " + ex); }
        }
    }
}
