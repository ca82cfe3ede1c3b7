/*
 * Tests the WispLantern plug-in with xUnit against the stubbed game and engine. The static
 * constructor runs once: it points the config at a fresh temporary folder, registers the three
 * wisp prefabs and starts the plug-in. Each test then builds its own lanterns, holders and
 * merchants with the helpers below. Frames run only when a test calls Engine.RunFrame, always with
 * 0.1 s, so 180 frames mean 18 s of game time. The prefab table, Camera.main, PhotonNetwork, the
 * world host, game time and the config file are all static and shared, so parallel runs are turned
 * off, and tests that change this state put it back in finally blocks.
 */
using HarmonyLib;
using SideLoader;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WispLanternTests {
    /// <summary>
    /// Plain is a stock item id. It is not one of the three wisp ids, so tests use it as the
    /// control whose price, icon and visuals the plug-in must leave alone.
    /// </summary>
    private const int Blue = WispLantern.BlueId, White = WispLantern.WhiteId, Prism = WispLantern.PrismId, Plain = 5100000;
    /// <summary>
    /// These are the two holder UIDs that the tests treat as general stores: Berg's needs only the
    /// scene, while New Sirocco's also needs a parent object named GeneralMerchant_Dialogue.
    /// </summary>
    private const string Berg = "FU5328pcz025ME9tVRYP7g", Sirocco = "9AIXwwQGCkuX3T0ZOCSbfQ";
    private static readonly int[] Ids = { Blue, White, Prism };
    // The loader starts the plug-in once per process (its icon table is static), and SideLoader
    // registers the items.
    private static readonly WispLantern Plugin;

    static WispLanternTests() {
        // ConfigFile reads an existing file when it is built. A fresh folder for each process
        // therefore keeps seeded-stock keys from an earlier run out of this one; otherwise those
        // keys would stop first-visit stocking.
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "WispLanternTests" + System.Guid.NewGuid());
        foreach (var id in Ids) ResourcesPrefabManager.Instance.ItemPrefabs[id] = new Item { ItemID = id, Value = 300 };
        Plugin = new GameObject("BepInEx_Manager").AddComponent<WispLantern>();
    }

    /// <summary>
    /// This builds the item directly instead of instantiating the prefab. It keeps the same id and
    /// base price 300, and it is lit so the wisp shows from the first frame.
    /// </summary>
    private static Item NewItem(int id) { return new Item { ItemID = id, Value = 300, LitStatus = Item.Lit.Lit }; }

    /// <summary>
    /// Only x is set, so the expected wisp positions are simple offsets from it. For example,
    /// holder x 1 gives wisp x 1.4.
    /// </summary>
    private static Character Holder(float x, string uid = "player") {
        var holder = new GameObject("Player").AddComponent<Character>();
        holder.transform.position = new Vector3(x, 0, 0);
        holder.UID = uid;
        return holder;
    }

    /// <summary>
    /// The light and the stock model are children of the visual, so a search of the visual's
    /// children finds the renderer that linking a wisp must hide.
    /// </summary>
    private static ItemLanternVisual Lantern(out Renderer stock) {
        var visual = new GameObject("Lantern").AddComponent<ItemLanternVisual>();
        visual.LanternLight = new GameObject("Light").AddComponent<Light>();
        visual.LanternLight.transform.SetParent(visual.transform, false);
        stock = new GameObject("Model").AddComponent<MeshRenderer>();
        stock.transform.SetParent(visual.transform, false);
        return visual;
    }

    /// <summary>
    /// The wisp object is a private field of WispFloat, so it is read by reflection.
    /// </summary>
    private static GameObject Wisp(ItemLanternVisual visual) {
        return (GameObject)typeof(WispFloat).GetField("wisp", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(visual.GetComponent<WispFloat>());
    }

    /// <summary>
    /// The default object name is deliberately not GeneralMerchant_Dialogue, so only the scene and
    /// the holder decide whether a shop is a general store.
    /// </summary>
    private static Merchant Shop(string scene, string holder, string objectName = "Merchant") {
        var merchant = new GameObject(objectName) { scene = new UnityEngine.SceneManagement.Scene { name = scene } }
            .AddComponent<Merchant>();
        merchant.HolderUID = holder;
        merchant.MerchantPouch = merchant.gameObject.AddComponent<MerchantPouch>();
        merchant.MerchantPouch.Merchant = merchant;
        return merchant;
    }

    /// <summary>
    /// Each call uses a new holder with uid "player", which owns no rebuy, so the result is the
    /// plain buy price of a blue wisp: 1500 at a general store, 300 elsewhere.
    /// </summary>
    private static int Price(Merchant merchant) { return NewItem(Blue).GetBuyValue(Holder(0), merchant, false); }

    /// <summary>
    /// Sell only flags items, and the stub pouch never removes them, so flagged items are left out
    /// of the count.
    /// </summary>
    private static int Stock(Merchant merchant, int id) {
        return merchant.MerchantPouch.GetItemsFromID(id).Count(i => !i.IsPendingDestroy);
    }

    private static void Sell(Merchant merchant, int id) {
        foreach (var item in merchant.MerchantPouch.GetItemsFromID(id)) item.IsPendingDestroy = true;
    }

    [Fact]
    public void StartLoadsModelAndIconsAndAppliesPatches() {
        Assert.True(Plugin);
        // The model loads as four parts, with groups 0 to 3 in order; the tip test below reads
        // part 3.
        Assert.Equal(new[] { 0, 1, 2, 3 }, WispLantern.Parts.Select(p => p.Group));
        foreach (var id in Ids)
            Assert.Equal(64, ResourcesPrefabManager.Instance.GetItemIcon(new Item { ItemID = id }).rect.width);
        // Eight methods must carry a patch owned by the plug-in's GUID, and no other owner is
        // counted.
        Assert.Equal(8, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("ralnelin.wisplantern")));
    }

    [Fact]
    public void OnlyWispVisualClonesAreRenamed() {
        var source = new GameObject("Visuals");
        // Only the clone of a wisp item is renamed to "<id>_WispLantern_v". A plain item's clone
        // keeps the stub's "(Clone)" name, and the source is never renamed.
        Assert.Equal("-847511_WispLantern_v", CustomItemVisuals.CloneAndSetVisuals(NewItem(Blue), source).name);
        Assert.Equal("Visuals(Clone)", CustomItemVisuals.CloneAndSetVisuals(NewItem(Plain), source).name);
        Assert.Equal("Visuals", source.name);
    }

    [Fact]
    public void LinkingHidesTheLanternAndRelinkingAPlainItemRestoresIt() {
        var visual = Lantern(out var stock);
        var light = visual.LanternLight;
        // These starting values let the test check that relinking restores them: y 0.3 moves while
        // the wisp is active, and green 0.5 must return.
        light.transform.localPosition = new Vector3(0, .3f, 0);
        light.color = new Color(1, .5f, 0);
        visual.SetLinkedItem(NewItem(Blue));
        Assert.True(visual.GetComponent<WispFloat>());
        Assert.True(stock.forceRenderingOff);
        Engine.RunFrame(.1f);
        Assert.NotEqual(.3f, light.transform.localPosition.y);
        visual.SetLinkedItem(NewItem(Plain));
        Assert.False(stock.forceRenderingOff);
        Assert.Equal(.3f, light.transform.localPosition.y);
        Assert.Equal(.5f, light.color.g);
    }

    [Fact]
    public void UpdateRebindsAfterTheItemChangedByAnotherPath() {
        var visual = Lantern(out var stock);
        // Setting m_item directly bypasses SetLinkedItem, so only the per-frame Update can notice
        // the new item and bind or unbind the wisp.
        visual.m_item = NewItem(White);
        Engine.RunFrame(.1f);
        Assert.True(stock.forceRenderingOff);
        visual.m_item = NewItem(Blue);
        Engine.RunFrame(.1f);
        // Blue differs from white in its blue channel, which reaches 0.965 after one frame.
        Assert.Equal(.965f, visual.LanternLight.color.b, 3);
        visual.m_item = NewItem(Plain);
        Engine.RunFrame(.1f);
        Assert.False(stock.forceRenderingOff);
    }

    [Fact]
    public void LightOffHidesTheWispUntilALitFrame() {
        var visual = Lantern(out _);
        var item = NewItem(Blue);
        visual.SetLinkedItem(item);
        Engine.RunFrame(.1f);
        var wisp = Wisp(visual);
        Assert.True(wisp.activeSelf);
        // Both steps are needed. Light(false) hides the wisp at once, and because the item is
        // unlit, the next frame must keep it hidden rather than show it again.
        item.LitStatus = Item.Lit.Unlit;
        visual.Light(false, false);
        Assert.False(wisp.activeSelf);
        Engine.RunFrame(.1f);
        Assert.False(wisp.activeSelf);
        item.LitStatus = Item.Lit.Lit;
        Engine.RunFrame(.1f);
        Assert.True(wisp.activeSelf);
    }

    [Fact]
    public void WispFloatsBesideTheHoldersHeadInItsColour() {
        Camera.main = new GameObject("Camera").AddComponent<Camera>();
        // The camera looks along +x. The expected offsets are 0.4 along x and 0.18 along z, and
        // the halo must face +x.
        Camera.main.transform.rotation = Quaternion.LookRotation(new Vector3(1, 0, 0), Vector3.up);
        var holder = Holder(1);
        var lanterns = Ids.Select(id => {
            var item = NewItem(id);
            item.IsEquipped = true;
            item.OwnerCharacter = holder;
            var visual = Lantern(out _);
            visual.SetLinkedItem(item);
            return visual;
        }).ToArray();
        // Running 180 frames at 0.1 s gives 18 s, which puts the prismatic colour at the point the
        // assertions below expect.
        for (int i = 0; i < 180; i++) Engine.RunFrame(.1f);
        var wisp = Wisp(lanterns[0]);
        var position = wisp.transform.position;
        Assert.Equal(1.4f, position.x, 3);
        // Height is checked as a range rather than one value because the wisp bobs.
        Assert.InRange(position.y, 2.02f, 2.06f);
        Assert.Equal(.18f, position.z, 3);
        // The lantern's light must sit at exactly the wisp's height.
        Assert.Equal(position.y, lanterns[0].LanternLight.transform.position.y);
        var filters = wisp.transform.GetComponentsInChildren<MeshFilter>(true);
        Assert.Equal(5, filters.Length);
        // The halo turns to face the camera, so its forward is the camera's +x. The orb pulses, so
        // its scale is no longer 1.
        Assert.Equal(1, filters.Single(f => f.sharedMesh == WispLantern.HaloMesh).transform.forward.x);
        Assert.NotEqual(1, filters.Single(f => f.name == "Orb").transform.localScale.x);
        var tip = filters.Last().sharedMesh.vertices[5];
        // Vertex 5 of the last filter's mesh must differ from the loaded tip part's vertex 5, so
        // the tip mesh is changed per frame rather than shared.
        Assert.NotEqual(WispLantern.Parts[3].Mesh.vertices[5].x, tip.x);
        Assert.Equal(.762f, lanterns[0].LanternLight.color.g, 3);
        Assert.Equal(Color.white, lanterns[1].LanternLight.color);
        // 18 s into the 72 s cycle: hue .25.
        var prism = lanterns[2].LanternLight.color;
        // A tolerance of 0.005 allows for float rounding in the hue-to-colour step.
        Assert.Equal(.665f, prism.r, .005f);
        Assert.Equal(.33f, prism.b, .005f);
    }

    [Fact]
    public void WispFloatsBesideAnEquippedBagsOwnerOrAboveALanternOnTheGround() {
        var container = new GameObject("Backpack").AddComponent<ItemContainer>();
        // The lantern hangs on a bag equipped by a holder at x 5, so the wisp takes the same 0.4
        // offset from the bag's owner: 5 + 0.4 = 5.4.
        container.RefBag = new Bag { IsEquipped = true, OwnerCharacter = Holder(5) };
        var onBag = NewItem(Blue);
        onBag.DisplayedOnBag = true;
        onBag.ParentContainer = container;
        var bagLantern = Lantern(out _);
        bagLantern.SetLinkedItem(onBag);
        var ground = Lantern(out _);
        // A lantern with no owner stands at z -3. Its wisp must stay above it, at the same z and
        // between 0.16 and 0.2 high.
        ground.transform.position = new Vector3(0, 0, -3);
        ground.SetLinkedItem(NewItem(Blue));
        Engine.RunFrame(.1f);
        Assert.Equal(5.4f, Wisp(bagLantern).transform.position.x, 3);
        var above = Wisp(ground).transform.position;
        Assert.Equal(-3, above.z);
        Assert.InRange(above.y, .16f, .2f);
    }

    [Fact]
    public void WispIconsComeFromThePluginAndOtherIconsFromTheGame() {
        var gameIcon = new Sprite();
        // The plain item keeps the sprite the game gives it, but a wisp item gets the plug-in's
        // own icon even when the item carries one.
        Assert.Same(gameIcon, ResourcesPrefabManager.Instance.GetItemIcon(new Item { ItemID = Plain, ItemIcon = gameIcon }));
        Assert.NotSame(gameIcon, ResourcesPrefabManager.Instance.GetItemIcon(new Item { ItemID = Prism, ItemIcon = gameIcon }));
    }

    [Fact]
    public void GeneralStoresSellWispsAtTheFixedPriceButNotThePreviousOwnersRebuy() {
        var store = Shop("Berg", Berg);
        var buyer = Holder(0, "buyer");
        var wisp = NewItem(Blue);
        Assert.Equal(1500, wisp.GetBuyValue(buyer, store, false));
        Assert.Equal(300, NewItem(Plain).GetBuyValue(buyer, store, false));
        wisp.PreviousOwnerUID = "buyer";
        wisp.RebuyLimitTime = EnvironmentConditions.GameTime + 1;
        // The buyer sold this wisp and its rebuy time has not passed, so the game's own price of
        // 300 applies. Passing ignoreRebuy, or using another buyer, gives the fixed 1500.
        Assert.Equal(300, wisp.GetBuyValue(buyer, store, false));
        Assert.Equal(1500, wisp.GetBuyValue(buyer, store, true));
        Assert.Equal(1500, wisp.GetBuyValue(Holder(0, "another"), store, false));
    }

    [Fact]
    public void GeneralStoresAreToldBySceneAndHolder() {
        // The same holder in another scene, or another holder in Berg, gives the base price of
        // 300.
        Assert.Equal(300, Price(Shop("Berg", "a-blacksmith")));
        Assert.Equal(300, Price(Shop("SomewhereElse", Berg)));
        var sirocco = Shop("NewSirocco", Sirocco);
        sirocco.transform.SetParent(new GameObject("GeneralMerchant_Dialogue").transform, false);
        Assert.Equal(1500, Price(sirocco));
        // In New Sirocco, the right holder without the GeneralMerchant_Dialogue parent, or that
        // object name with another holder, is not a general store.
        Assert.Equal(300, Price(Shop("NewSirocco", Sirocco)));
        Assert.Equal(300, Price(Shop("NewSirocco", "another-holder", "GeneralMerchant_Dialogue")));
    }

    [Fact]
    public void DueRestockAtAGeneralStorePutsEachWispInStock() {
        var store = Shop("Berg", Berg);
        // The stub pouch's next refresh time starts at 0, so this first refresh is due, and each
        // wisp must then be stocked once.
        store.MerchantPouch.RefreshInventory(null);
        Assert.All(Ids, id => Assert.Equal(1, Stock(store, id)));
    }

    [Fact]
    public void RestockAddsNothingWhenNotDueOnAClientOrForAnUnregisteredItem() {
        var notDue = Shop("Berg", Berg);
        // This first refresh is due and sets the next one 168 hours ahead. The second call comes
        // before that, so the sold blue wisp must not come back.
        notDue.MerchantPouch.RefreshInventory(null);
        Sell(notDue, Blue);
        notDue.MerchantPouch.RefreshInventory(null);
        Assert.Equal(0, Stock(notDue, Blue));
        var client = Shop("Berg", Berg);
        PhotonNetwork.isNonMasterClientInRoom = true;
        // The flag is static, so finally clears it even when the call throws; otherwise later
        // tests would also run as a client.
        try { client.MerchantPouch.RefreshInventory(null); } finally { PhotonNetwork.isNonMasterClientInRoom = false; }
        Assert.Equal(0, Stock(client, Blue));
        var prefabs = ResourcesPrefabManager.Instance.ItemPrefabs;
        var white = prefabs[White];
        prefabs.Remove(White);
        var unregistered = Shop("Berg", Berg);
        // With White missing from the prefab table, that wisp cannot be stocked, while the
        // registered wisps still are.
        try { unregistered.MerchantPouch.RefreshInventory(null); } finally { prefabs[White] = white; }
        Assert.Equal(0, Stock(unregistered, White));
        Assert.Equal(1, Stock(unregistered, Blue));
    }

    [Fact]
    public void FirstVisitStocksEachWispOncePerSaveAndShopAndRetriesAFailedDrop() {
        var host = Holder(0, "save-a");
        // The host character's UID, "save-a", is the save part of the seeded-stock key.
        CharacterManager.Instance.WorldHostCharacter = host;
        var prefabs = ResourcesPrefabManager.Instance.ItemPrefabs;
        var white = prefabs[White];
        prefabs.Remove(White);
        var store = Shop("Berg", Berg);
        try { store.OnReceiveConfirmStartShopping(true, host); } finally { prefabs[White] = white; }
        Assert.Equal(1, Stock(store, Blue));
        Assert.Equal(0, Stock(store, White));
        // The key has the form save:scene:holder:item id, and it is written to the plug-in's
        // config file.
        Assert.Contains("save-a:Berg:" + Berg + ":-847511", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "ralnelin.wisplantern.cfg")));
        Sell(store, Blue);
        // On the second visit the sold blue wisp is not restocked because its key is recorded.
        // White is stocked now because its failed drop left no key.
        store.OnReceiveConfirmStartShopping(true, host);
        Assert.Equal(0, Stock(store, Blue));
        Assert.Equal(1, Stock(store, White));
    }

    [Fact]
    public void DestroyingTheWispFloatRestoresTheLanternAndFreesTheWisp() {
        var visual = Lantern(out var stock);
        visual.SetLinkedItem(NewItem(Blue));
        Engine.RunFrame(.1f);
        var wisp = Wisp(visual);
        // The stub destroys at once, so WispFloat's OnDisable and OnDestroy run before the
        // assertions. They must show the stock model again and destroy the wisp, which then tests
        // false.
        Object.Destroy(visual.GetComponent<WispFloat>());
        Assert.False(stock.forceRenderingOff);
        Assert.False(wisp);
    }
}
