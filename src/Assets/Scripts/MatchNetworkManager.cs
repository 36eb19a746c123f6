/*
 * A scene-persistent singleton NetworkManager that forwards Mirror's server and client lifecycle
 * callbacks to NetworkController. The order relative to the base call differs by callback. Ready
 * and client-connect run base first, and client-disconnect runs NetworkController first.
 * Server-disconnect waits for NetworkController's routine to finish before the base cleanup runs.
 */
using System.Collections;
using UnityEngine;
using Mirror;

[AddComponentMenu("")]
public class MatchNetworkManager : NetworkManager
{
    public static MatchNetworkManager instance;
    NetworkManager manager;

    public override void Awake()
    {
        // A duplicate manager destroys itself and returns before base.Awake, so only the first
        // instance initializes.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
        
        
        base.Awake();
        DontDestroyOnLoad(gameObject);
    }

    private void OnEnable()
    {
        // Cached for StartConnect, which starts the client through it.
        manager = GetComponent<NetworkManager>();
    }

    public override void OnServerReady(NetworkConnectionToClient conn)
    {
        base.OnServerReady(conn);

        NetworkController.instance.OnServerReady(conn);
    }


    public override void OnServerDisconnect(NetworkConnectionToClient conn) {
        StartCoroutine(DoServerDisconnect(conn));
    }

    /// <summary>
    /// The base OnServerDisconnect destroys the connection's player objects. Running
    /// NetworkController's routine first lets it still use the connection's objects while it cleans
    /// up.
    /// </summary>
    IEnumerator DoServerDisconnect(NetworkConnectionToClient conn) {
        yield return NetworkController.instance.OnServerDisconnect(conn);
        base.OnServerDisconnect(conn);
    }
    
    // Invoked on the client when connected to a server
    public override void OnClientConnect()
    {
        base.OnClientConnect();

        NetworkController.instance.OnClientConnect();
    }

    // Invoked on the client when disconnected from a server
    public override void OnClientDisconnect()
    {
        NetworkController.instance.OnClientDisconnect();

        base.OnClientDisconnect();
    }

    public override void OnStartServer()
    {
        NetworkController.instance.OnStartServer();
    }

    public override void OnStartClient()
    {
        NetworkController.instance.OnStartClient();
    }

    public override void OnStopServer()
    {
        NetworkController.instance.OnStopServer();
    }

    public override void OnStopClient()
    {
        NetworkController.instance.OnStopClient();
    }

    public void StartConnect()
    {
        manager.StartClient();
    }
}
