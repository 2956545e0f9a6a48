// Stand-in for Jotunn (the Valheim modding library): a small working replacement for the managers, configs,
// entities and utilities that the mod calls. Prefabs are copied from and registered with the game's ZNetScene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static readonly ManualLogSource Logger = new ManualLogSource("Jotunn");

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Raises OnVanillaPrefabsAvailable, as Jotunn does once the game's prefabs are loaded; the host calls it here.
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = ZNetScene.instance.GetPrefab(baseName);

            if (original == null)
            {
                Logger.LogError("Failed to clone prefab " + baseName + ": the game has no such prefab.");
                return null;
            }

            GameObject copy = UnityEngine.Object.Instantiate(original);
            copy.name = name;
            return copy;
        }

        /// <summary>
        /// This stub writes the prefab straight into ZNetScene's table, replacing any prefab of the
        /// same name. Jotunn instead keeps custom prefabs in its own list and adds them to
        /// ZNetScene as the scene loads.
        /// </summary>
        public void AddPrefab(GameObject prefab)
        {
            ZNetScene.instance.m_namedPrefabs[prefab.name] = prefab;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public List<CustomItem> Items { get; } = new List<CustomItem>();

        /// <summary>
        /// Unlike Jotunn, which refuses an item that was already added, this stub appends on every
        /// call, so a duplicate stays in Items.
        /// </summary>
        public void AddItem(CustomItem customItem)
        {
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            Items.Add(customItem);
        }
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization()
        {
            return _localization;
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
    }

    public class ItemConfig
    {
        internal readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public string Name { get; set; }

        public string Description { get; set; }

        public string CraftingStation { get; set; }

        public int MinStationLevel { get; set; }

        public int Amount { get; set; }

        public Sprite Icon { get; set; }

        public void AddRequirement(string item, int amount, int amountPerLevel)
        {
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = amountPerLevel });
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public string CraftingStation;
        public int MinStationLevel;
        public int Amount;
        public RequirementConfig[] Requirements;
    }

    public class CustomItem
    {
        // A copy of the game's item basePrefabName, named name, with the config's texts, icon and recipe.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop.ItemData.SharedData shared = ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = itemConfig.Name;
            shared.m_description = itemConfig.Description;
            shared.m_icons = new[] { itemConfig.Icon };
            Recipe = new CustomRecipe
            {
                CraftingStation = itemConfig.CraftingStation,
                MinStationLevel = itemConfig.MinStationLevel,
                Amount = itemConfig.Amount,
                Requirements = itemConfig.Requirements.ToArray()
            };
        }

        public GameObject ItemPrefab { get; }

        public CustomRecipe Recipe { get; }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            Dictionary<string, string> texts;

            if (!_translations.TryGetValue(language, out texts))
            {
                texts = new Dictionary<string, string>();
                _translations[language] = texts;
            }

            foreach (KeyValuePair<string, string> translation in translations)
            {
                texts[translation.Key] = translation.Value;
            }
        }

        // The text that the game shows for a token in that language; the token itself when it has none.
        public string TryTranslate(string language, string token)
        {
            Dictionary<string, string> texts;
            string text;
            return _translations.TryGetValue(language, out texts) && texts.TryGetValue(token, out text) ? text : token;
        }
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        // Reads a PNG file's width and height from its header; null when the file is not a PNG image.
        public static Texture2D LoadTexture(string texturePath, bool relativePath)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            byte[] bytes = File.ReadAllBytes(texturePath);

            if (bytes.Length < 24 || !bytes.Take(signature.Length).SequenceEqual(signature))
            {
                return null;
            }

            return new Texture2D(ReadBigEndian(bytes, 16), ReadBigEndian(bytes, 20));
        }

        private static int ReadBigEndian(byte[] bytes, int offset)
        {
            return bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
        }
    }
}
