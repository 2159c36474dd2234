// Stand-in for GorillaNetworking.CosmeticsController: the item catalogue, the player's currency, the worn set and putting it on the local body.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GorillaNetworking
{
    public class CosmeticsController : MonoBehaviour
    {
        public enum CosmeticCategory { None, Hat, Badge, Face, Shirt, Holdable }

        public class CosmeticItem
        {
            public string itemName, displayName, overrideDisplayName;
            public CosmeticCategory itemCategory;
            public int cost;
            public bool isNullItem;
        }

        // One slot per category; an empty slot holds the null item.
        public class CosmeticSet
        {
            public CosmeticItem[] items;

            public CosmeticSet()
            {
                items = new CosmeticItem[Enum.GetValues(typeof(CosmeticCategory)).Length];
                for (int i = 0; i < items.Length; i++) items[i] = nullItem;
            }

            public CosmeticSet(CosmeticSet other) { items = (CosmeticItem[])other.items.Clone(); }
        }

        public static readonly CosmeticItem nullItem = new CosmeticItem { itemName = "null", displayName = "NOTHING", isNullItem = true };
        public static CosmeticsController instance;

        public List<CosmeticItem> allCosmetics = new List<CosmeticItem>();
        public int currencyBalance;
        public CosmeticSet currentWornSet = new CosmeticSet();

        void Awake() { instance = this; }

        public CosmeticItem GetItemFromDict(string itemID) => allCosmetics.Find(c => c.itemName == itemID);

        // Trying on an item already in its slot takes it off; otherwise it replaces what the slot held.
        public void ApplyCosmeticItemToSet(CosmeticSet set, CosmeticItem newItem, bool isLeftHand, bool applyToPlayerPrefs)
        {
            int slot = (int)newItem.itemCategory;
            set.items[slot] = set.items[slot].itemName == newItem.itemName ? nullItem : newItem;
        }

        // The local body takes on the worn set, and shows exactly the cosmetic objects in it.
        public void UpdateWornCosmetics(bool sync)
        {
            var rig = GorillaTagger.Instance.offlineVRRig;
            rig.cosmeticSet = new CosmeticSet(currentWornSet);
            foreach (var go in rig.cosmetics) go.SetActive(Array.Exists(currentWornSet.items, i => i.itemName == go.name));
        }
    }
}
