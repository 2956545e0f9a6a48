/*
 * Checks, against a fixed table of five charges, what the started mod registers. The checks cover
 * the English texts, item copies of BombDynamite with their icon and recipe, each charge's own
 * projectile and explosion with its damage, and the glow colours. They also check that raising the
 * prefabs-available event again adds nothing. The StartedMod fixture runs Program.Start once for
 * the whole class. Every fact then reads the same static managers and ZNetScene.instance, so the
 * facts share state rather than starting fresh.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using QuaveTro.Example;
using UnityEngine;
using Xunit;

namespace QuaveTro.Tests
{
    // Starts the mod once, as example/ does.
    public sealed class StartedMod
    {
        /// <summary>
        /// xUnit builds this once, before the first ChargeTests fact. It loads QuaveTro.dll from
        /// the test output folder, so the test build must have that file copied there.
        /// </summary>
        public StartedMod()
        {
            Program.Start(AppContext.BaseDirectory);
        }
    }

    /// <summary>
    /// The expected values for one charge: its prefab name, English name and description, its two
    /// recipe ingredients in order, its explosion damage, and its emission and light colours.
    /// </summary>
    public record Charge(string Prefab, string Name, string Description, string Requirement1, string Requirement2,
        float Blunt, float Chop, float Pickaxe, Color Emission, Color Light);

    public class ChargeTests : IClassFixture<StartedMod>
    {
        /// <summary>
        /// Order matters only to the last fact, which compares Items with this order; the other
        /// facts look each charge up by prefab name.
        /// </summary>
        private static readonly Charge[] Charges =
        {
            new Charge("ResinCharge", "Resin Charge", "A crude explosive charge made with resin.", "LeatherScraps", "Resin",
                28f, 20f, 10f, new Color(2.0f, 1.2f, 0.0f, 1f), new Color(1.0f, 0.75f, 0.05f, 1f)),
            new Charge("SurtlingCharge", "Surtling Charge", "An explosive charge infused with Surtling energy.", "BjornHide", "SurtlingCore",
                56f, 40f, 20f, new Color(2.0f, 0.08f, 0.02f, 1f), new Color(1.0f, 0.08f, 0.03f, 1f)),
            new Charge("GuckCharge", "Guck Charge", "An explosive charge infused with volatile guck.", "WolfPelt", "Guck",
                70f, 50f, 25f, new Color(0.05f, 2.0f, 0.08f, 1f), new Color(0.1f, 1.0f, 0.08f, 1f)),
            new Charge("FuelCharge", "Fuel Charge", "An explosive charge made with volatile tar.", "LoxPelt", "Tar",
                84f, 60f, 30f, new Color(1.5f, 0.05f, 2.0f, 1f), new Color(0.65f, 0.08f, 1.0f, 1f)),
            new Charge("WispCharge", "Wisp Charge", "An explosive charge infused with wisp energy.", "ScaleHide", "Wisp",
                112f, 80f, 40f, new Color(0.05f, 1.4f, 2.0f, 1f), new Color(0.1f, 0.75f, 1.0f, 1f))
        };

        private static CustomItem Item(Charge charge)
        {
            // Single throws when no item or more than one item has that name, so a charge that did
            // not register, or one registered twice, fails at this lookup.
            return ItemManager.Instance.Items.Single(item => item.ItemPrefab.name == charge.Prefab);
        }

        private static ItemDrop.ItemData.SharedData Shared(Charge charge)
        {
            return Item(charge).ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }

        [Fact]
        public void LocalizationGivesEachChargeItsEnglishNameAndDescription()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();

            foreach (Charge charge in Charges)
            {
                // The token comes from the prefab name, e.g. ResinCharge gives $item_resincharge
                // and $item_resincharge_desc. Because TryTranslate returns the token itself when
                // nothing matches, a missing text shows up as the token in the failure.
                string token = "$item_" + charge.Prefab.ToLowerInvariant();
                Assert.Equal(charge.Name, localization.TryTranslate("English", token));
                Assert.Equal(charge.Description, localization.TryTranslate("English", token + "_desc"));
            }
        }

        [Fact]
        public void ItemManagerHoldsEachChargeAsACopyOfBombDynamiteWithItsTextsIconAndRecipe()
        {
            // The game's own item is kept here to show that each charge is a separate object.
            GameObject dynamite = ZNetScene.instance.GetPrefab("BombDynamite");

            foreach (Charge charge in Charges)
            {
                CustomItem item = Item(charge);
                ItemDrop.ItemData.SharedData shared = Shared(charge);
                Assert.NotSame(dynamite, item.ItemPrefab);
                // The component types must match in order. BombDynamite gets MeshRenderer and
                // Light from AddGamePrefab and then ItemDrop, so each copy must list those same
                // three types in that order.
                Assert.Equal(dynamite.GetComponentsInChildren<Component>(true).Select(component => component.GetType()),
                    item.ItemPrefab.GetComponentsInChildren<Component>(true).Select(component => component.GetType()));
                // The item holds tokens rather than English text; the English lives only in the
                // localization checked above.
                Assert.Equal("$item_" + charge.Prefab.ToLowerInvariant(), shared.m_name);
                Assert.Equal(shared.m_name + "_desc", shared.m_description);
                Rect icon = Assert.Single(shared.m_icons).rect;
                // The 64 by 64 size comes from the icon file's header, read by LoadTexture.
                Assert.Equal((64f, 64f), (icon.width, icon.height));
                // The requirements are compared in order: two of the first item, then one of the
                // second, e.g. 2 LeatherScraps then 1 Resin.
                Assert.Equal(new[] { (charge.Requirement1, 2), (charge.Requirement2, 1) },
                    item.Recipe.Requirements.Select(requirement => (requirement.Item, requirement.Amount)));
                Assert.Equal(("piece_workbench", 1, 10), (item.Recipe.CraftingStation, item.Recipe.MinStationLevel, item.Recipe.Amount));
            }
        }

        [Fact]
        public void EachChargeThrowsItsOwnProjectileThatSpawnsItsOwnExplosionWhileTheGamePrefabsKeepTheirs()
        {
            foreach (Charge charge in Charges)
            {
                GameObject projectile = Shared(charge).m_attack.m_attackProjectile;
                GameObject explosion = projectile.GetComponent<Projectile>().m_spawnOnHit;
                HitData.DamageTypes damage = explosion.GetComponent<Aoe>().m_damage;
                // These are checked with Same rather than Equal. The thrown projectile must be the
                // very object registered under the charge's name plus "_projectile", e.g.
                // ResinCharge_projectile. A copy carrying that name that was never registered
                // would fail.
                Assert.Same(ZNetScene.instance.GetPrefab(charge.Prefab + "_projectile"), projectile);
                Assert.Same(ZNetScene.instance.GetPrefab(charge.Prefab + "_explosion"), explosion);
                Assert.Equal((charge.Blunt, charge.Chop, charge.Pickaxe), (damage.m_blunt, damage.m_chop, damage.m_pickaxe));
            }

            // Instantiate keeps references to other objects, so a fresh copy of BombDynamite still
            // throws the game's projectile. After every charge is checked, the game's chain must
            // still point at its own prefabs with 150, 100 and 50 damage. This fails if a charge
            // changed those shared objects instead of its own copies.
            GameObject gameProjectile = ZNetScene.instance.GetPrefab("bombdynamite_projectile");
            GameObject gameExplosion = ZNetScene.instance.GetPrefab("bombdynamite_explosion");
            HitData.DamageTypes gameDamage = gameExplosion.GetComponent<Aoe>().m_damage;
            Assert.Same(gameProjectile, ZNetScene.instance.GetPrefab("BombDynamite").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile);
            Assert.Same(gameExplosion, gameProjectile.GetComponent<Projectile>().m_spawnOnHit);
            Assert.Equal((150f, 100f, 50f), (gameDamage.m_blunt, gameDamage.m_chop, gameDamage.m_pickaxe));
        }

        [Fact]
        public void ItemAndProjectileGlowInTheChargeColours()
        {
            foreach (Charge charge in Charges)
            {
                GameObject item = Item(charge).ItemPrefab;

                foreach (GameObject prefab in new[] { item, Shared(charge).m_attack.m_attackProjectile })
                {
                    // The materials getter returns copies, so reading it changes nothing.
                    // Assert.Single requires exactly one material.
                    Material material = Assert.Single(prefab.GetComponent<Renderer>().materials);
                    // The game's material starts with the keyword off, so it must have been turned
                    // on for each charge. An unset colour reads as (0, 0, 0, 0) and fails the
                    // comparison below.
                    Assert.True(material.IsKeywordEnabled("_EMISSION"));
                    Assert.Equal(charge.Emission, material.GetColor("_EmissionColor"));
                    Assert.Equal(charge.Light, prefab.GetComponent<Light>().color);
                }
            }
        }

        [Fact]
        public void PrefabsAvailableRaisedAgainRegistersNothingMore()
        {
            // Raises the event a second time; Items must still hold exactly the five charges in
            // table order. Because the facts share the fixture, an extra registration made here
            // could also make Item's Single throw in facts that run later.
            PrefabManager.InvokeOnVanillaPrefabsAvailable();

            Assert.Equal(Charges.Select(charge => charge.Prefab), ItemManager.Instance.Items.Select(item => item.ItemPrefab.name));
        }
    }
}
