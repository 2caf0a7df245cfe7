/*
 * Builds a small game scene around the Sponge plug-in and drives it with typed actions. The
 * constructor sets the config path, adds the plug-in's [BepInPlugin] type as a component,
 * registers a few game prefabs, and lays out a sea between a seabed and a shore. It then puts the
 * player and camera on the shore facing the water, and only after that raises Jotunn's
 * prefabs-available event and gives five DriedSponge. Run turns one line into an input, position,
 * inventory or setting change, then calls Host.RunFrame once, or as often as frames asks. Aim is
 * state shared by aim, drop, pick and Status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using SpongeMod;
using UnityEngine;

namespace SpongeExample
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx does, builds the world the game would, and
    /// turns typed actions into the player's input, each followed by a frame.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// World height of the water surface; the shore and the player's start are placed around
        /// it.
        /// </summary>
        public const float SeaLevel = 30f;
        private static readonly Vector3 Eye = new Vector3(0f, 1.6f, 0f);

        public readonly BaseUnityPlugin Plugin;
        public readonly GameObject Prefabs = new GameObject("_GamePrefabs");
        public readonly MeshFilter WaterSurface;
        public readonly Player Player;
        public readonly Camera Camera;
        /// <summary>
        /// The aim action sets this point, and drop, pick and Status use it; it stays at the origin
        /// until the first aim.
        /// </summary>
        public Vector3 Aim;

        /// <param name="beforePrefabsLoaded">Changes the world before the game's prefabs are said to be loaded.</param>
        public World(string configPath = null, Action<World> beforePrefabsLoaded = null)
        {
            // Must be set before the plug-in component is added, because BaseUnityPlugin's
            // constructor reads Paths.ConfigPath to place its config file.
            Paths.ConfigPath = configPath ?? Path.Combine("BepInEx", "config");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sponge.dll"));
            // First throws when the assembly holds no type marked [BepInPlugin]; with several such
            // types, the first one found is used.
            Type pluginType = assembly.GetTypes().First(t => t.IsDefined(typeof(BepInPlugin), false));
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);

            // Prefab adds each prefab to ZNetScene.instance, so the net scene must exist before
            // any prefab is made.
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            // Made inactive before any child is added, so its children stay stored prefabs rather
            // than live objects, as with PrefabManager's container.
            Prefabs.SetActive(false);
            GameObject hammer = Prefab("Hammer", typeof(ZNetView), typeof(ItemDrop));
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(Child(hammer, "attach").transform, false);
            ItemDrop.ItemData hammerData = hammer.GetComponent<ItemDrop>().m_itemData;
            hammerData.m_shared.m_name = "$item_hammer";
            hammerData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            hammerData.m_shared.m_buildPieces = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(Prefab("Beech_Stub", typeof(ZNetView), typeof(Destructible)).transform, false);
            Prefab("piece_cookingstation", typeof(CookingStation)).GetComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion
            {
                m_from = Prefab("RawMeat", typeof(ItemDrop)).GetComponent<ItemDrop>(),
                m_to = Prefab("CookedMeat", typeof(ItemDrop)).GetComponent<ItemDrop>(),
                m_cookTime = 25f
            });
            for (int i = 1; i <= 3; i++) Prefab("Sponge" + i + "_RtD", typeof(ZNetView), typeof(Destructible), typeof(BoxCollider));
            Prefab("SeaSponge", typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>().m_amount = 2;

            // The sea is centred at x 20, so the 40-wide surface grid spans x 0 to 40 and z -20 to
            // 20 at sea level.
            var sea = new GameObject("Sea");
            sea.transform.position = new Vector3(20f, SeaLevel, 0f);
            GameObject surface = Child(sea, "WaterSurface");
            WaterSurface = surface.AddComponent<MeshFilter>();
            WaterSurface.sharedMesh = Grid(40f, 2f);
            sea.AddComponent<WaterVolume>().m_waterSurface = surface.AddComponent<MeshRenderer>();
            // The seabed top is at 24 (centre 23, height 2), which leaves 6 of water; the shore
            // covers x -20 to 0, with its top at 31, one above the water.
            Box("Seabed", new Vector3(20f, SeaLevel - 7f, 0f), new Vector3(40f, 2f, 40f));
            Box("Shore", new Vector3(-10f, SeaLevel, 0f), new Vector3(20f, 2f, 40f));

            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
            Camera = new GameObject("Main Camera").AddComponent<Camera>();
            Camera.gameObject.AddComponent<GameCamera>();
            // The player starts on the shore top, one unit from the water's edge, with the eye at
            // (-1, 32.6, 0); a yaw of 90 faces +x, out over the sea.
            Goto(new Vector3(-1f, SeaLevel + 1f, 0f));
            Camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            var hud = new GameObject("Hud");
            hud.AddComponent<MessageHud>();
            hud.AddComponent<KeyHints>().m_buildHints = Child(hud, "BuildHints");

            // Runs before the event, so the caller's changes are already in place when the event's
            // handlers run.
            beforePrefabsLoaded?.Invoke(this);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // DriedSponge is not among the prefabs built above, so Give finds it only if a handler
            // of the event just raised has registered it through PrefabManager.
            Give("DriedSponge", 5);
        }

        public void Dispose() { Host.UnloadScene(); }

        internal SpongePlacementController Controller { get { return Plugin.GetComponent<SpongePlacementController>(); } }

        public ItemDrop.ItemData Item(string prefabName)
        {
            // Matches by drop prefab name, not by display name; returns the first such stack, or
            // null when there is none.
            return Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName);
        }

        public int Count(string prefabName)
        {
            // Adds up every matching stack, so two stacks of 3 and 2 give 5; no match gives 0.
            return Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName).Sum(i => i.m_stack);
        }

        public bool Give(string prefabName, int amount)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            return Player.GetInventory().AddItem(item);
        }

        /// <summary>Plays one typed action and a frame; answers what it has to say.</summary>
        public string Run(string line)
        {
            // A null separator splits on any whitespace and empty entries are dropped, so "  goto
            // 1  2 3 " gives goto, 1, 2, 3, and a blank line gives no words.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            int frames = 1;
            try
            {
                switch (words[0])
                {
                    case "use":
                        ItemDrop.ItemData used = Item(words[1]);
                        if (used == null) return "no " + words[1] + " in the inventory";
                        Player.UseItem(Player.GetInventory(), used, true);
                        break;
                    case "aim":
                        // The camera turns from where it stands towards Aim: from (-1, 32.6, 0),
                        // aim 5 30 0 gives a yaw of 90 and about 23.4 degrees down.
                        Aim = Point(words);
                        Camera.transform.rotation = Quaternion.LookRotation(Aim - Camera.transform.position, Vector3.up);
                        break;
                    case "goto":
                        Goto(Point(words));
                        break;
                    case "key":
                        // key only adds a press; hold adds a press and also a hold, which stays in
                        // KeysHeld until release removes it.
                        Input.KeysDown.Add(Key(words[1]));
                        break;
                    case "hold":
                        Input.KeysDown.Add(Key(words[1]));
                        Input.KeysHeld.Add(Key(words[1]));
                        break;
                    case "release":
                        Input.KeysHeld.Remove(Key(words[1]));
                        break;
                    case "click":
                        Input.Click = true;
                        break;
                    case "scroll":
                        // The typed amount is scaled by 0.1, so scroll 2 sets 0.2 and scroll -3
                        // sets -0.3.
                        Input.Scroll = float.Parse(words[1], CultureInfo.InvariantCulture) * 0.1f;
                        break;
                    case "drop":
                        ItemDrop.ItemData dropped = Item(words[1]);
                        if (dropped == null) return "no " + words[1] + " in the inventory";
                        // The drop is a new instance of the item's prefab at Aim. It carries a
                        // clone of the item's data, unequipped, with the typed count or 1, and the
                        // same count is then taken from the inventory: drop DriedSponge 3 leaves a
                        // stack of 3 at Aim.
                        ItemDrop drop = UnityEngine.Object.Instantiate(dropped.m_dropPrefab, Aim, Quaternion.identity).GetComponent<ItemDrop>();
                        drop.m_itemData = dropped.Clone();
                        drop.m_itemData.m_stack = words.Length > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 1;
                        drop.m_itemData.m_equipped = false;
                        Player.GetInventory().RemoveItem(dropped, drop.m_itemData.m_stack);
                        break;
                    case "pick":
                        GameObject prefab = PrefabManager.Instance.GetPrefab(words[1]);
                        Pickable pickable = prefab != null ? prefab.GetComponent<Pickable>() : null;
                        if (pickable == null) return "nothing to pick called " + words[1];
                        UnityEngine.Object.Instantiate(prefab, Aim, Quaternion.identity).GetComponent<Pickable>().Interact(Player, false, false);
                        break;
                    case "set":
                        // Matches on the key alone, so when the same key is bound in two sections,
                        // the first one bound wins.
                        var entry = Plugin.Config.FirstOrDefault(e => e.Definition.Key == words[1]);
                        if (entry == null) return "no setting " + words[1];
                        // The words after the key are joined again with single spaces, so set
                        // Offset 0, 1, 0 passes "0, 1, 0"; a value that cannot be converted throws
                        // FormatException, which is answered below.
                        entry.SetSerializedValue(string.Join(" ", words.Skip(2)));
                        break;
                    case "frames":
                        // The frames action itself runs this many frames; frames 0 or a negative
                        // number runs none.
                        frames = int.Parse(words[1], CultureInfo.InvariantCulture);
                        break;
                    case "pause":
                        Time.timeScale = 0f;
                        break;
                    case "resume":
                        Time.timeScale = 1f;
                        break;
                    case "status":
                        // Status and every early answer return before the frame loop, so they run
                        // no frame.
                        return Status();
                    default:
                        return "unknown action '" + words[0] + "'; skipped";
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                return "can't read '" + line.Trim() + "'; skipped";
            }
            for (int i = 0; i < frames; i++) Host.RunFrame();
            return "";
        }

        /// <summary>What a player would see.</summary>
        public string Status()
        {
            // One line for each fact; the last one uses Append, so the text ends without a newline
            // and Program's WriteLine adds only one.
            var text = new StringBuilder();
            // Names go through Jotunn's localization, so $item_hammer shows its English text when
            // one is registered and otherwise stays as it is.
            var localization = LocalizationManager.Instance.GetLocalization();
            text.AppendLine("inventory: " + string.Join(", ", Player.GetInventory().GetAllItems().Select(i =>
                localization.Localize(i.m_shared.m_name) + " x" + i.m_stack + (i.m_equipped ? " (equipped)" : ""))));
            text.AppendLine("ground: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<ItemDrop>().Select(d =>
                localization.Localize(d.m_itemData.m_shared.m_name) + " x" + d.m_itemData.m_stack)));
            text.AppendLine("zones: " + (SpongeDryZone.Instances.Count == 0 ? "none" : string.Join("; ", SpongeDryZone.Instances.Select(z =>
                string.Format(CultureInfo.InvariantCulture, "centre {0} size {1:F2} yaw {2:F1}", z.transform.position, z.Size, z.transform.eulerAngles.y)))));
            // Traverse reads the controller's private fields by name, so _preview, _valid and
            // _previewMaterial must keep those names.
            var controller = Traverse.Create(Controller);
            GameObject preview = controller.Field("_preview").GetValue<GameObject>();
            text.AppendLine("hologram: " + (preview == null || !preview.activeSelf ? "hidden" : string.Format(CultureInfo.InvariantCulture,
                "centre {0} size {1:F2} {2} colour {3}", preview.transform.position, preview.transform.localScale.x,
                controller.Field("_valid").GetValue<bool>() ? "valid" : "invalid", controller.Field("_previewMaterial").GetValue<Material>().color)));
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "liquid level at aim {0}: {1:F2}", Aim, Floating.GetLiquidLevel(Aim, 1f, LiquidType.Water)));
            Mesh mesh = WaterSurface.sharedMesh;
            // The lowest vertex height in world space; for the flat grid placed at sea level this
            // is 30.00 until something reshapes the mesh.
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "water mesh: {0} vertices, lowest {1:F2}", mesh.vertexCount,
                mesh.vertices.Min(v => WaterSurface.transform.TransformPoint(v).y)));
            text.AppendLine("message: " + MessageHud.instance.m_lastMessage);
            ItemDrop.ItemData equipped = Player.GetRightItem();
            KeyHintConfig hints = null;
            // Key hints are looked up by the prefab name of the right-hand item; with no such item
            // or no hint entry, hints stays null and only the build-hint state is printed.
            if (equipped != null && equipped.m_dropPrefab != null) KeyHintManager.Instance.KeyHints.TryGetValue(equipped.m_dropPrefab.name, out hints);
            // Each button is labelled with its key, or with its axis when the key is None, or with
            // its name when the axis is null as well.
            text.AppendLine("hints: " + (UnityEngine.Object.FindObjectsOfType<KeyHints>()[0].m_buildHints.activeSelf ? "build hints shown" : "no build hints")
                + (hints == null ? "" : "; " + string.Join(", ", hints.ButtonConfigs.Select(b => b.Hint + " [" + (b.Key != KeyCode.None ? b.Key.ToString() : b.Axis ?? b.Name) + "]"))));
            text.AppendLine("auto-run: " + (Traverse.Create(Player).Field("m_autoRun").GetValue<bool>() ? "on" : "off"));
            text.Append(string.Format(CultureInfo.InvariantCulture, "camera zoom: {0:F2}", Camera.GetComponent<GameCamera>().m_distance));
            return text.ToString();
        }

        private void Goto(Vector3 position)
        {
            Player.transform.position = position;
            Camera.transform.position = position + Eye;
        }

        private GameObject Prefab(string name, params Type[] components)
        {
            // Each prefab becomes a child of the inactive Prefabs object and is registered with
            // the net scene before its components are added.
            GameObject prefab = Child(Prefabs, name);
            ZNetScene.instance.m_prefabs.Add(prefab);
            foreach (Type component in components) prefab.AddComponent(component);
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            // An item prefab points back at itself as its drop prefab; Item, Count and Give match
            // items through that name.
            if (item != null) item.m_itemData.m_dropPrefab = prefab;
            return prefab;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private static void Box(string name, Vector3 center, Vector3 size)
        {
            var box = new GameObject(name);
            box.transform.position = center;
            box.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>A flat square grid of the given side, centred on its transform.</summary>
        private static Mesh Grid(float side, float step)
        {
            // A side of 40 and a step of 2 give 20 cells a side and 21 vertices a row, 441
            // vertices and 800 triangles in all; a side that is not a whole number of steps leaves
            // the far edge short of +side/2.
            int cells = (int)(side / step), row = cells + 1;
            var mesh = new Mesh { name = "water_surface" };
            // Vertex i sits at column i % row and row i / row, moved back by half the side: vertex
            // 0 is (-20, 0, -20) and vertex 440 is (20, 0, 20).
            mesh.vertices = Enumerable.Range(0, row * row).Select(i => new Vector3(i % row * step - side / 2f, 0f, i / row * step - side / 2f)).ToArray();
            var triangles = new List<int>();
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                    triangles.AddRange(new[] { z * row + x, (z + 1) * row + x, z * row + x + 1, z * row + x + 1, (z + 1) * row + x, (z + 1) * row + x + 1 });
            mesh.SetTriangles(triangles, 0, true);
            return mesh;
        }

        private static Vector3 Point(string[] words)
        {
            // Reads words 1 to 3 with the invariant culture; a missing word throws
            // IndexOutOfRangeException and a bad one throws FormatException, and Run catches both.
            return new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
        }

        private static KeyCode Key(string name)
        {
            // Ignores case, so key e and key E give the same KeyCode; an unknown name throws
            // ArgumentException, which Run catches.
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }
    }
}
