// Stand-in for FishNet: a small working replacement. A host listens on a loopback TCP port, clients connect, and broadcasts
// travel as frames written by the registered GenericWriter and read by the GenericReader, dispatched in NetworkManager.Update.
// As with FishNet's transports, a client id is reused once its client has left.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable, Unreliable }
    public enum RemoteConnectionState : byte { Stopped, Started }
    public readonly struct RemoteConnectionStateArgs(RemoteConnectionState connectionState) { public readonly RemoteConnectionState ConnectionState = connectionState; }
}
namespace FishNet.Broadcast { public interface IBroadcast { } }

namespace FishNet.Serializing
{
    public sealed class Writer
    {
        readonly MemoryStream stream = new(); readonly BinaryWriter writer;
        public Writer() { writer = new BinaryWriter(stream); }
        public void WriteString(string value) { writer.Write(value != null); if (value != null) writer.Write(value); }
        public byte[] GetBytes() { writer.Flush(); return stream.ToArray(); }
    }
    public sealed class Reader(byte[] data, int offset = 0)
    {
        readonly BinaryReader reader = new(new MemoryStream(data, offset, data.Length - offset));
        public int Position => (int)reader.BaseStream.Position;
        public string ReadStringAllocated() => reader.ReadBoolean() ? reader.ReadString() : null;
    }
    public static class GenericWriter<T> { public static Action<Writer, T> Write { get; private set; } public static void SetWrite(Action<Writer, T> write) => Write = write; }
    public static class GenericReader<T> { public static Func<Reader, T> Read { get; private set; } public static void SetRead(Func<Reader, T> read) => Read = read; }
}

namespace FishNet.Connection
{
    public sealed class NetworkConnection(int clientId, bool isLocalClient, Stream stream = null)
    {
        public int ClientId { get; } = clientId;
        public bool IsLocalClient { get; } = isLocalClient;
        public bool Authenticated { get; internal set; }
        internal void Send(byte[] frame) { lock (this) { var w = new BinaryWriter(stream); w.Write(frame.Length); w.Write(frame); w.Flush(); } }
        internal static void Receive(Stream stream, Action<byte[]> frame)
        {
            var r = new BinaryReader(stream);
            try { while (true) frame(r.ReadBytes(r.ReadInt32())); } catch (Exception) { }
        }
    }
}

namespace FishNet.Object
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; internal set; }
        public bool IsDeinitializing { get; internal set; }
        public bool IsSpawnable { get; private set; }
        public NetworkConnection Owner { get; internal set; }
        public void SetIsSpawnable(bool value) => IsSpawnable = value;
    }
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsSpawned => NetworkObject?.IsSpawned ?? false;
        public bool IsDeinitializing => NetworkObject?.IsDeinitializing ?? false;
        public NetworkConnection Owner => NetworkObject?.Owner;
    }
}
namespace FishNet.Object.Synchronizing { public sealed class SyncVar<T> { public T Value { get; set; } } }

namespace FishNet.Managing.Object
{
    public abstract class PrefabObjects { public abstract int GetObjectCount(); public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true); }
    public sealed class SinglePrefabObjects : PrefabObjects
    {
        readonly List<NetworkObject> prefabs = [];
        public override int GetObjectCount() => prefabs.Count;
        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true) { if (!checkForDuplicates || !prefabs.Contains(networkObject)) prefabs.Add(networkObject); }
    }
}

namespace FishNet.Managing
{
    /// <summary>Handlers of one broadcast type, each with the reader that turns a frame back into the message.</summary>
    sealed class Handlers<TArgs> : Dictionary<string, List<(Delegate key, bool authenticated, Action<TArgs, Reader> invoke)>>
    {
        public void Add<T>(Delegate key, bool authenticated, Action<TArgs, Reader> invoke)
        {
            if (!TryGetValue(typeof(T).FullName, out var list)) this[typeof(T).FullName] = list = [];
            list.Add((key, authenticated, invoke));
        }
        public void Remove<T>(Delegate key) { if (TryGetValue(typeof(T).FullName, out var list)) list.RemoveAll(h => h.key.Equals(key)); }
        public void Dispatch(byte[] frame, TArgs args, bool authenticated)
        {
            var reader = new Reader(frame); string type = reader.ReadStringAllocated();
            if (type != null && TryGetValue(type, out var list))
                foreach (var h in list.ToArray()) if (authenticated || !h.authenticated) h.invoke(args, new Reader(frame, reader.Position));
        }
        public static byte[] Frame<T>(T message) { var w = new Writer(); w.WriteString(typeof(T).FullName); GenericWriter<T>.Write(w, message); return w.GetBytes(); }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        internal readonly ConcurrentQueue<Action> inbox = new();
        readonly Dictionary<ushort, PrefabObjects> prefabObjects = [];
        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        void Awake() { ServerManager = new ServerManager(this); ClientManager = new ClientManager(this); InstanceFinder.NetworkManager = this; }
        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects, new()
        {
            if (!prefabObjects.TryGetValue(spawnableCollectionId, out var found) && createIfMissing) prefabObjects[spawnableCollectionId] = found = new T();
            return (T)found;
        }
        void Update() { while (inbox.TryDequeue(out Action message)) message(); }
        void OnDestroy() { ServerManager.StopConnection(); ClientManager.StopConnection(); if (InstanceFinder.NetworkManager == this) InstanceFinder.NetworkManager = null; }
    }

    public sealed class ServerManager(NetworkManager manager)
    {
        readonly Handlers<NetworkConnection> handlers = new();
        readonly ConcurrentDictionary<int, NetworkConnection> clients = new();
        TcpListener listener;
        public bool Started { get; private set; }
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;
        /// <summary>The host's own client, which is the server's connection to itself.</summary>
        public NetworkConnection LocalConnection { get; } = new(0, true) { Authenticated = true };
        public void StartConnection(ushort port)
        {
            listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); Started = true;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient socket = listener.AcceptTcpClient(); socket.NoDelay = true;
                        int id = 1; while (clients.ContainsKey(id)) id++;
                        var connection = new NetworkConnection(id, false, socket.GetStream()) { Authenticated = true };
                        clients[id] = connection; Raise(connection, RemoteConnectionState.Started);
                        new Thread(() =>
                        {
                            NetworkConnection.Receive(socket.GetStream(), f => manager.inbox.Enqueue(() => Deliver(f, connection)));
                            Raise(connection, RemoteConnectionState.Stopped); clients.TryRemove(id, out _);
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }
        public void StopConnection() { Started = false; listener?.Stop(); }
        void Raise(NetworkConnection connection, RemoteConnectionState state) => manager.inbox.Enqueue(() => OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs(state)));
        internal void Deliver(byte[] frame, NetworkConnection from) { if (Started) handlers.Dispatch(frame, from, from.Authenticated); }
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null) { var nob = go.GetComponent<NetworkObject>(); nob.IsSpawned = true; nob.Owner = ownerConnection; }
        public void Despawn(GameObject go) { var nob = go.GetComponent<NetworkObject>(); nob.IsSpawned = false; nob.IsDeinitializing = true; UnityEngine.Object.Destroy(go); }
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast =>
            handlers.Add<T>(handler, requireAuthentication, (c, r) => handler(c, GenericReader<T>.Read(r), Channel.Reliable));
        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast => handlers.Remove<T>(handler);
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || connection == null || (requireAuthenticated && !connection.Authenticated)) return;
            byte[] frame = Handlers<NetworkConnection>.Frame(message);
            if (connection.IsLocalClient) manager.inbox.Enqueue(() => manager.ClientManager.Deliver(frame));
            else try { connection.Send(frame); } catch (Exception) { }
        }
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            foreach (NetworkConnection c in clients.Values) Broadcast(c, message, requireAuthenticated, channel);
            if (manager.ClientManager.Started) Broadcast(LocalConnection, message, requireAuthenticated, channel);
        }
    }

    public sealed class ClientManager(NetworkManager manager)
    {
        readonly Handlers<Channel> handlers = new();
        NetworkConnection server; TcpClient socket;
        public bool Started { get; private set; }
        /// <summary>With no address, the host's own client joins its server; otherwise connects over TCP.</summary>
        public void StartConnection(string address = null, ushort port = 0)
        {
            if (address == null) { Started = manager.ServerManager.Started; return; }
            socket = new TcpClient(address, port) { NoDelay = true }; server = new NetworkConnection(0, false, socket.GetStream()); Started = true;
            new Thread(() => { NetworkConnection.Receive(socket.GetStream(), f => manager.inbox.Enqueue(() => Deliver(f))); Started = false; }) { IsBackground = true }.Start();
        }
        public void StopConnection() { Started = false; socket?.Close(); }
        internal void Deliver(byte[] frame) { if (Started) handlers.Dispatch(frame, Channel.Reliable, true); }
        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => handlers.Add<T>(handler, false, (c, r) => handler(GenericReader<T>.Read(r), c));
        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => handlers.Remove<T>(handler);
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) return;
            byte[] frame = Handlers<NetworkConnection>.Frame(message);
            if (server == null) manager.inbox.Enqueue(() => manager.ServerManager.Deliver(frame, manager.ServerManager.LocalConnection));
            else try { server.Send(frame); } catch (Exception) { }
        }
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager { get; internal set; }
        public static Managing.ServerManager ServerManager => NetworkManager?.ServerManager;
        public static Managing.ClientManager ClientManager => NetworkManager?.ClientManager;
        public static bool IsServerStarted => ServerManager?.Started ?? false;
        public static bool IsClientStarted => ClientManager?.Started ?? false;
    }
}
