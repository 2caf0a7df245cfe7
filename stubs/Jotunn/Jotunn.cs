// Small working replacement for Jotunn (the modding library): prefab cloning and lookup, item
// and network prefab registration, and the button, key hint and translation registries that the
// game reads from. The host says when the game's prefabs are loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored, unlike Jotunn, where the attribute keeps them for its
        /// version check between clients and server.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }
        public KeyCode Key { get; set; }
        public string Axis { get; set; }
        public string Hint { get; set; }
    }

    public class KeyHintConfig
    {
        public string Item { get; set; }
        public ButtonConfig[] ButtonConfigs { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// fixReference is ignored, unlike Jotunn, which uses it to swap mock references for the
        /// game's real objects.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }

        public GameObject Prefab { get; }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> languageDictionary)
        {
            if (!m_languages.TryGetValue(language, out Dictionary<string, string> tokens)) m_languages[language] = tokens = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in languageDictionary) tokens[pair.Key] = pair.Value;
        }

        /// <summary>The English text of a `$token`, else the text as it is.</summary>
        public string Localize(string text)
        {
            return text.StartsWith("$") && m_languages.TryGetValue("English", out Dictionary<string, string> tokens)
                && tokens.TryGetValue(text.Substring(1), out string translation) ? translation : text;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        /// <summary>Called by the host once the game's prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }

        /// <summary>Clones under an inactive container, so the clone stays a prefab.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (m_container == null)
            {
                m_container = new GameObject("PrefabContainer");
                m_container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, m_container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Registers a custom prefab; one with a ZNetView becomes a network prefab.</summary>
        public void AddPrefab(CustomPrefab prefab)
        {
            m_prefabs[prefab.Prefab.name] = prefab.Prefab;
            if (ZNetScene.instance != null && prefab.Prefab.GetComponent<ZNetView>() != null) ZNetScene.instance.m_prefabs.Add(prefab.Prefab);
        }

        /// <summary>A custom prefab of that name, else the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject custom) && custom != null) return custom;
            return ZNetScene.instance == null ? null : ZNetScene.instance.m_prefabs.FirstOrDefault(p => p != null && p.name == name);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public void AddItem(CustomItem customItem)
        {
            customItem.ItemDrop.m_itemData.m_dropPrefab = customItem.ItemPrefab;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, true));
        }
    }

    public class InputManager
    {
        public static InputManager Instance { get; } = new InputManager();
        public readonly Dictionary<string, ButtonConfig> Buttons = new Dictionary<string, ButtonConfig>();

        public void AddButton(string modGuid, ButtonConfig buttonConfig) { Buttons[buttonConfig.Name] = buttonConfig; }
    }

    public class KeyHintManager
    {
        public static KeyHintManager Instance { get; } = new KeyHintManager();
        /// <summary>The key hints shown while the named item is equipped.</summary>
        public readonly Dictionary<string, KeyHintConfig> KeyHints = new Dictionary<string, KeyHintConfig>();

        public void AddKeyHint(KeyHintConfig hintConfig) { KeyHints[hintConfig.Item] = hintConfig; }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() { return m_localization; }
    }
}
