/*
 * Adds buyable, deployable fishing chairs to a networked game: the host keeps the authoritative
 * chair records per save world, and clients send JSON commands and receive state snapshots. Update
 * drives everything each frame. It reads input, registers message handlers when the network
 * manager changes, and registers the chair items. On the host it also audits spawned chairs
 * against their records, broadcasts state and saves to disk on timers. Client and host actions go
 * through Send, which runs Execute directly on the host or ships the command to it; Execute
 * validates the command, changes the records and the live items, and answers through Respond. The
 * local player's seat, camera and crouch are then made to follow whatever Current says.
 */
using BepInEx;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FishingChairsMod;

/// <summary>
/// Runs after scripts with a lower execution order value, so its per-frame work sees their state
/// for the frame.
/// </summary>
[BepInPlugin(Guid, "Fishing Chairs Mod", "0.1.2"), DefaultExecutionOrder(29300)]
public sealed class Plugin : BaseUnityPlugin {
    public const string Guid = "torridex.howtofish.fishingchairsmod"; public static Plugin Instance;
    /// <summary>
    /// On the host this list is the live chair list of the loaded world. On a client it is replaced
    /// whole by each accepted snapshot.
    /// </summary>
    public List<ChairData> Current = [];
    /// <summary>
    /// Selected is the serial that Send uses when no serial is passed. Replies that carry a serial
    /// overwrite it.
    /// </summary>
    public int Selected; public string Status = "Look at a money vendor and press F4 to browse fishing chairs.";
    public bool ShopOpen => shopOpen;
    /// <summary>
    /// persistenceReady goes false after any load or save failure. That stops further saves and
    /// makes Execute refuse every action except hello.
    /// </summary>
    private SaveData save = new(); private WorldData world; private bool persistenceReady = true;
    /// <summary>
    /// lastSequence holds the highest accepted command sequence per client id, and rateLimit holds
    /// the time of that client's last accepted command.
    /// </summary>
    private NetworkManager manager; private readonly Dictionary<int, int> lastSequence = []; private readonly Dictionary<int, float> rateLimit = [];
    private readonly Dictionary<int, Item> chairs = [];
    private Harmony harmony; private string savePath;
    private bool registrationFailed; private bool catalogReady;
    private bool nearMoneyVendor; private Component hoveredInteractable;
    /// <summary>
    /// All of these are deadlines in unscaled time and are compared against Time.unscaledTime, so
    /// pausing or slowing time does not stall them.
    /// </summary>
    private float nextTick, nextSave, nextState, nextVendorScan, nextIconRefresh, nextHello, statusUntil;
    private int sequence; private bool shopOpen;
    private CursorLockMode oldCursorLock; private bool oldCursorVisible;
    /// <summary>
    /// localSeat is the serial of the chair the local player sits in, or 0 when standing.
    /// previousCrouch and originalCameraHeight hold what must be restored on standing.
    /// </summary>
    private int localSeat; private Vector3 lastExit; private bool previousCrouch; private PlayerCamera seatedCamera; private float originalCameraHeight;
    /// <summary>
    /// Fields for tracking one E-key press: when it began, the chair it targets, whether the hold
    /// action already fired, and whether it began while seated.
    /// </summary>
    private float useStarted; private Item activeTarget; private bool holdFired; private bool seatPressed; private GUIStyle hintStyle;
    public static void Log(string text) { if (Instance != null) Instance.Logger.LogInfo(text); }

    private void Awake() {
        Instance = this;
        savePath = Path.Combine(Paths.ConfigPath, "FishingChairsMod-worlds.json");
        try {
            if (File.Exists(savePath)) {
                save = Codec.FromJson<SaveData>(File.ReadAllText(savePath));
                // Only version 1 is accepted. A file that cannot be read leaves an empty save in
                // memory and clears persistenceReady, so Persist never overwrites it.
                if (save == null || save.version != 1 || save.worlds == null) throw new Exception("Unrecognized save format");
            }
        } catch (Exception ex) { save = new(); persistenceReady = false; Status = "Fishing Chair save data could not be read; actions are paused."; Logger.LogError(ex); }
        // All three message types carry a single JSON string, so each gets a writer and reader
        // that move just that string.
        GenericWriter<RequestMessage>.SetWrite((w, v) => w.WriteString(v.json));
        GenericReader<RequestMessage>.SetRead(r => new RequestMessage { json = r.ReadStringAllocated() });
        GenericWriter<StateMessage>.SetWrite((w, v) => w.WriteString(v.json));
        GenericReader<StateMessage>.SetRead(r => new StateMessage { json = r.ReadStringAllocated() });
        GenericWriter<ReplyMessage>.SetWrite((w, v) => w.WriteString(v.json));
        GenericReader<ReplyMessage>.SetRead(r => new ReplyMessage { json = r.ReadStringAllocated() });
        // Patches are applied only after the message serializers exist.
        harmony = new(Guid); harmony.PatchAll(typeof(Plugin).Assembly);
        Log("Fishing Chairs Mod 0.1.2 loaded.");
    }

    private void Update() {
        UpdateInteraction();
        // Handlers are bound to a specific network manager, so they are moved whenever the current
        // instance differs from the one last used.
        if (manager != InstanceFinder.NetworkManager) RegisterNetwork();
        // After a registration exception the attempt is never retried, so the error is not
        // repeated every frame.
        if (!registrationFailed && !ChairItem.Ready) {
            try { ChairItem.Register(); }
            catch (Exception ex) { registrationFailed = true; Status = "Fishing Chair registration failed; see the BepInEx log."; Logger.LogError(ex); }
        }
        if (ChairItem.Ready && !catalogReady) { catalogReady = true; Log("Fishing Chair catalog ready."); }
        // The vendor check casts rays and scans NPCs, so it is throttled to once every 0.15
        // seconds; the prompt and F4 toggle use the cached result.
        if (catalogReady && Time.unscaledTime >= nextVendorScan) { nextVendorScan = Time.unscaledTime + 0.15f; nearMoneyVendor = FocusedMoneyVendor(Player.LocalPlayer, Rules.VendorRange) != null; }
        var keyboard = Keyboard.current;
        if (catalogReady && nearMoneyVendor && keyboard != null && keyboard.f4Key.wasPressedThisFrame) SetShop(!shopOpen);
        // Walking away from or looking off the vendor closes the shop, as Escape does.
        if (shopOpen && ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame) || !nearMoneyVendor)) SetShop(false);
        if (catalogReady && Time.unscaledTime >= nextIconRefresh) { nextIconRefresh = Time.unscaledTime + 0.15f; FishingChairInventoryIcon.RefreshAll(); }
        // Host-only branch: it picks the world record matching the current save name and creates
        // an empty one for a new world.
        if (InstanceFinder.IsServerStarted && SaveManager.CurServerSave != null) {
            string name = SaveManager.CurServerSave.Name;
            if (world == null || world.name != name) {
                world = save.worlds.FirstOrDefault(w => w.name == name);
                if (world == null) { world = new WorldData { name = name }; save.worlds.Add(world); }
                Current = world.chairs;
                // Occupancy is not carried over a world load, so nobody starts out seated in a
                // chair from an earlier session.
                foreach (ChairData chair in Current) chair.occupant = 0;
                // Cached items and per-client sequence and rate state belong to the previous
                // world's session and are dropped with it.
                chairs.Clear(); lastSequence.Clear(); rateLimit.Clear();
            }
            // Host timers: audit every 0.2 s, state broadcast every 0.35 s, and a save every 8 s.
            if (Time.unscaledTime >= nextTick) { nextTick = Time.unscaledTime + 0.2f; AuditWorld(); }
            if (Time.unscaledTime >= nextState) { nextState = Time.unscaledTime + 0.35f; Broadcast(); }
            if (Time.unscaledTime >= nextSave) { nextSave = Time.unscaledTime + 8f; Persist(); }
        } else if (!InstanceFinder.IsClientStarted) { world = null; Current = []; chairs.Clear(); }
        // A pure client sends hello every 3 seconds, which makes the host rebroadcast state. Each
        // hello uses a sequence number and counts against the rate limit.
        if (InstanceFinder.IsClientStarted && !InstanceFinder.IsServerStarted && Time.unscaledTime >= nextHello) { nextHello = Time.unscaledTime + 3f; Send("hello"); }
        UpdateSeat();
        // Re-applied every frame so the cursor stays unlocked and visible for as long as the shop
        // is open.
        if (shopOpen) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    }

    /// <summary>
    /// Returns early when nothing changes, so a second open never overwrites the cursor state saved
    /// by the first.
    /// </summary>
    private void SetShop(bool open) {
        if (shopOpen == open) return;
        if (open) { oldCursorLock = Cursor.lockState; oldCursorVisible = Cursor.visible; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        else { Cursor.lockState = oldCursorLock; Cursor.visible = oldCursorVisible; }
        shopOpen = open;
    }

    /// <summary>
    /// Unsubscribes every handler from the old manager before subscribing them to the new one, so
    /// no handler is ever bound twice.
    /// </summary>
    private void RegisterNetwork() {
        if (manager != null) {
            manager.ServerManager.UnregisterBroadcast<RequestMessage>(Receive);
            manager.ClientManager.UnregisterBroadcast<StateMessage>(ReceiveState);
            manager.ClientManager.UnregisterBroadcast<ReplyMessage>(ReceiveReply);
            manager.ServerManager.OnRemoteConnectionState -= ForgetClient;
        }
        manager = InstanceFinder.NetworkManager;
        if (manager == null) return;
        manager.ServerManager.RegisterBroadcast<RequestMessage>(Receive, true);
        manager.ClientManager.RegisterBroadcast<StateMessage>(ReceiveState);
        manager.ClientManager.RegisterBroadcast<ReplyMessage>(ReceiveReply);
        manager.ServerManager.OnRemoteConnectionState += ForgetClient;
    }

    /// <summary>
    /// Persist writes to a .tmp file first, then swaps it in with File.Replace, keeping a .bak; on
    /// the first save the file is moved instead. A failure pauses both saving and actions.
    /// </summary>
    public ChairData Find(int serial) => Current.FirstOrDefault(g => g.serial == serial); public void Persist() { if (!persistenceReady || !InstanceFinder.IsServerStarted || world == null) return; try { string temp = savePath + ".tmp"; File.WriteAllText(temp, Codec.ToJson(save, true)); if (File.Exists(savePath)) File.Replace(temp, savePath, savePath + ".bak"); else File.Move(temp, savePath); } catch (Exception ex) { persistenceReady = false; Status = "Fishing Chairs Mod could not save; actions are paused."; Logger.LogError(ex); } }
    /// <summary>
    /// A serial of 0 or less means the command uses Selected. On the host the command runs at once
    /// with a null connection, so its reply goes straight to the local status.
    /// </summary>
    public void Send(string action, Vector3 position = default, Vector3 normal = default, int serial = 0, int kind = 0) { if (Player.LocalPlayer == null) { SetStatus("Load into a game first."); return; } var cmd = new Command { action = action, serial = serial > 0 ? serial : Selected, sequence = ++sequence, position = position, normal = normal, kind = kind }; if (InstanceFinder.IsServerStarted) Execute(Player.LocalPlayer, cmd, null); else if (manager != null && InstanceFinder.IsClientStarted) { manager.ClientManager.Broadcast(new RequestMessage { json = Codec.ToJson(cmd) }, Channel.Reliable); if (action != "hello") SetStatus("Waiting for the host..."); } }
    /// <summary>
    /// Rejects JSON over 2048 characters, a wrong protocol, and a sequence that is not strictly
    /// above the last accepted one. It also rejects commands from a client less than 0.1 s after
    /// its last accepted one. A rejected command leaves the stored sequence unchanged, so it can be
    /// resent with the same number. The player is the one owned by the sending connection.
    /// </summary>
    private void Receive(NetworkConnection connection, RequestMessage message, Channel channel) { if (!InstanceFinder.IsServerStarted || message.json == null || message.json.Length > 2048) return; try { var cmd = Codec.FromJson<Command>(message.json); if (cmd == null || cmd.protocol != 1 || cmd.sequence <= 0) return; if (lastSequence.TryGetValue(connection.ClientId, out int previous) && cmd.sequence <= previous) return; if (rateLimit.TryGetValue(connection.ClientId, out float last) && Time.unscaledTime - last < 0.1f) return; lastSequence[connection.ClientId] = cmd.sequence; rateLimit[connection.ClientId] = Time.unscaledTime; var player = FindObjectsByType<Player>().FirstOrDefault(p => p.Owner == connection); if (player != null) Execute(player, cmd, connection); } catch (Exception ex) { Logger.LogWarning("Rejected Fishing Chair request: " + ex.Message); } }
    /// <summary>
    /// A client id can be reused once its client has left, so a leaving client's sequence and rate
    /// state are dropped with it.
    /// </summary>
    private void ForgetClient(NetworkConnection connection, RemoteConnectionStateArgs args) { if (args.ConnectionState == RemoteConnectionState.Stopped) { lastSequence.Remove(connection.ClientId); rateLimit.Remove(connection.ClientId); } }

    /// <summary>
    /// The status stays on screen for 4 seconds; DrawVendorPrompt hides it after statusUntil.
    /// </summary>
    private void SetStatus(string message) { Status = message; statusUntil = Time.unscaledTime + 4f; }
    /// <summary>
    /// A null or local connection means the host's own player, so the message is shown locally.
    /// Otherwise a Reply is sent only to that connection. A positive selected value moves the
    /// selection to that chair.
    /// </summary>
    private void Respond(Command cmd, NetworkConnection connection, string message, int selected = 0) { var reply = new Reply { sequence = cmd.sequence, serial = selected, message = message }; if (connection == null || connection.IsLocalClient) { SetStatus(message); if (selected > 0) Selected = selected; } else manager.ServerManager.Broadcast(connection, new ReplyMessage { json = Codec.ToJson(reply) }, true, Channel.Reliable); }
    /// <summary>
    /// Clients apply a reply the same way Respond does for the host's own player.
    /// </summary>
    private void ReceiveReply(ReplyMessage message, Channel channel) { var reply = Codec.FromJson<Reply>(message.json); if (reply == null) return; SetStatus(reply.message); if (reply.serial > 0) Selected = reply.serial; }
    /// <summary>
    /// The host ignores snapshots because its Current is the authoritative list. Oversized or
    /// wrong-protocol snapshots are dropped.
    /// </summary>
    private void ReceiveState(StateMessage message, Channel channel) { if (InstanceFinder.IsServerStarted || message.json == null || message.json.Length > 250000) return; var snapshot = Codec.FromJson<Snapshot>(message.json); if (snapshot != null && snapshot.protocol == 1 && snapshot.chairs != null) Current = snapshot.chairs; }
    /// <summary>
    /// Sends the whole chair list of the current world to clients. It does nothing until both a
    /// manager and a world exist.
    /// </summary>
    private void Broadcast() { if (manager != null && world != null) manager.ServerManager.Broadcast(new StateMessage { json = Codec.ToJson(new Snapshot { world = world.name, chairs = Current }) }, true, Channel.Reliable); }

    /// <summary>
    /// Rebuilds the serial-to-item cache from live chair items. Serials of 0 or less are skipped,
    /// and when two items share a serial the first one found is kept.
    /// </summary>
    private void ScanChairs() { chairs.Clear(); foreach (Item item in FindObjectsByType<Item>(FindObjectsInactive.Include)) { if (!ChairItem.Is(item) || !item.IsSpawned || item.IsDeinitializing) continue; int serial = ChairItem.Serial(item); if (serial > 0 && !chairs.ContainsKey(serial)) chairs.Add(serial, item); } }
    /// <summary>
    /// Uses the cached item while it is still spawned and not tearing down. Otherwise it searches
    /// all items and caches what it finds.
    /// </summary>
    private Item FindChair(int serial) { if (chairs.TryGetValue(serial, out Item item) && item != null && item.IsSpawned && !item.IsDeinitializing) return item; item = FindObjectsByType<Item>(FindObjectsInactive.Include).FirstOrDefault(i => ChairItem.Is(i) && i.IsSpawned && !i.IsDeinitializing && ChairItem.Serial(i) == serial); if (item != null) chairs[serial] = item; return item; }
    /// <summary>
    /// Any live chair without a record is adopted, with its current holder as owner. nextSerial
    /// moves past it, so finding serial 7 while nextSerial is 5 sets it to 8. A held chair is
    /// marked undeployed and unoccupied. A deployed chair is kept kinematic and snapped back if it
    /// drifts more than 0.05 m. An occupant is cleared when no living player has that SteamID.
    /// Finally every record's available flag is set by whether its item exists.
    /// </summary>
    private void AuditWorld() { ScanChairs(); foreach (var item in chairs) { var data = Find(item.Key); if (data == null) { Player holder = item.Value.SyncedHolder; data = new ChairData { serial = item.Key, kind = ChairItem.Kind(item.Value), owner = holder == null ? 0UL : holder.SteamID, ownerName = holder == null ? null : holder.SteamName }; Current.Add(data); save.nextSerial = Math.Max(save.nextSerial, item.Key + 1); } data.available = true; if (item.Value.SyncedHolder != null) { data.deployed = false; data.occupant = 0; } else if (data.deployed) { item.Value.RigidbodySync.SetKinematic(true); if (Vector3.Distance(item.Value.transform.position, data.position) > 0.05f) item.Value.RigidbodySync.TeleportToPosRot(data.position, data.Rotation); } if (data.occupant != 0 && !FindObjectsByType<Player>().Any(p => p.SteamID == data.occupant && !p.Dying.IsDead)) data.occupant = 0; } foreach (var data in Current) data.available = chairs.ContainsKey(data.serial); }
    /// <summary>
    /// Reads the slot count through reflection and returns the first slot index with no item or a
    /// null item, or -1 when all are full.
    /// </summary>
    private int OpenSlot(Player player) { int slots = (int)AccessTools.Method(typeof(PlayerInventory), "GetTotalSlots").Invoke(player.Inventory, null); for (byte i = 0; i < slots; i++) if (!player.Inventory._items.TryGetValue(i, out Item occupant) || occupant == null) return i; return -1; }
    /// <summary>
    /// The chair's serial is stored in the saved item's BettingMultiplier field. The item is
    /// spawned, given to the player and placed in the slot. If the inventory does not end up
    /// holding it, it is despawned and an exception is thrown so the caller can refund.
    /// </summary>
    private Item SpawnChair(Player player, int slot, int serial, int kind) { Item chair = Instantiate(ChairItem.Prefabs[kind], player.transform.position + Vector3.up, Quaternion.identity, Server.Instance.DynamicObjectsHolder); chair.LoadFromSave(new SavedItem { Exists = true, ItemID = Rules.ItemIds[kind], BettingMultiplier = serial, Weight = 1f, KillScoreMultiplier = 1f }); InstanceFinder.ServerManager.Spawn(chair.gameObject); chair.SetSyncedHolder(player, true); player.Inventory.AddItem((byte)slot, chair); if (!player.Inventory.HasItemInInventory(chair)) { InstanceFinder.ServerManager.Despawn(chair.gameObject); throw new Exception("Inventory did not accept the Fishing Chair."); } return chair; }
    /// <summary>
    /// The client's point must be finite, face an allowed direction and lie within DeployRange plus
    /// 0.35 m of the player's camera. The host then checks the surface itself.
    /// </summary>
    private bool Ground(Player player, Command cmd, Item chair, out RaycastHit hit) { hit = default; if (!Rules.Finite(cmd.position.x) || !Rules.Finite(cmd.position.y) || !Rules.Finite(cmd.position.z) || !Rules.SurfaceAllowed(cmd.normal.y) || Vector3.Distance(cmd.position, player.CamObject.position) > Rules.DeployRange + .35f) return false; Vector3 n = cmd.normal.normalized;
        // Casts 0.8 m back along the reported normal from 0.35 m above the point and keeps the
        // nearest hit that is not water, a player or an item. That hit must also have an allowed
        // slope and a normal within 60 degrees of the client's (dot at least 0.5).
        foreach (var candidate in Physics.RaycastAll(cmd.position + n * .35f, -n, 0.8f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) { if (candidate.collider.gameObject.layer == LayerMask.NameToLayer("Water") || candidate.collider.GetComponentInParent<Player>() != null || candidate.collider.GetComponentInParent<Item>() != null || !Rules.SurfaceAllowed(candidate.normal.y) || Vector3.Dot(candidate.normal, n) < 0.5f) continue; hit = candidate; return true; }
        return false; }
    /// <summary>
    /// Takes the closer of the body and the camera to the item; with no camera only the body
    /// distance counts.
    /// </summary>
    private float Distance(Player player, Item item) => Mathf.Min(Vector3.Distance(player.transform.position, item.transform.position), player.CamObject == null ? float.MaxValue : Vector3.Distance(player.CamObject.position, item.transform.position));

    private void Execute(Player player, Command cmd, NetworkConnection connection) {
        if (cmd.action == "hello") { Broadcast(); return; }
        // Every action except hello needs working persistence, a loaded world, registered chairs
        // and a living player.
        if (!persistenceReady || world == null || !ChairItem.Ready || player.Dying.IsDead) { Respond(cmd, connection, "Fishing Chairs Mod is not ready on the host."); return; }
        // The item cache is rebuilt before each command, so lookups reflect the items spawned
        // right now.
        ScanChairs();
        try {
            // Buying checks, in order, the kind (0 to 2, anything else is dropped silently), the
            // vendor, a free slot, then the charge. The serial is taken before spawning, so a
            // failed spawn is refunded but its serial is not reused. Buy saves and broadcasts
            // itself and returns before the shared save below.
            if (cmd.action == "buy") { if (cmd.kind is < 0 or >= 3) return; if (FocusedMoneyVendor(player, Rules.VendorRange) == null) { Respond(cmd, connection, "Look at a money vendor to buy a chair."); return; } int slot = OpenSlot(player); if (slot < 0) { Respond(cmd, connection, "Free an inventory slot before buying a chair."); return; } int price = Rules.Prices[cmd.kind]; if (!Wallet.Charge(player, price)) { Respond(cmd, connection, "You need $" + price.ToString("N0") + " to buy a chair."); return; } int serial = save.nextSerial++; try { SpawnChair(player, slot, serial, cmd.kind); } catch { Wallet.Credit(player, price); throw; } Current.Add(new ChairData { serial = serial, kind = cmd.kind, owner = player.SteamID, ownerName = player.SteamName }); Persist(); Broadcast(); Respond(cmd, connection, ChairItem.Name(cmd.kind) + " purchased.", serial); return; }
            // Every other action needs both a record and a live item for the serial.
            var data = Find(cmd.serial); var item = FindChair(cmd.serial); if (data == null || item == null) { Respond(cmd, connection, "That Fishing Chair is unavailable."); return; }
            // A chair in the player's own hands skips the range check; any other chair must be
            // within UseRange plus 0.35 m.
            bool held = item.SyncedHolder == player; if (!held && Distance(player, item) > Rules.UseRange + .35f) { Respond(cmd, connection, "Move within " + Rules.UseRange.ToString("0") + " metres of the Fishing Chair."); return; }
            if (cmd.action == "deploy") { if (!held || data.deployed) { Respond(cmd, connection, "Hold that Fishing Chair before deploying it."); return; } if (!Ground(player, cmd, item, out RaycastHit hit)) { Respond(cmd, connection, "Look at an upward-facing surface within 8 metres."); return; }
                // The chair is detached from every inventory and hand reference before it is
                // placed. It rests 0.015 m above the surface, faces the player's current yaw and
                // is simulated by the server as a kinematic body.
                item.SpawnFromInventory(); player.Inventory.RemoveItem(item); if (item.Holder != null) item.Drop(false); item.SetSyncedHolder(null, true); item.ReconcileLocalHolderWithSyncedHolder(); if (player.Holding.HeldItem == item) { player.Hands.DropItem(false, item); player.Holding.DropItem(false, item); player.Holding.SetHeldItem(null); } if (player.Holding.UninitializedHeldItem == item) { player.Holding.SetUninitializedHeldItem(null); } data.position = hit.point + hit.normal * .015f; data.surfaceNormal = hit.normal; data.yaw = player.CurPlayerRot.eulerAngles.y; data.deployed = true; item.RigidbodySync.ServerSetSyncedSimulator(Server.Instance.Owner); item.RigidbodySync.TeleportToPosRot(data.position, data.Rotation); item.RigidbodySync.SetKinematic(true); Respond(cmd, connection, "Fishing Chair deployed.", data.serial);
            } else if (cmd.action == "pickup") { if (data.occupant != 0) { Respond(cmd, connection, "Someone is sitting in that chair."); return; } if (held) { Respond(cmd, connection, "The chair is already in your inventory."); return; } int slot = OpenSlot(player); bool hookFree = player.Holding.HeldItem == null && player.Holding.UninitializedHeldItem == null && player.Inventory.SyncedCurItem == null; if (!Rules.CanPickUp(slot >= 0, hookFree)) { Respond(cmd, connection, "Free an inventory slot or empty your hands first."); return; } data.deployed = false; item.RigidbodySync.SetKinematic(false); int restoredSlot = player.Inventory._syncedCurSlot.Value; item.SetSyncedHolder(player, true); if (slot >= 0) player.Inventory.AddItem((byte)slot, item); item.ReconcileLocalHolderWithSyncedHolder(); if (slot >= 0) player.Inventory.ServerSetSyncedCurSlot(restoredSlot); Respond(cmd, connection, "Fishing Chair picked up.", data.serial);
            } else if (cmd.action == "sit") { if (!data.deployed || held || data.occupant != 0 || Current.Any(d => d.occupant == player.SteamID)) { Respond(cmd, connection, "That chair is occupied or unavailable."); return; } data.occupant = player.SteamID; player.Movement.Teleport(data.SeatPosition, true); Respond(cmd, connection, "Seated. Tap E or Space to stand.", data.serial);
            } else if (cmd.action == "stand") { if (data.occupant != player.SteamID) return; if (!SafeExit(data, out Vector3 exit)) { Respond(cmd, connection, "No safe place directly behind this chair to stand."); return; } data.occupant = 0; player.Movement.Teleport(exit, true); Respond(cmd, connection, "Standing.", data.serial);
            } else return;
            // Reached only by deploy, pickup, sit and stand; unknown actions return before saving.
            Persist(); Broadcast();
        } catch (Exception ex) { Logger.LogError(ex); Respond(cmd, connection, "Fishing Chairs Mod could not complete that action. Check the BepInEx log."); }
    }
    /// <summary>
    /// Reads NPC's private _quests field through reflection. An NPC counts as a money vendor when
    /// any of its quests is a fish sale.
    /// </summary>
    public static bool IsMoneyVendor(NPC npc) {
        if (npc == null) return false;
        var field = AccessTools.Field(typeof(NPC), "_quests");
        return field != null && field.GetValue(npc) is IEnumerable<NPCQuest> quests && quests.Any(q => q != null && q.Type == QuestType.FishSale);
    }
    /// <summary>
    /// Clearing only takes effect while the value is still the current hover, so a late deactivate
    /// from an older component cannot wipe a newer one.
    /// </summary>
    public void SetHoveredInteractable(Component value, bool active) { if (active) hoveredInteractable = value; else if (hoveredInteractable == value) hoveredInteractable = null; }
    /// <summary>
    /// Looks for the NPC on the component's parents first, then on its children including inactive
    /// ones.
    /// </summary>
    private static NPC VendorFrom(Component component) => component == null ? null : component.GetComponentInParent<NPC>() ?? component.GetComponentInChildren<NPC>(true);
    /// <summary>
    /// Tries three ways in turn. For the local player, a hovered UI interactable whose vendor is
    /// within range plus 0.35 m. Then a camera ray that passes through triggers but stops at the
    /// first solid collider. Then the vendor best lined up with the camera that passes
    /// Rules.CanUseVendor and is in clear line of sight.
    /// </summary>
    public NPC FocusedMoneyVendor(Player player, float range) {
        if (player == null || player.CamObject == null) return null;
        if (player == Player.LocalPlayer && hoveredInteractable != null) {
            NPC fromUi = VendorFrom(hoveredInteractable);
            if (IsMoneyVendor(fromUi) && Vector3.Distance(player.transform.position, fromUi.transform.position) <= range + .35f) return fromUi;
        }
        // Hits on the player's own colliders are skipped so the ray is not blocked by the player's
        // body.
        foreach (var hit in Physics.RaycastAll(player.CamObject.position, player.CamObject.forward, range, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)) {
            if (hit.collider.GetComponentInParent<Player>() == player) continue;
            NPC npc = hit.collider.GetComponentInParent<NPC>(); if (IsMoneyVendor(npc)) return npc; if (!hit.collider.isTrigger) break;
        }
        // bestAlignment starts at VendorLookDot, so a vendor must be at least that well aligned to
        // win. Each later winner raises the bar.
        NPC best = null; float bestAlignment = Rules.VendorLookDot;
        foreach (NPC vendor in FindObjectsByType<NPC>().Where(IsMoneyVendor)) {
            // Aims at the vendor's item mouth point when it exists, otherwise one metre above its
            // origin.
            Vector3 anchor = vendor.MouthPosForItems != null ? vendor.MouthPosForItems.position : vendor.transform.position + Vector3.up;
            Vector3 delta = anchor - player.CamObject.position;
            float distance = delta.magnitude;
            // A vendor almost at the camera is skipped because the direction would be a division
            // by near zero.
            if (distance <= .01f) continue;
            float alignment = Vector3.Dot(player.CamObject.forward, delta / distance);
            if (Rules.CanUseVendor(distance, alignment) && alignment >= bestAlignment && Physics.Raycast(player.CamObject.position, delta / distance, out RaycastHit sight, distance + .5f, ~0, QueryTriggerInteraction.Collide) && sight.collider.GetComponentInParent<NPC>() == vendor) { best = vendor; bestAlignment = alignment; }
        }
        return best;
    }
    /// <summary>
    /// Host-only: removes the sold chair's record and cached item, clears the selection if it
    /// pointed there, then saves and broadcasts.
    /// </summary>
    public void CompleteSale(Item item) {
        if (!InstanceFinder.IsServerStarted || item == null) return;
        int serial = ChairItem.Serial(item);
        var data = Find(serial);
        if (data == null) return;
        Current.Remove(data);
        chairs.Remove(serial);
        if (Selected == serial) Selected = 0;
        SetStatus("Fishing Chair sold.");
        Persist();
        Broadcast();
    }
    /// <summary>
    /// Raises the camera by 0.42 m through the CamHeight backing field. It acts only when no camera
    /// is already raised, so the saved original height is never overwritten by a raised value.
    /// </summary>
    private void RaiseSeatedCamera(Player player) {
        if (seatedCamera != null || player.Camera == null) return;
        var height = AccessTools.Field(typeof(PlayerCamera), "<CamHeight>k__BackingField");
        if (height == null) { Logger.LogWarning("Could not find the player camera height field."); return; }
        seatedCamera = player.Camera;
        originalCameraHeight = seatedCamera.CamHeight;
        height.SetValue(seatedCamera, originalCameraHeight + 0.42f);
    }
    /// <summary>
    /// Puts back the height saved when the camera was raised and forgets the camera, so a second
    /// call does nothing.
    /// </summary>
    private void RestoreSeatedCamera() {
        if (seatedCamera == null) return;
        var height = AccessTools.Field(typeof(PlayerCamera), "<CamHeight>k__BackingField");
        if (height != null) height.SetValue(seatedCamera, originalCameraHeight);
        seatedCamera = null;
    }
    public bool IsLocalSeated => localSeat != 0;
    public int LocalSeatSerial => localSeat;
    /// <summary>
    /// Probes 1.45 m behind the chair and 2 m up, casting 4 m down. It takes the nearest hit that
    /// is not an item, a player, water or a slope with normal y below 0.65, and returns that point
    /// lifted 0.08 m.
    /// </summary>
    public bool SafeExit(ChairData data, out Vector3 point) {
        point = default;
        if (data == null) return false;
        Vector3 seatForward = data.Rotation * Vector3.forward;
        Vector3 probeStart = data.position - seatForward * 1.45f + Vector3.up * 2f;
        foreach (RaycastHit hit in Physics.RaycastAll(probeStart, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) {
            if (hit.collider.GetComponentInParent<Item>() != null || hit.collider.GetComponentInParent<Player>() != null) continue;
            if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Water") || hit.normal.y < .65f) continue;
            point = hit.point + Vector3.up * .08f;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Runs on every machine for the local player and follows Current, which is the host's state or
    /// the last snapshot. Death releases the seat and restores crouch and camera without
    /// teleporting.
    /// </summary>
    private void UpdateSeat() {
        Player player = Player.LocalPlayer;
        if (player == null) return;
        if (player.Dying.IsDead) {
            if (localSeat != 0) { AccessTools.Field(typeof(PlayerMovement), "_crouchInput").SetValue(player.Movement, previousCrouch); localSeat = 0; }
            RestoreSeatedCamera(); return;
        }
        var seated = Current.FirstOrDefault(d => d.deployed && d.occupant == player.SteamID);
        if (seated != null) {
            // On first sitting it remembers the exit point and the crouch input, moves the player
            // into the seat facing the chair's yaw, and raises the camera.
            if (localSeat == 0) { localSeat = seated.serial; SafeExit(seated, out lastExit); previousCrouch = (bool)AccessTools.Field(typeof(PlayerMovement), "_crouchInput").GetValue(player.Movement); player.LocalTeleport(seated.SeatPosition, seated.yaw, true); RaiseSeatedCamera(player); }
            // Crouch input is forced on every frame while seated.
            AccessTools.Field(typeof(PlayerMovement), "_crouchInput").SetValue(player.Movement, true);
            // A seated player who drifts more than 0.08 m from the seat is put back.
            if (localSeat == seated.serial && Vector3.Distance(player.transform.position, seated.SeatPosition) > .08f) player.Movement.Teleport(seated.SeatPosition, true);
        }
        else if (localSeat != 0) { var old = Find(localSeat); if (old != null && old.available && SafeExit(old, out Vector3 exit)) player.Movement.Teleport(exit, true); AccessTools.Field(typeof(PlayerMovement), "_crouchInput").SetValue(player.Movement, previousCrouch); localSeat = 0; RestoreSeatedCamera(); }
        if (localSeat != 0 && Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame) Send("stand", serial: localSeat);
    }
    /// <summary>
    /// Restores camera and cursor and makes one last save attempt before removing the patches.
    /// </summary>
    private void OnDestroy() { RestoreSeatedCamera(); SetShop(false); Persist(); harmony?.UnpatchSelf(); Instance = null; }

    /// <summary>
    /// Shown only while a money vendor is focused. The status line appears only during its 4-second
    /// window.
    /// </summary>
    private void DrawVendorPrompt() {
        if (!catalogReady || !nearMoneyVendor || Player.LocalPlayer == null) return;
        var style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
        style.normal.textColor = Color.white;
        const float width = 380;
        float x = Screen.width * .69f, y = Screen.height * .60f;
        GUI.Box(new Rect(x, y, width, 34), "[F4] Fishing Chairs", style);
        if (Time.unscaledTime < statusUntil) {
            var status = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold };
            status.normal.textColor = Color.white;
            GUI.Box(new Rect(x + 20, y + 42, width - 40, 30), Status, status);
        }
    }
    /// <summary>
    /// Buttons exist for kinds 0 to 2, the same range buy accepts. Pressing one sends the purchase
    /// and closes the shop.
    /// </summary>
    private void OnGUI() { DrawInteractionHint(); DrawVendorPrompt(); if (!shopOpen) return; float x = Screen.width/2f-190, y = Screen.height*.32f; GUI.Box(new Rect(x,y,380,225),"Fishing Chairs"); for (int i=0;i<3;i++) if (GUI.Button(new Rect(x+20,y+40+i*50,340,40),ChairItem.Name(i)+" - $"+Rules.Prices[i])) { Send("buy", kind:i); SetShop(false); } if (GUI.Button(new Rect(x+330,y+5,40,28),"X")) SetShop(false); }

    /// <summary>
    /// True only for a chair item nobody holds whose record is marked deployed.
    /// </summary>
    public static bool IsDeployed(Item item) => Instance != null && ChairItem.Is(item) && item.SyncedHolder == null && (Instance.Find(ChairItem.Serial(item))?.deployed ?? false);
    /// <summary>
    /// Skips the player's own colliders and chairs the player holds. It returns the first deployed
    /// chair hit and gives up at the first solid collider that is not that chair.
    /// </summary>
    private Item RayChair(float range) {
        var player=Player.LocalPlayer; if(player==null||player.CamObject==null)return null;
        foreach(var hit in Physics.RaycastAll(player.CamObject.position,player.CamObject.forward,range,~0,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance)) {
            if(hit.collider.GetComponentInParent<Player>()==player)continue; var item=hit.collider.GetComponentInParent<Item>(); if(item!=null&&item.SyncedHolder==player)continue;
            if(ChairItem.Is(item)&&IsDeployed(item))return item; if(!hit.collider.isTrigger)return null;
        } return null; }
    /// <summary>
    /// Nothing is targeted while the shop is open or the player is blocked or dead. A chair in hand
    /// takes priority over one under the crosshair.
    /// </summary>
    private Item InteractionTarget() {
        Player player=Player.LocalPlayer; if(shopOpen||player==null||player.BlockInputs||player.Dying.IsDead)return null;
        var item=player.Holding.HeldItem; if(ChairItem.Is(item))return item; return RayChair(Rules.UseRange);
    }
    /// <summary>
    /// True whenever this mod is handling the E key: shop open, seated, a chair targeted, or a
    /// press in progress.
    /// </summary>
    public bool CapturesInteract()=>shopOpen||IsLocalSeated||InteractionTarget()!=null||activeTarget!=null||seatPressed;
    /// <summary>
    /// Only the first hit that is not the player or the held chair counts. If that hit is water or
    /// too steep the whole check fails rather than looking further.
    /// </summary>
    private bool CrosshairSurface(Item held,out RaycastHit surface){surface=default;Player player=Player.LocalPlayer;if(player==null||player.CamObject==null)return false;foreach(var hit in Physics.RaycastAll(player.CamObject.position,player.CamObject.forward,Rules.DeployRange,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){if(hit.collider.GetComponentInParent<Player>()==player)continue;if(hit.collider.GetComponentInParent<Item>()==held)continue;if(hit.collider.gameObject.layer==LayerMask.NameToLayer("Water")||!Rules.SurfaceAllowed(hit.normal.y))return false;surface=hit;return true;}return false;}
    /// <summary>
    /// A held chair is deployed at the crosshair surface; any other target is picked up.
    /// </summary>
    private void FireHeldAction(Item target) {
        Selected=ChairItem.Serial(target);
        if(target.SyncedHolder==Player.LocalPlayer){if(!CrosshairSurface(target,out RaycastHit surface)){SetStatus("Look at an upward-facing surface within 8 metres.");return;}Send("deploy",surface.point,surface.normal,kind:0);}
        else Send("pickup",kind:0);
    }
    /// <summary>
    /// A press starting while seated stands on release. Otherwise a hold of HoldSeconds fires the
    /// held action once, and a quick release on a chair not in hand sits in it.
    /// </summary>
    private void UpdateInteraction() { var keyboard=Keyboard.current;if(keyboard==null)return;
        if(keyboard.eKey.wasPressedThisFrame){seatPressed=IsLocalSeated;activeTarget=seatPressed?null:InteractionTarget();useStarted=Time.unscaledTime;holdFired=false;}
        if(activeTarget!=null&&keyboard.eKey.isPressed&&!holdFired&&Time.unscaledTime-useStarted>=Rules.HoldSeconds){holdFired=true;FireHeldAction(activeTarget);}
        if(keyboard.eKey.wasReleasedThisFrame){ if(seatPressed){Send("stand",serial:LocalSeatSerial);} else if(activeTarget!=null&&!holdFired&&activeTarget.SyncedHolder!=Player.LocalPlayer){Send("sit",serial:ChairItem.Serial(activeTarget));} activeTarget=null;holdFired=false;seatPressed=false; }
        // Drops a press left pending for more than 2 seconds with the key up, which can happen
        // when the release is not seen.
        if(!keyboard.eKey.isPressed&&!keyboard.eKey.wasReleasedThisFrame&&activeTarget!=null&&Time.unscaledTime-useStarted>2f){activeTarget=null;holdFired=false;}
    }
    /// <summary>
    /// While seated only the stand hint is drawn. Otherwise it shows deploy or sit and pick-up text
    /// with the chair's owner, plus a hold-progress percentage while E is held; for example, 0.3 s
    /// into a 0.6 s hold shows 50%.
    /// </summary>
    private void DrawInteractionHint() { if(IsLocalSeated){if(hintStyle==null)hintStyle=new GUIStyle(GUI.skin.box){fontSize=15,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};GUI.Box(new Rect(Screen.width/2f-270,Screen.height*.73f,540,42),"Tap E or Space to stand",hintStyle);return;}Item target=activeTarget??InteractionTarget();if(target==null)return;bool deploy=target.SyncedHolder==Player.LocalPlayer;var data=Find(ChairItem.Serial(target));string text=deploy?"Hold E to deploy "+ChairItem.Name(ChairItem.Kind(target)):((data!=null&&data.occupant!=0?"Occupied - ":"Tap E to sit  |  Hold E to pick up  |  ")+ChairItem.Name(ChairItem.Kind(target))+" - Owner: "+(data==null||string.IsNullOrEmpty(data.ownerName)?"Unknown":data.ownerName));if(activeTarget!=null&&Keyboard.current!=null&&Keyboard.current.eKey.isPressed)text+="   "+Mathf.Clamp01((Time.unscaledTime-useStarted)/Rules.HoldSeconds).ToString("P0");if(hintStyle==null)hintStyle=new GUIStyle(GUI.skin.box){fontSize=15,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};GUI.Box(new Rect(Screen.width/2f-370,Screen.height*.73f,740,42),text,hintStyle);
    }
}
