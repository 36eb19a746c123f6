/*
 * A networked object owned by a client connection that spawns and removes that client's sub-player
 * objects on the server. On gaining authority it registers itself as
 * NetworkController.PlayerManager, so the owning client can send its commands.
 */
using Mirror;
using System;
using UnityEngine;

public class PlayerManager : NetworkBehaviour
{
    public GameObject playerPrefab;

    /// <summary>
    /// Maps each sub-player id from NetworkController to its spawned object; CmdRemovePlayer looks
    /// objects up here.
    /// </summary>
    readonly SyncDictionary<int, GameObject> playersList = new SyncDictionary<int, GameObject>();


    public override void OnStartAuthority()
    {
        NetworkController.instance.PlayerManager = this;
    }

    [Command]
    public void CmdAddPlayer(Guid matchId, Guid randomId)
    {
        int newPlayerId = NetworkController.instance.AddSubPlayer(connectionToClient, matchId, randomId);
        GameObject player = Instantiate(playerPrefab);
        player.name = $"NetworkPlayer{newPlayerId}";
        // Set before NetworkServer.Spawn so the object carries its match id from the moment it is
        // spawned.
        player.GetComponent<NetworkMatch>().matchId = matchId;
        // Spawned with the calling connection as owner.
        NetworkServer.Spawn(player, connectionToClient);
        playersList.Add(newPlayerId, player);

        PlayerAdded(connectionToClient, newPlayerId);
    }

    [TargetRpc]
    private void PlayerAdded(NetworkConnection conn, int playerId)
    {
    }

    [Command]
    public void CmdRemovePlayer(Guid matchId, int playerId)
    {
        // An unknown id only logs, and NetworkController is not told.
        if (playersList.TryGetValue(playerId, out GameObject player))
        {
            NetworkServer.Destroy(player);
            playersList.Remove(playerId);

            NetworkController.instance.RemoveSubPlayer(connectionToClient, matchId, playerId);
            Debug.Log($"CmdRemovePlayer - playerId {playerId} removido no servidor");
        }
        else
        {
            Debug.Log($"CmdRemovePlayer - Não foi possível achar o playerId {playerId}");
        }
    }


}
