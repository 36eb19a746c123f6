// Stand-in for Mirror (networking) in host mode: server and client in one process, messages copied through
// JSON as a transport would. Without Mirror's weaver, [Command] and the RPC methods run where they are called.
// A client of another machine is stood in for by NetworkServer.ConnectRemote (for the tests).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public class CommandAttribute : Attribute { public bool requiresAuthority = true; }
    public class ClientRpcAttribute : Attribute { }
    public class TargetRpcAttribute : Attribute { }
    public class ClientAttribute : Attribute { }
    public class ServerCallbackAttribute : Attribute { }
    public class ClientCallbackAttribute : Attribute { }

    public class NetworkConnection
    {
        public NetworkIdentity identity { get; internal set; }
        internal readonly List<GameObject> owned = new List<GameObject>();

        internal static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true };
        internal static object Copy<T>(T message) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(message, json), json);
    }

    // The server's side of a client's connection
    public class NetworkConnectionToClient : NetworkConnection
    {
        internal bool connected = true;

        // What the server sent to a client of another machine
        public readonly List<object> received = new List<object>();

        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            if (!connected) return;
            if (this == NetworkServer.localConnection) NetworkClient.inbox.Enqueue(Copy(message));
            else received.Add(Copy(message));
        }

        // A message from this client to the server
        public void SendAsClient<T>(T message) where T : struct, NetworkMessage => NetworkServer.inbox.Enqueue((this, Copy(message)));

        public void Disconnect() => NetworkServer.Disconnect(this);
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkConnectionToClient connectionToClient { get; internal set; }
    }

    public class NetworkMatch : MonoBehaviour
    {
        public Guid matchId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkConnectionToClient connectionToClient => GetComponent<NetworkIdentity>().connectionToClient;
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
    }

    // In host mode the server and its clients hold the same dictionary
    public class SyncDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static NetworkConnectionToClient localConnection { get; internal set; }
        internal static readonly List<NetworkConnectionToClient> connections = new List<NetworkConnectionToClient>();
        internal static readonly Queue<(NetworkConnectionToClient connection, object message)> inbox = new Queue<(NetworkConnectionToClient, object)>();
        internal static readonly Dictionary<Type, Action<NetworkConnectionToClient, object>> handlers = new Dictionary<Type, Action<NetworkConnectionToClient, object>>();

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler) where T : struct, NetworkMessage =>
            handlers[typeof(T)] = (connection, message) => handler(connection, (T)message);

        /// <summary>
        /// Unlike Mirror, Spawn here neither checks that the server is active nor gives the object
        /// a network id; it only records the owner and calls the start callbacks.
        /// </summary>
        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            obj.GetComponent<NetworkIdentity>().connectionToClient = ownerConnection as NetworkConnectionToClient;
            ownerConnection?.owned.Add(obj);
            foreach (NetworkBehaviour behaviour in obj.GetComponents<NetworkBehaviour>())
            {
                behaviour.OnStartServer();
                if (NetworkClient.active) behaviour.OnStartClient();
                if (ownerConnection != null && ownerConnection == localConnection) behaviour.OnStartAuthority();
            }
        }

        /// <summary>
        /// Unlike Mirror, which also tells the clients to remove the object, this Destroy only
        /// takes it out of its owner's list and destroys it in this process.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            obj.GetComponent<NetworkIdentity>().connectionToClient?.owned.Remove(obj);
            UnityEngine.Object.Destroy(obj);
        }

        // A client of another machine connects: it is readied and gets its player object
        public static NetworkConnectionToClient ConnectRemote()
        {
            var connection = new NetworkConnectionToClient();
            connections.Add(connection);
            NetworkManager.singleton.OnServerReady(connection);
            NetworkManager.singleton.OnServerAddPlayer(connection);
            return connection;
        }

        internal static void Disconnect(NetworkConnectionToClient connection)
        {
            if (!connections.Remove(connection)) return;
            connection.connected = false;
            NetworkManager.singleton.OnServerDisconnect(connection);
            if (connection != localConnection) return;
            localConnection = null;
            NetworkClient.active = false;
            NetworkManager.singleton.OnClientDisconnect();
        }

        internal static void Reset()
        {
            active = NetworkClient.active = NetworkClient.connecting = false;
            localConnection = null;
            connections.Clear();
            inbox.Clear();
            handlers.Clear();
            NetworkClient.inbox.Clear();
            NetworkClient.handlers.Clear();
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
        internal static bool connecting;
        internal static readonly Queue<object> inbox = new Queue<object>();
        internal static readonly Dictionary<Type, Action<object>> handlers = new Dictionary<Type, Action<object>>();

        public static void RegisterHandler<T>(Action<T> handler) where T : struct, NetworkMessage =>
            handlers[typeof(T)] = message => handler((T)message);

        public static void Send<T>(T message) where T : struct, NetworkMessage => NetworkServer.localConnection?.SendAsClient(message);
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public GameObject playerPrefab;

        public virtual void Awake()
        {
            singleton = this;
            // Unlike Mirror's Awake, this one also empties all static server and client state,
            // registered handlers included, so a scene that is built again starts with no
            // connections.
            NetworkServer.Reset();
        }

        public void StartServer()
        {
            NetworkServer.active = true;
            OnStartServer();
        }

        // Reaches only a server in this process, in the next frame
        public void StartClient()
        {
            NetworkClient.active = NetworkClient.connecting = true;
            OnStartClient();
        }

        public void StopClient()
        {
            if (NetworkServer.localConnection != null) NetworkServer.Disconnect(NetworkServer.localConnection);
            NetworkClient.active = NetworkClient.connecting = false;
            OnStopClient();
        }

        public void StopServer()
        {
            NetworkServer.connections.ToList().ForEach(NetworkServer.Disconnect);
            OnStopServer();
            NetworkServer.active = false;
        }

        void OnApplicationQuit()
        {
            if (NetworkClient.active) StopClient();
            if (NetworkServer.active) StopServer();
        }

        // The transport's update: connection, then the messages in the order sent
        void Update()
        {
            if (NetworkClient.connecting)
            {
                NetworkClient.connecting = false;
                if (NetworkServer.active)
                {
                    NetworkServer.localConnection = new NetworkConnectionToClient();
                    NetworkServer.connections.Add(NetworkServer.localConnection);
                    OnClientConnect();
                }
                else
                {
                    NetworkClient.active = false;
                    OnClientDisconnect();
                }
            }
            while (NetworkServer.inbox.Count > 0 || NetworkClient.inbox.Count > 0)
            {
                while (NetworkServer.inbox.TryDequeue(out var received))
                    if (received.connection.connected && NetworkServer.handlers.TryGetValue(received.message.GetType(), out var handler)) handler(received.connection, received.message);
                while (NetworkClient.inbox.TryDequeue(out object message))
                    if (NetworkClient.handlers.TryGetValue(message.GetType(), out var handler)) handler(message);
            }
        }

        public virtual void OnServerReady(NetworkConnectionToClient conn) { }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            GameObject player = Instantiate(playerPrefab);
            conn.identity = player.GetComponent<NetworkIdentity>();
            NetworkServer.Spawn(player, conn);
        }

        // The client's objects go with it
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => conn.owned.ToList().ForEach(NetworkServer.Destroy);

        // The client is readied and asks for its player object
        public virtual void OnClientConnect()
        {
            OnServerReady(NetworkServer.localConnection);
            OnServerAddPlayer(NetworkServer.localConnection);
        }

        public virtual void OnClientDisconnect() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }
    }
}
