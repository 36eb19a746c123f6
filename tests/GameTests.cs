/*
 * Drives the whole game through its UI, controller input and simulated remote connections, with a
 * freshly built scene for each test. Each helper performs one action, then advances the engine by
 * 0.1 seconds so the resulting messages and screen changes have landed before the assertions.
 * Remote connections record what the server sends them, and Received filters those records by
 * operation. StartedMatch sets up a running match between two machines that several tests share.
 */
using System;
using System.IO;
using System.Linq;
using Mirror;
using Rewired;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// The game's singletons are static: one test at a time, each on a new scene
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts on a newly built scene and
    /// server.
    /// </summary>
    public GameTests() => Scene.Build();

    static VisualElement Root => UI.instance.GetComponent<UIDocument>().rootVisualElement;
    /// <summary>
    /// The whole UI rendered as text by Program.Screen, as the console shows it.
    /// </summary>
    static string Screen => Program.Screen(Root);
    static Label Text(string name) => Root.Q<Label>(name);
    /// <summary>
    /// enabledSelf reads the button's own enabled flag.
    /// </summary>
    static bool StartEnabled => Root.Q<Button>("StartButton").enabledSelf;

    static void Click(string name)
    {
        // Several screens can hold a button with the same name, so the first one on display is
        // clicked.
        Root.Query<Button>(name).First(button => button.displayed).SendEvent(new ClickEvent());
        Engine.Run(0.1f);
    }

    static void Press(int player, string action)
    {
        // Press takes effect on the next frame, which the run reaches.
        ReInput.players.GetPlayer(player).Press(action);
        Engine.Run(0.1f);
    }

    static void Send(NetworkConnectionToClient remote, ServerMatchOperation operation, Guid matchId = default, int playerId = 0)
    {
        // Injects a request as if the remote client had sent it.
        remote.SendAsClient(new ServerMatchMessage { serverMatchOperation = operation, matchId = matchId, playerId = playerId });
        Engine.Run(0.1f);
    }

    static void AddRemotePlayer(NetworkConnectionToClient remote, Guid matchId)
    {
        // Adds one sub-player for the remote under a new random id, through its player object's
        // command.
        remote.identity.GetComponent<PlayerManager>().CmdAddPlayer(matchId, Guid.NewGuid());
        Engine.Run(0.1f);
    }

    static ClientMatchMessage[] Received(NetworkConnectionToClient remote, ClientMatchOperation operation) =>
        remote.received.OfType<ClientMatchMessage>().Where(msg => msg.clientMatchOperation == operation).ToArray();

    static NetworkConnectionToClient Remote()
    {
        // This machine's client goes to the match list first, then a second connection joins.
        Click("MultiplayerButton");
        NetworkConnectionToClient remote = NetworkServer.ConnectRemote();
        Engine.Run(0.1f);
        return remote;
    }

    // A room made by this client, joined by another machine's client with its player ready: Player 1 here, Player 2 there
    static NetworkConnectionToClient StartedMatch()
    {
        // Player 1 here takes slot 1 when controller 0 joins, so the remote's player gets slot 2.
        // With only Player 1 ready, the start button stays disabled and a direct start request is
        // refused, leaving the Online screen. Once the remote readies player 2, the host can
        // start.
        NetworkConnectionToClient remote = Remote();
        Click("CreateButton");
        Guid matchId = NetworkController.instance.matchId;
        Send(remote, ServerMatchOperation.Join, matchId);
        Press(0, "JoinGame");
        AddRemotePlayer(remote, matchId);
        Press(0, "Option4");
        Assert.False(StartEnabled);
        NetworkController.instance.RequestStartMatch();
        Engine.Run(0.1f);
        Assert.Equal("Online", UI.instance.currentScreen);
        Send(remote, ServerMatchOperation.Ready, matchId, 2);
        Assert.True(StartEnabled);
        Click("StartButton");
        return remote;
    }

    /// <summary>
    /// The first active MatchController; null once the match has ended.
    /// </summary>
    static MatchController Match => Engine.objects.Select(obj => obj.GetComponent<MatchController>()).FirstOrDefault(match => match != null && match.gameObject.activeSelf);

    [Fact]
    public void MainMenuRunsFromTheConsoleAndExitEndsIt()
    {
        UI ui = UI.instance;
        // A second copy of the UI leaves the first as the instance.
        UnityEngine.Object.Instantiate(ui.gameObject);
        Assert.Same(ui, UI.instance);

        var output = new StringWriter();
        // The printed screens are separated by "--\n" and checked in order: main menu, offline
        // lobby, main menu, match list, main menu.
        Program.Run(new StringReader("click OfflineButton\nclick ExitButton\nclick MultiplayerButton\nclick BackButton\nclick ExitButton\nclick OfflineButton\n"), output);
        string[] screens = output.ToString().Split("--\n");

        Assert.Contains("[OfflineButton] Offline", screens[0]);
        Assert.Contains("Player8Label: Pressione [START] em algum controle para continuar", screens[1]);
        Assert.Contains("[StartButton] Iniciar (disabled)", screens[1]);
        Assert.Contains("[OfflineButton] Offline", screens[2]);
        Assert.Contains("row 0: Não há partidas criadas no momento |  | ", screens[3]);
        Assert.Contains("[EnterButton] Entrar (disabled)", screens[3]);
        Assert.Contains("[OfflineButton] Offline", screens[4]);
        Assert.Equal(6, screens.Length);
        // Exit on the main menu sets the engine's quit flag.
        Assert.True(Engine.quit);
    }

    [Fact]
    public void OfflineLobbyTakesFirstFreeSlotAndStartsOnlyWhenAllAreReady()
    {
        Click("OfflineButton");
        Press(0, "JoinGame");
        // Controller 2 takes slot 2, the first free one, not slot 3.
        Press(2, "JoinGame");
        Assert.Equal("Player 2 conectado", Text("Player2Label").text);
        // With no one ready, the start click is ignored.
        Click("StartButton");
        Assert.Equal("Offline", UI.instance.currentScreen);

        // A (Option4) marks a player ready; a first B (Option3) clears ready, and a second B
        // leaves the slot.
        Press(0, "Option4");
        Assert.Equal("Pronto", Text("Player1Ready").text);
        Assert.False(StartEnabled);
        Press(2, "Option4");
        Assert.True(StartEnabled);

        Press(2, "Option3");
        Assert.Equal(string.Empty, Text("Player2Ready").text);
        Assert.False(StartEnabled);
        Press(2, "Option3");
        Assert.Equal("Pressione [START] em algum controle para continuar", Text("Player2Label").text);

        // The freed slot 2 goes to the next controller to join.
        Press(5, "JoinGame");
        Assert.Equal("Player 2 conectado", Text("Player2Label").text);
        Press(5, "Option4");
        Press(6, "JoinGame");
        Press(6, "Option4");
        // Controller 0 leaves slot 1, so only the ready slots 2 and 3 remain and the start is
        // allowed.
        Press(0, "Option3");
        Press(0, "Option3");
        Assert.True(StartEnabled);
        Click("StartButton");
        Assert.Equal("OfflineMatch", UI.instance.currentScreen);
        Assert.Contains("RankingTop3", Screen);
        Assert.DoesNotContain("RankingTop1", Screen);
    }

    [Fact]
    public void OfflineMatchScoresTheFirstAnswerAndAsksAgainThreeSecondsLater()
    {
        Click("OfflineButton");
        Press(0, "JoinGame");
        Press(1, "JoinGame");
        Press(0, "Option4");
        Press(1, "Option4");
        Click("StartButton");
        Question question = UI.instance.currentQuestion;
        // Option1 is the Y button, printed in white before anyone answers.
        Assert.Contains($"Answer1: Y: {question.Options[0].OptionText} (white)", Screen);
        Assert.Contains("RankingTop2", Screen);
        Assert.DoesNotContain("RankingTop3", Screen);

        // Both pick the right answer, but only the first press scores: Player 1 gets 500 points
        // and is named on the answer, while Player 2 stays at 0.
        Press(0, "Option" + question.CorrectOption);
        Press(1, "Option" + question.CorrectOption);
        Label right = Text("Answer" + question.CorrectOption);
        Assert.EndsWith("(Player 1)", right.text);
        Assert.Equal(Color.green, right.style.color.Value.value);
        Assert.Equal("Player 1: 500 pontos", Text("RankingTop1").text);
        Assert.Equal("Player 2: 0 pontos", Text("RankingTop2").text);

        // Answers stay closed for three seconds after the answer: still closed at 2.75 s, and open
        // again with a new question at 3 s.
        Engine.Run(2.75f);
        Assert.False(UI.instance.acceptingAnswers);
        Engine.Run(0.25f);
        Assert.True(UI.instance.acceptingAnswers);
        question = UI.instance.currentQuestion;
        Assert.DoesNotContain("(green)", Screen);

        // Always another option within 1 to 4: a correct 4 gives 1, and a correct 2 gives 3.
        int wrong = question.CorrectOption % 4 + 1;
        Press(1, "Option" + wrong);
        Assert.EndsWith("(Player 2)", Text("Answer" + wrong).text);
        Assert.Equal(Color.red, Text("Answer" + wrong).style.color.Value.value);
        Assert.Equal(Color.green, Text("Answer" + question.CorrectOption).style.color.Value.value);
        // A wrong answer is marked red, with the right one shown green, and costs 250 points.
        Assert.Equal("Player 2: -250 pontos", Text("RankingTop2").text);
    }

    [Fact]
    public void MatchListShowsOpenMatchesAndJoinsTheSelectedOne()
    {
        NetworkConnectionToClient remote = Remote();
        // With no row selected, Enter keeps the list screen.
        Click("EnterButton");
        Assert.Equal("Multiplayer", UI.instance.currentScreen);

        Send(remote, ServerMatchOperation.Create);
        Guid matchId = Received(remote, ClientMatchOperation.Created).Single().matchId;
        // The remote's new room is listed with 0 of 8 players, and with 1 of 8 once it adds a
        // player.
        Assert.Contains($"row 0: {matchId} | 0 | 8", Screen);
        AddRemotePlayer(remote, matchId);
        Assert.Contains($"row 0: {matchId} | 1 | 8", Screen);

        Root.Q<MultiColumnListView>().selectedIndex = 0;
        Root.Q<MultiColumnListView>().SendEvent(new ClickEvent());
        Click("EnterButton");
        // Joining shows the host's player in slot 1 and, for a guest, no start button.
        Assert.Equal("Online", UI.instance.currentScreen);
        Assert.Equal("Player 1 conectado", Text("Player1Label").text);
        Assert.False(Root.Q<Button>("StartButton").displayed);
        // The remote stopped receiving lists when it entered its own room, so its last list dates
        // from before any match existed.
        Assert.Empty(Received(remote, ClientMatchOperation.List).Last().matchInfos);
    }

    [Fact]
    public void OnlineRoomNumbersSlotsAcrossClientsAndOnlyTheHostStarts()
    {
        NetworkConnectionToClient remote = Remote();
        Send(remote, ServerMatchOperation.Create);
        Guid matchId = Received(remote, ClientMatchOperation.Created).Single().matchId;
        AddRemotePlayer(remote, matchId);
        Send(remote, ServerMatchOperation.Ready, matchId, 1);
        // This client joins the remote's room, where slot 1 is already taken.
        NetworkController.instance.RequestJoinMatch(matchId.ToString());
        Engine.Run(0.1f);

        Press(3, "JoinGame");
        // Slots are numbered across clients: controller 3 here takes slot 2.
        Assert.Equal("Player 2 conectado", Text("Player2Label").text);
        Press(3, "Option4");
        Assert.Equal("Pronto", Text("Player2Ready").text);
        PlayerInfo[] room = Received(remote, ClientMatchOperation.UpdateRoom).Last().playerInfos.ToArray();
        Assert.Equal(new[] { 1, 2 }, room.SelectMany(info => info.subPlayersInfo).Select(subPlayer => subPlayer.playerId).Order());
        Assert.True(room.All(info => info.subPlayersInfo.All(subPlayer => subPlayer.ready)));

        // Only the host may start, so this client's request leaves it in the room.
        NetworkController.instance.RequestStartMatch();
        Engine.Run(0.1f);
        Assert.Equal("Online", UI.instance.currentScreen);

        // Pressing B twice clears ready and then frees slot 2, which the remote's room update
        // reflects.
        Press(3, "Option3");
        Press(3, "Option3");
        Assert.Equal("Pressione [START] em algum controle para continuar", Text("Player2Label").text);
        Assert.Equal(new[] { 1 }, Received(remote, ClientMatchOperation.UpdateRoom).Last().playerInfos.SelectMany(info => info.subPlayersInfo).Select(subPlayer => subPlayer.playerId));

        // Exit takes this client back to the list, and the remote's room then holds only its own
        // PlayerInfo; as host, with everyone ready, it can start.
        Click("ExitButton");
        Assert.Equal("Multiplayer", UI.instance.currentScreen);
        Assert.Single(Received(remote, ClientMatchOperation.UpdateRoom).Last().playerInfos);
        Send(remote, ServerMatchOperation.Start);
        Assert.Single(Received(remote, ClientMatchOperation.Started));
    }

    [Fact]
    public void OnlineMatchSharesQuestionsAndAnswersThroughTheServer()
    {
        NetworkConnectionToClient remote = StartedMatch();
        Assert.Equal("OnlineMatch", UI.instance.currentScreen);
        Question question = UI.instance.currentQuestion;
        // Both machines received the same first question.
        Assert.Equal(question.QuestionId, remote.received.OfType<ClientPlayMessage>().Single().question.QuestionId);
        // A second, separate match runs alongside this one.
        NetworkConnectionToClient other = NetworkServer.ConnectRemote();
        Send(other, ServerMatchOperation.Create);
        AddRemotePlayer(other, Received(other, ClientMatchOperation.Created).Single().matchId);
        Send(other, ServerMatchOperation.Ready, default, 1);
        Send(other, ServerMatchOperation.Start);
        Assert.Single(Received(other, ClientMatchOperation.Started));

        // The remote answers correctly for its Player 2.
        remote.SendAsClient(new ServerPlayMessage { serverMatchOperation = ServerMatchOperation.ChoosenAnswer, playerId = 2, optionId = question.CorrectOption });
        Engine.Run(0.1f);
        Assert.EndsWith("(Player 2)", Text("Answer" + question.CorrectOption).text);
        Assert.Equal("Player 2: 500 pontos", Text("RankingTop2").text);
        // The answer goes back to the remote's own match but never to the other match.
        Assert.Equal(ClientMatchOperation.ChoosenAnswer, remote.received.OfType<ClientPlayMessage>().Last().clientMatchOperation);
        Assert.DoesNotContain(other.received.OfType<ClientPlayMessage>(), msg => msg.clientMatchOperation == ClientMatchOperation.ChoosenAnswer);

        // Three seconds later, both ends share the next question.
        Engine.Run(3f);
        Assert.True(UI.instance.acceptingAnswers);
        Assert.Equal(UI.instance.currentQuestion.QuestionId, remote.received.OfType<ClientPlayMessage>().Last().question.QuestionId);
    }

    [Fact]
    public void MatchEndsByExitOrDisconnectAndItsClientsGoBackToTheList()
    {
        NetworkConnectionToClient remote = StartedMatch();
        // Exiting ends the match: the local client returns to the list, the controller is gone,
        // and the remote's last message is a fresh list, since it was released to the lobby.
        Match.RequestExitGame();
        Engine.Run(0.3f);
        Assert.Equal("Multiplayer", UI.instance.currentScreen);
        Assert.Null(Match);
        Assert.Equal(ClientMatchOperation.List, remote.received.OfType<ClientMatchMessage>().Last().clientMatchOperation);
        // Released from the ended match, the remote can create a room again, which this client's
        // list shows with 0 of 8 players.
        Send(remote, ServerMatchOperation.Create);
        Assert.Single(Received(remote, ClientMatchOperation.Created));
        Assert.Contains("| 0 | 8", Screen);

        // A new scene, then the same match, this time ended by the remote disconnecting.
        Scene.Build();
        remote = StartedMatch();
        remote.Disconnect();
        Engine.Run(0.3f);
        Assert.Equal("Multiplayer", UI.instance.currentScreen);
        Assert.Null(Match);
        // No match remains in the list, and this client can create one again.
        Assert.Contains("Não há partidas criadas no momento", Screen);
        Click("CreateButton");
        Assert.Equal("Online", UI.instance.currentScreen);
    }

    [Fact]
    public void ServerForgetsDisconnectedClientsAndCancelsTheirRooms()
    {
        NetworkConnectionToClient host = Remote();
        Send(host, ServerMatchOperation.Create);
        Guid matchId = Received(host, ClientMatchOperation.Created).Single().matchId;
        NetworkConnectionToClient guest = NetworkServer.ConnectRemote();
        Send(guest, ServerMatchOperation.Join, matchId);
        AddRemotePlayer(guest, matchId);
        // The guest's disconnect frees its slot: the host's last room update lists the host alone,
        // with no sub-players, and the row shows 0 of 8.
        guest.Disconnect();
        Engine.Run(0.1f);
        Assert.Empty(Received(host, ClientMatchOperation.UpdateRoom).Last().playerInfos.Last().subPlayersInfo);
        Assert.Contains($"row 0: {matchId} | 0 | 8", Screen);

        NetworkController.instance.RequestJoinMatch(matchId.ToString());
        Engine.Run(0.1f);
        // The host's disconnect cancels its room, sending this client back to the list with no
        // matches left.
        host.Disconnect();
        Engine.Run(0.1f);
        Assert.Equal("Multiplayer", UI.instance.currentScreen);
        Assert.Contains("Não há partidas criadas no momento", Screen);
    }

    [Fact]
    public void LostServerTakesTheClientBackToTheMainMenu()
    {
        Click("MultiplayerButton");
        // Dropping this machine's own connection to the server returns the client to the main
        // menu.
        NetworkServer.localConnection.Disconnect();
        Engine.Run(0.1f);
        Assert.Equal("MainMenu", UI.instance.currentScreen);
        Assert.False(NetworkClient.active);

        // With the server stopped, the multiplayer button leaves the client on the main menu.
        MatchNetworkManager.instance.StopServer();
        Click("MultiplayerButton");
        Assert.Equal("MainMenu", UI.instance.currentScreen);
    }

    [Fact]
    public void FullMatchRefusesJoinAndHostCancelSendsEveryoneBack()
    {
        NetworkConnectionToClient remote = Remote();
        Click("CreateButton");
        Guid matchId = NetworkController.instance.matchId;
        // Controllers 0 to 7 fill all eight slots, which the remote's list shows as 8 players.
        for (int player = 0; player < 8; player++) Press(player, "JoinGame");
        Assert.Equal(8, Received(remote, ClientMatchOperation.List).Last().matchInfos[matchId].players);
        // A full room refuses the join without a reply.
        Send(remote, ServerMatchOperation.Join, matchId);
        Assert.Empty(Received(remote, ClientMatchOperation.Joined));

        // Controller 7 leaves slot 8, and the same join then succeeds.
        Press(7, "Option3");
        Send(remote, ServerMatchOperation.Join, matchId);
        Assert.Single(Received(remote, ClientMatchOperation.Joined));
        // A Cancel from a guest is ignored, so this client stays in the room.
        Send(remote, ServerMatchOperation.Cancel);
        Assert.Equal("Online", UI.instance.currentScreen);

        // The host's exit cancels the room: the remote is told Cancelled, and its next list is
        // empty.
        Click("ExitButton");
        Assert.Equal("Multiplayer", UI.instance.currentScreen);
        Assert.Single(Received(remote, ClientMatchOperation.Cancelled));
        Assert.Empty(Received(remote, ClientMatchOperation.List).Last().matchInfos);
    }
}
