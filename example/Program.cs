// Example host: plays BepInEx's part (it loads the plug-in) and the game's part (it builds a world
// from a JSON file and turns lines of standard input into game events), through the stand-ins in stubs/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ChestAPI;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class Host
{
    // Live containers by chest id.
    private static readonly Dictionary<string, GameObject> Live = new Dictionary<string, GameObject>();
    // Item prefab name -> its shared data, as the game's object database has it.
    private static JObject _items;

    public static void Main(string[] args)
    {
        GameObject plugin = LoadPlugin();
        LoadWorld(args[0]);
        string line;
        while ((line = Console.ReadLine()) != null)
            if (!Handle(plugin, line)) return;
        Thread.Sleep(Timeout.Infinite);
    }

    // As BepInEx's chainloader: the plug-in wakes on an active object, its Logger and Config already set.
    public static GameObject LoadPlugin()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        return manager;
    }

    public static void LoadWorld(string path)
    {
        JObject world = JObject.Parse(File.ReadAllText(path));
        var prefabs = (JObject)world["prefabs"];
        _items = (JObject)world["items"];
        Live.Clear();

        Localization.instance = new Localization();
        foreach (var word in (JObject)world["words"]) Localization.instance.AddWord(word.Key, (string)word.Value);
        WorldGenerator.instance = new WorldGenerator();
        ZNet.instance = new ZNet();
        foreach (JToken peer in world["peers"])
            ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = (long)peer["uid"], m_playerName = (string)peer["name"] });

        // The saved world: one ZDO per object, its items saved as Container.Save saves them, as text.
        ZDOMan.instance = new ZDOMan();
        foreach (JToken obj in world["objects"])
        {
            float[] pos = obj["position"].ToObject<float[]>();
            float[] rot = obj["rotation"]?.ToObject<float[]>() ?? new float[3];
            var zdo = new ZDO
            {
                m_uid = Id(obj),
                m_prefab = ((string)obj["prefab"]).GetStableHashCode(),
                m_position = new Vector3(pos[0], pos[1], pos[2]),
                m_rotation = Quaternion.Euler(rot[0], rot[1], rot[2]),
            };
            if (obj["creator"] != null) zdo.Set("creator", (long)obj["creator"]);
            if (obj["items"] != null)
            {
                JToken prefab = prefabs[(string)obj["prefab"]];
                var inventory = new Inventory((string)obj["prefab"], null, (int)prefab["width"], (int)prefab["height"]);
                foreach (JToken item in obj["items"]) AddItem(inventory, (string)item["prefab"], (int)item["stack"]);
                var package = new ZPackage();
                inventory.Save(package);
                zdo.Set("items", package.GetBase64());
            }
            ZDOMan.instance.m_objectsByID[zdo.m_uid] = zdo;
        }

        // The scene wakes once it knows every prefab; prefabs themselves never wake.
        var sceneObject = new GameObject("_NetScene");
        sceneObject.SetActive(false);
        var scene = sceneObject.AddComponent<ZNetScene>();
        foreach (var prefab in prefabs)
            scene.m_prefabs.Add(Build(prefab.Key, prefab.Value, null));
        sceneObject.SetActive(true);

        foreach (JToken obj in world["objects"].Where(o => (bool?)o["loaded"] == true))
        {
            ZDO zdo = ZDOMan.instance.m_objectsByID[Id(obj)];
            GameObject live = Build((string)obj["prefab"] + "(Clone)", prefabs[(string)obj["prefab"]], zdo);
            live.GetComponent<Container>().m_privacy = Enum.Parse<Container.PrivacySetting>((string)obj["privacy"] ?? "Public");
            live.SetActive(true);
            Live[zdo.m_uid.ToString()] = live;
        }
    }

    // "<user>:<id>", as ZDOID writes it.
    private static ZDOID Id(JToken obj)
    {
        string[] id = ((string)obj["id"]).Split(':');
        return new ZDOID(long.Parse(id[0]), uint.Parse(id[1]));
    }

    // An inactive object with a ZNetView (when it has a ZDO), a Piece (when the prefab names one) and
    // a Container (when the prefab has a size).
    private static GameObject Build(string name, JToken prefab, ZDO zdo)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        if (zdo != null) go.AddComponent<ZNetView>().m_zdo = zdo;
        if (prefab["name"] != null) go.AddComponent<Piece>().m_name = (string)prefab["name"];
        if (prefab["width"] != null)
        {
            var container = go.AddComponent<Container>();
            container.m_width = (int)prefab["width"];
            container.m_height = (int)prefab["height"];
        }
        return go;
    }

    // Puts a stack in the first free slot.
    private static void AddItem(Inventory inventory, string prefab, int stack)
    {
        JToken shared = _items[prefab];
        int width = inventory.GetWidth();
        int slot = Enumerable.Range(0, width * inventory.GetHeight())
            .First(s => !inventory.GetAllItems().Any(i => i.m_gridPos.x == s % width && i.m_gridPos.y == s / width));
        var item = new ItemDrop.ItemData
        {
            m_dropPrefab = new GameObject(prefab),
            m_stack = stack,
            m_gridPos = new Vector2i(slot % width, slot / width),
        };
        item.m_shared.m_name = (string)shared["name"];
        item.m_shared.m_maxStackSize = (int)shared["max"];
        inventory.GetAllItems().Add(item);
    }

    // One game event; false once the host is to stop.
    public static bool Handle(GameObject plugin, string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        GameObject live = null;
        if (words.Length > 1) Live.TryGetValue(words[1], out live);

        if (words.Length == 2 && (words[0] == "unload" || words[0] == "destroy") && live != null)
        {
            // A destroyed chest leaves the saved world too.
            if (words[0] == "destroy") ZDOMan.instance.m_objectsByID.Remove(live.GetComponent<ZNetView>().GetZDO().m_uid);
            Live.Remove(words[1]);
            UnityEngine.Object.Destroy(live);
        }
        else if (words.Length == 4 && words[0] == "put" && live != null && _items[words[2]] != null && int.TryParse(words[3], out int count))
        {
            var container = live.GetComponent<Container>();
            AddItem(container.GetInventory(), words[2], count);
            container.Save();
        }
        else if (line.Trim() == "quit")
        {
            UnityEngine.Object.Destroy(plugin);
            return false;
        }
        else if (words.Length > 0)
        {
            Console.WriteLine("Unknown command, chest or item: " + line);
        }
        return true;
    }
}
