/*
 * Registers five craftable throwable charges, each built from the game's dynamite once vanilla
 * prefabs are available. For each charge it loads an icon from disk, clones the dynamite explosion
 * and gives it its own blunt, chop and pickaxe damage, clones the dynamite projectile and points
 * it at that explosion, then creates the item and points its attack at the projectile. It also
 * tints emissive materials and lights on the item and its projectile. Game components are found by
 * type name and their fields are read and written by reflection, so no game types are referenced
 * at compile time. Localization keys are added in Awake before registration runs, and the
 * _registered flag plus unsubscribing from the event keep registration to one pass.
 */
using System;
using System.IO;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace QuaveTro
{
    /// <summary>
    /// The hard dependency means BepInEx will not load this plugin unless Jotunn is present.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Identity passed to BepInPlugin; PluginName and PluginVersion also appear in log
        /// messages.
        /// </summary>
        public const string PluginGUID = "com.garlanix.charges";
        public const string PluginName = "Garlanix's Charges";
        public const string PluginVersion = "0.5.2";

        /// <summary>
        /// Set only after all five RegisterCharge calls have returned, so a repeated
        /// OnVanillaPrefabsAvailable event does not register anything twice.
        /// </summary>
        private bool _registered;

        /// <summary>
        /// Translations are added immediately, but charge registration waits for the event because
        /// cloning needs vanilla prefabs such as bombdynamite_explosion to exist.
        /// </summary>
        private void Awake()
        {
            Logger.LogInfo(PluginName + " " + PluginVersion + " loading.");

            AddLocalizations();

            PrefabManager.OnVanillaPrefabsAvailable += RegisterCharges;
        }

        private void AddLocalizations()
        {
            // Only English strings are added; each key must match the itemName or description
            // string passed to RegisterCharge.
            var localization = LocalizationManager.Instance.GetLocalization();
            string language = "English";

            // AddTranslation takes the language by ref, which is why it is held in a local
            // variable rather than passed as a literal.
            localization.AddTranslation(ref language, new System.Collections.Generic.Dictionary<string, string>
            {
                {"$item_resincharge", "Resin Charge"},
                {"$item_resincharge_desc", "A crude explosive charge made with resin."},

                {"$item_surtlingcharge", "Surtling Charge"},
                {"$item_surtlingcharge_desc", "An explosive charge infused with Surtling energy."},

                {"$item_guckcharge", "Guck Charge"},
                {"$item_guckcharge_desc", "An explosive charge infused with volatile guck."},

                {"$item_fuelcharge", "Fuel Charge"},
                {"$item_fuelcharge_desc", "An explosive charge made with volatile tar."},

                {"$item_wispcharge", "Wisp Charge"},
                {"$item_wispcharge_desc", "An explosive charge infused with wisp energy."}
            });
        }

        /// <summary>
        /// Resolves the icon relative to the plugin's own folder, for example &lt;plugin
        /// folder&gt;/Assets/Icons/ResinCharge.png. It returns null for a missing file, a null
        /// texture or any exception, and RegisterCharge treats null as a reason to skip that
        /// charge.
        /// </summary>
        private Sprite LoadIcon(string fileName)
        {
            string pluginFolder = Path.GetDirectoryName(Info.Location);
            string iconPath = Path.Combine(pluginFolder, "Assets", "Icons", fileName);

            Logger.LogInfo("Looking for icon: " + iconPath);

            if (!File.Exists(iconPath))
            {
                Logger.LogError("ICON FILE NOT FOUND: " + iconPath);
                return null;
            }

            try
            {
                Texture2D texture = AssetUtils.LoadTexture(iconPath, true);

                if (texture == null)
                {
                    Logger.LogError("Failed to load icon: " + iconPath);
                    return null;
                }

                // The sprite covers the whole texture, uses a centre pivot and 100 pixels per
                // unit.
                Sprite icon = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f
                );

                Logger.LogInfo("Custom icon loaded: " + fileName + " " +
                    "(" + texture.width + "x" + texture.height + ")");

                return icon;
            }
            catch (Exception ex)
            {
                Logger.LogError("Error loading icon " + fileName + ": " + ex);
                return null;
            }
        }

        /// <summary>
        /// Each RegisterCharge call catches its own exceptions, so one failing charge is logged and
        /// skipped while the rest continue. The flag is still set and the handler is still removed
        /// afterwards, so a skipped charge is not retried on a later event.
        /// </summary>
        private void RegisterCharges()
        {
            if (_registered)
            {
                return;
            }

            try
            {
                // Argument order is prefab name, name key, description key, icon file, two recipe
                // ingredients with amounts, blunt, chop and pickaxe damage, emission colour and
                // light colour. Every charge keeps blunt:chop:pickaxe at 14:10:5, for example
                // 28/20/10 for resin up to 112/80/40 for wisp.
                RegisterCharge(
                    "ResinCharge",
                    "$item_resincharge",
                    "$item_resincharge_desc",
                    "ResinCharge.png",
                    "LeatherScraps", 2,
                    "Resin", 1,
                    28f, 20f, 10f,
                    new Color(2.0f, 1.2f, 0.0f, 1f),
                    new Color(1.0f, 0.75f, 0.05f, 1f)
                );

                RegisterCharge(
                    "SurtlingCharge",
                    "$item_surtlingcharge",
                    "$item_surtlingcharge_desc",
                    "SurtlingCharge.png",
                    "BjornHide", 2,
                    "SurtlingCore", 1,
                    56f, 40f, 20f,
                    new Color(2.0f, 0.08f, 0.02f, 1f),
                    new Color(1.0f, 0.08f, 0.03f, 1f)
                );

                RegisterCharge(
                    "GuckCharge",
                    "$item_guckcharge",
                    "$item_guckcharge_desc",
                    "GuckCharge.png",
                    "WolfPelt", 2,
                    "Guck", 1,
                    70f, 50f, 25f,
                    new Color(0.05f, 2.0f, 0.08f, 1f),
                    new Color(0.1f, 1.0f, 0.08f, 1f)
                );

                RegisterCharge(
                    "FuelCharge",
                    "$item_fuelcharge",
                    "$item_fuelcharge_desc",
                    "FuelCharge.png",
                    "LoxPelt", 2,
                    "Tar", 1,
                    84f, 60f, 30f,
                    new Color(1.5f, 0.05f, 2.0f, 1f),
                    new Color(0.65f, 0.08f, 1.0f, 1f)
                );

                RegisterCharge(
                    "WispCharge",
                    "$item_wispcharge",
                    "$item_wispcharge_desc",
                    "WispCharge.png",
                    "ScaleHide", 2,
                    "Wisp", 1,
                    112f, 80f, 40f,
                    new Color(0.05f, 1.4f, 2.0f, 1f),
                    new Color(0.1f, 0.75f, 1.0f, 1f)
                );

                // Removing the handler from inside itself stops further calls for the rest of the
                // session.
                _registered = true;
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterCharges;

                Logger.LogInfo(PluginName + " " + PluginVersion + " registration completed.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Error registering " + PluginName + ": " + ex);
            }
        }

        /// <summary>
        /// Steps run in dependency order. The icon is checked before anything is created, the
        /// explosion must exist before the projectile can reference it, and the projectile must
        /// exist before the item's attack can point to it. An exception ends only this charge. Any
        /// explosion or projectile prefab already passed to AddPrefab stays added.
        /// </summary>
        private void RegisterCharge(
            string prefabName,
            string itemName,
            string description,
            string iconFile,
            string requirement1,
            int amount1,
            string requirement2,
            int amount2,
            float bluntDamage,
            float chopDamage,
            float pickaxeDamage,
            Color emissionColor,
            Color lightColor)
        {
            try
            {
                Sprite icon = LoadIcon(iconFile);

                if (icon == null)
                {
                    Logger.LogError(prefabName + " registration skipped: icon unavailable.");
                    return;
                }

                GameObject explosionPrefab = CreateChargeExplosion(prefabName, bluntDamage, chopDamage, pickaxeDamage);

                if (explosionPrefab == null)
                {
                    Logger.LogError(prefabName + ": explosion prefab creation failed.");
                    return;
                }

                GameObject projectilePrefab = CreateChargeProjectile(prefabName, explosionPrefab);

                if (projectilePrefab == null)
                {
                    Logger.LogError(prefabName + ": projectile prefab creation failed.");
                    return;
                }

                // One craft at a level 1 workbench uses amount1 of requirement1 and amount2 of
                // requirement2 and yields 10 charges, for example 2 LeatherScraps and 1 Resin for
                // 10 resin charges.
                var itemConfig = new ItemConfig();
                itemConfig.Name = itemName;
                itemConfig.Description = description;
                itemConfig.CraftingStation = "piece_workbench";
                itemConfig.MinStationLevel = 1;
                itemConfig.Amount = 10;

                itemConfig.AddRequirement(requirement1, amount1, 0);
                itemConfig.AddRequirement(requirement2, amount2, 0);

                itemConfig.Icon = icon;

                // The item is a clone of BombDynamite with this config applied; its ItemPrefab is
                // changed below before it is handed to ItemManager.
                var customItem = new CustomItem(prefabName, "BombDynamite", itemConfig);

                SetItemProjectile(customItem.ItemPrefab, projectilePrefab);

                // The same tint goes on both the item prefab and the projectile it throws so they
                // match. Emission colours use components above 1, such as 2.0, while light colours
                // stay within 0 to 1.
                SetEmissionColor(customItem.ItemPrefab, emissionColor);
                SetChargeLightColor(customItem.ItemPrefab, lightColor);

                SetEmissionColor(projectilePrefab, emissionColor);
                SetChargeLightColor(projectilePrefab, lightColor);

                ItemManager.Instance.AddItem(customItem);

                Logger.LogInfo(prefabName + " registered. " +
                    "Damage: Blunt " + bluntDamage + ", " +
                    "Chop " + chopDamage + ", Pickaxe " + pickaxeDamage + ". " +
                    "Requirements: " + amount1 + " " + requirement1 + ", " +
                    amount2 + " " + requirement2 + ". Output: " + itemConfig.Amount + ".");
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to register " + prefabName + ": " + ex);
            }
        }

        /// <summary>
        /// Builds a clone named "&lt;charge&gt;_explosion", for example "ResinCharge_explosion". It
        /// throws instead of returning null so that RegisterCharge's catch logs the cause.
        /// </summary>
        private GameObject CreateChargeExplosion(
            string chargeName,
            float bluntDamage,
            float chopDamage,
            float pickaxeDamage)
        {
            string explosionName = chargeName + "_explosion";

            GameObject explosionPrefab =
                PrefabManager.Instance.CreateClonedPrefab(
                    explosionName,
                    "bombdynamite_explosion"
                );

            if (explosionPrefab == null)
            {
                throw new Exception("Could not clone bombdynamite_explosion.");
            }

            explosionPrefab.name = explosionName;

            // The Aoe component is looked up by type name anywhere in the clone's hierarchy.
            Component aoe = FindComponentByName(explosionPrefab, "Aoe");

            if (aoe == null)
            {
                throw new Exception("Aoe component not found on cloned explosion.");
            }

            // Only these three damage types are written; any other damage values keep what was
            // cloned from the dynamite explosion.
            SetNestedFloatField(aoe, "m_damage", "m_blunt", bluntDamage);
            SetNestedFloatField(aoe, "m_damage", "m_chop", chopDamage);
            SetNestedFloatField(aoe, "m_damage", "m_pickaxe", pickaxeDamage);

            PrefabManager.Instance.AddPrefab(explosionPrefab);

            Logger.LogInfo(explosionName + " created with independent Aoe damage.");

            return explosionPrefab;
        }

        /// <summary>
        /// Clones the dynamite projectile as "&lt;charge&gt;_projectile" and replaces its
        /// m_spawnOnHit. On impact it then spawns this charge's own explosion rather than the
        /// dynamite one.
        /// </summary>
        private GameObject CreateChargeProjectile(string chargeName, GameObject explosionPrefab)
        {
            string projectileName = chargeName + "_projectile";

            GameObject projectilePrefab =
                PrefabManager.Instance.CreateClonedPrefab(
                    projectileName,
                    "bombdynamite_projectile"
                );

            if (projectilePrefab == null)
            {
                throw new Exception("Could not clone bombdynamite_projectile.");
            }

            projectilePrefab.name = projectileName;

            Component projectile = FindComponentByName(projectilePrefab, "Projectile");

            if (projectile == null)
            {
                throw new Exception("Projectile component not found on cloned projectile.");
            }

            SetMemberValue(projectile, "m_spawnOnHit", explosionPrefab);

            PrefabManager.Instance.AddPrefab(projectilePrefab);

            Logger.LogInfo(projectileName + " created with dedicated explosion reference.");

            return projectilePrefab;
        }

        /// <summary>
        /// Follows ItemDrop.m_itemData.m_shared.m_attack by reflection. A null link partway along
        /// makes GetMemberValue throw on the next step, and RegisterCharge catches that.
        /// </summary>
        private void SetItemProjectile(GameObject itemPrefab, GameObject projectilePrefab)
        {
            if (itemPrefab == null)
            {
                throw new Exception("Item prefab is null.");
            }

            Component itemDrop = FindComponentByName(itemPrefab, "ItemDrop");

            if (itemDrop == null)
            {
                throw new Exception("ItemDrop component not found on custom item.");
            }

            object itemData = GetMemberValue(itemDrop, "m_itemData");
            object shared = GetMemberValue(itemData, "m_shared");
            object attack = GetMemberValue(shared, "m_attack");

            if (attack == null)
            {
                throw new Exception("Shared attack data is missing.");
            }

            SetMemberValue(attack, "m_attackProjectile", projectilePrefab);

            Logger.LogInfo(itemPrefab.name + " now uses " + projectilePrefab.name + ".");
        }

        /// <summary>
        /// Matches on the short type name without namespace and searches inactive children too. It
        /// returns the first match in GetComponentsInChildren order, which starts with the root
        /// object. Returns null when the prefab is null or nothing matches.
        /// </summary>
        private Component FindComponentByName(GameObject prefab, string componentName)
        {
            if (prefab == null)
            {
                return null;
            }

            Component[] components = prefab.GetComponentsInChildren<Component>(true);

            foreach (Component component in components)
            {
                // Null entries in the component array are skipped so GetType is never called on
                // them.
                if (component == null)
                {
                    continue;
                }

                if (component.GetType().Name == componentName)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks for an instance field first, then a property, public or not, on the object's
        /// runtime type. Private members declared only on a base class are not found this way. A
        /// missing member throws, but a member whose value is null returns null.
        /// </summary>
        private object GetMemberValue(object target, string memberName)
        {
            if (target == null)
            {
                throw new Exception("Cannot read " + memberName + ": target is null.");
            }

            Type type = target.GetType();

            System.Reflection.FieldInfo field =
                type.GetField(
                    memberName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic
                );

            if (field != null)
            {
                return field.GetValue(target);
            }

            System.Reflection.PropertyInfo property =
                type.GetProperty(
                    memberName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic
                );

            if (property != null)
            {
                return property.GetValue(target, null);
            }

            throw new Exception("Member " + memberName + " was not found on " + type.FullName + ".");
        }

        /// <summary>
        /// Uses the same field-then-property lookup as GetMemberValue. A property is used only if
        /// it has a setter, otherwise the method throws. When the target is a boxed struct, the
        /// change lands in that box and not in the original owner.
        /// </summary>
        private void SetMemberValue(object target, string memberName, object value)
        {
            if (target == null)
            {
                throw new Exception("Cannot set " + memberName + ": target is null.");
            }

            Type type = target.GetType();

            System.Reflection.FieldInfo field =
                type.GetField(
                    memberName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic
                );

            if (field != null)
            {
                field.SetValue(target, value);
                return;
            }

            System.Reflection.PropertyInfo property =
                type.GetProperty(
                    memberName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic
                );

            if (property != null && property.CanWrite)
            {
                property.SetValue(target, value, null);
                return;
            }

            throw new Exception("Writable member " + memberName + " was not found on " + type.FullName + ".");
        }

        /// <summary>
        /// The parent value is read, changed and then written back. If m_damage is a struct,
        /// GetMemberValue returns a boxed copy, and without the final write-back the change would
        /// be lost. Example: ResinCharge sets Aoe.m_damage.m_blunt to 28 this way.
        /// </summary>
        private void SetNestedFloatField(object component, string parentFieldName, string nestedFieldName, float value)
        {
            object nested = GetMemberValue(component, parentFieldName);
            SetMemberValue(nested, nestedFieldName, value);
            SetMemberValue(component, parentFieldName, nested);
        }

        /// <summary>
        /// Only MeshRenderer and SkinnedMeshRenderer components are tinted, including those on
        /// inactive children. Renderers of other types keep their cloned materials.
        /// </summary>
        private void SetEmissionColor(GameObject prefab, Color color)
        {
            if (prefab == null)
            {
                return;
            }

            MeshRenderer[] meshRenderers = prefab.GetComponentsInChildren<MeshRenderer>(true);

            foreach (Renderer renderer in meshRenderers)
            {
                ApplyEmission(renderer, color);
            }

            SkinnedMeshRenderer[] skinnedRenderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            foreach (Renderer renderer in skinnedRenderers)
            {
                ApplyEmission(renderer, color);
            }
        }

        private void ApplyEmission(Renderer renderer, Color color)
        {
            if (renderer == null)
            {
                return;
            }

            // Reading renderer.materials gives per-renderer material instances, so the tint
            // affects only this renderer. The array is assigned back after editing.
            Material[] materials = renderer.materials;

            foreach (Material material in materials)
            {
                if (material == null)
                {
                    continue;
                }

                // Materials whose shader has no _EmissionColor property are left as they are.
                if (!material.HasProperty("_EmissionColor"))
                {
                    continue;
                }

                // The _EMISSION keyword is enabled so the shader actually uses the emission colour
                // being set.
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color);
            }

            renderer.materials = materials;
        }

        /// <summary>
        /// Recolours every Light in the hierarchy, inactive ones included; intensity and range are
        /// left unchanged.
        /// </summary>
        private void SetChargeLightColor(GameObject prefab, Color color)
        {
            if (prefab == null)
            {
                return;
            }

            Light[] lights = prefab.GetComponentsInChildren<Light>(true);

            foreach (Light light in lights)
            {
                light.color = color;
            }
        }
    }
}
