// Stand-in for the game's own assembly (Assembly-CSharp): items, NPCs, money, item tables, the server and the world save.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using UnityEngine;

public class Item : FishNet.Object.NetworkBehaviour
{
    byte _id; int _cost, _worth; bool _ignoredBySeagulls, _ignoredByMoneyNPC, _ignoredByCloseDots;
    Vector3 _heldPos = new(.3f, -.3f, .6f), _heldRot;
    Collider[] _worldColliders = []; Collider _pickUpCollider; Transform _outOfHandHolder, _inHandHolder;
    Mesh _mesh; float _inventoryMeshScale = 1; Vector3 _inventoryMeshPos, _inventoryMeshRot; List<Renderer> _renderers = [];
    public byte ID => _id;
    public int Worth => _worth;
    public Mesh InventoryMesh => _mesh;
    public float BettingMultiplier = 1, Weight = 1, KillScoreMultiplier = 1;
    public Player SyncedHolder { get; private set; }
    public Player Holder { get; private set; }
    public RigidbodySync RigidbodySync => GetComponent<RigidbodySync>();

    /// <summary>Builds an item prefab as the game's tables hold it: a small box with a solid collider and a pick-up trigger.</summary>
    public static T CreatePrefab<T>(string name, byte id, int cost, Transform parent) where T : Item
    {
        var go = new GameObject(name); go.transform.SetParent(parent, false);
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube); body.transform.SetParent(go.transform, false); body.transform.localScale = new Vector3(.3f, .3f, .3f);
        go.AddComponent<FishNet.Object.NetworkObject>(); go.AddComponent<RigidbodySync>();
        var pickUp = go.AddComponent<SphereCollider>(); pickUp.isTrigger = true;
        var item = go.AddComponent<T>(); item._id = id; item._cost = cost; item._worth = cost / 2; item._mesh = body.GetComponent<MeshFilter>().sharedMesh;
        item._worldColliders = [body.GetComponent<BoxCollider>()]; item._pickUpCollider = pickUp; item._renderers = [body.GetComponent<Renderer>()];
        return item;
    }
    public void LoadFromSave(SavedItem saved) { BettingMultiplier = saved.BettingMultiplier; Weight = saved.Weight; KillScoreMultiplier = saved.KillScoreMultiplier; }
    public void SetSyncedHolder(Player holder, bool asServer) => SyncedHolder = holder;
    public void ReconcileLocalHolderWithSyncedHolder() => Holder = SyncedHolder;
    public void Drop(bool thrown) => Holder = null;
    public void SpawnFromInventory() { gameObject.SetActive(true); transform.SetParent(Server.Instance.DynamicObjectsHolder); }
    /// <summary>An item in an inventory has no collision and rides in its holder's hand.</summary>
    void LateUpdate()
    {
        bool held = SyncedHolder != null;
        foreach (Collider c in _worldColliders) if (c != null) c.enabled = !held;
        if (_pickUpCollider != null) _pickUpCollider.enabled = !held;
        if (held) transform.SetPositionAndRotation(SyncedHolder.CamObject.TransformPoint(_heldPos), SyncedHolder.CamObject.rotation * Quaternion.Euler(_heldRot.x, _heldRot.y, _heldRot.z));
    }
}
public sealed class FishingRod : Item { }
public sealed class SavedItem { public bool Exists; public byte ItemID; public float BettingMultiplier, Weight, KillScoreMultiplier; }

public sealed class RigidbodySync : MonoBehaviour
{
    public bool Kinematic; public NetworkConnection Simulator;
    public void SetKinematic(bool value) => Kinematic = value;
    public void TeleportToPosRot(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
    public void ServerSetSyncedSimulator(NetworkConnection connection) => Simulator = connection;
}

public enum QuestType { Delivery, FishSale }
public sealed class NPCQuest { public QuestType Type; }
public sealed class NPC : MonoBehaviour
{
    List<NPCQuest> _quests = [];
    public Transform MouthPosForItems;
    public void AddQuest(NPCQuest quest) => _quests.Add(quest);
}

public sealed class MoneyManager : MonoBehaviour
{
    public static MoneyManager Instance;
    /// <summary>The team's money.</summary>
    public int Money;
    void Awake() => Instance = this;
    public void AddMoney(int amount, Player player) => Money += amount;
    public void RemoveMoney(int amount, Player player) => Money -= amount;
    /// <summary>Pays the item's worth and despawns it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem(Item item)
    {
        AddMoney(item.Worth, item.SyncedHolder);
        if (item.SyncedHolder != null) item.SyncedHolder.Inventory.RemoveItem(item);
        InstanceFinder.ServerManager.Despawn(item.gameObject);
        Debug.Log("[Game] Sold " + item.name + " for $" + item.Worth + ".");
    }
}

public static class GameInfo
{
    static Dictionary<byte, Item> _idToSpawnable = [], _allItems = [];
    static Dictionary<string, Item> _nameToSpawnable = [];
    public static void Load(IEnumerable<Item> items) { foreach (Item item in items) { _idToSpawnable[item.ID] = _allItems[item.ID] = item; _nameToSpawnable[item.name] = item; } }
    public static Item Spawnable(byte id) => _idToSpawnable.TryGetValue(id, out Item item) ? item : null;
}

public sealed class Server : MonoBehaviour
{
    public static Server Instance;
    public Transform DynamicObjectsHolder; public NetworkConnection Owner;
    void Awake() => Instance = this;
}

public sealed class ServerSave { public string Name; }
/// <summary>Keeps the world's items in Saves/WORLD.txt: those lying in the world, and those in the host's inventory by slot.</summary>
public static class SaveManager
{
    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    static readonly List<(Item item, byte slot)> inventory = [];
    public static ServerSave CurServerSave { get; private set; }
    static string PathOf(string world) => Path.Combine(Directory.GetCurrentDirectory(), "Saves", world + ".txt");
    public static void LoadWorld(string world)
    {
        CurServerSave = new ServerSave { Name = world };
        if (!File.Exists(PathOf(world))) return;
        foreach (string line in File.ReadAllLines(PathOf(world)))
        {
            float[] v = line.Split(' ').Select(s => float.Parse(s, C)).ToArray();
            Item prefab = GameInfo.Spawnable((byte)v[0]); if (prefab == null) continue;
            Item item = Object.Instantiate(prefab, new Vector3(v[4], v[5], v[6]), new Quaternion(v[7], v[8], v[9], v[10]), Server.Instance.DynamicObjectsHolder);
            item.LoadFromSave(new SavedItem { Exists = true, ItemID = (byte)v[0], BettingMultiplier = v[1], Weight = v[2], KillScoreMultiplier = v[3] });
            InstanceFinder.ServerManager.Spawn(item.gameObject);
            if (v[11] >= 0) inventory.Add((item, (byte)v[11]));
        }
    }
    /// <summary>Gives the host's player the items that its inventory held at the last save.</summary>
    public static void LoadInventory(Player player) { foreach (var (item, slot) in inventory) { item.SetSyncedHolder(player, true); player.Inventory.AddItem(slot, item); } inventory.Clear(); }
    public static void Save()
    {
        if (CurServerSave == null) return;
        var lines = new List<string>();
        foreach (Item item in Object.FindObjectsByType<Item>().Where(i => i.IsSpawned))
        {
            int slot = item.SyncedHolder == null ? -1 : item.SyncedHolder == Player.LocalPlayer ? item.SyncedHolder.Inventory._items.First(p => p.Value == item).Key : -2;
            if (slot == -2) continue;
            Vector3 p = item.transform.position; Quaternion r = item.transform.rotation;
            lines.Add(string.Join(" ", new float[] { item.ID, item.BettingMultiplier, item.Weight, item.KillScoreMultiplier, p.x, p.y, p.z, r.x, r.y, r.z, r.w, slot }.Select(f => f.ToString("R", C))));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(CurServerSave.Name)));
        File.WriteAllLines(PathOf(CurServerSave.Name), lines);
    }
}
