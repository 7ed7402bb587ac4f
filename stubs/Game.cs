// Stand-in for the game's own types, which are not here: only the members that the plug-in and the
// example host call. The fields that the plug-in reads by reflection keep the names it asks for.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same value in every run and process, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public override string ToString() => UserID + ":" + ID;
}

// One saved network object of the world, loaded or not.
public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation;
    private readonly ConcurrentDictionary<string, object> m_values = new ConcurrentDictionary<string, object>();

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public long GetLong(string name, long defaultValue) => m_values.TryGetValue(name, out object value) ? (long)value : defaultValue;
    public string GetString(string name, string defaultValue) => m_values.TryGetValue(name, out object value) && value is string text ? text : defaultValue;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
}

public class ZNetView : MonoBehaviour
{
    // Handed in by whoever creates the object, before it wakes.
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    // The game builds its prefab lookups here; the plug-in's patch runs after it.
    private void Awake() { }
}

public class ZNet
{
    public static ZNet instance;

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";

    // The id of the player who built the piece, saved in its ZDO; 0 for none.
    public long GetCreator()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetLong("creator", 0L) : 0L;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private Inventory m_inventory;

    // Loads the inventory that the ZDO holds as text.
    private void Awake()
    {
        m_inventory = new Inventory(gameObject.name, null, m_width, m_height);
        ZNetView view = GetComponent<ZNetView>();
        string items = view != null && view.IsValid() ? view.GetZDO().GetString("items", "") : "";
        if (items != "") m_inventory.Load(new ZPackage(items));
    }

    private void OnDestroy() { }

    public Inventory GetInventory() => m_inventory;

    // Not inlined, so that a patch of it runs when it is called directly.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var package = new ZPackage();
        m_inventory.Save(package);
        GetComponent<ZNetView>().GetZDO().Set("items", package.GetBase64());
    }
}

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_shared.m_maxStackSize);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(pkg.ReadString()) };
            item.m_shared.m_name = pkg.ReadString();
            item.m_shared.m_maxStackSize = pkg.ReadInt();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            m_inventory.Add(item);
        }
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }
    }
}

// A byte buffer that reads back, in order, what was written to it; as text it is base64.
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public string GetBase64() => Convert.ToBase64String(m_stream.ToArray());

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}

public class Localization
{
    public static Localization instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key] = text;

    // Replaces each known $word; an unknown one stays as it is.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class Heightmap
{
    public enum Biome { Meadows, BlackForest, Plains, DeepNorth }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    // A plain rule in place of the game's noise maps: rings of biomes by distance from the world's centre.
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        double distance = Math.Sqrt(point.x * point.x + point.z * point.z);
        return distance < 1000 ? Heightmap.Biome.Meadows
            : distance < 3000 ? Heightmap.Biome.BlackForest
            : distance < 6000 ? Heightmap.Biome.Plains
            : Heightmap.Biome.DeepNorth;
    }
}
