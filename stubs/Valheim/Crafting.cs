// Stand-in for the game's crafting data: stations, recipes, requirements, effects, ObjectDB and ZNetScene.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    public bool m_hasCraftTab;
    public bool m_showBasicRecipies = true;
    public bool m_canRepair = true;
    public bool m_craftRequireRoof;
    public bool m_craftRequireFire;
    public float m_useDistance = 2f;
    public float m_rangeBuild = 10f;
    public float m_discoverRange = 4f;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_craftItemDoneFailEffects = new EffectList();
    public List<GameObject> m_attachedExtensions = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // The game's placement bookkeeping (build area, extension search) has no part here.
    }

    /// <summary>A usable station becomes the player's station, and the crafting screen opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null, 3);
        return true;
    }

    /// <summary>The stand-in world has no roof and no fire.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUsable(Player player, bool showMessage)
    {
        return !m_craftRequireRoof && !m_craftRequireFire;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetExtentionCount(bool checkExtensionLevel = false)
    {
        return m_attachedExtensions.Count;
    }

    public int GetLevel()
    {
        return 1 + GetExtentionCount();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InUseDistance(Humanoid human)
    {
        return Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        // baseParent and scale are ignored here, so each effect is spawned unparented and at its
        // prefab's own scale, with only the position and rotation passed on.
        return m_effectPrefabs.Select(prefab => Object.Instantiate(prefab, basePos, baseRot)).ToArray();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(prefab => prefab.name == name);
    }
}
