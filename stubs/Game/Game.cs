/*
 * Stand-in for the game's classes that the plug-in reads and patches: the item catalog, items,
 * inventories, the player, chests, the inventory screen and the language setting. Methods that
 * the plug-in patches are kept from inlining, so a patch is reached from every caller.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i other && this == other;
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => $"({x}, {y})";
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    // Takes over the other catalog's item prefabs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(prefab => prefab != null && prefab.name == name);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        // The copy shares its SharedData with the original, as every item of a kind does.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight() => m_shared.m_weight * m_stack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetNonStackedWeight() => m_shared.m_weight;

        public class SharedData
        {
            public string m_name;
            public float m_weight;
            public int m_maxStackSize = 1;
        }
    }
}

// A grid of width by height cells; items may also stand below it, in rows that another mod adds.
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;
    private float m_totalWeight;

    public Inventory(string name, int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public float GetTotalWeight() => m_totalWeight;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return Room(item) >= (stack < 0 ? item.m_stack : stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = 1)
    {
        return Room(prefab.GetComponent<ItemDrop>().m_itemData) >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        return Add(item);
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        return Add(Make(prefab, amount));
    }

    // Makes the named item from the catalog; null when it is no item or does not fit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID,
        string crafterName, bool pickedUp, bool isNew)
    {
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
        ItemDrop.ItemData item = prefab == null ? null : Make(prefab, stack);
        return item != null && Add(item) ? item : null;
    }

    // Fills the stacks of the same item up to their limit, then the first free cells.
    private bool Add(ItemDrop.ItemData item)
    {
        if (Room(item) < item.m_stack)
        {
            return false;
        }
        int left = item.m_stack;
        int most = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left > 0 && other.m_shared.m_name == item.m_shared.m_name && other.m_stack < most)
            {
                int moved = System.Math.Min(left, most - other.m_stack);
                other.m_stack += moved;
                left -= moved;
            }
        }
        // The given item takes the first free cell, copies of it any further ones.
        for (ItemDrop.ItemData piece = item; left > 0; piece = item.Clone())
        {
            piece.m_stack = System.Math.Min(left, most);
            piece.m_gridPos = FreeCell().Value;
            m_inventory.Add(piece);
            left -= piece.m_stack;
        }
        Changed(false, false);
        return true;
    }

    private static ItemDrop.ItemData Make(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed(false, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool pickedUp, bool isNew)
    {
        UpdateTotalWeight();
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            m_totalWeight += item.GetWeight();
        }
    }

    // How many of the item still fit: the free room of its stacks and of the empty cells.
    private int Room(ItemDrop.ItemData item)
    {
        int most = item.m_shared.m_maxStackSize;
        long room = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_stack < most)
            {
                room += most - other.m_stack;
            }
        }
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                room += GetItemAt(x, y) == null ? most : 0;
            }
        }
        return (int)System.Math.Min(room, int.MaxValue);
    }

    private Vector2i? FreeCell()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return null;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory("Chest", 6, 3);

    public Inventory GetInventory() => m_inventory;
}

// One cell of an inventory grid on screen.
public class InventoryElement : MonoBehaviour
{
    public Vector2i Position { get; set; }
    public bool m_used;
    public Text m_amount = new Text();
}

public class InventoryGrid : MonoBehaviour
{
    private const float ElementSpace = 70f;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    // Shows the inventory with one element for each cell of its width and the given rows.
    public void SetInventory(Inventory inventory, int rows)
    {
        m_inventory = inventory;
        m_elements.Clear();
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                InventoryElement element = new GameObject($"{x},{y}", typeof(RectTransform)).AddComponent<InventoryElement>();
                element.transform.parent = transform;
                element.Position = new Vector2i(x, y);
                m_elements.Add(element);
            }
        }
    }

    public InventoryElement GetElement(int x, int y)
    {
        return m_elements.Find(element => element.Position == new Vector2i(x, y));
    }

    // Places every element from its grid position and shows the stack it holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui()
    {
        foreach (InventoryElement element in m_elements)
        {
            ((RectTransform)element.transform).anchoredPosition =
                new Vector2(element.Position.x * ElementSpace, -element.Position.y * ElementSpace);
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_used = item != null;
            element.m_amount.text = item == null ? "" : item.m_stack.ToString();
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public Transform m_player;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show()
    {
        m_visible = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    /// <summary>
    /// Only stores the name in this stub. The game's Localization also sets up that language's
    /// translations.
    /// </summary>
    public void SetLanguage(string language)
    {
        m_language = language;
    }
}
