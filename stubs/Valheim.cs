// Stand-in for Valheim (the game): the components that the mod reaches by name, in the game's shapes, and the game's
// prefabs that it copies (BombDynamite, bombdynamite_projectile and bombdynamite_explosion), loaded when ZNetScene wakes.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_chop;
        public float m_pickaxe;
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
}

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
}

public class Attack
{
    public GameObject m_attackProjectile;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
            public string m_description;
            public Sprite[] m_icons = new Sprite[0];
            public Attack m_attack = new Attack();
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    /// <summary>
    /// Builds three fixed prefabs in code, whereas the game's ZNetScene registers the prefabs
    /// assigned to it in the scene.
    /// </summary>
    private void Awake()
    {
        instance = this;

        GameObject explosion = AddGamePrefab("bombdynamite_explosion", false);
        Aoe aoe = explosion.AddComponent<Aoe>();
        aoe.m_damage.m_blunt = 150f;
        aoe.m_damage.m_chop = 100f;
        aoe.m_damage.m_pickaxe = 50f;

        GameObject projectile = AddGamePrefab("bombdynamite_projectile", true);
        projectile.AddComponent<Projectile>().m_spawnOnHit = explosion;

        GameObject item = AddGamePrefab("BombDynamite", true);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
    }

    private GameObject AddGamePrefab(string name, bool glows)
    {
        GameObject prefab = new GameObject(name);

        if (glows)
        {
            prefab.AddComponent<MeshRenderer>().materials = new[] { new Material("_EmissionColor") };
            prefab.AddComponent<Light>().color = new Color(1f, 0.5f, 0.2f, 1f);
        }

        m_namedPrefabs[name] = prefab;
        return prefab;
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        m_namedPrefabs.TryGetValue(name, out prefab);
        return prefab;
    }
}
