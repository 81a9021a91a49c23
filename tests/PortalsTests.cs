/*
 * Runs the portal-board plugin against the stubbed engine. Each PortalsTests case builds the
 * network scene, adds the plugin to a loader object, instantiates the portal prefab and names it,
 * and drives UpdatePortal by hand. It then checks the board under the portal, its text and glow
 * material, and the lines written to the captured console. Dispose destroys the loader and scene
 * and removes every Harmony patch under the plugin's id, so the statics one test leaves do not
 * reach the next. HotHostTests checks asset reading and RPC removal on a bare HotHost.
 */
using Belvodex;
using Belvodex.Hot;
using HarmonyLib;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

// The plugin keeps its state in statics and patches one method, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test makes the game's scene, reads the log and starts the plugin as the mod loader does.
public class PortalsTests : IDisposable
{
    /// <summary>
    /// The real console is kept so Dispose can restore it, and every test's plugin output goes into
    /// log instead.
    /// </summary>
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new();
    readonly GameObject scene = new("_NetScene"), loader = new("BepInEx_Manager");

    public PortalsTests()
    {
        Console.SetOut(log);
        scene.AddComponent<ZNetScene>();
    }

    public void Dispose()
    {
        Object.Destroy(loader);
        Object.Destroy(scene);
        // Unpatching under the plugin's id leaves Harmony empty for the next test, which the
        // HasAnyPatches asserts rely on.
        new Harmony(PortalNameBoardsPlugin.Id).UnpatchAll(PortalNameBoardsPlugin.Id);
        Console.SetOut(console);
    }

    TeleportWorld Start(string name)
    {
        // Adding the plugin runs its Awake through the stub, before any portal is made.
        loader.AddComponent<PortalNameBoardsPlugin>();
        var portal = Object.Instantiate(ZNetScene.instance.GetPrefab("portal"), null, false).GetComponent<TeleportWorld>();
        portal.SetText(name);
        return portal;
    }

    static Transform Board(TeleportWorld portal) => portal.transform.Cast<Transform>().FirstOrDefault(child => child.name == "bf_portal_name");
    static TextMeshProUGUI Text(TeleportWorld portal) => portal.gameObject.GetComponentInChildren<TextMeshProUGUI>(true);
    /// <summary>
    /// Counts occurrences by splitting the whole log: text found twice gives three parts, so 2.
    /// </summary>
    int Logged(string text) => log.ToString().Split(text).Length - 1;

    [Fact]
    public void StartOnAClientPatchesUpdatePortal()
    {
        Start("Home");
        Assert.True(Harmony.HasAnyPatches(PortalNameBoardsPlugin.Id));
    }

    [Fact]
    public void StartOnADedicatedServerPatchesNothing()
    {
        // The Null device is set only around Start and restored before UpdatePortal, so the test
        // passes only if the choice is made when the plugin starts.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        var portal = Start("Home");
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        portal.UpdatePortal();
        Assert.False(Harmony.HasAnyPatches(PortalNameBoardsPlugin.Id));
        Assert.Null(Board(portal));
    }

    [Fact]
    public void EveryPortalGetsAGlowingBoardOfTheSign()
    {
        var portal = Start("<color=red>Home</color>");
        portal.UpdatePortal();
        Assert.Equal(new[] { "plank(Clone)", "canvas(Clone)" }, Board(portal).Cast<Transform>().Select(part => part.name));
        Assert.Empty(Board(portal).gameObject.GetComponentsInChildren<Collider>(true));
        Assert.Equal("Home", Text(portal).text);
        Assert.True(Text(portal).fontMaterial.IsKeywordEnabled(ShaderUtilities.Keyword_Glow));
        Assert.Equal(3, Logged("the board is a sign") + Logged("rests at 3.00 m") + Logged("says 'Home'"));
    }

    [Fact]
    public void RenamingChangesTheTextAndAnUnchangedNameSetsNothing()
    {
        var portal = Start("Home");
        portal.UpdatePortal();
        // A second update with the same name must not write the 'says' line again.
        portal.UpdatePortal();
        portal.SetText("Mine");
        portal.UpdatePortal();
        Assert.Equal("Mine", Text(portal).text);
        Assert.Equal(1, Logged("says 'Home'"));
    }

    [Fact]
    public void ADestroyedBoardIsMadeAgainAndGonePortalsAreForgotten()
    {
        var gone = Start("Gone");
        var home = Object.Instantiate(gone.gameObject, null, false).GetComponent<TeleportWorld>();
        home.SetText("Home");
        gone.UpdatePortal();
        home.UpdatePortal();
        var glows = new[] { Text(gone).fontMaterial, Text(home).fontMaterial };
        Object.Destroy(gone.gameObject);
        Object.Destroy(Board(home).gameObject);
        home.UpdatePortal();
        Assert.Equal("Home", Text(home).text);
        // The stub's == treats destroyed objects as null, which Assert.Null, comparing references,
        // would not see.
        Assert.All(glows, glow => Assert.True(glow == null));
        // Reads the private static map of Portals by reflection, and after gone is destroyed only
        // one entry may remain.
        Assert.Single((IDictionary)typeof(Portals).GetField("entries", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }

    [Fact]
    public void AGameWithoutASignWarnsOnceAndMakesNoBoard()
    {
        ZNetScene.instance.m_prefabs.Remove(ZNetScene.instance.GetPrefab("sign"));
        var portal = Start("Home");
        portal.UpdatePortal();
        portal.UpdatePortal();
        Assert.Null(Board(portal));
        Assert.Equal(1, Logged("the game has no sign"));
    }

    [Fact]
    public void AFailureIsLoggedOnce()
    {
        // A null name is the input that makes the board fail here.
        var portal = Start(null);
        portal.UpdatePortal();
        portal.UpdatePortal();
        Assert.Equal(1, Logged("a board failed, said only once"));
    }

    [Fact]
    public void DestroyingThePluginDestroysEveryBoardAndItsGlow()
    {
        var portal = Start("Home");
        portal.UpdatePortal();
        var board = Board(portal);
        var glow = Text(portal).fontMaterial;
        Object.Destroy(loader);
        portal.UpdatePortal();
        Assert.True(board == null && glow == null);
        Assert.Null(Board(portal));
    }

    // The lintel's top is 3 m high, and the plank's lowest point 0.3 m below the sign's origin.
    [Fact]
    public void TheBoardRestsOnTheHighestPointThatTheRaysHit()
    {
        var portal = Start("Home");
        var cap = new GameObject("cap");
        cap.transform.SetParent(portal.transform, false);
        cap.AddComponent<BoxCollider>().size = new Vector3(0.2f, 7, 0.2f);
        portal.UpdatePortal();
        // The cap is 7 m tall and centred on the portal's origin, so its top at 3.5 m is the
        // highest hit, and 0.3 m lifts the sign's origin above it.
        Assert.Equal(3.5f + 0.3f, Board(portal).localPosition.y, 3);
    }

    // Rays that hit only what is not the portal leave the board on the top of the portal's model.
    [Fact]
    public void WithNoHitOnThePortalTheBoardRestsOnItsModelsTop()
    {
        var portal = Start("Home");
        foreach (var collider in portal.gameObject.GetComponentsInChildren<Collider>(true)) Object.Destroy(collider);
        new GameObject("roof").AddComponent<BoxCollider>().size = new Vector3(10, 8, 10);
        portal.UpdatePortal();
        // The 8 m roof reaches 4 m, above the model's 3 m top, but it is not part of the portal,
        // so 3 m plus 0.3 m is expected.
        Assert.Equal(3 + 0.3f, Board(portal).localPosition.y, 3);
    }
}

public class HotHostTests
{
    readonly HotHost host = new(null, null, "0");

    [Fact]
    public void ReadAssetReadsAFileBesideTheAssembly()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "asset.txt"), "board");
        // Moving the working directory away shows the file is found beside the assembly, not
        // through a relative path.
        Environment.CurrentDirectory = Path.GetTempPath();
        Assert.Equal("board"u8.ToArray(), host.ReadAsset("asset.txt"));
    }

    [Fact]
    public void UnregisterRpcRemovesTheNamedCalls()
    {
        // Runs before any instance is set, so removing calls with no RPC instance must not throw.
        host.UnregisterRpc(new[] { "Board" });
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZRoutedRpc.instance.m_functions["Board".GetStableHashCode()] = ZRoutedRpc.instance.m_functions["Other".GetStableHashCode()] = () => { };
        host.UnregisterRpc(new[] { "Board" });
        Assert.Equal(new[] { "Other".GetStableHashCode() }, ZRoutedRpc.instance.m_functions.Keys);
        // The instance is static, so it is cleared for the other tests.
        ZRoutedRpc.instance = null;
    }
}
