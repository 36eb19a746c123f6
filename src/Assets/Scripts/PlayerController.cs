/*
 * Drives one local player from Rewired input once a Rewired player id has been assigned. Each
 * frame it reads the four option buttons and acts according to UI.instance.currentScreen. On lobby
 * screens the buttons toggle ready or remove the player: offline through UI, online through
 * NetworkController. On match screens they submit answers 1 to 4 while the UI accepts answers.
 * Reset returns the controller to the assignment maps, drops its PlayerMap entry and clears every
 * field.
 */
using Rewired;
using Mirror;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    [SerializeField] public int playerId = 0;
    [SerializeField] public string playerName;
    [SerializeField] public int playerPoints = 0;
    [SerializeField] public bool playerReady = false;
    [SerializeField] public int networkPlayerId = 0;
    [SerializeField] public int networkSubPlayerId = 0;
    /// <summary>
    /// Null means no controller is assigned; Update does nothing until this is set.
    /// </summary>
    [SerializeField] public int? rewiredPlayerId = null;

    /// <summary>
    /// Cached Rewired player. Reset clears it so a newly assigned id is looked up afresh.
    /// </summary>
    private Rewired.Player player;

    // Input Rewired
    bool option1 = false, option2 = false, option3 = false, option4 = false;


    void Awake()
    {
    }

    void Update()
    {
        // Looked up only once, when the id is set and no player is cached yet.
        if (rewiredPlayerId != null && player == null)
        {
            player = ReInput.players.GetPlayer((int)rewiredPlayerId);
        }

        // Make sure user input is initialized before calling Update
        if (!ReInput.isReady || player == null) return;

        GetInput();
        ProcessInput();
    }

    private void GetInput()
    {
        // On any other screen the flags are left unchanged. ProcessInput ignores them there, since
        // it only handles these four screens.
        if (UI.instance.currentScreen.Equals("Offline") || UI.instance.currentScreen.Equals("Online"))
        {
            option1 = player.GetButtonDown("Option1");
            option2 = player.GetButtonDown("Option2");
            option3 = player.GetButtonDown("Option3");
            option4 = player.GetButtonDown("Option4");
        }
        else if (UI.instance.currentScreen.Equals("OfflineMatch") || UI.instance.currentScreen.Equals("OnlineMatch"))
        {
            option1 = player.GetButtonDown("Option1");
            option2 = player.GetButtonDown("Option2");
            option3 = player.GetButtonDown("Option3");
            option4 = player.GetButtonDown("Option4");
        }
    }

    private void ProcessInput()
    {
        if (UI.instance.currentScreen.Equals("Offline"))
        {
            // Option 3 steps back. A ready player becomes not ready, and a player who is not ready
            // is removed.
            if (option3)
            {
                if (playerReady)
                {
                    UI.instance.PopulePlayerSlot(playerId, playerName, false);
                }
                else
                {
                    // Saved first because Reset zeroes playerId before OnRemovePlayer is told
                    // which slot to free.
                    int removedPlayerId = playerId;
                    this.Reset();
                    UI.instance.OnRemovePlayer(removedPlayerId);
                }
            }
            else if (option4)
            {
                if (!playerReady)
                {
                    UI.instance.PopulePlayerSlot(playerId, playerName, true);
                }
            }
        }
        else if (UI.instance.currentScreen.Equals("Online"))
        {
            if (option3)
            {

                if (playerReady)
                {
                    // Online, ready state is changed through the server by sub-player id rather
                    // than flipped locally.
                    NetworkController.instance.RequestReadyChange(networkSubPlayerId);
                }
                else
                {
                    // Removal is a command on this client's PlayerManager, scoped to the current
                    // matchId.
                    NetworkController.instance.PlayerManager.CmdRemovePlayer(NetworkController.instance.matchId, networkSubPlayerId);
                }
            }
            else if (option4)
            {
                if (!playerReady)
                {
                    NetworkController.instance.RequestReadyChange(networkSubPlayerId);
                }
            }
        }
        else if (UI.instance.currentScreen.Equals("OfflineMatch"))
        {
            if (UI.instance.acceptingAnswers)
            {
                // The else-if chain takes only one answer per frame, and the lowest option wins.
                // For example, options 2 and 4 pressed together submit 2.
                if (option1)
                {
                    UI.instance.ChoosenAnswer(playerId, 1);
                }
                else if (option2)
                {
                    UI.instance.ChoosenAnswer(playerId, 2);
                }
                else if (option3)
                {
                    UI.instance.ChoosenAnswer(playerId, 3);
                }
                else if (option4)
                {
                    UI.instance.ChoosenAnswer(playerId, 4);
                }
            }
        }
        else if (UI.instance.currentScreen.Equals("OnlineMatch"))
        {
            if (UI.instance.acceptingAnswers)
            {
                if (option1)
                {
                    // Online answers go through NetworkController. The UI change arrives later,
                    // when the server echoes the choice to every player.
                    NetworkController.instance.ChoosenAnswer(networkSubPlayerId, 1);
                }
                else if (option2)
                {
                    NetworkController.instance.ChoosenAnswer(networkSubPlayerId, 2);
                }
                else if (option3)
                {
                    NetworkController.instance.ChoosenAnswer(networkSubPlayerId, 3);
                }
                else if (option4)
                {
                    NetworkController.instance.ChoosenAnswer(networkSubPlayerId, 4);
                }
            }
        }

    }

    public void Reset()
    {
        // Casting a null rewiredPlayerId throws InvalidOperationException. The empty catch
        // swallows it so the fields below are still cleared.
        try
        {
            Player player = ReInput.players.GetPlayer((int)rewiredPlayerId);
            // The reverse of PlayersAssignment.AssignNewPlayer, so this controller can join again.
            player.controllers.maps.SetMapsEnabled(true, "Assignment");
            player.controllers.maps.SetMapsEnabled(false, "Default");
        }
        catch
        {
        }

        // Must run before rewiredPlayerId is nulled below, or no entry would match.
        PlayersAssignment.instance.PlayerMaps.RemoveAll(playerMap => playerMap.RewiredPlayerId.Equals(rewiredPlayerId));

        this.playerId = 0;
        this.playerName = null;
        this.playerPoints = 0;
        this.playerReady = false;
        this.networkPlayerId = 0;
        this.networkSubPlayerId = 0;
        this.rewiredPlayerId = null;
        this.player = null;
    }

}
