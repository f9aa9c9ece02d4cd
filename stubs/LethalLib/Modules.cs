// Stand-in for LethalLib (LethalLib.Modules): records the network prefabs and shop items a plug-in registers.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static partial class NetworkPrefabs
    {
        /// <summary>Stand-in only: prefabs registered so far, in order.</summary>
        public static readonly List<GameObject> Registered = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab != null && !Registered.Contains(prefab)) Registered.Add(prefab);
        }
    }

    public static partial class Items
    {
        /// <summary>Stand-in only: one registered shop item.</summary>
        public partial class ShopItem
        {
            public Item Item;
            public TerminalNode BuyNode1, BuyNode2, ItemInfo;
            public int Price;
        }

        /// <summary>Stand-in only: shop items registered so far, in order.</summary>
        public static readonly List<ShopItem> ShopItems = new List<ShopItem>();

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            ShopItems.Add(new ShopItem { Item = shopItem, BuyNode1 = buyNode1, BuyNode2 = buyNode2, ItemInfo = itemInfo, Price = price });
        }
    }

    public static partial class Utilities
    {
        /// <summary>Stand-in only: prefabs passed to FixMixerGroups (there are no game mixers to fix).</summary>
        public static readonly List<GameObject> FixedMixerGroups = new List<GameObject>();

        public static void FixMixerGroups(GameObject prefab) => FixedMixerGroups.Add(prefab);
    }
}
