/*
 * Adds three lantern item variants that show an animated floating wisp in place of the stock
 * lantern model, and keeps them stocked at selected general stores. Awake loads the embedded model
 * and icons, builds a shared radial glow texture and quad, restores the set of already-seeded
 * shops from config, and installs Harmony patches. Patches on ItemLanternVisual attach, rebind or
 * release a WispFloat per visual, which hides the stock renderers, moves the lantern's light onto
 * the wisp and animates it each LateUpdate. Other patches supply the icons, set the store price
 * and add missing stock after due restocks and on shop opening, recording successful first seeds
 * in config.
 */
using BepInEx;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[BepInPlugin("ralnelin.wisplantern", "Wisp Lantern", "1.0.1")]
[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
public sealed class WispLantern : BaseUnityPlugin {
    internal const int BlueId = -847511;
    internal const int WhiteId = -847512;
    internal const int PrismId = -847513;
    /// <summary>
    /// IsWisp tests membership in this array, so every patch ignores items not listed here; Awake
    /// loads one icon per entry and restocking adds one of each.
    /// </summary>
    private static readonly int[] ItemIds = { BlueId, WhiteId, PrismId };
    /// <summary>
    /// Filled in Awake before any patch is installed; UseIcon indexes it directly, so every ID in
    /// ItemIds must have an entry.
    /// </summary>
    private static readonly Dictionary<int, Sprite> Icons = new Dictionary<int, Sprite>();

    /// <summary>
    /// One submesh of the embedded model. Material 0 selects the opaque core material and any other
    /// value the tail material; Group 0 marks the orb, and Group n above 0 becomes tail strand n-1.
    /// </summary>
    internal sealed class Part {
        internal Mesh Mesh;
        internal int Material;
        internal int Group;
    }

    internal static readonly List<Part> Parts = new List<Part>();
    private const int Price = 1500;
    /// <summary>
    /// Comma-joined keys of the form hostUID:scene:holderUID:itemID; seededShops is the in-memory
    /// set that SeedShop writes back into this entry.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<string> seeded;
    private static HashSet<string> seededShops;

    private HarmonyLib.Harmony harmony;
    internal static Texture2D HaloTexture;
    internal static Mesh HaloMesh;

    private static bool IsWisp(int id) { return Array.IndexOf(ItemIds, id) >= 0; }

    private void Awake() {
        LoadModel();
        HaloTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) {
            name = "Wisp glow",
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++) {
            for (int x = 0; x < 64; x++) {
                // Maps pixel centres onto -1..1, e.g. x 0 gives u -0.984 and x 31 gives u -0.016,
                // so the falloff is centred on the quad.
                float u = ((x + 0.5f) * 2f / 64f) - 1f;
                float v = ((y + 0.5f) * 2f / 64f) - 1f;
                float value = Mathf.Clamp01(1f - u * u - v * v);
                // Cubing 1 minus r squared makes the edge fade fast: at r squared .5 the value is
                // .5, alpha .125 and the byte 31; outside the unit circle alpha is 0.
                float alpha = value * value * value;
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(255f * alpha));
            }
        }
        HaloTexture.SetPixels32(pixels);
        // The second argument drops the CPU-side pixel copy, so the texture can no longer be read
        // back after this.
        HaloTexture.Apply(false, true);
        HaloMesh = new Mesh { name = "Wisp glow quad" };
        // A unit quad in the XY plane centred on the origin, so the halo's localScale in WispFloat
        // sets its size directly.
        HaloMesh.vertices = new[] {
            new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0),
            new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0)
        };
        HaloMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        HaloMesh.colors32 = new[] {
            new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
            new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255)
        };
        HaloMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        // Resources are named "WispIcon" plus the ID, e.g. "WispIcon-847511"; a missing resource
        // gives a null stream and an exception here, before any patch is installed.
        foreach (var id in ItemIds) {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            using (var stream = typeof(WispLantern).Assembly.GetManifestResourceStream("WispIcon" + id))
            using (var data = new MemoryStream()) {
                stream.CopyTo(data);
                // LoadImage resizes the 2x2 placeholder to the decoded image; a failed decode
                // aborts Awake rather than registering a blank icon.
                if (!texture.LoadImage(data.ToArray(), true))
                    throw new InvalidDataException("Wisp icon " + id);
            }
            Icons.Add(id, Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect));
        }
        seeded = Config.Bind("Merchants", "SeededStock", "",
            "Saves and shops that received the initial stock.");
        // An empty setting yields an empty set because empty entries are removed.
        seededShops = new HashSet<string>(seeded.Value
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

        // Uses the plugin GUID as the Harmony ID, so UnpatchSelf in OnDestroy removes only these
        // patches.
        harmony = new Harmony("ralnelin.wisplantern");
        var cloneMethod = AccessTools.Method(AccessTools.TypeByName(
            "SideLoader.CustomItemVisuals"), "CloneAndSetVisuals");
        harmony.Patch(cloneMethod, postfix: Hook("AfterClone"));
        var linkMethod = AccessTools.Method(typeof(ItemLanternVisual), "SetLinkedItem", new[] { typeof(Item) });
        harmony.Patch(linkMethod, postfix: Hook("AfterLink"));
        var updateMethod = AccessTools.Method(typeof(ItemLanternVisual), "Update", Type.EmptyTypes);
        harmony.Patch(updateMethod, postfix: Hook("RefreshBinding"));
        var lightMethod = AccessTools.Method(typeof(ItemLanternVisual), "Light", new[] { typeof(bool), typeof(bool) });
        harmony.Patch(lightMethod, postfix: Hook("AfterLight"));
        // This prefix runs ahead of other prefixes, and returning false skips the original lookup.
        harmony.Patch(AccessTools.Method(typeof(ResourcesPrefabManager), "GetItemIcon", new[] { typeof(Item) }),
            prefix: Hook("UseIcon", Priority.First));
        harmony.Patch(AccessTools.Method(typeof(Item), "GetBuyValue", new[] { typeof(Character), typeof(Merchant), typeof(bool) }),
            postfix: Hook("SetPrice"));
        // The prefix and postfix share a __state flag, so the restock decision is made before the
        // original method runs.
        harmony.Patch(AccessTools.Method(typeof(MerchantPouch), "RefreshInventory", new[] { typeof(Dropable) }),
            prefix: Hook("BeforeRestock"), postfix: Hook("AfterRestock"));
        harmony.Patch(AccessTools.Method(typeof(Merchant), "OnReceiveConfirmStartShopping",
            new[] { typeof(bool), typeof(Character) }), prefix: Hook("SeedShop"));
        Logger.LogInfo("Wisp Lantern variants registered: " + string.Join(", ", Array.ConvertAll(ItemIds, id => id.ToString())) + ".");
    }

    /// <summary>
    /// Patch methods are found by name, so renaming one means changing its Hook string.
    /// </summary>
    private static HarmonyMethod Hook(string name, int priority = Priority.Last) {
        // The default Priority.Last places these patches after others of the same kind on a
        // method; only UseIcon asks for First.
        return new HarmonyMethod(typeof(WispLantern), name) { priority = priority };
    }

    private void OnDestroy() {
        // Awake may have failed before creating the Harmony instance, hence the null check.
        if (harmony != null) harmony.UnpatchSelf();
    }

    /// <summary>
    /// Reads the embedded binary model: a mesh count, then per mesh material, group, vertex count
    /// and index count as ints, interleaved position and normal floats per vertex, then the
    /// triangle indices.
    /// </summary>
    private static void LoadModel() {
        using (var stream = typeof(WispLantern).Assembly.GetManifestResourceStream("WispMesh"))
        using (var reader = new BinaryReader(stream)) {
            int meshes = reader.ReadInt32();
            for (int m = 0; m < meshes; m++) {
                int material = reader.ReadInt32();
                int group = reader.ReadInt32();
                var vertices = new Vector3[reader.ReadInt32()];
                var triangles = new int[reader.ReadInt32()];
                var normals = new Vector3[vertices.Length];
                for (int i = 0; i < vertices.Length; i++) {
                    vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                for (int i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
                var mesh = new Mesh { name = "Wisp " + m, vertices = vertices, normals = normals };
                // UVs are all zero; only vertex colours vary, and the materials' colours tint them
                // in WispFloat.
                mesh.uv = new Vector2[vertices.Length];
                var colors = new Color32[vertices.Length];
                float dropEnd = 0;
                if (material == 1) {
                    // dropEnd is the deepest point of this tail part below z 0, the distance over
                    // which its alpha reaches 0.
                    foreach (var v in vertices) dropEnd = Mathf.Max(dropEnd, -v.z);
                }
                for (int i = 0; i < vertices.Length; i++) {
                    // Core parts are fully opaque. Tail alpha fades from 255 at z 0 to 0 at the
                    // lowest point. Example: dropEnd .2, z -.1 gives glow .5, alpha 127.
                    float glow = material == 0 ? 1f : 1f - Mathf.Clamp01(-vertices[i].z / dropEnd);
                    colors[i] = new Color32(255, 255, 255, (byte)(255f * glow));
                }
                mesh.colors32 = colors;
                // Passing true computes the bounds, which TailFilament later reads to find each
                // strand's length.
                mesh.SetTriangles(triangles, 0, true);
                Parts.Add(new Part { Mesh = mesh, Material = material, Group = group });
            }
            // Trailing bytes mean the resource layout does not match this reader, so loading stops
            // instead of building wrong meshes.
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Unexpected Wisp mesh data.");
        }
    }

    // SideLoader clones the matching ItemDisplay prefab into a new object.
    private static void AfterClone(Item __0, GameObject __1, GameObject __result) {
        // Leaves non-wisp items alone, and skips the rename when SideLoader returned the source
        // object instead of a new clone; e.g. ID -847511 gives "-847511_WispLantern_v".
        if (!__0 || !IsWisp(__0.ItemID) || !__result || __result == __1) return;
        __result.name = __0.ItemID + "_WispLantern_v";
    }

    /// <summary>
    /// Runs after the visual is linked to an item: wisps get a reused or new WispFloat bound to
    /// this visual, while any other item releases an existing one so the stock lantern reappears.
    /// </summary>
    private static void AfterLink(ItemLanternVisual __instance, Item __0) {
        var wispFloat = __instance.GetComponent<WispFloat>();
        if (!__0 || !IsWisp(__0.ItemID)) {
            if (wispFloat) wispFloat.Unbind();
            return;
        }
        if (!wispFloat) wispFloat = __instance.gameObject.AddComponent<WispFloat>();
        wispFloat.Bind(__instance, __0);
    }

    /// <summary>
    /// Runs after every Update of the visual and reads its private m_item field, rebinding when the
    /// linked item or light no longer matches the binding and unbinding once the item is no longer
    /// a wisp.
    /// </summary>
    private static void RefreshBinding(ItemLanternVisual __instance, Item ___m_item) {
        var wispFloat = __instance.GetComponent<WispFloat>();
        if (!___m_item || !IsWisp(___m_item.ItemID)) {
            if (wispFloat && wispFloat.HasBinding) wispFloat.Unbind();
            return;
        }
        if (!wispFloat || !wispFloat.IsBoundTo(__instance, ___m_item))
            AfterLink(__instance, ___m_item);
    }

    /// <summary>
    /// Forwards only the first argument; SetLit acts only on turning off, since LateUpdate
    /// re-enables the wisp while the item is lit.
    /// </summary>
    private static void AfterLight(ItemLanternVisual __instance, bool __0) {
        var wispFloat = __instance.GetComponent<WispFloat>();
        if (wispFloat) wispFloat.SetLit(__0);
    }

    private static bool UseIcon(Item __0, ref Sprite __result) {
        // Non-wisp items return true so the original icon lookup runs unchanged.
        if (!__0 || !IsWisp(__0.ItemID)) return true;
        __result = Icons[__0.ItemID];
        return false;
    }

    /// <summary>
    /// Accepts a merchant only by scene name plus holder UID; NewSirocco additionally needs an
    /// ancestor transform named GeneralMerchant_Dialogue, and unknown scenes or a null merchant
    /// give false.
    /// </summary>
    private static bool IsGeneralStore(Merchant merchant) {
        if (!merchant) return false;
        string id = merchant.HolderUID;
        switch (merchant.gameObject.scene.name) {
            case "CierzoNewTerrain":
                return id == "jFw7BReLDkW6NT5msHloig";
            case "Berg":
            case "Monsoon":
                return id == "FU5328pcz025ME9tVRYP7g";
            case "Levant":
                return id == "FU5328pcz025ME9tVRYP7g" || id == "6fSS8CIi70WgslppPjI54w";
            case "Harmattan":
                return id == "i55dlUkx-Eqz9tpYmtRiyQ" || id == "PMWNwz0r30SMRb-kx3WavA" ||
                    id == "L6BrQy5mF0uaMWE0FEpiVg";
            case "NewSirocco":
                if (id != "9AIXwwQGCkuX3T0ZOCSbfQ") return false;
                break;
            default:
                return false;
        }
        for (var transform = merchant.transform; transform; transform = transform.parent)
            if (transform.name == "GeneralMerchant_Dialogue") return true;
        return false;
    }

    private static void SetPrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result) {
        // Leaves the game's value for non-wisp items and for merchants outside the accepted
        // stores.
        if (!IsWisp(__instance.ItemID) || !IsGeneralStore(__1)) return;
        // Keeps the computed value when the flag argument is false, a character is given, game
        // time is before the item's rebuy limit and that character was its previous owner;
        // otherwise the price becomes 1500.
        if (!__2 && __0 && EnvironmentConditions.GameTime < __instance.RebuyLimitTime &&
            __instance.PreviousOwnerUID == (string)__0.UID) return;
        __result = Price;
    }

    /// <summary>
    /// Decides before the original runs, which may change m_nextRefreshTime; true only when not a
    /// non-master client in a Photon room, the refresh is due and the pouch belongs to an accepted
    /// store.
    /// </summary>
    private static void BeforeRestock(MerchantPouch __instance, double ___m_nextRefreshTime, out bool __state) {
        __state = !PhotonNetwork.isNonMasterClientInRoom &&
            EnvironmentConditions.GameTime >= ___m_nextRefreshTime && IsGeneralStore(__instance.Merchant);
    }

    private static void AfterRestock(MerchantPouch __instance, bool __state) {
        if (!__state) return;
        foreach (var id in ItemIds) EnsureStock(__instance, id);
    }

    /// <summary>
    /// Returns true when the item is already present, false when no prefab is registered for the
    /// ID, and otherwise generates a single unit into the pouch and reports whether it now appears.
    /// </summary>
    private static bool EnsureStock(MerchantPouch pouch, int id) {
        if (HasStock(pouch, id)) return true;
        if (!ResourcesPrefabManager.Instance.GetItemPrefab(id)) return false;
        new SL_ItemDrop { DroppedItemID = id, MinQty = 1, MaxQty = 1 }
            .GenerateDrop(pouch.transform);
        return HasStock(pouch, id);
    }

    private static bool HasStock(MerchantPouch pouch, int id) {
        // Null entries and items already pending destroy do not count as stock.
        return pouch.GetItemsFromID(id).Exists(i => i && !i.IsPendingDestroy);
    }

    /// <summary>
    /// Prefix for opening the shop: needs the first flag true, a character, and not being a
    /// non-master client, so seeding runs on the host or offline.
    /// </summary>
    private static void SeedShop(Merchant __instance, bool __0, Character __1) {
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom || !IsGeneralStore(__instance)) return;
        var pouch = __instance.MerchantPouch;
        var host = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !host) return;
        // Keys combine host character, scene and holder UID, so each save and shop is seeded once
        // per item, e.g. "hostUID:Berg:holderUID:-847511".
        string session = (string)host.UID + ":" + __instance.gameObject.scene.name + ":" + (string)__instance.HolderUID;
        bool changed = false;
        foreach (var id in ItemIds) {
            string key = session + ":" + id;
            // A failed EnsureStock leaves the key unrecorded, so seeding is retried on the next
            // visit.
            if (seededShops.Contains(key) || !EnsureStock(pouch, id)) continue;
            changed |= seededShops.Add(key);
        }
        // Config is written only when at least one new key was added.
        if (changed) seeded.Value = string.Join(",", seededShops);
    }
}

/// <summary>
/// A high execution order runs this LateUpdate after scripts with lower order, so its light
/// placement and colour are applied after theirs.
/// </summary>
[DefaultExecutionOrder(2000)]
public sealed class WispFloat : MonoBehaviour {
    private Item item;
    private Light lanternLight;
    /// <summary>
    /// Light position and colour saved at Bind so Unbind can put the stock lantern back.
    /// </summary>
    private Vector3 stockLightPosition;
    private Color stockLightColor;
    private Renderer[] stockRenderers;
    private bool[] stockRenderingOff;
    private GameObject wisp;
    private Material core;
    private Material vapor;
    private Material haloMaterial;
    private Transform orb;
    /// <summary>
    /// ReferenceEquals avoids Unity's overloaded null check, so a destroyed item still counts as
    /// bound until Unbind clears it.
    /// </summary>
    internal bool HasBinding { get { return !ReferenceEquals(item, null); } }
    internal bool IsBoundTo(ItemLanternVisual visual, Item linked) {
        return item == linked && lanternLight == visual.LanternLight;
    }
    private Transform halo;
    private float time;
    /// <summary>
    /// A per-strand copy of a tail mesh whose vertices sway more towards the tip.
    /// </summary>
    private sealed class TailFilament {
        internal readonly Mesh Mesh;
        private readonly Vector3[] rest;
        private readonly Vector3[] animated;
        private readonly float[] distance;
        private readonly float offset;

        internal TailFilament(Mesh source, int strand) {
            Mesh = UnityEngine.Object.Instantiate(source);
            Mesh.MarkDynamic();
            rest = source.vertices;
            animated = new Vector3[rest.Length];
            distance = new float[rest.Length];
            float dropEnd = -source.bounds.min.z;
            // distance runs from 0 at z -.012 and above to 1 at the lowest point; e.g. dropEnd .2
            // and z -.106 give .5.
            for (int i = 0; i < rest.Length; i++)
                distance[i] = Mathf.Clamp01((-rest[i].z - .012f) / (dropEnd - .012f));
            var bounds = source.bounds;
            // Widened to cover the largest sway, .062 in x and .042 in y, so bounds need not be
            // recomputed each frame.
            bounds.Expand(new Vector3(.14f, .1f, 0));
            Mesh.bounds = bounds;
            // Each strand is .55 radians ahead of the previous one, so strands do not move in
            // step.
            offset = strand * .55f;
        }

        internal void Curl(float time) {
            for (int i = 0; i < rest.Length; i++) {
                float along = distance[i];
                // Phase lags by 7.2 radians per unit of distance, so the wave travels down the
                // strand; squaring distance keeps the top still and lets the tip trace an ellipse
                // of .062 by .042.
                float phase = time - along * 7.2f + offset;
                float sway = along * along;
                Vector3 point = rest[i];
                point.x += sway * .062f * Mathf.Sin(phase);
                point.y += sway * .042f * Mathf.Cos(phase);
                animated[i] = point;
            }
            Mesh.SetVertices(animated, 0, animated.Length,
                UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
        }
    }

    private readonly List<TailFilament> tail = new List<TailFilament>();

    /// <summary>
    /// When already bound to this item and light only the lit state is refreshed; otherwise the old
    /// binding is restored first, then every renderer under the visual, inactive ones included, is
    /// hidden with its previous flag saved.
    /// </summary>
    internal void Bind(ItemLanternVisual visual, Item linked) {
        if (!IsBoundTo(visual, linked)) {
            Unbind();
            item = linked;
            lanternLight = visual.LanternLight;
            stockRenderers = visual.GetComponentsInChildren<Renderer>(true);
            stockRenderingOff = new bool[stockRenderers.Length];
            for (int i = 0; i < stockRenderers.Length; i++) {
                stockRenderingOff[i] = stockRenderers[i].forceRenderingOff;
                stockRenderers[i].forceRenderingOff = true;
            }
            if (lanternLight) {
                stockLightPosition = lanternLight.transform.localPosition;
                stockLightColor = lanternLight.color;
            }
        }
        SetLit(linked.LitStatus == Item.Lit.Lit);
    }
    /// <summary>
    /// Only hides; turning on is left to LateUpdate, which checks lit status, light and item each
    /// frame.
    /// </summary>
    internal void SetLit(bool active) { if (HasBinding && !active) OnDisable(); }

    private void LateUpdate() {
        // Hides the wisp rather than destroying it, so it is reused when the lantern is lit again.
        if (!item || item.LitStatus != Item.Lit.Lit || !lanternLight) { OnDisable(); return; }
        if (!wisp) BuildWisp();
        Character holder = null;
        // A lantern shown on a bag follows the bag's owner only while the bag is equipped; an
        // equipped lantern follows its owner; otherwise it floats over this visual.
        if (item.DisplayedOnBag && item.ParentContainer) {
            var bag = item.ParentContainer.RefBag;
            if (bag && bag.IsEquipped) holder = bag.OwnerCharacter;
        } else if (item.IsEquipped) {
            holder = item.OwnerCharacter;
        }

        time += Time.deltaTime;
        // phase advances 2 pi per second, so a divisor of n gives an n-second cycle; hover bobs
        // .012 up and down every 2.6 seconds.
        float phase = time * Mathf.PI * 2f;
        float hover = .012f * Mathf.Sin(phase / 2.6f);
        Vector3 direction = holder ? holder.transform.forward : transform.forward;
        direction.y = 0;
        // Flattening can leave almost nothing when facing straight up or down, so world forward is
        // used instead.
        if (direction.sqrMagnitude < .001f) direction = Vector3.forward;
        direction.Normalize();
        Vector3 position = holder
            ? holder.transform.position + Vector3.up * (2.04f + hover) + direction * .18f + Vector3.Cross(Vector3.up, direction) * .4f
            : transform.position + Vector3.up * (.18f + hover);
        wisp.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction, Vector3.up));
        foreach (var strand in tail) strand.Curl(phase / 1.65f);

        Color lightColor = Color.white, glow = Color.white;
        if (item.ItemID == WispLantern.BlueId) {
            lightColor = new Color(.045f, .32f, .9f);
            glow = Color.Lerp(lightColor, Color.white, .65f);
        } else if (item.ItemID == WispLantern.PrismId) {
            // The prism hue cycles over 72 seconds while brightness pulses between .88 and 1 every
            // 6 seconds; the white variant keeps both colours white.
            float hue = Mathf.Repeat(time, 72f) / 72f;
            float pulse = .94f + .06f * Mathf.Cos(phase / 6f);
            lightColor = glow = Color.HSVToRGB(hue, .67f, 1) * pulse;
        }
        // breathe swings 0 to 1 every 3.2 seconds, driving orb scale .92 to 1.08, brightness .55
        // to 1, halo size .084 to .132 and halo alpha .28 to .84; at .5 the orb scale is 1 and
        // brightness .775.
        float breathe = .5f + .5f * Mathf.Sin(phase / 3.2f);
        orb.localScale = Vector3.one * (.92f + .16f * breathe);
        float brightness = .55f + .45f * breathe;
        core.color = new Color(lightColor.r * brightness, lightColor.g * brightness, lightColor.b * brightness, 1);
        var camera = Camera.main;
        // Copying the camera's rotation keeps the halo quad facing the view.
        if (camera) halo.rotation = camera.transform.rotation;
        halo.localScale = Vector3.one * (.084f + .048f * breathe);
        haloMaterial.color = new Color(lightColor.r, lightColor.g, lightColor.b, .28f + .56f * breathe);
        vapor.color = new Color(lightColor.r, lightColor.g, lightColor.b, .53f);
        lanternLight.transform.position = position;
        lanternLight.color = glow;
        lanternLight.enabled = true;
        // Activated only after positioning, so a newly built wisp never shows for a frame at the
        // origin.
        if (!wisp.activeSelf) wisp.SetActive(true);
    }

    /// <summary>
    /// Builds the wisp as a separate root object that starts inactive, so Bind's hidden renderers
    /// do not include it; materials and tail meshes are owned per component, while the halo quad,
    /// texture and orb mesh are shared statics.
    /// </summary>
    private void BuildWisp() {
        wisp = new GameObject("Wisp Lantern");
        wisp.SetActive(false);
        core = new Material(Shader.Find("Sprites/Default")) { name = "Wisp core" };
        vapor = new Material(Shader.Find("Sprites/Default")) { name = "Wisp tail" };
        var haloObject = new GameObject("Soft orb glow");
        haloObject.AddComponent<MeshFilter>().sharedMesh = WispLantern.HaloMesh;
        halo = haloObject.transform;
        halo.SetParent(wisp.transform, false);
        haloMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Wisp halo" };
        haloMaterial.mainTexture = WispLantern.HaloTexture;
        var haloRenderer = haloObject.AddComponent<MeshRenderer>();
        haloRenderer.sharedMaterial = haloMaterial;
        haloRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        haloRenderer.receiveShadows = false;
        foreach (var part in WispLantern.Parts) {
            var obj = new GameObject(part.Group == 0 ? "Orb" : "Tail filament");
            obj.transform.SetParent(wisp.transform, false);
            var filter = obj.AddComponent<MeshFilter>();
            if (part.Group > 0) {
                // Group 1 becomes strand 0 with no phase offset.
                var filament = new TailFilament(part.Mesh, part.Group - 1);
                tail.Add(filament); filter.sharedMesh = filament.Mesh;
            } else {
                orb = obj.transform; filter.sharedMesh = part.Mesh;
            }
            var renderer = obj.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = part.Material == 0 ? core : vapor;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }

    private void OnDisable() {
        if (wisp) wisp.SetActive(false);
    }

    internal void Unbind() {
        // Restores the light's local position and colour and the renderers' saved flags, skipping
        // destroyed renderers, then clears the binding so HasBinding becomes false.
        OnDisable();
        if (lanternLight) {
            lanternLight.transform.localPosition = stockLightPosition;
            lanternLight.color = stockLightColor;
        }
        if (stockRenderers != null) {
            for (int i = 0; i < stockRenderers.Length; i++) {
                if (stockRenderers[i]) stockRenderers[i].forceRenderingOff = stockRenderingOff[i];
            }
        }
        stockRenderers = null;
        stockRenderingOff = null;
        item = null;
        lanternLight = null;
    }

    private void OnDestroy() {
        // Destroys only objects this component created; the shared orb mesh, halo mesh and texture
        // stay for other lanterns.
        Unbind();
        if (wisp) UnityEngine.Object.Destroy(wisp);
        if (core) UnityEngine.Object.Destroy(core);
        if (vapor) UnityEngine.Object.Destroy(vapor);
        foreach (var strand in tail) UnityEngine.Object.Destroy(strand.Mesh);
        if (haloMaterial) UnityEngine.Object.Destroy(haloMaterial);
    }
}
