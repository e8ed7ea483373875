/*
 * Stand-in for the game's creatures, items, skills, projectiles, damageable and pickable objects,
 * containers and console, which cannot be had here. Each method that the plug-in patches exists
 * with the signature the plug-in names, is kept from inlining, and has a plain effect that shows
 * whether it ran: damage lowers m_health, a pick sets m_picked, a pickup moves the item into the
 * inventory, a raised skill goes up, a chest request is answered, printseeds prints the seed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_fire;
        public float GetTotalDamage() { return m_damage + m_fire; }
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Bows, Crossbows, Pickaxes, ElementalMagic }

    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        m_levels.TryGetValue(skill, out float level);
        // Adds the factor straight to the level; in the game it feeds experience that raises the
        // level one step at a time.
        m_levels[skill] = level + factor;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Boss }

    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) { m_health -= hit.m_damage.GetTotalDamage(); }
}

public class MonsterAI : MonoBehaviour { }

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() { return m_inventory; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_lastMessage;

    /// <summary>
    /// Only records the text; the game shows it on the player's HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) { m_lastMessage = msg; }
}

public static class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public sealed class Localization
{
    public static Localization instance;
    public string m_language = "English";
    public string GetSelectedLanguage() { return m_language; }
}

public enum ProjectileType { None, Fireball, FireballLarge }

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public ProjectileType m_type;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_skill = hitData.m_skill;
        }
    }
}

public class CinderSpawner : MonoBehaviour
{
    public int m_cinders;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCinder() { m_cinders++; }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) { m_health -= hit.m_damage.GetTotalDamage(); }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) { m_health -= hit.m_damage.GetTotalDamage(); }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) { m_health -= hit.m_damage.GetTotalDamage(); }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) { m_health -= hit.m_damage.GetTotalDamage(); }
}

public class MineRock : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex) { m_health -= hit.m_damage.GetTotalDamage(); }
}

public class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) { m_health -= hit.m_damage.GetTotalDamage(); }
}

public class ItemDrop : MonoBehaviour
{
    public sealed class SharedData
    {
        public string m_name = "";
        public bool m_teleportable = true;
    }

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;

        public ItemData Clone()
        {
            return new ItemData { m_shared = m_shared, m_stack = m_stack, m_equipped = m_equipped };
        }
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Always true in this stub; the game can refuse, for example during the auto-pickup delay.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true) { return true; }

    /// <summary>
    /// Takes ownership of the item's ZDO for this session.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestOwn() { GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID()); }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        s_instances.Add(drop);
        return drop;
    }
}

/// <summary>
/// A grid of width x height slots, one item stack per slot. Save writes a version, the count and
/// each item's name, stack and whether it can be teleported; Load reads the same.
/// </summary>
public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    /// <summary>
    /// Compares the item count with the slot count only; the game also tops up matching stacks, so
    /// a full grid there can still take an item this stub refuses.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) { return m_inventory.Count < m_width * m_height; }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }

    /// <summary>
    /// Writes far fewer fields per item than the game, which also stores durability, grid position,
    /// equipped state and quality but no teleport flag.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_shared.m_teleportable);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var item = new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_name = pkg.ReadString() } };
            item.m_stack = pkg.ReadInt();
            item.m_shared.m_teleportable = pkg.ReadBool();
            m_inventory.Add(item);
        }
    }
}

public class Pickable : MonoBehaviour
{
    public bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt) { return true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus) { m_picked = true; }
}

public class PickableItem : MonoBehaviour
{
    public bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt) { return true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus) { m_picked = true; }
}

/// <summary>
/// The owner answers an open or take-all request by calling the requester back with the result.
/// </summary>
public class Container : MonoBehaviour
{
    public bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) { return true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeAll(Humanoid character) { return true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID) { GetComponent<ZNetView>().InvokeRPC(uid, "RPC_OpenResponse", true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestTakeAll(long uid, long playerID) { GetComponent<ZNetView>().InvokeRPC(uid, "RPC_TakeAllResponse", true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted) { m_inUse = granted; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TakeAllResponse(long uid, bool granted) { m_inUse = granted; }
}

public class Terminal : MonoBehaviour
{
    public readonly List<string> m_chatBuffer = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // Only this one command is recognized; the game's console runs every registered command.
        if (text.Trim().ToLowerInvariant() == "printseeds" && ZNet.World != null) AddString("Seed: " + ZNet.World.m_seedName);
    }

    public void AddString(string text) { m_chatBuffer.Add(text); }
}
