// Stand-in for the game's own types that the plug-in uses: the scene names, the weapon presets
// and the lobby's preset list, which lays one button row per preset.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    public string MainMenuSceneName = "MainMenu";
    public string VictorySceneName = "VictoryScene";

    private void Awake() => Instance = this;
}

public class WeaponPresetUtility
{
    /// <summary>The presets by name; what a preset holds is the game's own and opaque here.</summary>
    public Dictionary<string, object> Presets = new Dictionary<string, object>();

    /// <summary>The name given to the last LoadPreset.</summary>
    public string LoadedPreset { get; set; }

    public void LoadPreset(string name) => LoadedPreset = name;
}

public class WeaponPresetManager : MonoBehaviour
{
    public static WeaponPresetManager Instance { get; private set; }

    public WeaponPresetUtility weaponPresetUtil = new WeaponPresetUtility();

    private Transform buttonContainer;

    private void Awake()
    {
        Instance = this;
        buttonContainer = new GameObject("ButtonContainer", typeof(RectTransform)).transform;
        buttonContainer.SetParent(transform, false);
    }

    /// <summary>Appends a row for each preset that has none yet: a button named after the preset
    /// with a child "Label" showing its name.</summary>
    public void PopulatePresetList()
    {
        foreach (string preset in weaponPresetUtil.Presets.Keys)
        {
            if (buttonContainer.Find(preset) != null) continue;
            var row = new GameObject(preset, typeof(RectTransform));
            row.transform.SetParent(buttonContainer, false);
            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(row.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = preset;
        }
    }
}
