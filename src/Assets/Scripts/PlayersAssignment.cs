/*
 * A scene-persistent singleton that polls every Rewired player each frame for JoinGame. On a press
 * it swaps that player from the Assignment maps to the Default maps. It then records a PlayerMap
 * with a fresh Guid and notifies the UI. PlayerCanAssign switches the Assignment maps on or off
 * for every player.
 */
using UnityEngine;
using Rewired;
using System;
using System.Collections.Generic;

[AddComponentMenu("")]
public class PlayersAssignment : MonoBehaviour
{

    public static PlayersAssignment instance;
    public List<PlayerMap> PlayerMaps = new List<PlayerMap>();

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;

        DontDestroyOnLoad(gameObject);
    }

    void Update()
    {
        for (var i = 0; i < ReInput.players.playerCount; i++)
        {
            if (ReInput.players.GetPlayer(i).GetButtonDown("JoinGame"))
            {
                Debug.Log($"controle {i}");

                AssignNewPlayer(i);
            }
        }
    }

    private void AssignNewPlayer(int rewiredPlayerId)
    {
        var newGuid = Guid.NewGuid();
        Rewired.Player player = ReInput.players.GetPlayer(rewiredPlayerId);
        // The reverse of PlayerController.Reset, which re-enables Assignment and disables Default.
        player.controllers.maps.SetMapsEnabled(false, "Assignment");
        player.controllers.maps.SetMapsEnabled(true, "Default");

        this.PlayerMaps.Add(new PlayerMap { RewiredPlayerId = rewiredPlayerId, RandomId = newGuid });

        UI.instance.NotifyNewPlayer(rewiredPlayerId, newGuid);
    }

    public void PlayerCanAssign(bool value)
    {
        foreach (Rewired.Player player in ReInput.players.Players)
        {
            // Applies to every Rewired player, whether already assigned or not.
            player.controllers.maps.SetMapsEnabled(value, "Assignment");
        }
    }
}
