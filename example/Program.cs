// The host's part: what the BepInEx loader, SideLoader and the game do around the plug-in.
using SideLoader;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

// 1. The loader reads its config folder and creates the plug-in.
BepInEx.Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
// Building the component runs the BaseUnityPlugin constructor, which binds the config file under
// the path just set. ConfigPath must therefore be set first. AddComponent then calls Awake at once
// if the plug-in declares one.
var plugin = new GameObject("BepInEx_Manager").AddComponent<WispLantern>();

// 2. SideLoader registers the items and clones their visuals.
int[] ids = { -847511, -847512, -847513 };
// The prefabs must be registered before anything looks them up, because GetItemPrefab returns null
// for an unknown id. Each wisp gets the base price 300.
foreach (var id in ids) ResourcesPrefabManager.Instance.ItemPrefabs[id] = new Item { ItemID = id, Value = 300 };
var plain = new Item { ItemID = 5100000, Value = 40 };
// The tests expect the wisp's clone to be named "-847511_WispLantern_v", while the plain lantern's
// clone keeps "LanternVisuals(Clone)".
Console.WriteLine("Visual clones: " + CustomItemVisuals.CloneAndSetVisuals(ResourcesPrefabManager.Instance.GetItemPrefab(ids[0]),
    new GameObject("WispVisuals")).name + ", " + CustomItemVisuals.CloneAndSetVisuals(plain, new GameObject("LanternVisuals")).name);

// 3. A character holds a lit blue wisp lantern.
var character = new GameObject("Player").AddComponent<Character>();
// The string converts implicitly to the UID struct.
character.UID = "host-save-1";
CharacterManager.Instance.WorldHostCharacter = character;
// In the stub Camera.main is a settable field and stays null until it is set, so it is set here
// before any wisp needs a camera.
Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
// Instantiate copies the prefab's fields, so each held item is a separate Item with the same id
// and price. It is then marked lit, equipped and owned by the player.
Item Held(int id) {
    var item = UnityEngine.Object.Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(id));
    item.LitStatus = Item.Lit.Lit; item.IsEquipped = true; item.OwnerCharacter = character;
    return item;
}
var visual = new GameObject("LanternVisual").AddComponent<ItemLanternVisual>();
visual.LanternLight = new GameObject("Light").AddComponent<Light>();
visual.LanternLight.transform.SetParent(visual.transform, false);
var stock = new GameObject("Lantern model").AddComponent<MeshRenderer>();
stock.transform.SetParent(visual.transform, false);
var blue = Held(ids[0]);
// Linking a wisp item adds a WispFloat to the visual and hides the stock model.
visual.SetLinkedItem(blue);
// Ten frames at 0.1 s give the wisp one second to move into place.
for (int i = 0; i < 10; i++) Engine.RunFrame(.1f);
var wisp = (GameObject)typeof(WispFloat).GetField("wisp", BindingFlags.NonPublic | BindingFlags.Instance)
    .GetValue(visual.GetComponent<WispFloat>());
Console.WriteLine("Blue wisp at " + wisp.transform.position + ", light " + visual.LanternLight.color
    + ", stock model hidden: " + stock.forceRenderingOff);
visual.SetLinkedItem(Held(ids[2]));
// These 170 frames, added to the earlier 10, make 180 frames or 18 s. The tests expect the
// prismatic light at hue 0.25 at that point, one quarter into its cycle.
for (int i = 0; i < 170; i++) Engine.RunFrame(.1f);
Console.WriteLine("Prismatic light after 18 s: " + visual.LanternLight.color);
// The stub's Light only turns the light off. The item itself stays lit.
visual.Light(false, false);
Console.WriteLine("After Light(false) the wisp is shown: " + wisp.activeSelf);
// The wisp is shown again here only because the item is still lit. An unlit item would keep it
// hidden.
Engine.RunFrame(.1f);
Console.WriteLine("Next frame, still lit, the wisp is shown: " + wisp.activeSelf);
// Setting the field directly bypasses SetLinkedItem, so the next Update must notice the plain item
// and show the stock model again, printing False.
visual.m_item = plain;
Engine.RunFrame(.1f);
Console.WriteLine("m_item changed to a plain lantern; after Update the stock model is hidden: " + stock.forceRenderingOff);
visual.SetLinkedItem(blue);
UnityEngine.Object.Destroy(visual.GetComponent<WispFloat>());
// Destroy is immediate in the stub, so the restore has already run. !wisp uses Unity's bool
// operator and is true once the wisp is destroyed.
Console.WriteLine("WispFloat destroyed: stock model hidden " + stock.forceRenderingOff + ", wisp freed " + !wisp);

// 4. The inventory asks for the icon.
var icon = ResourcesPrefabManager.Instance.GetItemIcon(blue);
// The tests expect wisp icons 64 wide.
Console.WriteLine("Icon: " + icon.rect.width + "x" + icon.rect.height);

// 5. A general store in Berg, another merchant there, and merchants in New Sirocco.
Merchant Shop(string scene, string objectName, string holder) {
    var go = new GameObject(objectName) { scene = new UnityEngine.SceneManagement.Scene { name = scene } };
    var merchant = go.AddComponent<Merchant>();
    merchant.HolderUID = holder;
    merchant.MerchantPouch = go.AddComponent<MerchantPouch>();
    merchant.MerchantPouch.Merchant = merchant;
    return merchant;
}
var store = Shop("Berg", "GeneralMerchant_Dialogue", "FU5328pcz025ME9tVRYP7g");
var other = Shop("Berg", "Blacksmith_Dialogue", "a-blacksmith-uid");
// The counts include items flagged as sold, because the stub pouch never removes them.
string Stock() { return string.Join(", ", ids.Select(id => store.MerchantPouch.GetItemsFromID(id).Count)); }
Console.WriteLine("Blue wisp price at the general store: " + blue.GetBuyValue(character, store, false)
    + ", at another merchant: " + blue.GetBuyValue(character, other, false));
const string siroccoId = "9AIXwwQGCkuX3T0ZOCSbfQ";
var sirocco = Shop("NewSirocco", "Merchant", siroccoId);
// This shop counts as New Sirocco's general store only with its holder id under a parent named
// GeneralMerchant_Dialogue. The three prices printed should be 1500, 300 and 300.
sirocco.transform.SetParent(new GameObject("GeneralMerchant_Dialogue").transform, false);
Console.WriteLine("New Sirocco: its id under GeneralMerchant_Dialogue " + blue.GetBuyValue(character, sirocco, false)
    + ", its id elsewhere " + blue.GetBuyValue(character, Shop("NewSirocco", "Merchant", siroccoId), false)
    + ", another id as GeneralMerchant_Dialogue "
    + blue.GetBuyValue(character, Shop("NewSirocco", "GeneralMerchant_Dialogue", "another-uid"), false));
// The first visit stocks each wisp once for the key host-save-1:Berg:holder:id, and that key is
// saved to the plug-in's config.
store.OnReceiveConfirmStartShopping(true, character);
Console.WriteLine("Stock after OnReceiveConfirmStartShopping: " + Stock());
var config = Path.Combine(BepInEx.Paths.ConfigPath, "ralnelin.wisplantern.cfg");
// First throws if no SeededStock line was saved. The line is there because setting a ConfigEntry
// writes the file.
Console.WriteLine("In " + Path.GetFileName(config) + ": " + File.ReadAllLines(config).First(l => l.StartsWith("SeededStock")));
EnvironmentConditions.GameTime = 200;
// The stub's next refresh time starts at 0, so at time 200 the refresh is due. It clears the pouch
// and sets the next refresh to 368, and the plug-in is expected to put one of each wisp back.
store.MerchantPouch.RefreshInventory(null);
Console.WriteLine("Stock after a due refresh: " + Stock());

// 6. The game quits: the plug-in's patches are removed.
UnityEngine.Object.Destroy(plugin);
// Destroying the plug-in is immediate in the stub, so the price falls back to the stub's own Value
// of 300.
Console.WriteLine("Blue wisp price at the general store without the plug-in: " + blue.GetBuyValue(character, store, false));
