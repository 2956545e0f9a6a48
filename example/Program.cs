// Does the host's part: the game loads its prefabs, BepInEx starts each [BepInPlugin] class of the plugin's DLL
// on a new GameObject, and Jotunn raises the prefabs-available event. Then it shows each charge as the game has it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QuaveTro.Example
{
    public static class Program
    {
        /// <summary>
        /// Runs the plugin from the program's own output folder, so QuaveTro.dll must lie next to
        /// the host, and then prints what the plugin registered.
        /// </summary>
        public static void Main()
        {
            Start(AppContext.BaseDirectory);
            ShowCharges();
        }

        public static void Start(string pluginFolder)
        {
            // This must come first. AddComponent runs ZNetScene's Awake at once, which sets
            // ZNetScene.instance and fills the game prefabs that CreateClonedPrefab copies from.
            new GameObject("_NetScene").AddComponent<ZNetScene>();

            Assembly pluginAssembly = Assembly.LoadFrom(Path.Combine(pluginFolder, "QuaveTro.dll"));

            foreach (Type type in pluginAssembly.GetTypes())
            {
                // GetCustomAttribute gives null for a type without [BepInPlugin], so helper types
                // in the assembly get no GameObject.
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();

                if (metadata != null)
                {
                    Console.WriteLine("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    // Each plugin gets its own GameObject named after its type. Adding the
                    // component runs the plugin's constructor, which reads the same attribute to
                    // name its logger, and then its Awake.
                    new GameObject(type.Name).AddComponent(type);
                }
            }

            // The event is raised only after every plugin is attached, so handlers added in any
            // Awake see the game prefabs.
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
        }

        private static void ShowCharges()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();

            // Items print in the order they were added to ItemManager. Each one is followed from
            // the item to its thrown projectile and on to that projectile's explosion, so every
            // link and a first icon must be set or these lookups throw.
            foreach (CustomItem customItem in ItemManager.Instance.Items)
            {
                GameObject item = customItem.ItemPrefab;
                ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                CustomRecipe recipe = customItem.Recipe;
                Rect icon = shared.m_icons[0].rect;
                GameObject projectile = shared.m_attack.m_attackProjectile;
                GameObject explosion = projectile.GetComponent<Projectile>().m_spawnOnHit;
                HitData.DamageTypes damage = explosion.GetComponent<Aoe>().m_damage;

                Console.WriteLine();
                // TryTranslate falls back to the token, so an item without an English text prints
                // its $item_ token instead.
                Console.WriteLine(localization.TryTranslate("English", shared.m_name) + ": " + localization.TryTranslate("English", shared.m_description));
                // Prints, for example, "2 LeatherScraps + 1 Resin at piece_workbench level 1, 10
                // made, 64x64 icon".
                Console.WriteLine("  " + string.Join(" + ", recipe.Requirements.Select(requirement => requirement.Amount + " " + requirement.Item)) +
                    " at " + recipe.CraftingStation + " level " + recipe.MinStationLevel + ", " + recipe.Amount + " made, " +
                    icon.width + "x" + icon.height + " icon");
                Console.WriteLine("  throws " + projectile.name + ", which spawns " + explosion.name + " with blunt " + damage.m_blunt +
                    ", chop " + damage.m_chop + ", pickaxe " + damage.m_pickaxe);
                Console.WriteLine("  item: " + DescribeGlow(item));
                Console.WriteLine("  projectile: " + DescribeGlow(projectile));
            }
        }

        private static string DescribeGlow(GameObject prefab)
        {
            Material material = prefab.GetComponent<Renderer>().materials[0];
            // The colour is printed only while the _EMISSION keyword is on, so a colour set
            // without the keyword still prints "none".
            string emission = material.IsKeywordEnabled("_EMISSION") ? material.GetColor("_EmissionColor").ToString() : "none";
            return "emission " + emission + ", light " + prefab.GetComponent<Light>().color;
        }
    }
}
