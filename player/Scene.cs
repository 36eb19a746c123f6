// Builds in code what the game's scene holds, as the Unity player loads it
using Mirror;
using Rewired;
using UnityEngine;
using UnityEngine.UIElements;

public static class Scene
{
    public static void Build()
    {
        // Clears state left by any earlier build: the tests call Build for every test, and once
        // more in the middle of one.
        Engine.Reset();
        ReInput.Reset();
        PlayersAssignment.instance = null;
        MatchNetworkManager.instance = null;
        UI.instance = null;

        var players = new GameObject("Players");
        // Eight player objects, one per slot; the input side also has eight players, numbered 0 to
        // 7.
        for (int id = 1; id <= 8; id++)
        {
            var player = new GameObject($"Player{id}");
            player.transform.SetParent(players.transform);
            player.AddComponent<PlayerController>();
        }
        new GameObject("PlayersAssignment").AddComponent<PlayersAssignment>();

        var ui = new GameObject("UI");
        // Kept inactive while its components are added, so the tree asset and the players
        // container are already set when the object is switched on further down.
        ui.SetActive(false);
        ui.AddComponent<UIDocument>().visualTreeAsset = Resources.Load<VisualTreeAsset>("UI");
        ui.AddComponent<AudioSource>();
        ui.AddComponent<UI>().playersContainer = players.transform;

        GameObject networkPlayer = Prefab("NetworkPlayer");
        networkPlayer.AddComponent<NetworkMatch>();
        GameObject playerManager = Prefab("PlayerManager");
        playerManager.AddComponent<PlayerManager>().playerPrefab = networkPlayer;
        // NetworkController.StartMatch instantiates this prefab once per started match and reads
        // its NetworkMatch and MatchController.
        GameObject matchController = Prefab("MatchController");
        matchController.AddComponent<NetworkMatch>();
        matchController.AddComponent<MatchController>();

        var network = new GameObject("NetworkManager");
        // Inactive for the same reason as the UI object: both prefab fields are assigned before
        // the components come alive.
        network.SetActive(false);
        network.AddComponent<MatchNetworkManager>().playerPrefab = playerManager;
        network.AddComponent<NetworkController>().matchControllerPrefab = matchController;

        // The UI goes live before the network, and the server starts only once both are active.
        ui.SetActive(true);
        network.SetActive(true);
        MatchNetworkManager.instance.StartServer();
    }

    // A prefab: an inactive object that takes no part in the loop; Instantiate makes active copies
    static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        // Mirror spawns only objects that carry a NetworkIdentity.
        prefab.AddComponent<NetworkIdentity>();
        return prefab;
    }
}
