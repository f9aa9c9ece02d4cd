// The start: does the loader's part (BepInEx paths, a GameObject that gets the Plugin component) and the
// game's part (a hosted round with one player on a floor), spawns one mine near the player and walks the
// player onto it and off it.
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using LorsaLio;
using Unity.Netcode;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Paths.SetRoot(Path.Combine(Path.GetTempPath(), "LorsaLio.Example", "BepInEx"));
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Engine.Step(5);
    }
}
