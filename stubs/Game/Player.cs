// Stand-in for the game's own assembly (Assembly-CSharp): the player, its camera, movement, inventory, hands and interaction.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class Player : NetworkBehaviour
{
    public static Player LocalPlayer;
    public ulong SteamID; public string SteamName; public bool BlockInputs;
    public float Yaw, Pitch;
    public Transform CamObject;
    public PlayerCamera Camera => GetComponent<PlayerCamera>();
    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public PlayerDying Dying => GetComponent<PlayerDying>();
    public PlayerInventory Inventory => GetComponent<PlayerInventory>();
    public PlayerHolding Holding => GetComponent<PlayerHolding>();
    public PlayerHands Hands => GetComponent<PlayerHands>();
    public Quaternion CurPlayerRot => Quaternion.Euler(0, Yaw, 0);
    public void LocalTeleport(Vector3 position, float yaw, bool resetVelocity) { transform.position = position; Yaw = yaw; Pose(); }

    public static Player Create(string name, ulong steamId, NetworkConnection owner, Vector3 position)
    {
        var go = new GameObject(name); go.AddComponent<NetworkObject>();
        foreach (var type in new[] { typeof(PlayerCamera), typeof(PlayerMovement), typeof(PlayerDying), typeof(PlayerInventory), typeof(PlayerHolding), typeof(PlayerHands), typeof(PlayerInteraction) }) go.AddComponent(type);
        var player = go.AddComponent<Player>(); player.SteamID = steamId; player.SteamName = name;
        var body = go.AddComponent<BoxCollider>(); body.center = new Vector3(0, .9f, 0); body.size = new Vector3(.5f, 1.8f, .5f);
        player.CamObject = new GameObject("Camera").transform; player.CamObject.SetParent(go.transform, false);
        go.transform.position = position; player.Pose();
        if (InstanceFinder.IsServerStarted) InstanceFinder.ServerManager.Spawn(go, owner);
        return player;
    }
    /// <summary>Turns the body to the yaw and the camera to the pitch, at the camera's height.</summary>
    public void Pose() { transform.rotation = CurPlayerRot; CamObject.localPosition = new Vector3(0, Camera.CamHeight, 0); CamObject.localRotation = Quaternion.Euler(Pitch, 0, 0); }
    public void LookAt(Vector3 target)
    {
        Vector3 d = target - CamObject.position;
        Yaw = Mathf.Rad2Deg * System.MathF.Atan2(d.x, d.z); Pitch = -Mathf.Rad2Deg * System.MathF.Asin(d.y / d.magnitude); Pose();
    }
    void LateUpdate() { Pose(); if (this == LocalPlayer && InstanceFinder.IsClientStarted && !InstanceFinder.IsServerStarted) PlayerSync.Send(this); }
}

/// <summary>The game's network transform for players: a client sends its id, name and pose; the host keeps a Player for each connection.</summary>
public struct PlayerMessage : FishNet.Broadcast.IBroadcast { public string text; }
public static class PlayerSync
{
    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    public static void Register(FishNet.Managing.NetworkManager manager)
    {
        GenericWriter<PlayerMessage>.SetWrite((w, m) => w.WriteString(m.text));
        GenericReader<PlayerMessage>.SetRead(r => new PlayerMessage { text = r.ReadStringAllocated() });
        manager.ServerManager.RegisterBroadcast<PlayerMessage>(Receive);
    }
    public static void Send(Player p) => InstanceFinder.ClientManager.Broadcast(new PlayerMessage { text = string.Join(" ", p.SteamID, p.transform.position.x.ToString(C), p.transform.position.y.ToString(C), p.transform.position.z.ToString(C), p.Yaw.ToString(C), p.Pitch.ToString(C), p.SteamName) });
    static void Receive(NetworkConnection connection, PlayerMessage message, Channel channel)
    {
        string[] v = message.text.Split(' ', 7); float F(int i) => float.Parse(v[i], C);
        var position = new Vector3(F(1), F(2), F(3));
        Player player = Object.FindObjectsByType<Player>().FirstOrDefault(p => p.Owner == connection);
        if (player == null) { player = Player.Create(v[6], ulong.Parse(v[0]), connection, position); Debug.Log("[Game] " + v[6] + " joined."); }
        player.transform.position = position; player.Yaw = F(4); player.Pitch = F(5); player.Pose();
    }
}

public sealed class PlayerCamera : MonoBehaviour { public float CamHeight { get; private set; } = 1.6f; }
public sealed class PlayerDying : MonoBehaviour { public bool IsDead; }
public sealed class PlayerMovement : MonoBehaviour
{
    bool _crouchInput;
    public bool Crouching => _crouchInput;
    public void Teleport(Vector3 position, bool resetVelocity) => transform.position = position;
}
public sealed class PlayerHands : MonoBehaviour { public Item Item; public void DropItem(bool thrown, Item item) { if (Item == item) Item = null; } }
public sealed class PlayerHolding : MonoBehaviour
{
    public Item HeldItem { get; private set; }
    public Item UninitializedHeldItem { get; private set; }
    public void SetHeldItem(Item item) { HeldItem = item; GetComponent<PlayerHands>().Item = item; }
    public void SetUninitializedHeldItem(Item item) => UninitializedHeldItem = item;
    public void DropItem(bool thrown, Item item) { if (HeldItem == item) HeldItem = null; }
}

/// <summary>The hotbar: the item in the current slot is the one in hand.</summary>
public sealed class PlayerInventory : MonoBehaviour
{
    public Dictionary<byte, Item> _items = [];
    public SyncVar<int> _syncedCurSlot = new();
    int GetTotalSlots() => 4;
    public Item SyncedCurItem => _items.TryGetValue((byte)_syncedCurSlot.Value, out Item item) ? item : null;
    public bool HasItemInInventory(Item item) => _items.ContainsValue(item);
    public void AddItem(byte slot, Item item) { if (slot < GetTotalSlots() && !_items.ContainsKey(slot)) _items[slot] = item; Changed(); }
    public void RemoveItem(Item item) { foreach (byte slot in _items.Where(p => p.Value == item).Select(p => p.Key).ToList()) _items.Remove(slot); Changed(); }
    public void ServerSetSyncedCurSlot(int slot) { _syncedCurSlot.Value = slot; Changed(); }
    void Changed() { GetComponent<PlayerHolding>().SetHeldItem(SyncedCurItem); if (GetComponent<Player>() == Player.LocalPlayer) InventorySlot.Show(this); }
}

/// <summary>The game's interaction: the local player's look target is hovered, and E uses it.</summary>
public sealed class PlayerInteraction : MonoBehaviour
{
    public Interactable Hovered { get; private set; }
    void Update()
    {
        var player = GetComponent<Player>(); if (player != Player.LocalPlayer) return;
        Interactable target = null;
        foreach (var hit in Physics.RaycastAll(player.CamObject.position, player.CamObject.forward, 5f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            if (hit.collider.GetComponentInParent<Player>() != player) { target = hit.collider.GetComponentInParent<Interactable>(); break; }
        if (target != Hovered) { if (Hovered != null) Hovered.SetHovered(false); Hovered = target; if (target != null) target.SetHovered(true); }
        if (Hovered != null && Keyboard.current.eKey.wasPressedThisFrame) Hovered.Interact(player);
    }
}
public class Interactable : MonoBehaviour
{
    public string Line;
    public bool Hovered { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetHovered(bool hovered) => Hovered = hovered;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Interact(Player player) => Debug.Log(Line);
}

/// <summary>A hotbar slot of the game's UI: it shows the item's inventory mesh with the hotbar's material.</summary>
public sealed class InventorySlot : MonoBehaviour
{
    public int Index; public Item Item; public MeshFilter MeshFilter; public Renderer Renderer;
    public static void Show(PlayerInventory inventory)
    {
        foreach (var slot in FindObjectsByType<InventorySlot>(FindObjectsInactive.Include))
        {
            inventory._items.TryGetValue((byte)slot.Index, out slot.Item);
            slot.MeshFilter.sharedMesh = slot.Item == null ? null : slot.Item.InventoryMesh;
        }
    }
}
