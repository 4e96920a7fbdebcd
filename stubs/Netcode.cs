/*
 * Stand-in for Unity.Netcode and Unity.Collections, the networking the game uses: the network
 * manager with this peer's role and connected clients, network behaviours that ask it whether
 * they run on the server, buffers that write and read plain values, and named messages delivered
 * to the handler registered for that name. There is one peer in this process: a message sent to
 * all reaches this peer's own handler (as a host's does), and ReceiveNamedMessage is a message
 * arriving from another peer. Plain code written from the plug-in's calls; not Netcode itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>This peer's role and the clients connected to the session.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        private void Awake() { Singleton = this; }
        public bool IsServer { get; set; } = true;
        public bool IsHost { get { return IsServer; } }
        public bool IsClient { get { return true; } }
        public ulong LocalClientId { get; set; }
        public readonly List<ulong> ConnectedClients = new List<ulong> { 0 };
        public IReadOnlyList<ulong> ConnectedClientsIds { get { return ConnectedClients; } }
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
    }

    /// <summary>A behaviour on a networked object; it runs as server when this peer is the host.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; } }
        public bool IsHost { get { return IsServer; } }
    }

    /// <summary>Named messages: one handler a name.</summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { _handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { _handlers.Remove(name); }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var nm = NetworkManager.Singleton;
            Console.WriteLine("[net] '{0}' ({1} byte(s), {2}) sent to {3} client(s)", messageName, messageStream.Length, networkDelivery, nm.ConnectedClientsIds.Count);
            ReceiveNamedMessage(messageName, nm.LocalClientId, messageStream);
        }

        /// <summary>A message with this name and payload arriving from the given peer.</summary>
        public void ReceiveNamedMessage(string messageName, ulong senderClientId, FastBufferWriter payload)
        {
            if (_handlers.TryGetValue(messageName, out var handler))
                using (var reader = new FastBufferReader(payload, Allocator.Temp)) handler(senderClientId, reader);
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly List<byte> _bytes;
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { _bytes = new List<byte>(size); }
        public int Length { get { return _bytes.Count; } }
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            _bytes.AddRange(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).ToArray());
        }
        public byte[] ToArray() { return _bytes.ToArray(); }
        public void Dispose() { }
    }

    public class FastBufferReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _pos;
        public FastBufferReader(FastBufferWriter writer, Allocator allocator) { _bytes = writer.ToArray(); }
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            if (_pos + size > _bytes.Length) throw new OverflowException("Reading past the end of the buffer.");
            value = MemoryMarshal.Read<T>(_bytes.AsSpan(_pos, size));
            _pos += size;
        }
        public void Dispose() { }
    }
}
