// Stand-in for DawnLib (namespace Dawn), a content-registration mod the plug-in calls: definitions are kept in
// memory and handed back; no moon carries Dawn information.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dawn
{
    public class NamespacedKey
    {
        public string Namespace;
        public string Key;

        public override string ToString()
        {
            return Namespace + ":" + Key;
        }
    }

    public class NamespacedKey<T> : NamespacedKey
    {
        public static NamespacedKey<T> From(string @namespace, string key)
        {
            return new NamespacedKey<T> { Namespace = @namespace, Key = key };
        }
    }

    public class DawnItemInfo
    {
        public NamespacedKey<DawnItemInfo> Key;
        public Item Item;
    }

    public class DawnUnlockableItemInfo
    {
        public NamespacedKey<DawnUnlockableItemInfo> Key;
        public UnlockableItem UnlockableItem;
    }

    public class ItemInfoBuilder
    {
    }

    public class UnlockableInfoBuilder
    {
    }

    public static class DawnLib
    {
        public static readonly List<DawnItemInfo> Items = new List<DawnItemInfo>();
        public static readonly List<DawnUnlockableItemInfo> Unlockables = new List<DawnUnlockableItemInfo>();
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();

        public static DawnItemInfo DefineItem(NamespacedKey<DawnItemInfo> key, Item item, Action<ItemInfoBuilder> callback)
        {
            callback?.Invoke(new ItemInfoBuilder());
            var info = new DawnItemInfo { Key = key, Item = item };
            Items.Add(info);
            return info;
        }

        public static DawnUnlockableItemInfo DefineUnlockable(NamespacedKey<DawnUnlockableItemInfo> key, UnlockableItem unlockable, Action<UnlockableInfoBuilder> callback)
        {
            callback?.Invoke(new UnlockableInfoBuilder());
            var info = new DawnUnlockableItemInfo { Key = key, UnlockableItem = unlockable };
            Unlockables.Add(info);
            return info;
        }

        public static void FixMixerGroups(GameObject prefab)
        {
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab != null && !NetworkPrefabs.Contains(prefab))
            {
                NetworkPrefabs.Add(prefab);
            }
        }
    }

    public abstract class TerminalPurchaseResult
    {
        public class HiddenPurchaseResult : TerminalPurchaseResult
        {
        }
    }

    public interface ITerminalPurchasePredicate
    {
        TerminalPurchaseResult CanPurchase();
    }

    public class DawnPurchaseInfo
    {
        public ITerminalPurchasePredicate PurchasePredicate;
    }

    public class DawnMoonInfo
    {
        public DawnPurchaseInfo DawnPurchaseInfo;
    }

    public static class SelectableLevelExtensions
    {
        // No moon is registered through Dawn here.
        public static DawnMoonInfo GetDawnInfo(this SelectableLevel level)
        {
            return null;
        }
    }
}
