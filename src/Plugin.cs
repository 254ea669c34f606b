/*
 * Whenever a scene loads on the machine acting as server and it is neither the main menu nor the
 * victory scene, one weapon preset is drawn at random and loaded, with each preset's chance
 * proportional to its weight. Weights default to 5, are read once from a tab-separated text file
 * at startup and are rewritten in full whenever a weight changes. A Harmony postfix on the lobby's
 * preset list adds a 0–10 slider to each preset row, and moving it updates the shared weight
 * dictionary that the random draw reads. The preset utility is cached on every scene load,
 * including menu loads, so the draw can use it later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace RandomPresetSwapper
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "yourname.straftat.randompresetswapper";
        public const string PluginName = "Random Preset Swapper";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Upper bound for every weight: file values are clamped to it and it is also the slider's
        /// maximum.
        /// </summary>
        private const int MaxWeight = 10;
        /// <summary>
        /// Weight used for any preset with no stored entry, so new presets start in the middle of
        /// the 0–10 range.
        /// </summary>
        private const int DefaultWeight = 5;

        private static ManualLogSource Log;
        private static ConfigEntry<bool> _enabled;

        // Slider position within each preset-button row (0-1 of the row's width).
        private static ConfigEntry<float> _sliderLeft;
        private static ConfigEntry<float> _sliderRight;

        /// <summary>
        /// Filled by TryCacheUtility and kept for the rest of the session, because the draw reads
        /// presets through it rather than through the manager.
        /// </summary>
        private static WeaponPresetUtility _cachedUtil;
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Null until the first draw; afterwards it holds the previous pick, which
        /// ApplyRandomPreset tries to exclude.
        /// </summary>
        private static string _lastChosen;

        // Persisted weights, loaded once at startup.
        private static readonly Dictionary<string, int> Weights = new Dictionary<string, int>();
        /// <summary>
        /// Set in Awake before LoadWeights runs; SaveWeights writes to the same path.
        /// </summary>
        private static string _weightsPath;

        // UI injection bits, resolved once.
        private static FieldInfo _containerField; // WeaponPresetManager.buttonContainer

        private void Awake()
        {
            Log = Logger;

            _enabled = Config.Bind("General", "Enabled", true,
                "Master toggle. When false, presets are never swapped automatically.");

            _sliderLeft = Config.Bind("UI", "RowSliderLeft", 0.03f,
                "Left edge of the weight slider within each preset row (0-1 of row width).");
            _sliderRight = Config.Bind("UI", "RowSliderRight", 0.80f,
                "Right edge of the weight slider within each preset row (0-1 of row width).");

            _weightsPath = Path.Combine(Paths.ConfigPath, "RandomPresetSwapper.weights.txt");
            LoadWeights();

            // Looked up once by name; PopulatePostfix checks it for null before reading the
            // container through it.
            _containerField = AccessTools.Field(typeof(WeaponPresetManager), "buttonContainer");

            // The in-lobby preset list. Gameplay swapping is driven by the
            // scene hook below.
            try
            {
                // The patch sits in a try block, so a failure only logs a warning and leaves the
                // rows without sliders, while the scene hook below still swaps presets.
                var harmony = new Harmony(PluginGuid);
                harmony.Patch(
                    AccessTools.Method(typeof(WeaponPresetManager), "PopulatePresetList"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(PopulatePostfix)));
            }
            catch (Exception e)
            {
                Log.LogWarning("[RandomPresetSwapper] Could not patch preset list UI (sliders disabled): " + e.Message);
            }

            // Every scene load, including the initial load on host join.
            SceneManager.sceneLoaded += OnSceneLoaded;

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded. Enabled = {_enabled.Value}");
        }

        // ------------------------------------------------------------------
        // Weights persistence
        // ------------------------------------------------------------------

        static void LoadWeights()
        {
            try
            {
                // A missing file is not an error: Weights stays empty and every preset falls back
                // to DefaultWeight.
                if (!File.Exists(_weightsPath)) return;
                foreach (var line in File.ReadAllLines(_weightsPath))
                {
                    // The last tab is used, so a preset name may itself contain tabs and only the
                    // text after the final tab is parsed as the weight.
                    int tab = line.LastIndexOf('\t');
                    // Skips lines with no tab (-1) or with an empty name (0).
                    if (tab <= 0) continue;
                    string name = line.Substring(0, tab);
                    // Values that do not parse are dropped, so that preset keeps the default.
                    // Parsed values are clamped, so "A\t15" gives 10 and "A\t-3" gives 0. If a
                    // name appears twice, the later line wins.
                    if (int.TryParse(line.Substring(tab + 1), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int w))
                        Weights[name] = Mathf.Clamp(w, 0, MaxWeight);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("[RandomPresetSwapper] Could not read weights file: " + e.Message);
            }
        }

        static void SaveWeights()
        {
            try
            {
                // The whole file is rewritten from the dictionary, one "name<TAB>weight" line per
                // entry, in the same format LoadWeights reads. Entries for presets that no longer
                // exist are kept.
                File.WriteAllLines(_weightsPath,
                    Weights.Select(kv => kv.Key + "\t" + kv.Value.ToString(CultureInfo.InvariantCulture))
                           .ToArray());
            }
            catch (Exception e)
            {
                Log.LogWarning("[RandomPresetSwapper] Could not save weights: " + e.Message);
            }
        }

        static int GetWeight(string name)
            => Weights.TryGetValue(name, out int w) ? w : DefaultWeight;

        // ------------------------------------------------------------------
        // Gameplay swap
        // ------------------------------------------------------------------

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Runs before the Enabled check, so the utility is cached even while swapping is
            // turned off.
            TryCacheUtility();

            if (!_enabled.Value) return;

            if (!IsGameplayScene(scene))
            {
                Log.LogInfo($"[RandomPresetSwapper] '{scene.name}' looks like a menu/lobby/victory scene — skipping.");
                return;
            }

            // Host only.
            if (InstanceFinder.NetworkManager == null || !InstanceFinder.NetworkManager.IsServer) return;

            ApplyRandomPreset();
        }

        static bool IsGameplayScene(Scene scene)
        {
            GameManager gm = GameManager.Instance;
            // With no GameManager the scene cannot be classified, so nothing is swapped.
            if (gm == null) return false;
            if (string.Equals(scene.name, gm.MainMenuSceneName, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(scene.name, gm.VictorySceneName, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        // Cache while still in menu/lobby, so the utility is known by the
        // time a gameplay scene loads.
        static void TryCacheUtility()
        {
            // Only the first non-null utility is ever cached.
            if (_cachedUtil != null) return;
            WeaponPresetManager mgr = WeaponPresetManager.Instance;
            if (mgr != null && mgr.weaponPresetUtil != null)
            {
                _cachedUtil = mgr.weaponPresetUtil;
                Log.LogInfo("[RandomPresetSwapper] Cached WeaponPresetUtility reference.");
            }
        }

        static void ApplyRandomPreset()
        {
            if (_cachedUtil == null || _cachedUtil.Presets == null || _cachedUtil.Presets.Count == 0)
            {
                Log.LogWarning("[RandomPresetSwapper] No presets available to choose from.");
                return;
            }

            var names = _cachedUtil.Presets.Keys.ToList();

            // Avoid repeating the last pick while an alternative has weight.
            List<string> pool = names;
            // Exclusion needs at least two presets and an earlier pick to take effect.
            if (_lastChosen != null && names.Count > 1)
            {
                var withoutLast = names.Where(k => k != _lastChosen).ToList();
                // The previous pick is dropped if any other preset has weight, or if the previous
                // pick has none anyway. It stays in the pool only when it alone has positive
                // weight. Example: A=5 last, B=0, C=0 keeps A; A=0 last, B=0 removes A, and the
                // all-zero branch below then picks uniformly from B.
                if (withoutLast.Sum(k => GetWeight(k)) > 0 || GetWeight(_lastChosen) <= 0)
                    pool = withoutLast;
            }

            int total = pool.Sum(k => GetWeight(k));
            string chosen;

            if (total <= 0)
            {
                Log.LogWarning("[RandomPresetSwapper] All preset weights are 0 — choosing uniformly.");
                // With every weight at 0, each preset in the pool is equally likely.
                chosen = pool[Rng.Next(pool.Count)];
            }
            else
            {
                // Weighted roll on an integer range.
                int roll = Rng.Next(total);
                // Fallback used only if the loop below finishes without a match.
                chosen = pool[pool.Count - 1];
                // Walks cumulative weight bands. With A=5, B=3, C=2, total is 10; roll 6 fails A
                // (6<5 is false), becomes 1, and 1<3 selects B. A preset with weight 0 owns an
                // empty band and is never selected here.
                foreach (string k in pool)
                {
                    int w = GetWeight(k);
                    if (roll < w) { chosen = k; break; }
                    roll -= w;
                }
            }

            _lastChosen = chosen;
            _cachedUtil.LoadPreset(chosen);
            // The logged total is the pool's sum, which may leave out the previous pick's weight.
            Log.LogInfo($"[RandomPresetSwapper] Loaded preset '{chosen}' (weight {GetWeight(chosen)} of {total}).");
        }

        // ------------------------------------------------------------------
        // Lobby UI: stack a weight slider under each preset button
        // ------------------------------------------------------------------

        // Runs after the game has (re)built the list. New buttons are appended
        // in order, so the last N children of the container correspond 1:1 to
        // the last N presets.
        static void PopulatePostfix(WeaponPresetManager __instance)
        {
            try
            {
                // The container is a private field read through reflection; if the field is
                // missing, nothing is added.
                Transform container = _containerField != null
                    ? _containerField.GetValue(__instance) as Transform : null;
                WeaponPresetUtility util = __instance.weaponPresetUtil;
                if (container == null || util == null || util.Presets == null) return;

                int presetCount = util.Presets.Count;
                int childCount = container.childCount;

                // When there are fewer children than presets, the loop starts at child 0. Rows
                // that already have a slider, or whose label is not a preset name, are skipped in
                // AddSlider.
                for (int i = Math.Max(0, childCount - presetCount); i < childCount; i++)
                    AddSlider(container.GetChild(i));
            }
            catch (Exception e)
            {
                Log.LogWarning("[RandomPresetSwapper] Slider UI error: " + e.Message);
            }
        }

        // Locate the button's label by type name + walk, so this holds across
        // TMP versions.
        static Component FindLabel(Transform row)
        {
            // Passing true includes inactive children. The first component in hierarchy order that
            // is a TextMeshProUGUI, or derives from TMP_Text, is used as the label.
            foreach (Component c in row.GetComponentsInChildren<Component>(true))
            {
                // Components whose script failed to load appear as null and are skipped.
                if (c == null) continue;
                Type t = c.GetType();
                if (t.Name == "TextMeshProUGUI" || t.Name == "TMP_Text") return c;
                for (Type b = t.BaseType; b != null; b = b.BaseType)
                    if (b.Name == "TMP_Text") return c;
            }
            return null;
        }

        /// <summary>
        /// Text is read through reflection on the "text" property, so this needs no compile-time
        /// reference to the TMP types.
        /// </summary>
        static string GetText(Component c)
        {
            PropertyInfo p = c.GetType().GetProperty("text");
            return p != null ? p.GetValue(c, null) as string : null;
        }

        static void SetText(Component c, string s)
        {
            PropertyInfo p = c.GetType().GetProperty("text");
            if (p != null) p.SetValue(c, s, null);
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            // Setting the parent with worldPositionStays false keeps the new rect's local layout
            // values instead of converting them from world space.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// The label's text serves as the preset key, so a slider's weight is stored under the
        /// exact name shown on its button.
        /// </summary>
        static void AddSlider(Transform row)
        {
            Component label = FindLabel(row);
            if (label == null) return;
            string key = GetText(label);
            if (string.IsNullOrEmpty(key) || !HasPreset(key)) return;
            // Because of this check, rebuilding the list repeatedly does not stack more sliders on
            // a row.
            if (row.Find("WeightSlider") != null) return; // already done

            if (!(row is RectTransform)) return;

            // Placed via anchors (fraction of the row), not the row's height.
            // Config-adjustable.
            RectTransform sliderRect = NewRect("WeightSlider", row);
            // With ignoreLayout on, a layout group on the row does not place or resize the slider,
            // so the anchors below decide its position alone.
            var le = sliderRect.gameObject.AddComponent<LayoutElement>();
            le.ignoreLayout = true;
            // The bar covers the bottom 20% of the row's height. Horizontally it spans the
            // configured fractions, which by default run from 3% to 80% of the row's width.
            sliderRect.anchorMin = new Vector2(_sliderLeft.Value, 0f);
            sliderRect.anchorMax = new Vector2(_sliderRight.Value, 0.2f);
            sliderRect.offsetMin = Vector2.zero;
            sliderRect.offsetMax = Vector2.zero;

            RectTransform bg = NewRect("Background", sliderRect);
            Stretch(bg);
            var bgImg = bg.gameObject.AddComponent<Image>();
            bgImg.color = new Color(0.1f, 0.1f, 0.1f, 0.9f);

            RectTransform fillArea = NewRect("Fill Area", sliderRect);
            Stretch(fillArea);

            RectTransform fill = NewRect("Fill", fillArea);
            Stretch(fill);
            var fillImg = fill.gameObject.AddComponent<Image>();
            fillImg.color = new Color(0.25f, 0.75f, 0.35f, 1f);
            // The fill no longer receives pointer raycasts.
            fill.DisableRaycastTarget();

            RectTransform handleArea = NewRect("Handle Slide Area", sliderRect);
            Stretch(handleArea);
            handleArea.offsetMin = new Vector2(6f, 0f);   // inset so the thumb is
            handleArea.offsetMax = new Vector2(-6f, 0f);  // grabbable at both ends

            // With zero-width anchors and a width of 12, the handle is 12 units wide and as tall
            // as the bar. The slider then moves the handle's anchors to match its value.
            RectTransform handle = NewRect("Handle", handleArea);
            handle.sizeDelta = new Vector2(12f, 0f);       // full bar height
            handle.anchorMin = new Vector2(0f, 0f);
            handle.anchorMax = new Vector2(0f, 1f);
            var handleImg = handle.gameObject.AddComponent<Image>();
            handleImg.color = Color.white;

            Slider slider = sliderRect.gameObject.AddComponent<Slider>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.targetGraphic = handleImg;
            slider.direction = Slider.Direction.LeftToRight;
            // The range 0–10 with whole numbers matches the weight range, so every value the
            // slider sends rounds to a valid weight.
            slider.minValue = 0;
            slider.maxValue = MaxWeight;
            slider.wholeNumbers = true;
            // With navigation off, keyboard or gamepad navigation does not select the slider.
            slider.navigation = new Navigation { mode = Navigation.Mode.None };

            // Re-enable so the handle/fill snap to the final layout.
            slider.enabled = false;
            slider.enabled = true;

            // Value readout: a second copy of the label, stretched over the
            // bar. A child of the Slider yet not one of its rects, so it
            // neither intercepts the drag nor moves the handle.
            Component valueText = null;
            try
            {
                // The readout is cloned from the label so it uses the same font and style.
                GameObject go = UnityEngine.Object.Instantiate(label.gameObject, sliderRect);
                go.name = "WeightValue";
                RectTransform vrt = (RectTransform)go.transform;
                Stretch(vrt);  // stretches over the bar

                // The clone has the same component type as the label, so it is fetched by that
                // type.
                valueText = go.GetComponent(label.GetType());
                Type textType = valueText.GetType();

                // Small, fixed-size, non-wrapping.
                PropertyInfo fs = textType.GetProperty("fontSize");
                // These properties are looked up by name and set only if present.
                if (fs != null) fs.SetValue(valueText, 12f, null);
                PropertyInfo autosize = textType.GetProperty("enableAutoSizing");
                if (autosize != null) autosize.SetValue(valueText, false, null);
                PropertyInfo wrap = textType.GetProperty("enableWordWrapping");
                if (wrap != null) wrap.SetValue(valueText, false, null);

                Graphic g = valueText as Graphic;
                // With raycasts off, the readout does not take pointer events meant for the
                // slider.
                if (g != null) g.raycastTarget = false;
            }
            catch (Exception e)
            {
                Log.LogWarning("[RandomPresetSwapper] No value readout: " + e.Message);
            }

            // Initial value, then live updates.
            slider.SetValueWithoutNotify(GetWeight(key));
            if (valueText != null) SetText(valueText, GetWeight(key).ToString(CultureInfo.InvariantCulture));

            // The listener captures this row's key and readout. Every step of the slider writes
            // the weight to the shared dictionary and saves the whole file, and the next draw
            // reads the new value.
            slider.onValueChanged.AddListener(v =>
            {
                int w = Mathf.RoundToInt(v);
                Weights[key] = w;
                if (valueText != null) SetText(valueText, w.ToString(CultureInfo.InvariantCulture));
                SaveWeights();
            });
        }

        /// <summary>
        /// Reads the live manager's utility when a manager exists and otherwise falls back to the
        /// cached one. Returns false if neither utility has a presets table.
        /// </summary>
        static bool HasPreset(string name)
        {
            WeaponPresetManager mgr = WeaponPresetManager.Instance;
            WeaponPresetUtility u = mgr != null ? mgr.weaponPresetUtil : _cachedUtil;
            return u != null && u.Presets != null && u.Presets.ContainsKey(name);
        }
    }

    internal static class RectExt
    {
        /// <summary>
        /// Turns off raycast targeting on the rect's Graphic, if it has one. Rects without a
        /// Graphic are left as they are.
        /// </summary>
        public static void DisableRaycastTarget(this RectTransform rt)
        {
            Graphic g = rt.GetComponent<Graphic>();
            if (g != null) g.raycastTarget = false;
        }
    }
}
