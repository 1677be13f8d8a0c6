// Example host: does the loader's part (finds and starts the plug-in, once per process) and the
// game's part (lays a small world and runs it frame by frame), one frame for each line of input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

public class Host
{
    /// <summary>
    /// Static so it outlives each Host: only the first Host creates the plug-in, and later Hosts
    /// spare its object when they clear the world.
    /// </summary>
    private static BaseUnityPlugin plugin;
    public readonly Player player;
    /// <summary>
    /// Describe pre-increments it, so the first frame prints as frame 1.
    /// </summary>
    private int frame;

    /// <summary>Clears any world before this one, loads the plug-in if it is not yet loaded, and lays the world.</summary>
    public Host()
    {
        foreach (GameObject old in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            // On the first Host plugin is null, so every live object is destroyed.
            if (old != plugin?.gameObject) Object.Destroy(old);
        }
        if (plugin == null)
        {
            // The first type in the BuildCamera assembly that carries BepInPlugin; First throws if
            // there is none. AddComponent runs its Awake at once.
            Type type = Assembly.Load("BuildCamera").GetTypes().First(t => t.IsDefined(typeof(BepInPlugin)));
            plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }

        GameObject body = new GameObject("Player");
        player = body.AddComponent<Player>();
        body.AddComponent<PlayerController>();
        player.m_eye = new GameObject("Eye");
        player.m_eye.transform.parent = body.transform;
        // With the body at the origin the eye sits at (0, 1.6, 0), which GameCamera copies each
        // LateUpdate.
        player.m_eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Player.m_localPlayer = player;
        Equip("Hammer");
        new GameObject("Main Camera").AddComponent<GameCamera>();
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("Chat").AddComponent<Chat>();
        // Describe finds it by this name; it starts at (1, 1.6, 0), away from the eye.
        new GameObject("Demister(Clone)").transform.position = new Vector3(1f, 1.6f, 0f);
        player.m_statusEffects.Add(new SE_Stats("SE_Demister", player));
        Cursor.lockState = CursorLockMode.Locked;
    }

    /// <summary>A static field of the loaded plug-in, such as a setting.</summary>
    public static T PluginField<T>(string name) => (T)plugin.GetType().GetField(name).GetValue(null);

    /// <summary>Runs one frame of 1/60 s from one input line and tells what it left.</summary>
    public string Frame(string line)
    {
        List<KeyCode> keys = new List<KeyCode>();
        float[] mouse = { 0f, 0f };
        // Only a word on this line sets these again, so chat, console or menu focus lasts one
        // frame.
        Chat.instance.m_hasFocus = Console.m_visible = InventoryGui.m_visible = false;
        foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = word.Split('=', 2);
            switch (pair[0])
            {
                case "mouse": mouse = Numbers(pair[1]); break;
                case "equip": Equip(pair[1]); break;
                case "drop": Drop(pair[1].Split('@')); break;
                case "chat": Chat.instance.m_hasFocus = true; break;
                case "console": Console.m_visible = true; break;
                case "menu": InventoryGui.m_visible = true; break;
                // Any other word must be a KeyCode name such as W or LeftShift; Enum.Parse throws
                // otherwise. mouse needs two numbers, as in mouse=10,0, and drop=Wood@0,1.6,10
                // places Wood at (0, 1.6, 10).
                default: keys.Add(Enum.Parse<KeyCode>(word)); break;
            }
        }
        // Set before any Update, so GetKeyDown compares against the previous line: B on two lines
        // in a row is one press.
        Input.SetFrame(keys, mouse[0], mouse[1]);
        // With this fixed step, PlayerController's 4 units a second makes 4/60, about 0.067, per
        // frame.
        Time.deltaTime = 1f / 60f;
        // Every object gets Update before any gets LateUpdate. The list is taken again for the
        // second pass, so an object made during Update still gets LateUpdate.
        foreach (string message in new[] { "Update", "LateUpdate" })
        {
            foreach (GameObject gameObject in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                gameObject.SendMessage(message);
            }
        }
        return Describe();
    }

    /// <summary>Hammer is a tool, Sword a weapon, Hoe (or any other name) known only by its drop prefab's name.</summary>
    private void Equip(string what)
    {
        if (what == "none")
        {
            player.EquipRightHand(null);
            return;
        }
        // The drop prefab is an asset, not an object in the scene.
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(what) };
        // Leaves the live list at once, so frames never message it and GameObject.Find misses it;
        // its name stays readable.
        Object.Destroy(item.m_dropPrefab);
        item.m_shared.m_name = what;
        item.m_shared.m_itemType = what == "Hammer" ? ItemDrop.ItemData.ItemType.Tool
            : what == "Sword" ? ItemDrop.ItemData.ItemType.OneHandedWeapon : ItemDrop.ItemData.ItemType.Misc;
        player.EquipRightHand(item);
    }

    private static void Drop(string[] nameAt)
    {
        float[] at = Numbers(nameAt[1]);
        GameObject drop = new GameObject(nameAt[0]);
        drop.transform.position = new Vector3(at[0], at[1], at[2]);
        drop.AddComponent<ZNetView>();
        ItemDrop itemDrop = drop.AddComponent<ItemDrop>();
        itemDrop.m_itemData.m_shared.m_name = nameAt[0];
        itemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
    }

    /// <summary>
    /// Invariant culture keeps "1.6" a decimal under any locale; an empty or non-numeric part
    /// throws.
    /// </summary>
    private static float[] Numbers(string text) => text.Split(',').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();

    private string Describe()
    {
        Transform camera = GameCamera.instance.transform;
        // Null when no Light exists, which prints as "light none".
        Light light = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).FirstOrDefault();
        Inventory inventory = player.GetInventory();
        string F2(float value) => value.ToString("F2", CultureInfo.InvariantCulture);
        // The plug-in's fields are read by name, so a missing one throws here.
        return "frame " + ++frame + ": build camera " + (PluginField<bool>("CameraActive") ? "on" : "off")
            + " at " + PluginField<Vector3>("CameraPosition") + " facing " + PluginField<Quaternion>("CameraRotation").eulerAngles
            + "; game camera at " + camera.position + " facing " + camera.rotation.eulerAngles
            + "; player at " + player.transform.position + ", eye local " + player.m_eye.transform.localPosition
            + "; light " + (light == null ? "none" : light.type.ToString().ToLowerInvariant() + " " + F2(light.intensity)
                + "/" + F2(light.range) + " at " + light.transform.position)
            + "; placement from " + player.m_placementFrom + " toward " + player.m_placementToward
            + " reach " + F2(player.m_placementReach)
            + "; loading around " + ZNetScene.instance.m_loadCenter
            + "; demister at " + GameObject.Find("Demister(Clone)").transform.position
            + "; inventory " + inventory.m_items.Count + "/" + inventory.m_slots + ": " + string.Join(", ", inventory.m_items.Select(i => i.m_shared.m_name));
    }

    public static void Main()
    {
        Host host = new Host();
        // Runs until end of input.
        for (string line; (line = System.Console.ReadLine()) != null;)
        {
            System.Console.WriteLine(host.Frame(line));
        }
    }
}
