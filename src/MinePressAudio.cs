/*
 * Ensures a landmine has a press clip. A mine that already has one updates the cached clip.
 * Otherwise it gets the cached clip or the first one found among all loaded Landmine objects. If
 * none exists yet, a single warning is logged and later calls try again.
 */
using UnityEngine;

namespace LorsaLio;

internal static class MinePressAudio
{
    private static AudioClip nativePress;
    private static bool warned;

    internal static void Repair(Landmine mine)
    {
        if (mine == null) return;
        if (mine.minePress != null)
        {
            nativePress = mine.minePress;
            return;
        }
        if (nativePress == null)
        {
            foreach (Landmine native in Resources.FindObjectsOfTypeAll<Landmine>())
            {
                if (native != null && native.minePress != null)
                {
                    nativePress = native.minePress;
                    break;
                }
            }
        }
        if (nativePress != null)
        {
            mine.minePress = nativePress;
            return;
        }
        if (!warned)
        {
            warned = true;
            Plugin.Log.LogWarning("[MineAudio] Native pressure clip not available yet; will retry when a mine is pressed.");
        }
    }
}
