/*
 * Registers two sponge items with the game and sets up how they are harvested and dried. Awake
 * binds every config entry, registers the Q/E snap buttons and key hints, loads models and icons,
 * installs Harmony patches and adds the placement controller. Once vanilla prefabs exist, a
 * one-time handler does the rest in a set order. It clones the Hammer into Wet Sponge and Dried
 * Sponge and builds a networked dry-zone prefab stripped down to its ZNetView. It then makes
 * sponge prefabs yield Wet Sponge and adds a Wet-to-Dried cooking conversion. The static config
 * entries and prefabs are the state other classes read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SpongeMod
{
    /// <summary>
    /// Jotunn's EveryoneMustHaveMod with Minor strictness makes peers that lack the mod, or whose
    /// major or minor version differs, fail the connection check.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the BepInEx config identity, the Harmony instance id and the owner of the
        /// registered input buttons, so changing it detaches existing settings and bindings.
        /// </summary>
        public const string ModGuid = "cyverix.Sponge";
        public const string ModName = "Sponge";
        public const string ModVersion = "1.10.18";
        /// <summary>
        /// The cloned zone prefab is registered under this name, and it is the name the network
        /// prefab registry knows it by.
        /// </summary>
        internal const string DryZonePrefabName = "SpongeDryZone";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it is null outside the plugin's lifetime.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Static so other classes can read settings without a plugin reference. All of them are
        /// null until Awake has bound them.
        /// </summary>
        internal static ConfigEntry<float> HarvestAmountMultiplier;
        internal static ConfigEntry<float> DryingTimeMultiplier;
        internal static ConfigEntry<float> AbsorptionSize;
        internal static ConfigEntry<float> PlacementDistance;
        internal static ConfigEntry<float> SpongeWeight;
        internal static ConfigEntry<bool> PlacementSnapping;
        internal static ConfigEntry<float> AboveWaterPlacementHeight;
        internal static ConfigEntry<float> HeldModelScale;
        internal static ConfigEntry<Vector3> HeldModelOffset;
        internal static ConfigEntry<bool> FollowWaterSurface;
        /// <summary>
        /// These twelve colour entries hold hex text rather than Color values. Readers parse them
        /// through ReadHex on each use, which is how edits can apply live.
        /// </summary>
        internal static ConfigEntry<string> DryPreviewColor, RefillPreviewColor, InvalidPreviewColor, DryOverlayColor, RefillOverlayColor, InvalidOverlayColor,
            DryAreaFillColor, DryAreaOutlineColor, WetAreaFillColor, WetAreaOutlineColor, DryPlacementFillColor, WetPlacementFillColor;
        /// <summary>
        /// Bound with an AcceptableValueRange of 0 to 1, which BepInEx clamps values to.
        /// </summary>
        internal static ConfigEntry<float> DryHologramOpacity, WetHologramOpacity;
        internal static ConfigEntry<bool> DryHologramBorders, WetHologramBorders;
        /// <summary>
        /// Remembers each "Key:value" pair that has already been warned about, so each distinct bad
        /// value is logged once rather than on every read.
        /// </summary>
        private static readonly HashSet<string> InvalidColors = new HashSet<string>();
        // Sponge output should be about one quarter of its source model size.
        private const float SpongeModelScale = 0.25f;

        /// <summary>
        /// Filled by the vanilla-prefabs handler. They stay null if the Hammer template or the
        /// networked base prefab cannot be found.
        /// </summary>
        internal static GameObject WetSpongePrefab;
        internal static GameObject DriedSpongePrefab;
        internal static GameObject DryZonePrefab;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Set only when one of the generic sponge candidate names resolves to a prefab.
        /// </summary>
        internal static string VanillaSpongePrefabName;

        /// <summary>
        /// Filled by LoadAssets and consumed by RegisterItems. A null model keeps the Hammer
        /// visual, and a null icon leaves the item iconless.
        /// </summary>
        private AssetBundle _assetBundle;
        private GameObject _wetSpongeModel;
        private GameObject _driedSpongeModel;
        private Sprite _wetSpongeIcon;
        private Sprite _driedSpongeIcon;
        private Harmony _harmony;

        /// <summary>
        /// Static so the placement controller can query the same button objects that InputManager
        /// and the key hints were given.
        /// </summary>
        internal static ButtonConfig SnapPrevious, SnapNext;

        /// <summary>
        /// Order matters here. Config must be bound before anything reads it. Assets must be loaded
        /// before the prefab handler clones items with them. The handler must be subscribed before
        /// vanilla prefabs become available.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            HarvestAmountMultiplier = Config.Bind("Harvesting", "HarvestAmountMultiplier", 1f,
                "Multiplier applied to the vanilla sponge harvest/drop amount.");
            // Read once, when the cooking conversion is created. Values below 0.01 are raised to
            // 0.01.
            DryingTimeMultiplier = Config.Bind("Drying", "DryingTimeMultiplier", 1f,
                "Multiplier applied to a vanilla meat cooking time.");
            // The description says the network owner resizes loaded zones to this value.
            AbsorptionSize = Config.Bind("Absorption", "AbsorptionSize", 1f,
                "Side length in metres of the cubic dry volume created by one Dried Sponge. Default 1.0 = 1 metre. Existing loaded zones are resized to this value by their network owner.");
            PlacementDistance = Config.Bind("Absorption", "PlacementDistance", 0f,
                "0 follows the player build range; a positive value overrides it. No minimum distance from the player.");
            // Read once per item at registration and clamped to at least 0, so a negative weight
            // becomes 0.
            SpongeWeight = Config.Bind("Items", "Weight", 1f,
                "Weight of both Wet Sponge and Dried Sponge.");
            PlacementSnapping = Config.Bind("Absorption", "Snapping", true,
                "Automatically snap Sponge dry areas to nearby existing dry-area edges.");
            AboveWaterPlacementHeight = Config.Bind("Absorption", "AboveWaterPlacementHeight", 4f,
                "Allow dry-zone placement this many metres above current water. Placement support only: animated water clipping requires a compatible shader.");
            // Clamped to at least 0.01 when the hand visual is built.
            HeldModelScale = Config.Bind("Visuals", "HeldModelScale", 0.12f,
                "Held sponge scale. Dropped sponge scale is unchanged. Restart after changing.");
            // Applied as the local position of the held copy under the "attach" node.
            HeldModelOffset = Config.Bind("Visuals", "HeldModelOffset", new Vector3(0f, 0f, 0.06f),
                "Local held-model offset in metres. Restart after changing.");
            FollowWaterSurface = Config.Bind("Placement", "FollowWaterSurface", true,
                "Keep the top of surface placements at current water height. Hold Left Control for free-height placement.");
            // The last two hex digits are the alpha. In the fill defaults, 2E is 46 of 255, about
            // 0.18, which makes those fills translucent. Colours without that byte are fully
            // opaque.
            DryPreviewColor = BindHex("DryPreviewColor", "#1AFF33FF", "Valid drying preview edges");
            RefillPreviewColor = BindHex("RefillPreviewColor", "#268CFFFF", "Valid refill preview edges");
            InvalidPreviewColor = BindHex("InvalidPreviewColor", "#FF1A1AFF", "Invalid placement preview edges");
            DryOverlayColor = BindHex("DryOverlayColor", "#00FF00FF", "Drying outline drawn over water");
            RefillOverlayColor = BindHex("RefillOverlayColor", "#00FFFFFF", "Refill outline drawn over water");
            InvalidOverlayColor = BindHex("InvalidOverlayColor", "#FF0000FF", "Invalid outline drawn over water");
            DryAreaFillColor = BindHex("DryAreaFillColor", "#3380FF2E", "Existing dry-area translucent fill");
            DryAreaOutlineColor = BindHex("DryAreaOutlineColor", "#40A6FFCC", "Existing dry-area outline drawn over water");
            WetAreaFillColor = BindHex("WetAreaFillColor", "#3380FF2E", "Existing area fill while holding a Wet Sponge");
            WetAreaOutlineColor = BindHex("WetAreaOutlineColor", "#40A6FFCC", "Existing area border while holding a Wet Sponge");
            DryPlacementFillColor = BindHex("DryPlacementFillColor", "#1AFF332E", "Dry Sponge placement fill");
            WetPlacementFillColor = BindHex("WetPlacementFillColor", "#268CFF2E", "Wet Sponge refill placement fill");
            // The multiplier scales the alpha taken from the hex colour. For example, hex alpha CC
            // (0.8) times 0.5 gives 0.4.
            DryHologramOpacity = Config.Bind("Hologram Colors", "DryHologramOpacity", 1f, new ConfigDescription("Local Dry Sponge hologram opacity multiplier; 0 = invisible, 1 = hex alpha.", new AcceptableValueRange<float>(0f, 1f)));
            WetHologramOpacity = Config.Bind("Hologram Colors", "WetHologramOpacity", 1f, new ConfigDescription("Local Wet Sponge hologram opacity multiplier; 0 = invisible, 1 = hex alpha.", new AcceptableValueRange<float>(0f, 1f)));
            DryHologramBorders = Config.Bind("Hologram Colors", "DryHologramBorders", true, "Local Dry Sponge hologram borders. Disabling keeps translucent fills visible.");
            WetHologramBorders = Config.Bind("Hologram Colors", "WetHologramBorders", true, "Local Wet Sponge hologram borders. Disabling keeps translucent fills visible.");

            RegisterKeyHints();
            LoadAssets();

            // The handler unsubscribes itself after running, so registration happens once per
            // session.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // PatchAll applies every Harmony-attributed patch class in this assembly under the
            // mod's id, and OnDestroy undoes them with UnpatchSelf.
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();
            Log = Logger;
            // The controller lives on the plugin's own GameObject, so it is created and destroyed
            // together with the plugin.
            gameObject.AddComponent<SpongePlacementController>();
        }

        /// <summary>
        /// Every colour lands in the "Hologram Colors" section. The format help is appended to each
        /// description.
        /// </summary>
        private ConfigEntry<string> BindHex(string key, string value, string description)
        {
            return Config.Bind("Hologram Colors", key, value,
                description + ". Hex #RRGGBB or #RRGGBBAA (AA = opacity). Changes apply live. Invalid values use the default.");
        }

        /// <summary>
        /// Normalises and strictly validates the text before Unity parses it. For example, " 00ff00
        /// " is trimmed, gets a "#" prefix, has length 7 and all hex digits, and parses as opaque
        /// green. A null entry returns the fallback without a warning.
        /// </summary>
        internal static Color ReadHex(ConfigEntry<string> entry, Color fallback)
        {
            if (entry == null) return fallback;
            string original = entry.Value ?? "";
            string value = original.Trim();
            // A missing "#" is added so that bare "RRGGBB" input is also accepted.
            if (!value.StartsWith("#")) value = "#" + value;
            // Only 6- or 8-digit forms pass. Short "#RGB" values and colour names such as "red"
            // (which becomes "#red") are rejected even though ColorUtility could parse some of
            // them.
            bool valid = value.Length == 7 || value.Length == 9;
            for (int i = 1; valid && i < value.Length; i++) valid = Uri.IsHexDigit(value[i]);
            if (valid && ColorUtility.TryParseHtmlString(value, out Color parsed)) return parsed;
            // The key uses the untrimmed original text, so two values that differ only in
            // surrounding spaces each get their own warning.
            string key = entry.Definition.Key + ":" + original;
            if (InvalidColors.Add(key)) Log?.LogWarning("Invalid hologram color for " + entry.Definition.Key + ": '" + original + "'. Using default.");
            return fallback;
        }

        /// <summary>
        /// The two snap buttons are registered once and reused in both items' hint sets. The item
        /// names in the loop must match the prefab names that CloneItem registers, or the hints
        /// will not show.
        /// </summary>
        private void RegisterKeyHints()
        {
            SnapPrevious = new ButtonConfig { Name = "SpongeSnapPrevious", Key = KeyCode.Q, Hint = "Previous snap" };
            SnapNext = new ButtonConfig { Name = "SpongeSnapNext", Key = KeyCode.E, Hint = "Next snap" };
            InputManager.Instance.AddButton(ModGuid, SnapPrevious);
            InputManager.Instance.AddButton(ModGuid, SnapNext);
            // "Attack" and "Scroll" are existing game inputs referenced by name. Only the hint
            // text differs between the two items.
            foreach (string item in new[] { "DriedSponge", "WetSponge" })
                KeyHintManager.Instance.AddKeyHint(new KeyHintConfig { Item = item, ButtonConfigs = new[] { new ButtonConfig { Name = "Attack", Hint = item == "DriedSponge" ? "Dry area" : "Refill area" }, SnapPrevious, SnapNext, new ButtonConfig { Name = "Scroll", Axis = "Mouse ScrollWheel", Hint = "Rotate" } } });
        }

        private void LoadAssets()
        {
            // Info.Location is the plugin DLL path, so the bundle is looked up in the DLL's
            // folder.
            string pluginDir = Path.GetDirectoryName(Info.Location);
            string bundlePath = Path.Combine(pluginDir, "spongeassets");
            Logger.LogInfo("AssetBundle path: " + bundlePath);
            // Returning early also skips the loose-PNG lookup, so a missing bundle leaves every
            // model and icon null.
            if (!File.Exists(bundlePath))
            {
                Logger.LogError("spongeassets was not found next to the plugin DLL.");
                return;
            }

            _assetBundle = AssetBundle.LoadFromFile(bundlePath);
            if (_assetBundle == null)
            {
                Logger.LogError("AssetBundle.LoadFromFile(spongeassets) returned null.");
                return;
            }

            // LoadAsset returns null for names the bundle lacks. The summary log below shows which
            // of the four assets were found.
            _wetSpongeModel = _assetBundle.LoadAsset<GameObject>("WetSpongeModel");
            _driedSpongeModel = _assetBundle.LoadAsset<GameObject>("DriedSpongeModel");
            _wetSpongeIcon = _assetBundle.LoadAsset<Sprite>("WetSpongeIcon");
            _driedSpongeIcon = _assetBundle.LoadAsset<Sprite>("DriedSpongeIcon");

            // Loose PNG icons take precedence; the bundle's sprites remain the fallback.
            _wetSpongeIcon = LoadLoosePngIcon("WetSpongeIcon.png") ?? _wetSpongeIcon;
            _driedSpongeIcon = LoadLoosePngIcon("DriedSpongeIcon.png") ?? _driedSpongeIcon;

            Logger.LogInfo($"Sponge assets: wetModel={( _wetSpongeModel != null )}, driedModel={( _driedSpongeModel != null )}, wetIcon={( _wetSpongeIcon != null )}, driedIcon={( _driedSpongeIcon != null )}");
        }

        /// <summary>
        /// Loads a single plugin-authored PNG as a runtime Sprite.
        /// The file is looked up in the "assets" subdirectory next to the plugin DLL.
        /// </summary>
        private Sprite LoadLoosePngIcon(string fileName)
        {
            // The search goes in three steps. First the exact file in "assets" is tried. Then a
            // file whose name matches once separators and case are ignored. Then any PNG whose
            // name mentions "sponge" and the same wet or dry kind.
            string pluginDir = Path.GetDirectoryName(Info.Location);
            string searchDir = Path.Combine(pluginDir, "assets");
            string path = Path.Combine(searchDir, fileName);

            // Accept loosely named files: ignore separators and case, then fall back to any sponge PNG of the same kind.
            if (!File.Exists(path) && Directory.Exists(searchDir))
            {
                // For example, "WetSpongeIcon.png" normalises to "wetspongeicon", which a file
                // named "Wet_Sponge-Icon.png" also matches.
                string wanted = Path.GetFileNameWithoutExtension(fileName)
                    .Replace("_", "")
                    .Replace("-", "")
                    .Replace(" ", "")
                    .ToLowerInvariant();

                // When several files match, the first one GetFiles returns wins.
                path = Directory.GetFiles(searchDir, "*.png").FirstOrDefault(p =>
                    Path.GetFileNameWithoutExtension(p)
                        .Replace("_", "")
                        .Replace("-", "")
                        .Replace(" ", "")
                        .ToLowerInvariant() == wanted);

                if (path == null)
                {
                    // The kind comes from the wanted name. "driedspongeicon" sets dry, and a file
                    // such as "sponge_dry.png" would then be chosen. "wetspongeicon" sets only
                    // wet.
                    bool wet = wanted.Contains("wet");
                    bool dry = wanted.Contains("dry") || wanted.Contains("dried");
                    path = Directory.GetFiles(searchDir, "*.png").FirstOrDefault(p =>
                    {
                        string n = Path.GetFileNameWithoutExtension(p).ToLowerInvariant();
                        return n.Contains("sponge") && ((wet && n.Contains("wet")) || (dry && (n.Contains("dry") || n.Contains("dried"))));
                    });
                }
            }

            // This handles a failed search, and also the case where the "assets" folder does not
            // exist and the exact path was never found.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Logger.LogError("No matching sponge icon PNG found for " + fileName + " in " + searchDir);
                return null;
            }

            try
            {
                // This avoids requiring a Unity image-loading module in the plugin project.
                using (var bitmap = new System.Drawing.Bitmap(path))
                {
                    int width = bitmap.Width;
                    int height = bitmap.Height;
                    var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                    var pixels = new Color32[width * height];

                    for (int y = 0; y < height; y++)
                    {
                        // Bitmap rows run top-down and texture rows run bottom-up, so rows are
                        // mirrored. With height 64, bitmap row 0 becomes texture row 63.
                        int flippedY = height - 1 - y;
                        for (int x = 0; x < width; x++)
                        {
                            var p = bitmap.GetPixel(x, y);
                            // System.Drawing's colour channels map directly to the bytes of
                            // Color32, including alpha.
                            pixels[flippedY * width + x] = new Color32(p.R, p.G, p.B, p.A);
                        }
                    }

                    texture.SetPixels32(pixels);
                    // This uploads the pixels to the GPU. The texture was created without mipmaps,
                    // and the CPU copy is kept readable.
                    texture.Apply(false, false);
                    texture.name = Path.GetFileNameWithoutExtension(fileName);
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;

                    // The sprite covers the whole texture with a centred pivot at 100 pixels per
                    // unit.
                    return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception ex)
            {
                // An unreadable file logs the error and returns null, so the caller keeps the
                // bundle's sprite.
                Logger.LogError($"Failed to load inventory icon '{path}': {ex}");
                return null;
            }
        }

        private void OnDestroy()
        {
            // The unsubscribe also matters when prefabs never became available and the handler
            // never removed itself.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            _harmony?.UnpatchSelf();
            Instance = null;
        }

        /// <summary>
        /// Items come first because harvesting needs WetSpongePrefab and cooking needs both sponge
        /// prefabs. Both of those steps return early if the prefabs they need are null.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            RegisterItems();
            RegisterDryZonePrefab();
            ConfigureVanillaSpongeHarvesting();
            ConfigureCooking();
            StartCoroutine(LogPostJotunnMaterialDiagnostics());
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
        }

        /// <summary>
        /// Observes the prefab after Jötunn's mock-reference pass rather than merely trusting the bundle.
        /// If Jötunn replaces a failed mock reference with a default material, this records the replacement.
        /// </summary>
        private IEnumerator LogPostJotunnMaterialDiagnostics()
        {
            // Run after Jötunn's own asynchronous prefab processing has had a complete frame to finish.
            yield return null;
            // Waiting one frame and then for the end of the next frame gives Jotunn's item
            // processing time to run before the materials are inspected.
            yield return new WaitForEndOfFrame();

            LogMaterialDiagnostics("POST Jötunn resolution", WetSpongePrefab);
            LogMaterialDiagnostics("POST Jötunn resolution", DriedSpongePrefab);
        }

        /// <summary>
        /// Logs one line for each non-null material on every renderer, inactive ones included. The
        /// HasProperty checks avoid errors from shaders that lack a texture or colour property.
        /// </summary>
        private void LogMaterialDiagnostics(string stage, GameObject prefab)
        {
            if (prefab == null)
            {
                Logger.LogWarning(stage + ": prefab is NULL.");
                return;
            }

            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var mat = materials[i];
                    if (mat == null) continue;

                    // A material can have a null shader, so "<null>" is logged instead of
                    // dereferencing it.
                    string shaderName = mat.shader != null ? mat.shader.name : "<null>";
                    string texName = "<property absent>";
                    if (mat.HasProperty("_MainTex"))
                    {
                        var tex = mat.GetTexture("_MainTex");
                        texName = tex != null ? tex.name : "<null>";
                    }
                    string colour = "<property absent>";
                    if (mat.HasProperty("_Color")) colour = mat.GetColor("_Color").ToString();
                    string bump = "<property absent>";
                    if (mat.HasProperty("_BumpMap"))
                    {
                        var tex = mat.GetTexture("_BumpMap");
                        bump = tex != null ? tex.name : "<null>";
                    }

                    Logger.LogInfo(
                        prefab.name + " material diagnostic " + stage + ": " +
                        "renderer='" + renderer.name + "', " +
                        "material='" + mat.name + "', " +
                        "shader='" + shaderName + "', " +
                        "mainTexture='" + (mat.mainTexture != null ? mat.mainTexture.name : "<null>") + "', " +
                        "_MainTex='" + texName + "', " +
                        "_Color='" + colour + "', " +
                        "_BumpMap='" + bump + "'.");
                }
            }
        }

        private void RegisterItems()
        {
            // The Hammer's ItemDrop and equip setup are the template. If it is missing, both
            // sponge prefabs stay null and the later steps skip their work.
            GameObject itemTemplate = FindFirstPrefab("Hammer");
            if (itemTemplate == null) { Logger.LogError("Could not find vanilla Hammer equipment template."); return; }

            WetSpongePrefab = CloneItem(itemTemplate, "WetSponge", "$item_wet_sponge", "$item_wet_sponge_desc", _wetSpongeModel, _wetSpongeIcon);
            DriedSpongePrefab = CloneItem(itemTemplate, "DriedSponge", "$item_dried_sponge", "$item_dried_sponge_desc", _driedSpongeModel, _driedSpongeIcon);
            // The guard avoids adding a second copy if the clone already carries this component.
            if (DriedSpongePrefab.GetComponent<DroppedDriedSpongeBehaviour>() == null) DriedSpongePrefab.AddComponent<DroppedDriedSpongeBehaviour>();

            // Translation keys are written without the "$" that the item tokens use when assigned
            // to m_name and m_description.
            var localization = LocalizationManager.Instance.GetLocalization();
            string lang = "English";
            localization.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { "item_wet_sponge", "Wet Sponge" },
                { "item_wet_sponge_desc", "A waterlogged sea sponge. Use it on a sponge-dried area to let the water return, or dry it over a fire." },
                { "item_dried_sponge", "Dried Sponge" },
                { "item_dried_sponge_desc", "A dried sea sponge. Use it to remove a small cube of water." }
            });
        }

        /// <summary>
        /// Turns a Hammer clone into a sponge tool. The clone gets a stack of 20, a single quality
        /// level, weight from config and no durability. Clearing the build-piece table and
        /// replacing both attacks with new defaults removes the Hammer behaviour the clone
        /// inherited.
        /// </summary>
        private GameObject CloneItem(GameObject source, string prefabName, string nameToken, string descToken, GameObject customModel, Sprite customIcon)
        {
            var go = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            ItemDrop itemDrop = go.GetComponent<ItemDrop>();

            itemDrop.m_itemData.m_shared.m_name = nameToken;
            itemDrop.m_itemData.m_shared.m_description = descToken;
            itemDrop.m_itemData.m_shared.m_maxStackSize = 20;
            itemDrop.m_itemData.m_shared.m_maxQuality = 1;
            itemDrop.m_itemData.m_quality = 1;
            itemDrop.m_itemData.m_shared.m_weight = Mathf.Max(0f, SpongeWeight.Value);
            itemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            // With no piece table, the sponge no longer carries the Hammer's build pieces.
            itemDrop.m_itemData.m_shared.m_buildPieces = null;
            itemDrop.m_itemData.m_shared.m_useDurability = false;
            itemDrop.m_itemData.m_shared.m_attack = new Attack();
            itemDrop.m_itemData.m_shared.m_secondaryAttack = new Attack();

            if (customIcon != null)
            {
                itemDrop.m_itemData.m_shared.m_icons = new[] { customIcon };
                Logger.LogInfo($"{prefabName}: assigned icon '{customIcon.name}'.");
            }
            else
            {
                // With no icon found, an empty icon array replaces the Hammer's icon rather than
                // leaving the inherited one in place.
                itemDrop.m_itemData.m_shared.m_icons = Array.Empty<Sprite>();
                Logger.LogError($"{prefabName}: custom icon is NULL. Check BepInEx/LogOutput.log.");
            }

            ReplaceItemVisual(go, customModel);
            // The true argument asks Jotunn to resolve mock references in the prefab, which the
            // later diagnostics check.
            ItemManager.Instance.AddItem(new CustomItem(go, true));
            Logger.LogInfo($"{prefabName}: registered with Jötunn mock-reference resolution enabled.");

            // Log the material state the plugin supplied before Jötunn processes the item.
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var mat in renderer.sharedMaterials)
                {
                    if (mat == null) continue;
                    Logger.LogInfo(
                        prefabName + " material diagnostic BEFORE Jötunn resolution: " +
                        "renderer='" + renderer.name + "', material='" + mat.name + "', " +
                        "shader='" + (mat.shader != null ? mat.shader.name : "<null>") + "', " +
                        "texture='" + (mat.mainTexture != null ? mat.mainTexture.name : "<null>") + "'.");
                }
            }

            return go;
        }

        private void ReplaceItemVisual(GameObject itemPrefab, GameObject customModel)
        {
            // Without a model the item keeps the Hammer's look, though its icon and data have
            // already been changed.
            if (customModel == null)
            {
                Logger.LogWarning("No custom model available for " + itemPrefab.name + "; cloned visual retained.");
                return;
            }

            // The template's renderers are all disabled, including those under "attach", before
            // the sponge copies are added.
            foreach (var renderer in itemPrefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;

            // The sponge model is instantiated twice. One copy at the item root is scaled by
            // SpongeModelScale. The other goes under "attach" with the configured offset and
            // scale.
            GameObject dropVisual = UnityEngine.Object.Instantiate(customModel, itemPrefab.transform);
            dropVisual.name = "SpongeVisual";
            dropVisual.transform.localPosition = Vector3.zero;
            dropVisual.transform.localRotation = Quaternion.identity;
            dropVisual.transform.localScale = Vector3.one * SpongeModelScale;
            foreach (var renderer in dropVisual.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;

            // Valheim holds equipment using this attachment node, so use it to make the sponge proportionate.
            Transform existingAttach = itemPrefab.transform.Find("attach");
            GameObject attach = existingAttach != null ? existingAttach.gameObject : new GameObject("attach");
            // The new node is parented with worldPositionStays false, so it sits at the item's
            // local origin.
            if (existingAttach == null) attach.transform.SetParent(itemPrefab.transform, false);
            foreach (var renderer in attach.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            GameObject handVisual = UnityEngine.Object.Instantiate(customModel, attach.transform);
            handVisual.name = "SpongeHandVisual";
            handVisual.transform.localPosition = HeldModelOffset.Value;
            handVisual.transform.localRotation = Quaternion.identity;
            // A zero or negative setting such as -1 becomes 0.01, which keeps the held model
            // non-zero and unmirrored. The default of 0.12 is about half the dropped copy's 0.25.
            handVisual.transform.localScale = Vector3.one * Mathf.Max(0.01f, HeldModelScale.Value);
            foreach (var renderer in handVisual.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;

            Logger.LogInfo(itemPrefab.name + ": configured Tool + attach hand visual.");
        }

        /// <summary>
        /// The first candidate name that resolves is used, and it must carry a ZNetView. Without
        /// one, DryZonePrefab stays null and no zone prefab is registered.
        /// </summary>
        private void RegisterDryZonePrefab()
        {
            // Use a vanilla networked prefab as a base so Valheim's network prefab registry receives it.
            // Clearing all child objects removes collider, render, effects, and interaction behavior from the base.
            GameObject source = FindFirstPrefab("Beech_Stub", "Beech_small1", "Wood");
            if (source == null || source.GetComponent<ZNetView>() == null)
            {
                Logger.LogError("Could not find a suitable networked vanilla prefab for " + DryZonePrefabName + ".");
                return;
            }

            DryZonePrefab = PrefabManager.Instance.CreateClonedPrefab(DryZonePrefabName, source);
            // Children are destroyed from the last index down, because destroying one shifts the
            // indices of those after it.
            for (int childIndex = DryZonePrefab.transform.childCount - 1; childIndex >= 0; childIndex--)
                UnityEngine.Object.DestroyImmediate(DryZonePrefab.transform.GetChild(childIndex).gameObject);

            // Keep ZNetView and Transform only; remove visual/collider behavior inherited from the base.
            foreach (var component in DryZonePrefab.GetComponents<Component>())
            {
                // DestroyImmediate takes effect at once, so the prefab is already stripped when it
                // is registered below.
                if (component is Transform || component is ZNetView) continue;
                UnityEngine.Object.DestroyImmediate(component);
            }

            var netView = DryZonePrefab.GetComponent<ZNetView>();
            // Persistent zones are saved with the world. Non-distant zones load only when they are
            // near a player. The initial scale is not synced.
            netView.m_persistent = true;
            netView.m_distant = false;
            netView.m_syncInitialScale = false;
            DryZonePrefab.AddComponent<SpongeDryZone>();

            // False disables Jotunn mock-reference fixing, since the stripped prefab has no assets
            // left to resolve.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(DryZonePrefab, false));
            Logger.LogInfo($"Registered {DryZonePrefabName}: activeSelf={DryZonePrefab.activeSelf}, hasZNetView={DryZonePrefab.GetComponent<ZNetView>() != null}.");
        }

        /// <summary>
        /// The numbered Sponge prefabs become hand-pickable. Their solid colliders are disabled and
        /// a trigger box is added. A single generic sponge, if one exists, has its pickable or drop
        /// table redirected. The configured count covers both paths.
        /// </summary>
        private void ConfigureVanillaSpongeHarvesting()
        {
            if (WetSpongePrefab == null)
            {
                Logger.LogWarning("Wet Sponge prefab is unavailable; RtDOcean marine sponges cannot be configured.");
                return;
            }

            int configured = 0;

            // RtDOcean marine sponges: prefab names Sponge1_RtD..Sponge11_RtD.
            for (int index = 1; index <= 11; index++)
            {
                // Missing numbers are skipped, so any subset of the eleven names works.
                string name = "Sponge" + index + "_RtD";
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null) continue;

                Pickable pickable = prefab.GetComponent<Pickable>();
                if (pickable == null)
                {
                    // Sponges without a Pickable get one so they can be picked by hand.
                    pickable = prefab.AddComponent<Pickable>();
                }
                // Pickable and existing prefab both end up yielding the Wet Sponge item.
                pickable.m_itemPrefab = WetSpongePrefab;
                // Disabling the existing colliders makes the sponge non-solid. The trigger added
                // below is created afterwards and stays enabled.
                foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (collider != null) collider.enabled = false;
                }

                // Remove only damage behaviours (WearNTear, Destructible, MineRock) so the sponge is picked rather than destroyed.
                foreach (var component in prefab.GetComponentsInChildren<Component>(true))
                {
                    if (component == null || component is Transform || component is ZNetView) continue;
                    if (component is Pickable) continue;
                    string componentType = component.GetType().Name;
                    // The match is a case-insensitive substring test on the type name.
                    // "Destructible" matches "Destruct", and "MineRock5" matches "MineRock".
                    if (componentType.IndexOf("WearNTear", StringComparison.OrdinalIgnoreCase) >= 0
                        || componentType.IndexOf("Destruct", StringComparison.OrdinalIgnoreCase) >= 0
                        || componentType.IndexOf("MineRock", StringComparison.OrdinalIgnoreCase) >= 0)
                        UnityEngine.Object.DestroyImmediate(component);
                }

                // A trigger cube of 1.5 m per side, centred on the prefab origin, replaces the
                // disabled solid colliders with a non-blocking volume.
                var pickupCollider = prefab.AddComponent<BoxCollider>();
                pickupCollider.isTrigger = true;
                pickupCollider.center = Vector3.zero;
                pickupCollider.size = Vector3.one * 1.5f;
                configured++;
                Logger.LogInfo($"RtDOcean marine sponge '{name}' configured as non-solid hand-pickable -> 1x WetSponge.");
            }

            // Also support a generic/other mod's sponge prefab when present.
            string[] candidateNames = { "Sponge", "sponge", "OceanSponge", "ocean_sponge", "SeaSponge", "sea_sponge" };
            // Only the first candidate name that resolves is configured. The prefab's actual name
            // is stored in VanillaSpongePrefabName.
            GameObject seaSponge = FindFirstPrefab(candidateNames);
            if (seaSponge != null)
            {
                VanillaSpongePrefabName = seaSponge.name;
                Pickable pickable = seaSponge.GetComponent<Pickable>();
                if (pickable != null)
                {
                    // An existing Pickable takes priority. The drop table is changed only when
                    // there is no Pickable.
                    pickable.m_itemPrefab = WetSpongePrefab;
                    configured++;
                }
                else
                {
                    DropOnDestroyed drop = seaSponge.GetComponent<DropOnDestroyed>();
                    if (drop != null)
                    {
                        // Each non-empty row is redirected to Wet Sponge and keeps its other
                        // fields. Writing the row back into the list keeps the change even when
                        // rows are copied out as values.
                        for (int i = 0; i < drop.m_dropWhenDestroyed.m_drops.Count; i++)
                        {
                            var row = drop.m_dropWhenDestroyed.m_drops[i];
                            if (row.m_item == null) continue;
                            row.m_item = WetSpongePrefab;
                            drop.m_dropWhenDestroyed.m_drops[i] = row;
                        }
                        configured++;
                    }
                }
            }

            if (configured == 0) Logger.LogWarning("No RtDOcean marine sponge prefab was available when Sponge harvesting was configured.");
            else Logger.LogInfo($"Configured {configured} marine sponge prefab(s) to yield Wet Sponge.");
        }

        /// <summary>
        /// The conversion is added to the station prefab itself, so every cooking station built
        /// from that prefab gains it. The time is the meat's cook time times the multiplier. For
        /// example, 25 s times 2 gives 50 s, and a multiplier of 0 is raised to 0.01, giving 0.25
        /// s.
        /// </summary>
        private void ConfigureCooking()
        {
            if (WetSpongePrefab == null || DriedSpongePrefab == null) return;

            // The plain cooking station is tried first, and the iron one only if the plain one is
            // absent.
            GameObject stationPrefab = FindFirstPrefab("piece_cookingstation", "piece_cookingstation_iron");
            var station = stationPrefab != null ? stationPrefab.GetComponent<CookingStation>() : null;
            if (station == null) { Logger.LogError("Vanilla CookingStation was not found."); return; }
            CookingStation.ItemConversion meatCooking = FindVanillaMeatConversion(station);
            if (meatCooking == null) { Logger.LogError("Could not find a vanilla meat conversion to derive drying time from."); return; }

            float time = meatCooking.m_cookTime * Mathf.Max(0.01f, DryingTimeMultiplier.Value);
            station.m_conversion.Add(new CookingStation.ItemConversion
            {
                m_from = WetSpongePrefab.GetComponent<ItemDrop>(),
                m_to = DriedSpongePrefab.GetComponent<ItemDrop>(),
                m_cookTime = time
            });
        }

        /// <summary>
        /// Tries the preferred meats in list order and returns the first conversion whose source
        /// item has that prefab name. If none match, it takes the first conversion with both ends
        /// set. A station with no conversions returns null.
        /// </summary>
        private static CookingStation.ItemConversion FindVanillaMeatConversion(CookingStation station)
        {
            string[] preferred = { "RawMeat", "DeerMeat", "NeckTail", "WolfMeat" };
            foreach (var name in preferred)
            {
                var match = station.m_conversion.FirstOrDefault(x => x != null && x.m_from != null && x.m_from.gameObject.name == name);
                if (match != null) return match;
            }
            return station.m_conversion.FirstOrDefault(x => x != null && x.m_from != null && x.m_to != null);
        }

        /// <summary>
        /// Returns the first name that resolves to a prefab. Later names act as fallbacks. It
        /// returns null when none resolve or no names are given.
        /// </summary>
        internal static GameObject FindFirstPrefab(params string[] names)
        {
            foreach (var name in names)
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            return null;
        }
    }
}
