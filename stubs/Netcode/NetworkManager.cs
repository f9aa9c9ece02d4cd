// Stand-in for Netcode for GameObjects (Unity.Netcode): the network manager, named messages and spawn registry.
// One process plays the host (server and local client 0).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    /// <summary>A point of network time; here it reads the engine clock (real time since start-up).</summary>
    public partial struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        private readonly List<ulong> connectedClientsIds = new List<ulong>();

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;
        public NetworkTime ServerTime => new NetworkTime(UnityEngine.Time.realtimeSinceStartupAsDouble);
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;
        /// <summary>
        /// Nothing in this stub raises OnClientDisconnectCallback, not even Shutdown. In Netcode it
        /// fires when a client leaves the session.
        /// </summary>
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Starts this process as server and local client 0.</summary>
        public bool StartHost()
        {
            if (IsListening) return false;
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            LocalClientId = ServerClientId;
            IsServer = IsHost = IsClient = IsListening = IsConnectedClient = true;
            connectedClientsIds.Clear();
            connectedClientsIds.Add(ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Despawns (and destroys) every spawned object and stops the session.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // discardMessageQueue is ignored and the session stops at once. In Netcode, a false
            // value first lets queued incoming messages be handled and outgoing ones be sent.
            if (!IsListening) return;
            foreach (NetworkObject spawned in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                if (spawned != null) spawned.Despawn(true);
            SpawnManager.SpawnedObjects.Clear();
            IsServer = IsHost = IsClient = IsListening = IsConnectedClient = false;
            connectedClientsIds.Clear();
            CustomMessagingManager = null;
            SpawnManager = null;
        }

        /// <summary>Stand-in only: a remote client with this id joins the hosted session.</summary>
        public void ConnectClient(ulong clientId)
        {
            if (!IsServer) throw new InvalidOperationException("Only a listening server accepts clients.");
            if (connectedClientsIds.Contains(clientId)) return;
            connectedClientsIds.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }
    }

    public partial class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextNetworkObjectId = 1;
    }

    /// <summary>A named message the host sent to a client other than itself (stand-in only).</summary>
    public partial class OutboxMessage
    {
        public ulong ClientId;
        public string MessageName;
        public byte[] Payload;
        public NetworkDelivery Delivery;

        public override string ToString() => $"{MessageName} -> {ClientId} ({Payload.Length} bytes)";
    }

    public partial class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private static readonly BepInEx.Logging.ManualLogSource UnityLog = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>Stand-in only: messages for clients other than the host, oldest first.</summary>
        public readonly List<OutboxMessage> Outbox = new List<OutboxMessage>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Deliver(messageName, clientId, messageStream.ToArray(), networkDelivery);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong clientId in new List<ulong>(clientIds)) Deliver(messageName, clientId, payload, networkDelivery);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            SendNamedMessage(messageName, manager.ConnectedClientsIds, messageStream, networkDelivery);
        }

        private void Deliver(string messageName, ulong clientId, byte[] payload, NetworkDelivery delivery)
        {
            if (clientId == manager.LocalClientId) Receive(manager.LocalClientId, messageName, payload);
            else Outbox.Add(new OutboxMessage { ClientId = clientId, MessageName = messageName, Payload = payload, Delivery = delivery });
        }

        /// <summary>
        /// Stand-in only: hands this process a named message as if senderClientId sent it. The
        /// registered handler runs at once; its exceptions are logged, as incoming messages' are.
        /// </summary>
        public void Receive(ulong senderClientId, string messageName, byte[] payload)
        {
            if (!handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) return;
            var reader = new FastBufferReader(payload, Unity.Collections.Allocator.Temp);
            try { handler(senderClientId, reader); }
            catch (Exception e) { UnityLog.LogError($"Exception in named message handler '{messageName}': {e}"); }
            finally { reader.Dispose(); }
        }
    }
}
