// Stand-in for REPOLib, the item registration library: Items keeps the registered items and
// spawns a copy of a registered item's prefab.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        static readonly List<Item> registered = new List<Item>();
        static readonly Dictionary<Item, GameObject> prefabs = new Dictionary<Item, GameObject>();
        public static IReadOnlyList<Item> RegisteredItems => registered;

        public static void RegisterItem(ItemAttributes attributes)
        {
            var item = attributes.item;
            if (item == null || prefabs.ContainsKey(item)) return;
            registered.Add(item);
            prefabs[item] = attributes.gameObject;
        }

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            if (item == null || !prefabs.TryGetValue(item, out var prefab) || prefab == null) return null;
            return Object.Instantiate(prefab, position, rotation);
        }

        /// <summary>Forgets every registered item (a new game run).</summary>
        public static void Clear() { registered.Clear(); prefabs.Clear(); }
    }
}
