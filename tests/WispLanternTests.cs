using HarmonyLib;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WispLanternTests {
    // The loader starts the plug-in once per process; its icon table is static.
    internal static readonly WispLantern Plugin = Start();

    private static WispLantern Start() {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "WispLanternTests" + System.Guid.NewGuid());
        return new GameObject("BepInEx_Manager").AddComponent<WispLantern>();
    }

    [Fact]
    public void StartLoadsModelAndIconsAndAppliesPatches() {
        Assert.True(Plugin);
        Assert.Equal(4, WispLantern.Parts.Count);
        Assert.Equal(3, WispLantern.Parts.FindAll(p => p.Group > 0 && p.Material == 1).Count);
        foreach (var id in new[] { WispLantern.BlueId, WispLantern.WhiteId, WispLantern.PrismId })
            Assert.Equal(64, ResourcesPrefabManager.Instance.GetItemIcon(new Item { ItemID = id }).rect.width);
        Assert.Equal(8, Harmony.GetAllPatchedMethods().Count(
            m => Harmony.GetPatchInfo(m).Owners.Contains("ralnelin.wisplantern")));
    }
}
