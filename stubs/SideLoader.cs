// Stand-in for the SideLoader library: the item drop and the visual clone that the plug-in uses.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SideLoader {
    public class SL_ItemDrop {
        public int DroppedItemID, MinQty, MaxQty;

        // Puts copies of the registered item prefab into the container on that transform.
        public void GenerateDrop(Transform container) {
            var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(DroppedItemID);
            var target = container.GetComponent<ItemContainer>();
            for (int n = new System.Random().Next(MinQty, MaxQty + 1); n > 0; n--) {
                var item = Object.Instantiate(prefab);
                item.ParentContainer = target;
                target.items.Add(item);
            }
        }
    }

    public static class CustomItemVisuals {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject CloneAndSetVisuals(Item item, GameObject visuals) { return Object.Instantiate(visuals); }
    }
}
