// The start: does the host's part around the plug-in, as BepInEx and the game would, through the
// stand-ins in stubs/. Arguments name the presets; standard input takes one command a line:
// lobby, slide NAME N, scene NAME.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using FishNet.Managing;
using RandomPresetSwapper;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// BepInEx: the settings folder, then the plug-in.
Paths.ConfigPath = Directory.CreateDirectory(Path.Combine("BepInEx", "config")).FullName;
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// The game, on the machine that hosts.
new GameObject("NetworkManager").AddComponent<NetworkManager>().IsServer = true;
GameManager game = new GameObject("GameManager").AddComponent<GameManager>();
WeaponPresetManager presets = new GameObject("WeaponPresetManager").AddComponent<WeaponPresetManager>();
foreach (string name in args) presets.weaponPresetUtil.Presets[name] = new object();
SceneManager.LoadScene(game.MainMenuSceneName);

Transform rows = presets.transform.Find("ButtonContainer");
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1].Trim() : "";
    int space = rest.LastIndexOf(' ');
    if (words[0] == "lobby")
    {
        presets.PopulatePresetList();
        for (int i = 0; i < rows.childCount; i++)
        {
            Transform row = rows.GetChild(i);
            Slider slider = row.Find("WeightSlider")?.GetComponent<Slider>();
            string label = row.Find("Label").GetComponent<TMP_Text>().text;
            Console.WriteLine(slider == null ? $"{label}: no slider"
                : $"{label}: slider at {slider.value}, readout '{slider.transform.Find("WeightValue").GetComponent<TMP_Text>().text}'");
        }
    }
    else if (words[0] == "slide" && space > 0 && float.TryParse(rest.Substring(space + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
    {
        string name = rest.Substring(0, space);
        Slider slider = rows.Find(name)?.Find("WeightSlider")?.GetComponent<Slider>();
        if (slider == null) Console.WriteLine($"no slider on a row named '{name}' (type lobby first)");
        else slider.value = value;
    }
    else if (words[0] == "scene" && rest != "")
    {
        presets.weaponPresetUtil.LoadedPreset = null;
        SceneManager.LoadScene(rest);
        Console.WriteLine($"scene '{rest}': " + (presets.weaponPresetUtil.LoadedPreset is string p ? $"loaded preset '{p}'" : "no preset loaded"));
    }
    else Console.WriteLine("commands: lobby | slide NAME N | scene NAME");
}
