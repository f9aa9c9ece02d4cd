/*
 * Extracts the zip LorsaLio.resources from beside the mod DLL into a BepInEx cache folder named
 * after the archive's SHA-256, and exposes that folder as Directory for the asset loaders. A
 * changed archive gets a new folder. Inside a folder, files are rewritten only when their bytes
 * differ. This must run before any loader reads Directory.
 */
using BepInEx;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace LorsaLio
{
    internal static class ResourcePack
    {
        internal static string Directory { get; private set; }

        internal static void Initialize()
        {
            string dll = Assembly.GetExecutingAssembly().Location;
            string package = Path.Combine(Path.GetDirectoryName(dll), "LorsaLio.resources");
            // Throws instead of continuing, so startup fails without a resource folder.
            if (!File.Exists(package)) throw new FileNotFoundException("LorsaLio.resources must be next to the mod DLL.", package);
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(package)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            Directory = Path.Combine(Paths.CachePath, "LorsaLio", hash);
            System.IO.Directory.CreateDirectory(Directory);

            using (FileStream stream = File.OpenRead(package))
            using (ZipArchive archive = new(stream, ZipArchiveMode.Read))
            using (SHA256 sha = SHA256.Create())
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string output = Path.GetFullPath(Path.Combine(Directory, entry.FullName));
                    // Throws for an entry that resolves outside the folder, such as "../x".
                    // Appending the separator stops a sibling folder with the same prefix from
                    // passing the check.
                    if (!output.StartsWith(Path.GetFullPath(Directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid resource path: " + entry.FullName);
                    // An empty Name marks a directory entry, which has no data to write.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    byte[] bytes;
                    using (Stream input = entry.Open()) using (MemoryStream copy = new()) { input.CopyTo(copy); bytes = copy.ToArray(); }
                    bool same = false;
                    if (File.Exists(output))
                        using (FileStream existing = File.OpenRead(output)) same = BitConverter.ToString(sha.ComputeHash(existing)) == BitConverter.ToString(sha.ComputeHash(bytes));
                    if (!same) { System.IO.Directory.CreateDirectory(Path.GetDirectoryName(output)); File.WriteAllBytes(output, bytes); }
                }
            }
            Plugin.Log.LogInfo("[Resources] Resource pack ready.");
        }
    }
}
