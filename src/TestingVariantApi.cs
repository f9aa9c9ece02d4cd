/*
 * Lists mine variant names and lets a caller read or set the variant of a CustomMine on a given
 * object. Reading returns -1, and writes are ignored, when there is no mine, the mine is exploding
 * or has a request pending, or the index is out of range.
 */
using LorsaLio.Behaviours;
using UnityEngine;

namespace LorsaLio;

public static class TestingVariantApi
{
    public static int Count => MineVariants.Names.Length;
    public static int GetVariant(GameObject root)
    {
        var mine = root != null ? root.GetComponent<CustomMine>() : null;
        return mine != null && !mine.IsExploding && !mine.RequestPending ? mine.Variant : -1;
    }
    public static string Name(int index) => index >= 0 && index < Count ? MineVariants.Names[index] : "Unknown";
    public static void Apply(GameObject root, int variant)
    {
        var mine = root != null ? root.GetComponent<CustomMine>() : null;
        if (mine != null && variant >= 0 && variant < Count && !mine.IsExploding && !mine.RequestPending) mine.SetTestingVariant((byte)variant);
    }
}
