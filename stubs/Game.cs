// Stand-in for the game's own classes, and Photon's PhotonNetwork: the fields that the plug-in reads,
// and plain bodies for the methods that it patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct UID {
    private readonly string value;
    private UID(string value) { this.value = value; }
    public static implicit operator string(UID uid) { return uid.value; }
    public static implicit operator UID(string value) { return new UID(value); }
}

public class Character : MonoBehaviour {
    public UID UID;
}

public class CharacterManager {
    public static readonly CharacterManager Instance = new CharacterManager();
    public Character WorldHostCharacter;
    public Character GetWorldHostCharacter() { return WorldHostCharacter; }
}

public static class EnvironmentConditions {
    public static double GameTime;
}

public static class PhotonNetwork {
    /// <summary>
    /// This is a settable field so tests can set it. In Photon PUN it is a read-only property that
    /// is true only inside a room when not master client.
    /// </summary>
    public static bool isNonMasterClientInRoom;
}

public class Item : Object {
    public enum Lit { Unlit, Lit }
    public int ItemID;
    public Lit LitStatus;
    public bool DisplayedOnBag, IsEquipped, IsPendingDestroy;
    public ItemContainer ParentContainer;
    public Character OwnerCharacter;
    public double RebuyLimitTime;
    public string PreviousOwnerUID;
    /// <summary>The game's own price and icon.</summary>
    public int Value;
    public Sprite ItemIcon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetBuyValue(Character player, Merchant merchant, bool ignoreRebuy) { return Value; }
}

public class Bag : Item { }

public class ItemContainer : MonoBehaviour {
    internal readonly List<Item> items = new List<Item>();
    public Bag RefBag;
    public List<Item> GetItemsFromID(int id) { return items.FindAll(i => i.ItemID == id); }
}

public class Dropable : MonoBehaviour { }

public class MerchantPouch : ItemContainer {
    public Merchant Merchant;
    private double m_nextRefreshTime;

    /// <summary>A due refresh empties the stock and sets the next one a week of game hours later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshInventory(Dropable dropTable) {
        if (EnvironmentConditions.GameTime < m_nextRefreshTime) return;
        items.Clear();
        m_nextRefreshTime = EnvironmentConditions.GameTime + 168;
    }
}

public class Merchant : MonoBehaviour {
    public UID HolderUID;
    public MerchantPouch MerchantPouch;

    // The game opens its shop window here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveConfirmStartShopping(bool confirmed, Character character) { }
}

public class ItemLanternVisual : MonoBehaviour {
    public Item m_item;
    public Light LanternLight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLinkedItem(Item item) { m_item = item; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light(bool lit, bool force) { if (LanternLight) LanternLight.enabled = lit; }
}

public class ResourcesPrefabManager {
    public static readonly ResourcesPrefabManager Instance = new ResourcesPrefabManager();
    public readonly Dictionary<int, Item> ItemPrefabs = new Dictionary<int, Item>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetItemIcon(Item item) { return item.ItemIcon; }

    public Item GetItemPrefab(int id) {
        Item prefab;
        return ItemPrefabs.TryGetValue(id, out prefab) ? prefab : null;
    }
}
