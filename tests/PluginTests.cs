using System.IO;
using System.Linq;
using BepInEx;
using FishNet.Managing;
using HarmonyLib;
using RandomPresetSwapper;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The host, played once for the whole run: the plug-in keeps its state in statics.</summary>
public sealed class Host
{
    public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    public string WeightsFile => Path.Combine(Dir, "RandomPresetSwapper.weights.txt");
    public readonly Plugin Plugin;
    public readonly NetworkManager Network;
    public readonly WeaponPresetManager Presets;

    public Host()
    {
        // The weights file's odd lines feed the file test, which expects Tab\tName 7, High 15
        // clamped to 10, Low -3 raised to 0, unparsable Bad at the default 5, and the later Twice
        // line (9) winning over the earlier one.
        File.WriteAllLines(WeightsFile, new[]
        {
            "NoTab", "Gone\t3", "Tab\tName\t7", "High\t15", "Low\t-3", "Bad\tx", "Twice\t2", "Twice\t9",
            "Zero\t0", "Nil\t0", "None\t0",
        });
        // These edges come back as the slider's anchorMin.x and anchorMax.x in the settings test.
        File.WriteAllText(Path.Combine(Dir, Plugin.PluginGuid + ".cfg"), "[UI]\nRowSliderLeft = 0.1\nRowSliderRight = 0.6\n");
        Paths.ConfigPath = Dir;
        // Must come after ConfigPath is set, because the BaseUnityPlugin constructor builds its
        // .cfg path from it.
        Plugin = new GameObject("BepInEx").AddComponent<Plugin>();
        Network = new GameObject("Network").AddComponent<NetworkManager>();
        Network.IsServer = true;
        new GameObject("Game").AddComponent<GameManager>();
        Presets = new GameObject("Presets").AddComponent<WeaponPresetManager>();
        SceneManager.LoadScene("MainMenu");
    }
}

/// <summary>
/// xUnit creates one Host for the whole collection and does not run tests in the same collection in
/// parallel.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Host> { }

[Collection("host")]
public class PluginTests
{
    private readonly Host host;
    private WeaponPresetUtility Util => host.Presets.weaponPresetUtil;

    public PluginTests(Host host) => this.host = host;

    private void Use(params string[] names)
    {
        // Only the table is reset; rows that earlier tests added stay in ButtonContainer, since
        // PopulatePresetList only appends.
        Util.Presets.Clear();
        foreach (string n in names) Util.Presets[n] = new object();
    }

    private string Load(string scene)
    {
        // Clearing first makes a null result mean that this load picked nothing; this works
        // because the stub's LoadScene raises sceneLoaded before returning.
        Util.LoadedPreset = null;
        SceneManager.LoadScene(scene);
        return Util.LoadedPreset;
    }

    private Transform Container => host.Presets.transform.Find("ButtonContainer");

    private Transform Row(string name) => Container.Find(name);

    private Slider SliderOn(string name) => Row(name).Find("WeightSlider")?.GetComponent<Slider>();

    private static string Readout(Slider s) => s.transform.Find("WeightValue").GetComponent<TMP_Text>().text;

    [Fact]
    public void Load_PatchesTheLobbyListAndHooksSceneLoads()
    {
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(WeaponPresetManager), "PopulatePresetList"));
        Assert.Contains(patches.Postfixes, p => p.owner == Plugin.PluginGuid);
        Use("Solo");
        Assert.Equal("Solo", Load("Map"));
    }

    [Fact]
    public void Draw_GameplaySceneOnHostLoadsAWeightedPresetOtherThanThePrevious()
    {
        Use("Alpha", "Bravo", "Charlie", "Zero");
        // Zero has weight 0 in the weights file, so across 90 draws only the other three should
        // appear; Skip(1).Zip pairs each pick with the one before it, so no two picks in a row may
        // match.
        var picks = Enumerable.Range(0, 90).Select(_ => Load("Map")).ToList();
        Assert.Equal(new[] { "Alpha", "Bravo", "Charlie" }, picks.Distinct().OrderBy(p => p));
        Assert.All(picks.Skip(1).Zip(picks), pair => Assert.NotEqual(pair.First, pair.Second));

        // The previous pick stays when it alone has weight.
        Use("Alpha", "Zero");
        // When Alpha is the only preset with weight, the rule against repeats gives way and Alpha
        // is picked every time.
        Assert.All(Enumerable.Range(0, 20), _ => Assert.Equal("Alpha", Load("Map")));
    }

    [Fact]
    public void Draw_AllWeightsZeroPicksUniformly()
    {
        Use("Zero", "Nil", "None");
        var picks = Enumerable.Range(0, 90).Select(_ => Load("Map")).ToList();
        Assert.Equal(new[] { "Nil", "None", "Zero" }, picks.Distinct().OrderBy(p => p));
        Assert.All(picks.Skip(1).Zip(picks), pair => Assert.NotEqual(pair.First, pair.Second));
    }

    [Fact]
    public void Draw_MenusClientsAndAnEmptyTableLoadNothing()
    {
        Use("Alpha", "Bravo");
        // Menu and victory scene names match whatever their case.
        Assert.Null(Load("mainmenu"));
        Assert.Null(Load("VICTORYSCENE"));
        host.Network.IsServer = false;
        // The finally restores hosting so that later tests still draw.
        try { Assert.Null(Load("Map")); }
        finally { host.Network.IsServer = true; }
        Use();
        Assert.Null(Load("Map"));
    }

    [Fact]
    public void Sliders_ShowTheWeightAndMovingOneChangesDrawReadoutAndFile()
    {
        Use("Slid", "Other");
        host.Presets.PopulatePresetList();
        Slider slider = SliderOn("Slid");
        // Slid has no line in the weights file, so its slider starts at the default 5 on a range
        // of 0 to 10.
        Assert.Equal((0f, 10f, 5f, "5"), (slider.minValue, slider.maxValue, slider.value, Readout(slider)));
        Assert.NotNull(SliderOn("Other"));

        slider.value = 0;
        Assert.Equal("0", Readout(slider));
        Assert.All(Enumerable.Range(0, 20), _ => Assert.Equal("Other", Load("Map")));
        var lines = File.ReadAllLines(host.WeightsFile);
        Assert.Contains("Slid\t0", lines);
    }

    [Fact]
    public void Sliders_NoSecondSliderOnARebuildAndNoneOnARowThatIsNoPreset()
    {
        Use("Once");
        host.Presets.PopulatePresetList();
        host.Presets.PopulatePresetList();
        Transform once = Row("Once");
        // A second PopulatePresetList on the same row must not add a second WeightSlider child.
        Assert.Single(Enumerable.Range(0, once.childCount), i => once.GetChild(i).gameObject.name == "WeightSlider");

        var header = new GameObject("Header", typeof(RectTransform));
        header.transform.SetParent(Container, false);
        header.AddComponent<TextMeshProUGUI>().text = "Header";
        host.Presets.PopulatePresetList();
        Assert.Null(Row("Header").Find("WeightSlider"));
    }

    [Fact]
    public void WeightsFile_IsReadWithItsRulesAndRewrittenWholeOnEachChange()
    {
        Use("Tab\tName", "High", "Low", "Bad", "Twice", "Unlisted");
        host.Presets.PopulatePresetList();
        // Unlisted has no line in the file and gets the default 5, like the other presets the file
        // does not name.
        Assert.Equal(new[] { 7f, 10f, 0f, 5f, 9f, 5f }, Util.Presets.Keys.Select(k => SliderOn(k).value));

        SliderOn("Unlisted").value = 4;
        var lines = File.ReadAllLines(host.WeightsFile);
        // Assert.Subset checks that every listed line is in the file: Gone stays though it is no
        // preset, and the clamped values are written back.
        Assert.Subset(lines.ToHashSet(), new[] { "Gone\t3", "High\t10", "Low\t0", "Tab\tName\t7", "Twice\t9", "Unlisted\t4" }.ToHashSet());
    }

    [Fact]
    public void Settings_DisabledStopsSwapsAndRowSliderEdgesPlaceTheSlider()
    {
        Use("Placed");
        host.Presets.PopulatePresetList();
        var rect = (RectTransform)SliderOn("Placed").transform;
        Assert.Equal((0.1f, 0.6f), (rect.anchorMin.x, rect.anchorMax.x));

        // The stub's Bind returns the entry already made for this key, so setting it here switches
        // the plug-in off until the finally restores it.
        var enabled = host.Plugin.Config.Bind("General", "Enabled", true, "");
        enabled.Value = false;
        try { Assert.Null(Load("Map")); }
        finally { enabled.Value = true; }
    }
}
