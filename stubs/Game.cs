// Stand-in for the game's own classes, written from how the plug-in calls them. The methods that the
// plug-in patches (GameCamera.UpdateCamera, PlayerController.TakeInput, Player.UpdatePlacement,
// Player.LateUpdate, SE_Stats.UpdateStatusEffect, ZNetScene.Update) keep their names: the patches find
// them by name. The game's global Console class hides System.Console here.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public readonly List<SE_Stats> m_statusEffects = new List<SE_Stats>();

    protected virtual void Update()
    {
        foreach (SE_Stats effect in m_statusEffects)
        {
            effect.UpdateStatusEffect(Time.deltaTime);
        }
    }
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem;

    /// <summary>Puts an item, or nothing, into the right hand.</summary>
    public void EquipRightHand(ItemDrop.ItemData item)
    {
        m_rightItem = item;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public GameObject m_eye;
    private readonly Inventory m_inventory = new Inventory(4);
    private Vector3 m_lookDir;
    private float m_maxPlaceDistance = 8f;

    // Where the last UpdatePlacement aimed, for the host to print.
    public Vector3 m_placementFrom;
    public Vector3 m_placementToward;
    public float m_placementReach;

    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon)
    {
        System.Console.WriteLine("[HUD " + type + "] " + msg);
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        System.Console.WriteLine("[HUD TopLeft] Picked up " + item.m_shared.m_name + " x" + amount);
    }

    /// <summary>The game aims where the eye looks, then updates placement.</summary>
    protected override void Update()
    {
        base.Update();
        m_lookDir = m_eye.transform.rotation * Vector3.forward;
        UpdatePlacement();
    }

    private void UpdatePlacement()
    {
        m_placementFrom = m_eye.transform.position;
        m_placementToward = m_lookDir;
        m_placementReach = m_maxPlaceDistance;
    }

    private void LateUpdate()
    {
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
        }

        public enum ItemType { None, Material, OneHandedWeapon, Misc, Tool }
    }
}

public class Inventory
{
    public readonly int m_slots;
    public readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public Inventory(int slots)
    {
        m_slots = slots;
    }

    /// <summary>One item a slot; false when every slot is taken.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_items.Count >= m_slots)
        {
            return false;
        }
        m_items.Add(item);
        return true;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake() => instance = this;

    public bool HasFocus() => m_hasFocus;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class InventoryGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool IsVisible() => false;
}

public static class Hud
{
    public static bool IsPieceSelectionVisible() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private Vector3 m_tmpPos;
    private Quaternion m_tmpRot;

    private void Awake() => instance = this;

    private void LateUpdate() => UpdateCamera();

    /// <summary>Follows the local player's eye.</summary>
    private void UpdateCamera()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        m_tmpPos = Player.m_localPlayer.m_eye.transform.position;
        m_tmpRot = Player.m_localPlayer.m_eye.transform.rotation;
        transform.position = m_tmpPos;
        transform.rotation = m_tmpRot;
    }
}

/// <summary>Sits on the player's object and walks it with W, A, S, D.</summary>
public class PlayerController : MonoBehaviour
{
    private void Update() => TakeInput();

    private void TakeInput()
    {
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
        if (Input.GetKey(KeyCode.S)) move += Vector3.back;
        if (Input.GetKey(KeyCode.A)) move += Vector3.left;
        if (Input.GetKey(KeyCode.D)) move += Vector3.right;
        transform.position += move * (4f * Time.deltaTime);
    }
}

public class ZNetView : MonoBehaviour
{
    private bool m_owner;

    public bool IsValid() => GameObject.live.Contains(gameObject);

    public bool IsOwner() => m_owner;

    public void ClaimOwnership() => m_owner = true;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>The point that objects are loaded around, taken at the last Update.</summary>
    public Vector3 m_loadCenter;

    private void Awake() => instance = this;

    public void Destroy(GameObject go) => Object.Destroy(go);

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            m_loadCenter = Player.m_localPlayer.transform.position;
        }
    }
}

/// <summary>A status effect, attached to one character.</summary>
public class SE_Stats : Object
{
    protected Character m_character;
    public float m_time;

    public SE_Stats(string name, Character character)
    {
        this.name = name;
        m_character = character;
    }

    public void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }
}
