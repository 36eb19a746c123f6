/*
 * Runs a single persistent UI Toolkit controller that switches between the main menu, the offline
 * and online lobbies, the match list and the match screen, keyed by the currentScreen string.
 * Button clicks go through ButtonClickEvent, which branches on that string and the button's name
 * to change screen or send a request to NetworkController. Offline players claim numbered slots 1
 * to 8 through GetEmptyPlayerId and release them in OnRemovePlayer, while online slots are rebuilt
 * from NetworkController.instance.clientPlayersInfos in UpdateRoom. A match moves from
 * RenderQuestion to ChoosenAnswer to UpdatePlayersPoints, which in an offline match schedules the
 * next question. Per-player state lives on PlayerController components found by slot number under
 * playersContainer.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Mirror;

public class UI : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake up; any later copy destroys its own GameObject in Awake.
    /// </summary>
    public static UI instance;

    /// <summary>
    /// Question on screen; Options[0..3] line up with CorrectOption and optionId values 1..4.
    /// </summary>
    public Question currentQuestion;

    /// <summary>
    /// Set true by RenderQuestion and false at the start of ChoosenAnswer; this class writes it but
    /// never reads it.
    /// </summary>
    public bool acceptingAnswers = false;

    /// <summary>
    /// Added on a right answer; with pointsToWrongAnswer, a player at 0 who answers right then
    /// wrong ends at 500 + (-250) = 250.
    /// </summary>
    [SerializeField]
    int pointsToCorrectAnswer = 500;

    [SerializeField]
    int pointsToWrongAnswer = -250;

    public AudioClip hoverSound;
    public AudioClip clickSound;
    /// <summary>
    /// Besides the four values listed, the code also uses "OfflineMatch" and "OnlineMatch";
    /// ChangeScreen stores it last and ButtonClickEvent dispatches on it.
    /// </summary>
    public string currentScreen = "MainMenu"; // "MainMenu", "Offline", "Multiplayer", "Online"

    private AudioSource audioSource;
    private VisualElement root;
    private VisualElement mainContainer;
    private VisualElement lobbyContainer;
    private VisualElement multiplayerContainer;
    private VisualElement matchContainer;
    private MultiColumnListView matchesListView;
    /// <summary>
    /// Rows for the match list; the bindCell lambdas read it by row index, and RefreshMatchList
    /// refills it.
    /// </summary>
    private List<ListViewMatch> matchesListViewData = new List<ListViewMatch>();
    /// <summary>
    /// Id of the last clicked row; empty means nothing is chosen and the Enter button stays
    /// disabled.
    /// </summary>
    private string selectedMatch = string.Empty;

    /// <summary>
    /// Must hold children named Player1 to Player8 with a PlayerController each, because
    /// GetPlayerController looks them up by that name.
    /// </summary>
    public Transform playersContainer;

    /// <summary>
    /// Offline slots 1 to 8 mapped to whether a player holds them; all start free.
    /// </summary>
    private Dictionary<int, bool> offlinePlayersDictionary = Enumerable.Range(1, 8).ToDictionary(index => index, index => false);
    /// <summary>
    /// Kept in step with the dictionary's true entries: raised in NotifyNewPlayer and lowered in
    /// OnRemovePlayer, and IsAllPlayersReady returns false while it is zero.
    /// </summary>
    private int offlinePlayersCount;

    // BASIC
    #region

    private void Awake()
    {
        // A second UI (for example from a reloaded scene) removes itself so only the first one
        // stays.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            instance = this;
            // Keeps the UI and its player state alive across scene loads.
            DontDestroyOnLoad(gameObject);
        }
    }

    private void OnEnable()
    {
        // Taken on each enable; PlaySound skips playback if no AudioSource is present.
        audioSource = GetComponent<AudioSource>();

        // Must run before RegisterCallbacks and ChangeScreen, which use the container fields it
        // fills.
        ConfigureUIComponents();
        RegisterCallbacks();

        // Re-shows whichever screen was last stored, which is "MainMenu" on the first enable.
        ChangeScreen(currentScreen);
    }

    private void Start()
    {
        // Caps the frame rate at 60.
        Application.targetFrameRate = 60;
    }
    #endregion


    // GAME CONTROL
    #region

    public void RenderQuestion()
    {
        // Each option gets the label of its gamepad face button (Y, X, B, A for Options[0..3]) and
        // is reset to white, clearing the green or red left by the previous ChoosenAnswer; Options
        // needs at least four entries.
        matchContainer.Q<Label>("LabelQuestion").text = currentQuestion.QuestionText;
        matchContainer.Q<Label>("Answer1").text = "Y: " + currentQuestion.Options[0].OptionText;
        matchContainer.Q<Label>("Answer1").style.color = new StyleColor(Color.white);
        matchContainer.Q<Label>("Answer2").text = "X: " + currentQuestion.Options[1].OptionText;
        matchContainer.Q<Label>("Answer2").style.color = new StyleColor(Color.white);
        matchContainer.Q<Label>("Answer3").text = "B: " + currentQuestion.Options[2].OptionText;
        matchContainer.Q<Label>("Answer3").style.color = new StyleColor(Color.white);
        matchContainer.Q<Label>("Answer4").text = "A: " + currentQuestion.Options[3].OptionText;
        matchContainer.Q<Label>("Answer4").style.color = new StyleColor(Color.white);

        // Opened only after every label holds the new question.
        acceptingAnswers = true;
    }

    /// <summary>
    /// On the "Offline" screen it claims a free slot for the input device, and on "Online" it asks
    /// the server to add the player under the current match id; on any other screen it does
    /// nothing. When all eight slots are taken, GetEmptyPlayerId returns 0 and the join is ignored.
    /// </summary>
    public void NotifyNewPlayer(int rewiredPlayerId, System.Guid randomId)
    {
        if (currentScreen.Equals("Offline"))
        {
            // The call marks the slot as taken itself, so calling it only to check for a free slot
            // would use one up.
            int emptyPlayerId = GetEmptyPlayerId();

            if (emptyPlayerId > 0)
            {
                offlinePlayersCount++;
                string playerName = $"Player {emptyPlayerId}";

                // Runs before the controller fields are set; it marks this player not ready and
                // re-checks the Start button, which stays disabled because the new player is now
                // counted.
                PopulePlayerSlot(emptyPlayerId, playerName, false);
                PlayerController playerController = GetPlayerController(emptyPlayerId);
                playerController.playerId = emptyPlayerId;
                playerController.playerName = playerName;
                playerController.rewiredPlayerId = rewiredPlayerId;
            }
        }
        else if (currentScreen.Equals("Online"))
        {
            // The lobby slot is not filled here; UpdateRoom fills slots from clientPlayersInfos.
            NetworkController.instance.PlayerManager.CmdAddPlayer(NetworkController.instance.matchId, randomId);
        }
    }

    /// <summary>
    /// Shows the name and ready text in the slot, stores the ready flag on the slot's controller,
    /// then re-evaluates the Start button. Offline joins and UpdateRoom both use it.
    /// </summary>
    public void PopulePlayerSlot(int playerId, string playerName, bool isReady)
    {
        VisualElement slot = lobbyContainer.Q<VisualElement>($"Player{playerId}");
        slot.Q<Label>($"Player{playerId}Label").text = playerName + " conectado";
        slot.Q<Label>($"Player{playerId}Ready").text = isReady ? "Pronto" : string.Empty;
        GetPlayerController(playerId).playerReady = isReady;
        // With no offline players IsAllPlayersReady is false, so online this disables Start until
        // UpdateRoom sets it again at the end of its pass for the host.
        lobbyContainer.Q<Button>("StartButton").SetEnabled(IsAllPlayersReady());
    }

    /// <summary>
    /// The count is lowered without checking the slot, so callers must pass a slot that is
    /// occupied.
    /// </summary>
    public void OnRemovePlayer(int playerId)
    {
        offlinePlayersCount--;
        offlinePlayersDictionary[playerId] = false;

        VisualElement slot = lobbyContainer.Q<VisualElement>($"Player{playerId}");
        // Puts back the join prompt ("press START on any controller to continue").
        slot.Q<Label>($"Player{playerId}Label").text = "Pressione [START] em algum controle para continuar";
        slot.Q<Label>($"Player{playerId}Ready").text = string.Empty;
        lobbyContainer.Q<Button>("StartButton").SetEnabled(IsAllPlayersReady());
    }

    /// <summary>
    /// True only when at least one slot is held and every held slot's controller is ready; for
    /// example, with slots 1 and 3 held and only slot 1 ready it returns false.
    /// </summary>
    bool IsAllPlayersReady()
    {
        if (offlinePlayersCount > 0)
        {
            foreach (var playerId in offlinePlayersDictionary.Where(entry => entry.Value).Select(entry => entry.Key).ToList())
            {
                if (!GetPlayerController(playerId).playerReady)
                {
                    return false;
                }
            }
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// The sub-player's id doubles as the local slot number, so controller Player{subPlayerId} gets
    /// the network ids and name. The input id is bound only when PlayersAssignment has a map with
    /// the same GUID; otherwise the controller keeps its previous rewiredPlayerId.
    /// </summary>
    private void AssignNetworkPlayer(int playerId, System.Guid randomId, int subPlayerId, string playerName)
    {
        Debug.Log($"subPlayerId: {subPlayerId}");

        PlayerController playerController = GetPlayerController(subPlayerId);
        playerController.networkPlayerId = playerId;
        playerController.networkSubPlayerId = subPlayerId;
        playerController.playerName = playerName;

        PlayerMap playerMap = PlayersAssignment.instance.PlayerMaps.FirstOrDefault(map => map.RandomId.Equals(randomId));

        if (playerMap != null)
        {
            playerController.rewiredPlayerId = playerMap.RewiredPlayerId;
        }
    }

    /// <summary>
    /// Scores one answer: the correct label turns green and gets the player's name only if this
    /// player chose it, while a wrong choice turns red and gets the name. For example, with
    /// CorrectOption 2 and optionId 4, Answer2 turns green without a name, Answer4 shows "A: ...
    /// (name)" in red, and the player loses 250 points.
    /// </summary>
    public void ChoosenAnswer(int playerId, int optionId)
    {
        // Closed first, so the question counts as answered before any label or score changes.
        acceptingAnswers = false;
        bool correctAnswer = currentQuestion.CorrectOption.Equals(optionId);
        PlayerController playerController = GetPlayerController(playerId);

        // Mostrar a opção certa na UI
        if (currentQuestion.CorrectOption.Equals(1))
        {
            Label answerOption1 = matchContainer.Q<Label>("Answer1");
            if (correctAnswer)
            {
                answerOption1.text = "Y: " + currentQuestion.Options[0].OptionText + $" ({playerController.playerName})";
            }
            answerOption1.style.color = new StyleColor(Color.green);
        }
        else if (currentQuestion.CorrectOption.Equals(2))
        {
            Label answerOption2 = matchContainer.Q<Label>("Answer2");
            if (correctAnswer)
            {
                answerOption2.text = "X: " + currentQuestion.Options[1].OptionText + $" ({playerController.playerName})";
            }
            answerOption2.style.color = new StyleColor(Color.green);
        }
        else if (currentQuestion.CorrectOption.Equals(3))
        {
            Label answerOption3 = matchContainer.Q<Label>("Answer3");
            if (correctAnswer)
            {
                answerOption3.text = "B: " + currentQuestion.Options[2].OptionText + $" ({playerController.playerName})";
            }
            answerOption3.style.color = new StyleColor(Color.green);
        }
        else if (currentQuestion.CorrectOption.Equals(4))
        {
            Label answerOption4 = matchContainer.Q<Label>("Answer4");
            if (correctAnswer)
            {
                answerOption4.text = "A: " + currentQuestion.Options[3].OptionText + $" ({playerController.playerName})";
            }
            answerOption4.style.color = new StyleColor(Color.green);
        }

        // Caso o player tenha errado, mostrar na UI a opção que ele colocou em vermelho
        if (!correctAnswer)
        {
            if (optionId.Equals(1))
            {
                Label answerOption1 = matchContainer.Q<Label>("Answer1");
                answerOption1.text = "Y: " + currentQuestion.Options[0].OptionText + $" ({playerController.playerName})";
                answerOption1.style.color = new StyleColor(Color.red);
            }
            else if (optionId.Equals(2))
            {
                Label answerOption2 = matchContainer.Q<Label>("Answer2");
                answerOption2.text = "X: " + currentQuestion.Options[1].OptionText + $" ({playerController.playerName})";
                answerOption2.style.color = new StyleColor(Color.red);
            }
            else if (optionId.Equals(3))
            {
                Label answerOption3 = matchContainer.Q<Label>("Answer3");
                answerOption3.text = "B: " + currentQuestion.Options[2].OptionText + $" ({playerController.playerName})";
                answerOption3.style.color = new StyleColor(Color.red);
            }
            else if (optionId.Equals(4))
            {
                Label answerOption4 = matchContainer.Q<Label>("Answer4");
                answerOption4.text = "A: " + currentQuestion.Options[3].OptionText + $" ({playerController.playerName})";
                answerOption4.style.color = new StyleColor(Color.red);
            }

            // Desconta os pontos do player
            playerController.playerPoints += pointsToWrongAnswer;
        }
        else
        {
            // Adiciona pontos para o player
            playerController.playerPoints += pointsToCorrectAnswer;
        }

        // Refreshes the rankings and, in an offline match, queues the next question.
        UpdatePlayersPoints();
    }

    /// <summary>
    /// Fills RankingTop1..8 by slot number, not sorted by points, and also writes labels that
    /// ChangeScreen hid.
    /// </summary>
    public void UpdatePlayersPoints()
    {
        // Atualizar a posição dos player na UI
        for (int id = 1; id <= 8; id++)
        {
            Label labelRanking = GetLabelRanking(id);
            PlayerController playerController = GetPlayerController(id);
            labelRanking.text = $"{playerController.playerName}: {playerController.playerPoints} pontos";
        }

        // Gerenciador para Match Offline
        if (currentScreen.Equals("OfflineMatch"))
        {
            // currentQuestion is replaced at once, while the old text and colours stay on screen
            // until the delayed RenderQuestion draws the new one.
            currentQuestion = QuestionsService.GetRandomQuestion();
            // The three-second delay leaves the result on screen; answering stays closed until
            // RenderQuestion reopens it.
            Invoke("RenderQuestion", 3f);
        }
    }
    #endregion


    // USER INTERFACE
    #region

    private void ConfigureUIComponents()
    {
        // Takes the UIDocument on this GameObject; each container is looked up by its UXML name.
        root = GetComponent<UIDocument>().rootVisualElement;
        mainContainer = root.Q<VisualElement>("MainContainer");
        lobbyContainer = root.Q<VisualElement>("LobbyContainer");
        multiplayerContainer = root.Q<VisualElement>("MultiplayerContainer");
        matchContainer = root.Q<VisualElement>("MatchContainer");
        matchesListView = multiplayerContainer.Q<MultiColumnListView>("MatchesListView");

        // The bindings need matchesListView, which was just looked up.
        InitializeListView();
    }

    private void InitializeListView()
    {
        // Each cell is a Label filled from the row's Id, CurrentPlayers and MaxPlayers; rows exist
        // only once RefreshMatchList sets itemsSource.
        matchesListView.columns[0].bindCell = (cell, index) => (cell as Label).text = matchesListViewData[index].Id;
        matchesListView.columns[1].bindCell = (cell, index) => (cell as Label).text = matchesListViewData[index].CurrentPlayers;
        matchesListView.columns[2].bindCell = (cell, index) => (cell as Label).text = matchesListViewData[index].MaxPlayers;
    }

    /// <summary>
    /// Lobby buttons serve both the "Offline" and the "Online" screens, and the main menu and lobby
    /// each have an "ExitButton"; ButtonClickEvent tells them apart by currentScreen.
    /// </summary>
    private void RegisterCallbacks()
    {
        // MAIN MENU
        Button offlineButton = mainContainer.Q<Button>("OfflineButton");
        Button multiplayerButton = mainContainer.Q<Button>("MultiplayerButton");
        Button optionsButton = mainContainer.Q<Button>("OptionsButton");
        Button exitMainButton = mainContainer.Q<Button>("ExitButton");

        ConfigureButton(offlineButton);
        ConfigureButton(multiplayerButton);
        ConfigureButton(optionsButton);
        ConfigureButton(exitMainButton);

        // LOBBY
        Button startButton = lobbyContainer.Q<Button>("StartButton");
        Button exitLobbyButton = lobbyContainer.Q<Button>("ExitButton");

        ConfigureButton(startButton);
        ConfigureButton(exitLobbyButton);

        // MULTIPLAYER
        Button enterButton = multiplayerContainer.Q<Button>("EnterButton");
        Button createButton = multiplayerContainer.Q<Button>("CreateButton");
        Button backButton = multiplayerContainer.Q<Button>("BackButton");

        ConfigureButton(enterButton);
        ConfigureButton(createButton);
        ConfigureButton(backButton);
        ConfigureListView(matchesListView);
    }

    private void ConfigureButton(Button button)
    {
        // Passes the UXML name, which is the key ButtonClickEvent dispatches on.
        button.RegisterCallback<ClickEvent>(ev => ButtonClickEvent(button.name));
        button.RegisterCallback<PointerEnterEvent>(ev => ButtonHoverEvent());
    }

    private void ConfigureListView(MultiColumnListView listView)
    {
        // Any click on the list re-reads its current selection.
        matchesListView.RegisterCallback<ClickEvent>(ListViewClickEvent);
    }

    private void ListViewClickEvent(ClickEvent clickEvent)
    {
        // A selected row enables Enter and stores its Id; no selection clears both.
        if (matchesListView.selectedItem is ListViewMatch selectedMatchItem)
        {
            selectedMatch = selectedMatchItem.Id;
            multiplayerContainer.Q<Button>("EnterButton").SetEnabled(true);
        }
        else
        {
            selectedMatch = string.Empty;
            multiplayerContainer.Q<Button>("EnterButton").SetEnabled(false);
        }
    }

    /// <summary>
    /// The click sound plays after the action for every button, including OptionsButton and the
    /// match screens, which do nothing else.
    /// </summary>
    private void ButtonClickEvent(string buttonName)
    {
        if (currentScreen.Equals("MainMenu"))
        {
            if (buttonName.Equals("OfflineButton"))
            {
                ChangeScreen("Offline");
            }
            else if (buttonName.Equals("MultiplayerButton"))
            {
                ChangeScreen("Multiplayer");
            }
            else if (buttonName.Equals("OptionsButton"))
            {
            }
            else if (buttonName.Equals("ExitButton"))
            {
                Application.Quit();
            }
        }
        // Single Player
        else if (currentScreen.Equals("Offline"))
        {
            if (buttonName.Equals("StartButton"))
            {
                ChangeScreen("OfflineMatch");
            }
            else if (buttonName.Equals("ExitButton"))
            {
                ChangeScreen("MainMenu");
            }
        }
        // Multiplayer Lobby
        else if (currentScreen.Equals("Multiplayer"))
        {
            if (buttonName.Equals("EnterButton"))
            {
                // Reached only with Enter enabled, which ListViewClickEvent allows only after a
                // row was chosen.
                NetworkController.instance.RequestJoinMatch(selectedMatch);
            }
            else if (buttonName.Equals("CreateButton"))
            {
                NetworkController.instance.RequestCreateMatch();
            }
            else if (buttonName.Equals("BackButton"))
            {
                ChangeScreen("MainMenu");
            }
        }
        // Multiplayer Room
        else if (currentScreen.Equals("Online"))
        {
            if (buttonName.Equals("StartButton"))
            {
                NetworkController.instance.RequestStartMatch();
            }
            else if (buttonName.Equals("ExitButton"))
            {
                // The host cancels the whole match; other clients only leave it.
                if (NetworkController.instance.isHost)
                {
                    NetworkController.instance.RequestCancelMatch();
                }
                else
                {
                    NetworkController.instance.RequestLeaveMatch();
                }
            }
        }
        else if (currentScreen.Equals("OfflineMatch"))
        {

        }
        else if (currentScreen.Equals("OnlineMatch"))
        {

        }

        PlaySound(clickSound);
    }

    /// <summary>
    /// Hides all four containers, then shows the one for the screen; an unknown name leaves
    /// everything hidden but is still stored. isHost only matters for "Online", where it decides
    /// whether Start is shown.
    /// </summary>
    public void ChangeScreen(string screen, bool isHost = false)
    {
        Debug.Log($"ChangeScreen: {screen}");

        mainContainer.style.display = DisplayStyle.None;
        lobbyContainer.style.display = DisplayStyle.None;
        multiplayerContainer.style.display = DisplayStyle.None;
        matchContainer.style.display = DisplayStyle.None;

        if (screen.Equals("MainMenu"))
        {
            mainContainer.style.display = DisplayStyle.Flex;
        }
        else if (screen.Equals("Offline"))
        {
            lobbyContainer.Q<Button>("ExitButton").style.display = DisplayStyle.Flex;
            lobbyContainer.Q<Button>("StartButton").style.display = DisplayStyle.Flex;
            // Start stays disabled until PopulePlayerSlot finds every joined player ready.
            lobbyContainer.Q<Button>("StartButton").SetEnabled(false);
            lobbyContainer.style.display = DisplayStyle.Flex;
            // Lobby screens let controllers join; match screens turn this off below.
            PlayersAssignment.instance.PlayerCanAssign(true);
        }
        else if (screen.Equals("Multiplayer"))
        {
            multiplayerContainer.style.display = DisplayStyle.Flex;
            // Connects only when no client is active, so coming back to the list does not start a
            // second connection.
            if (!NetworkClient.active)
            {
                MatchNetworkManager.instance.StartConnect();
            }
        }
        else if (screen.Equals("Online"))
        {
            lobbyContainer.Q<Button>("ExitButton").style.display = DisplayStyle.Flex;
            lobbyContainer.Q<Button>("StartButton").style.display = isHost ? DisplayStyle.Flex : DisplayStyle.None;
            lobbyContainer.style.display = DisplayStyle.Flex;
            PlayersAssignment.instance.PlayerCanAssign(true);
        }
        else if (screen.Equals("OfflineMatch") || screen.Equals("OnlineMatch"))
        {
            PlayersAssignment.instance.PlayerCanAssign(false);
            if (screen.Equals("OfflineMatch"))
            {
                // Question data is reloaded each time an offline match starts, and the first
                // question is drawn at once without the three-second delay.
                QuestionsService.ReadData();
                currentQuestion = QuestionsService.GetRandomQuestion();
                RenderQuestion();
            }
            matchContainer.style.display = DisplayStyle.Flex;
            Label playerTop1 = matchContainer.Q<Label>("RankingTop1");
            Label playerTop2 = matchContainer.Q<Label>("RankingTop2");
            Label playerTop3 = matchContainer.Q<Label>("RankingTop3");
            Label playerTop4 = matchContainer.Q<Label>("RankingTop4");
            Label playerTop5 = matchContainer.Q<Label>("RankingTop5");
            Label playerTop6 = matchContainer.Q<Label>("RankingTop6");
            Label playerTop7 = matchContainer.Q<Label>("RankingTop7");
            Label playerTop8 = matchContainer.Q<Label>("RankingTop8");

            // All eight ranking rows are hidden first, then only the slots in play are shown
            // again.
            playerTop1.style.display = DisplayStyle.None;
            playerTop2.style.display = DisplayStyle.None;
            playerTop3.style.display = DisplayStyle.None;
            playerTop4.style.display = DisplayStyle.None;
            playerTop5.style.display = DisplayStyle.None;
            playerTop6.style.display = DisplayStyle.None;
            playerTop7.style.display = DisplayStyle.None;
            playerTop8.style.display = DisplayStyle.None;

            // Offline, this takes the held slot numbers; online, it takes the playerId of every
            // sub-player of every client.
            var gamePlayers = screen.Equals("OfflineMatch") ? offlinePlayersDictionary.Where(entry => entry.Value).Select(entry => entry.Key).ToList() : NetworkController.instance.clientPlayersInfos.SelectMany(player => player.subPlayersInfo).Select(subPlayer => subPlayer.playerId).ToList();

            if (gamePlayers.Contains(1))
            {
                playerTop1.style.display = DisplayStyle.Flex;
            }
            if (gamePlayers.Contains(2))
            {
                playerTop2.style.display = DisplayStyle.Flex;
            }
            if (gamePlayers.Contains(3))
            {
                playerTop3.style.display = DisplayStyle.Flex;
            }
            if (gamePlayers.Contains(4))
            {
                playerTop4.style.display = DisplayStyle.Flex;
            }
            if (gamePlayers.Contains(5))
            {
                playerTop5.style.display = DisplayStyle.Flex;
            }
            if (gamePlayers.Contains(6))
            {
                playerTop6.style.display = DisplayStyle.Flex;
            }
            if (gamePlayers.Contains(7))
            {
                playerTop7.style.display = DisplayStyle.Flex;
            }
            if (gamePlayers.Contains(8))
            {
                playerTop8.style.display = DisplayStyle.Flex;
            }
        }
        currentScreen = screen;
    }

    /// <summary>
    /// Rebuilds the online lobby from clientPlayersInfos: it fills and binds each sub-player's
    /// slot, clears the others, and lets only the host start the match.
    /// </summary>
    public void UpdateRoom()
    {
        foreach (PlayerInfo player in NetworkController.instance.clientPlayersInfos)
        {
            // Clients with no sub-player list are skipped in this loop.
            if (player.subPlayersInfo is not null)
            {
                foreach (SubPlayerInfo subPlayer in player.subPlayersInfo)
                {
                    PopulePlayerSlot(subPlayer.playerId, subPlayer.playerName, subPlayer.ready);
                    AssignNetworkPlayer(player.playerIndex, subPlayer.randomId, subPlayer.playerId, subPlayer.playerName);
                }
            }
        }

        // Remove os itens vazios da lista
        foreach (int index in Enumerable.Range(1, 8).Except(NetworkController.instance.clientPlayersInfos.SelectMany(player => player.subPlayersInfo).Select(subPlayer => subPlayer.playerId)))
        {
            // Slots that no sub-player uses get the join prompt and a reset controller; with
            // sub-players 1 and 4 present, slots 2, 3, 5, 6, 7 and 8 are cleared.
            VisualElement slot = lobbyContainer.Q<VisualElement>($"Player{index}");
            slot.Q<Label>($"Player{index}Label").text = "Pressione [START] em algum controle para continuar";
            slot.Q<Label>($"Player{index}Ready").text = string.Empty;
            PlayerController playerController = GetPlayerController(index);
            playerController.Reset();
        }

        // Validação para "Todos os players estão preparados?"
        bool allPlayersReady = NetworkController.instance.clientPlayersInfos.All(player => player.subPlayersInfo.Count > 0 && player.subPlayersInfo.All(subPlayer => subPlayer.ready));

        // Every client must have at least one sub-player, and all of them must be ready, before
        // the host's Start is enabled; non-hosts never change it here.
        if (NetworkController.instance.isHost)
        {
            lobbyContainer.Q<Button>("StartButton").SetEnabled(allPlayersReady);
        }
    }

    public void RefreshMatchList(Dictionary<System.Guid, MatchInfo> openMatches)
    {
        // Cleared first so matches that have closed disappear from the list.
        matchesListViewData.Clear();

        if (openMatches.Count.Equals(0))
        {
            // An empty result shows one placeholder row ("no matches created at the moment") and
            // disables Enter.
            matchesListViewData.Add(new ListViewMatch { Id = "Não há partidas criadas no momento", CurrentPlayers = string.Empty, MaxPlayers = string.Empty });
            selectedMatch = string.Empty;
            multiplayerContainer.Q<Button>("EnterButton").SetEnabled(false);
        }
        else
        {
            foreach (MatchInfo matchInfo in openMatches.Values)
            {
                // Ids and counts become strings because every cell is a Label.
                matchesListViewData.Add(new ListViewMatch { Id = matchInfo.matchId.ToString(), CurrentPlayers = matchInfo.players.ToString(), MaxPlayers = matchInfo.maxPlayers.ToString() });
            }
        }
        // Reassigning itemsSource and calling Rebuild makes the list re-run bindCell for every
        // row.
        matchesListView.itemsSource = matchesListViewData;
        matchesListView.Rebuild();
    }
    #endregion


    // METHODS
    #region

    private void ButtonHoverEvent()
    {
        PlaySound(hoverSound);
    }

    private void PlaySound(AudioClip sound)
    {
        // Skips playback if there is no AudioSource or no clip.
        if (audioSource != null && sound != null)
        {
            audioSource.PlayOneShot(sound);
        }
    }

    /// <summary>
    /// Maps slots 1..8 to RankingTop1..8 and returns null for any other number.
    /// </summary>
    private Label GetLabelRanking(int id)
    {
        if (id.Equals(1))
            return matchContainer.Q<Label>("RankingTop1");
        if (id.Equals(2))
            return matchContainer.Q<Label>("RankingTop2");
        if (id.Equals(3))
            return matchContainer.Q<Label>("RankingTop3");
        if (id.Equals(4))
            return matchContainer.Q<Label>("RankingTop4");
        if (id.Equals(5))
            return matchContainer.Q<Label>("RankingTop5");
        if (id.Equals(6))
            return matchContainer.Q<Label>("RankingTop6");
        if (id.Equals(7))
            return matchContainer.Q<Label>("RankingTop7");
        if (id.Equals(8))
            return matchContainer.Q<Label>("RankingTop8");
        return null;
    }

    private PlayerController GetPlayerController(int playerId)
    {
        // Transform.Find returns null when no child has that name, so a missing Player{n} child
        // makes GetComponent throw.
        return playersContainer.Find($"Player{playerId}").GetComponent<PlayerController>();
    }

    /// <summary>
    /// Finds the first free slot in the dictionary's enumeration order and marks it taken before
    /// returning; it returns 0 when all eight are taken.
    /// </summary>
    private int GetEmptyPlayerId()
    {
        foreach (var entry in offlinePlayersDictionary)
        {
            if (!entry.Value)
            {
                offlinePlayersDictionary[entry.Key] = true;
                // Returns right after the write, so the enumeration never continues over the
                // changed dictionary.
                return entry.Key;
            }
        }
        return 0;
    }
    #endregion
}
