// Stand-in for Netcode for GameObjects: a NetworkManager started as host or client, spawning with
// ids and callbacks, named messages (to the own client at once, to others through the stand-in
// transport, whose other end the host's part plays) and little-endian buffers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        readonly List<ulong> clients = new List<ulong>();
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>The stand-in transport: named messages for other clients wait here for the host's part.</summary>
        public readonly List<NamedMessage> Outbox = new List<NamedMessage>();

        void OnEnable() { if (Singleton == null) Singleton = this; }
        void OnDestroy() { if (IsListening) Shutdown(); if (Singleton == this) Singleton = null; }
        static NetworkManager() => Engine.Resetting += () => Singleton = null;

        public bool StartHost() => Start(true, ServerClientId);
        /// <summary>Starts as a client; the stand-in transport has assigned it <paramref name="clientId"/>.</summary>
        public bool StartClient(ulong clientId = 1) => Start(false, clientId);
        bool Start(bool server, ulong id)
        {
            if (IsListening) return false;
            IsServer = server; IsClient = true; IsListening = true; LocalClientId = id;
            clients.Clear(); clients.Add(id);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }
        /// <summary>The host's side of a client connecting through the stand-in transport.</summary>
        public void ConnectClient(ulong clientId) { if (IsServer && !clients.Contains(clientId)) clients.Add(clientId); }
        public void Shutdown()
        {
            foreach (var o in SpawnManager.SpawnedObjects.Values.ToList()) if (o != null && o.IsSpawned) o.Despawn();
            SpawnManager.SpawnedObjects.Clear();
            IsListening = IsServer = IsClient = false;
            clients.Clear(); Outbox.Clear();
            CustomMessagingManager = null;
        }
    }

    public struct NamedMessage
    {
        public string Name;
        public ulong Client;
        public byte[] Payload;
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong nextId = 1;
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        /// <summary>
        /// The delivery argument is ignored in this stub, and every message reaches the handler or
        /// the outbox as sent. In Netcode for GameObjects it picks the reliability, ordering and
        /// fragmentation of the transport channel.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            var bytes = writer.ToArray();
            if (clientId == manager.LocalClientId) Receive(name, manager.LocalClientId, bytes);
            else manager.Outbox.Add(new NamedMessage { Name = name, Client = clientId, Payload = bytes });
        }
        /// <summary>The stand-in transport delivering bytes that <paramref name="sender"/> sent under <paramref name="name"/>.</summary>
        public void Receive(string name, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out var handler)) return;
            using var reader = new FastBufferReader(payload, Allocator.Temp);
            handler(sender, reader);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        byte[] buffer;
        int position, maxSize;
        /// <summary>
        /// The allocator is ignored here and the bytes live in a managed array, so Dispose has
        /// nothing to free. Netcode for GameObjects allocates native memory with the given
        /// allocator, and that memory must be released by Dispose.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[Math.Max(0, size)];
            position = 0;
            this.maxSize = maxSize < size ? size : maxSize;
        }
        public void WriteValueSafe<T>(ref T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (position + size > maxSize) throw new OverflowException("Writing past the end of the buffer");
            if (position + size > buffer.Length) Array.Resize(ref buffer, Math.Min(maxSize, Math.Max(buffer.Length * 2, position + size)));
            MemoryMarshal.Write(new Span<byte>(buffer, position, size), ref value);
            position += size;
        }
        public byte[] ToArray() => buffer == null ? Array.Empty<byte>() : buffer.Take(position).ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] buffer;
        int position;
        public FastBufferReader(byte[] bytes, Allocator allocator, int length = -1, int offset = 0)
        {
            buffer = bytes.Skip(offset).Take(length < 0 ? bytes.Length - offset : length).ToArray();
            position = 0;
        }
        public FastBufferReader(FastBufferWriter writer, Allocator allocator) : this(writer.ToArray(), allocator) { }
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (position + size > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(buffer, position, size));
            position += size;
        }
        public void Dispose() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public bool AutoObjectParentSync = true;
        public bool DontDestroyWithOwner;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        NetworkBehaviour[] Behaviours => GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();

        /// <summary>
        /// The destroyWithScene argument is ignored in this stub. In Netcode for GameObjects it
        /// makes the object despawn when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer) throw new NotServerException("Only the server can spawn NetworkObjects");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            Register(manager, manager.SpawnManager.nextId++, NetworkManager.ServerClientId);
        }
        /// <summary>
        /// Here the object first spawns owned by the server, and the owner is changed only after
        /// every OnNetworkSpawn has run. Behaviours therefore see OwnerClientId 0 in that callback,
        /// and on the host they also see IsOwner as true. Netcode for GameObjects sets the owner
        /// before it calls the spawn callbacks.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) { Spawn(destroyWithScene); OwnerClientId = clientId; }
        /// <summary>The stand-in's replication: an object the host spawned appears on a client under the host's id.</summary>
        public void SpawnAsReplica(ulong networkObjectId, ulong ownerClientId)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.IsServer) throw new InvalidOperationException("Replicas appear on clients only");
            Register(manager, networkObjectId, ownerClientId);
        }
        void Register(NetworkManager manager, ulong id, ulong owner)
        {
            NetworkObjectId = id; OwnerClientId = owner; IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[id] = this;
            foreach (var b in Behaviours) b.OnNetworkSpawn();
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            Unregister();
            if (destroy) Destroy(gameObject);
        }
        void Unregister()
        {
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (var b in Behaviours) b.OnNetworkDespawn();
        }
        void OnDestroy() { if (IsSpawned) Unregister(); }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject owner;
        public NetworkObject NetworkObject => owner != null ? owner : owner = GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }
}
