// Stand-in for the game's items: ItemDrop (an item prefab's data), Vector2i, Inventory (an 8x4 bag),
// ObjectDB (a small item table: prefab name, $item_ token, English name, stack size) and Localization,
// which turns those tokens into English names.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData;

    public class ItemData
    {
        public SharedData m_shared;
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize;
            public bool m_questItem;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Inventory
{
    private const int Largura = 8;
    private const int Altura = 4;

    private readonly List<ItemDrop.ItemData> itens = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return itens;
    }

    // Stacks onto the same item up to its stack size, then takes free slots; adds nothing when it doesn't fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int pilha = item.m_shared.m_maxStackSize;
        List<ItemDrop.ItemData> mesmos = itens.FindAll(outro => outro.m_shared == item.m_shared && outro.m_quality == item.m_quality);
        int espaco = (Largura * Altura - itens.Count) * pilha;
        foreach (ItemDrop.ItemData mesmo in mesmos) espaco += Math.Max(0, pilha - mesmo.m_stack);
        if (item.m_stack > espaco) return false;
        int resto = item.m_stack;
        foreach (ItemDrop.ItemData mesmo in mesmos)
        {
            int cabe = Math.Min(resto, Math.Max(0, pilha - mesmo.m_stack));
            mesmo.m_stack += cabe;
            resto -= cabe;
        }
        while (resto > 0)
        {
            ItemDrop.ItemData novo = item.Clone();
            novo.m_stack = Math.Min(resto, pilha);
            novo.m_gridPos = Livre();
            itens.Add(novo);
            resto -= novo.m_stack;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!itens.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) itens.Remove(item);
        return true;
    }

    private Vector2i Livre()
    {
        for (int y = 0; y < Altura; y++)
        {
            for (int x = 0; x < Largura; x++)
            {
                if (!itens.Exists(item => item.m_gridPos.x == x && item.m_gridPos.y == y)) return new Vector2i(x, y);
            }
        }
        throw new InvalidOperationException("The bag has no free slot.");
    }
}

public class ObjectDB
{
    public static ObjectDB instance;

    // Prefab name, token, English name, stack size.
    internal static readonly string[,] Tabela =
    {
        { "Amber", "$item_amber", "Amber", "20" },
        { "AmberPearl", "$item_amberpearl", "Amber pearl", "20" },
        { "Ruby", "$item_ruby", "Ruby", "20" },
        { "Silver", "$item_silver", "Silver", "30" },
        { "SilverNecklace", "$item_silvernecklace", "Silver necklace", "30" },
        { "Coins", "$item_coins", "Coins", "999" },
        { "Sword", "$item_sword", "Sword", "1" },
        { "Wood", "$item_wood", "Wood", "50" },
    };

    private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    public ObjectDB()
    {
        for (int i = 0; i < Tabela.GetLength(0); i++)
        {
            GameObject prefab = new GameObject(Tabela[i, 0]);
            ItemDrop drop = (ItemDrop)prefab.AddComponent(typeof(ItemDrop));
            drop.m_itemData = new ItemDrop.ItemData
            {
                m_dropPrefab = prefab,
                m_shared = new ItemDrop.ItemData.SharedData { m_name = Tabela[i, 1], m_maxStackSize = int.Parse(Tabela[i, 3]) }
            };
            prefabs[prefab.name] = prefab;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }
}

public class Localization
{
    public static Localization instance;

    public string Localize(string text)
    {
        for (int i = 0; i < ObjectDB.Tabela.GetLength(0); i++)
        {
            if (text == ObjectDB.Tabela[i, 1]) return ObjectDB.Tabela[i, 2];
        }
        return text;
    }
}
