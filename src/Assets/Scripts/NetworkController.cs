/*
 * Runs the match lobby on both ends of a Mirror connection. A client sends ServerMatchMessage
 * requests and applies ClientMatchMessage replies to matchId, isHost, clientPlayersInfos and the
 * UI screen. The server keeps a PlayerInfo per ready connection, the open matches with their host,
 * eight numbered slots per match and a MatchController per started match. Create and Join go
 * through EnterMatch, Leave and disconnects through LeaveMatch, and Start through StartMatch.
 * SendMatchList sends the open matches to connections in no match, and also drops started matches
 * whose controller no longer listens to OnPlayerDisconnected. OnStartServer must run before any
 * request arrives, since it registers the handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mirror;

[AddComponentMenu("")]
public class NetworkController : MonoBehaviour
{
    /// <summary>
    /// Set by Awake; with several instances, the last one awakened wins.
    /// </summary>
    public static NetworkController instance;

    /// <summary>
    /// Instantiated once per started match; StartMatch needs it to carry NetworkMatch and
    /// MatchController components.
    /// </summary>
    public GameObject matchControllerPrefab;

    /// <summary>
    /// Raised first thing in OnServerDisconnect. StartMatch adds each started match's
    /// MatchController handler, and SendMatchList treats a controller missing from the invocation
    /// list as an ended match.
    /// </summary>
    public event Action<NetworkConnectionToClient> OnPlayerDisconnected;

    // CLIENT
    public PlayerManager PlayerManager { get; set; }
    /// <summary>
    /// Guid.Empty while this client is in no room; it is the id sent with Ready requests.
    /// </summary>
    public Guid matchId = Guid.Empty;
    /// <summary>
    /// True only after a Created reply; a Joined reply and every reset set it to false.
    /// </summary>
    public bool isHost = false;
    /// <summary>
    /// Replaced wholesale by each UpdateRoom message.
    /// </summary>
    public List<PlayerInfo> clientPlayersInfos = new List<PlayerInfo>();

    // SERVER
    private readonly Dictionary<NetworkConnectionToClient, PlayerInfo> playerInfos = new Dictionary<NetworkConnectionToClient, PlayerInfo>();
    /// <summary>
    /// A match stays here only until it is started or cancelled, so only these ids can be joined,
    /// listed, started or cancelled.
    /// </summary>
    private readonly Dictionary<Guid, NetworkConnectionToClient> openMatches = new Dictionary<Guid, NetworkConnectionToClient>(); // partida aberta e seu host
    /// <summary>
    /// Eight slots per match, with playerIds 1 to 8 at index playerId − 1; RemoveSubPlayer and
    /// LeaveMatch rely on that order. A started match keeps its slots until SendMatchList prunes
    /// it.
    /// </summary>
    private readonly Dictionary<Guid, MatchSubPlayersInfo[]> matchSubPlayers = new Dictionary<Guid, MatchSubPlayersInfo[]>();
    /// <summary>
    /// Holds started matches only, keyed by match id.
    /// </summary>
    private readonly Dictionary<Guid, MatchController> matchControllers = new Dictionary<Guid, MatchController>();
    /// <summary>
    /// Handed out once per OnServerReady and never reset, so the first connection gets 1, the next
    /// gets 2, and so on.
    /// </summary>
    private int nextPlayerIndex = 1;

    private void Awake()
    {
        instance = this;
    }

    // CLIENT
    #region

    public void OnStartClient()
    {
        ClearClientState();
    }

    public void OnClientConnect()
    {
        // Replies from the server reach OnClientMatchMessage only once this handler is registered
        // on connect.
        NetworkClient.RegisterHandler<ClientMatchMessage>(OnClientMatchMessage);
    }

    public void OnClientDisconnect()
    {
        ClearClientState();
        // A lost connection goes back to the main menu, while a match that ends goes back to the
        // match list.
        UI.instance.ChangeScreen("MainMenu");
    }

    public void OnStopClient()
    {
        ClearClientState();
    }

    public void OnMatchEnded()
    {
        ClearClientState();
        UI.instance.ChangeScreen("Multiplayer");
    }

    private void ClearClientState()
    {
        matchId = Guid.Empty;
        isHost = false;
        // A new list rather than Clear, which leaves the list from an earlier UpdateRoom message
        // untouched.
        clientPlayersInfos = new List<PlayerInfo>();
    }

    public void RequestCreateMatch()
    {
        SendToServer(ServerMatchOperation.Create);
    }

    public void RequestJoinMatch(string selectedMatchId)
    {
        // A linha "Não há partidas criadas no momento" não tem id de partida
        if (Guid.TryParse(selectedMatchId, out Guid selectedMatch))
        {
            // A string that is not a Guid sends no request at all.
            SendToServer(ServerMatchOperation.Join, selectedMatch);
        }
    }

    public void RequestLeaveMatch()
    {
        // Leave, Cancel and Start carry no match id; the server looks up the one it recorded for
        // this connection.
        SendToServer(ServerMatchOperation.Leave);
    }

    public void RequestCancelMatch()
    {
        SendToServer(ServerMatchOperation.Cancel);
    }

    public void RequestStartMatch()
    {
        SendToServer(ServerMatchOperation.Start);
    }

    public void RequestReadyChange(int subPlayerId)
    {
        // The server flips this sub-player's ready flag rather than setting it, so two requests
        // cancel each other out.
        SendToServer(ServerMatchOperation.Ready, matchId, subPlayerId);
    }

    public void ChoosenAnswer(int subPlayerId, int optionId)
    {
        // Sent as a ServerPlayMessage, which the handler registered in OnStartServer does not
        // take.
        NetworkClient.Send(new ServerPlayMessage { serverMatchOperation = ServerMatchOperation.ChoosenAnswer, playerId = subPlayerId, optionId = optionId });
    }

    private void SendToServer(ServerMatchOperation operation, Guid requestedMatchId = default, int subPlayerId = 0)
    {
        // Fields that are not given keep their defaults, Guid.Empty and 0.
        NetworkClient.Send(new ServerMatchMessage { serverMatchOperation = operation, matchId = requestedMatchId, playerId = subPlayerId });
    }

    private void OnClientMatchMessage(ClientMatchMessage msg)
    {
        Debug.Log($"DEBUG - NetworkController - OnClientMatchMessage: {msg.clientMatchOperation}");

        // Operations without a case here are ignored.
        switch (msg.clientMatchOperation)
        {
            case ClientMatchOperation.List:
                UI.instance.RefreshMatchList(msg.matchInfos);
                break;

            case ClientMatchOperation.Created:
            case ClientMatchOperation.Joined:
                matchId = msg.matchId;
                // Created marks the creator as host and Joined clears that flag; both store the
                // room id and open the Online screen.
                isHost = msg.clientMatchOperation == ClientMatchOperation.Created;
                UI.instance.ChangeScreen("Online", isHost);
                break;

            case ClientMatchOperation.UpdateRoom:
                clientPlayersInfos = msg.playerInfos;
                UI.instance.UpdateRoom();
                break;

            case ClientMatchOperation.Started:
                UI.instance.ChangeScreen("OnlineMatch");
                break;

            case ClientMatchOperation.Cancelled:
            case ClientMatchOperation.Departed:
                // Cancelled and Departed both reset the client and show the match list.
                OnMatchEnded();
                break;
        }
    }
    #endregion


    // SERVER
    #region

    public void OnStartServer()
    {
        // Question data is loaded before any request can arrive.
        QuestionsService.ReadData();
        NetworkServer.RegisterHandler<ServerMatchMessage>(OnServerMatchMessage);
    }

    public void OnStopServer()
    {
        // Every server-side record is dropped; connections that come back start over through
        // OnServerReady.
        playerInfos.Clear();
        openMatches.Clear();
        matchSubPlayers.Clear();
        matchControllers.Clear();
    }

    public void OnServerReady(NetworkConnectionToClient conn)
    {
        // A connection that becomes ready again gets a new PlayerInfo and a new index. The list
        // goes out so the newcomer, still in no match, receives it.
        playerInfos[conn] = new PlayerInfo { playerIndex = nextPlayerIndex++ };
        SendMatchList();
    }

    public IEnumerator OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // Raised before LeaveMatch clears the record, so listeners run while the server still
        // holds the connection's match and sub-players.
        OnPlayerDisconnected?.Invoke(conn);

        // A connection that never became ready has no record and only triggers a list refresh.
        if (playerInfos.ContainsKey(conn))
        {
            LeaveMatch(conn);
            playerInfos.Remove(conn);
        }
        // Refreshing the list here also prunes any match whose controller stopped listening.
        SendMatchList();

        // As an iterator, this body runs only when the caller advances the enumerator, for
        // instance as a coroutine; calling the method alone does nothing.
        yield return null;
    }

    private void OnServerMatchMessage(NetworkConnectionToClient conn, ServerMatchMessage msg)
    {
        Debug.Log($"DEBUG - NetworkController - OnServerMatchMessage: {msg.serverMatchOperation}");

        // The indexer needs the connection to have passed OnServerReady; otherwise it throws.
        Guid currentMatchId = playerInfos[conn].matchId;
        // True only while the sender's match is still open and the sender created it; after Start
        // the id is gone from openMatches, so no one counts as host any more.
        bool connIsHost = openMatches.TryGetValue(currentMatchId, out NetworkConnectionToClient host) && host == conn;

        switch (msg.serverMatchOperation)
        {
            case ServerMatchOperation.Create:
                Guid newMatchId = Guid.NewGuid();
                openMatches.Add(newMatchId, conn);
                // Eight empty slots, numbered 1 to 8.
                matchSubPlayers.Add(newMatchId, Enumerable.Range(1, 8).Select(id => new MatchSubPlayersInfo { playerId = id }).ToArray());
                EnterMatch(conn, newMatchId, ClientMatchOperation.Created);
                break;

            case ServerMatchOperation.Join:
                // Só entra em partida aberta com slot livre
                if (openMatches.ContainsKey(msg.matchId) && matchSubPlayers[msg.matchId].Any(slot => !slot.hasPlayer))
                {
                    EnterMatch(conn, msg.matchId, ClientMatchOperation.Joined);
                }
                break;

            case ServerMatchOperation.Leave:
                LeaveMatch(conn);
                break;

            case ServerMatchOperation.Cancel:
                if (connIsHost)
                {
                    CancelMatch(currentMatchId);
                }
                break;

            case ServerMatchOperation.Start:
                // Every connection in the room must have at least one sub-player, and all of them
                // must be ready. A host with no sub-players blocks the start even when every guest
                // is ready.
                if (connIsHost && MatchConnections(currentMatchId).All(c => playerInfos[c].subPlayersInfo.Count > 0 && playerInfos[c].subPlayersInfo.All(subPlayer => subPlayer.ready)))
                {
                    StartMatch(currentMatchId);
                }
                break;

            case ServerMatchOperation.Ready:
                // Only this connection's own sub-players match, so an id that belongs to another
                // client changes nothing; msg.matchId is not used. The room update goes out either
                // way.
                foreach (SubPlayerInfo subPlayer in playerInfos[conn].subPlayersInfo.Where(subPlayer => subPlayer.playerId == msg.playerId))
                {
                    subPlayer.ready = !subPlayer.ready;
                }
                SendRoomUpdate(currentMatchId);
                break;
        }
    }

    public int AddSubPlayer(NetworkConnectionToClient conn, Guid matchId, Guid randomId)
    {
        // Takes the lowest free slot: with slots 1 and 3 taken, it fills 2, names it "Player 2"
        // and returns 2. A full match returns 0 and sends nothing. The match id must be in
        // matchSubPlayers, or the lookup throws.
        MatchSubPlayersInfo slot = matchSubPlayers[matchId].FirstOrDefault(subPlayerSlot => !subPlayerSlot.hasPlayer);
        if (slot == null)
        {
            return 0;
        }

        slot.hasPlayer = true;
        playerInfos[conn].subPlayersInfo.Add(new SubPlayerInfo { randomId = randomId, playerId = slot.playerId, playerName = $"Player {slot.playerId}", ready = false });
        SendRoomUpdate(matchId);
        SendMatchList();
        return slot.playerId;
    }

    public void RemoveSubPlayer(NetworkConnectionToClient conn, Guid matchId, int playerId)
    {
        // Index playerId − 1 holds slot playerId, as laid out at Create.
        matchSubPlayers[matchId][playerId - 1].hasPlayer = false;
        playerInfos[conn].subPlayersInfo.RemoveAll(subPlayer => subPlayer.playerId == playerId);
        SendRoomUpdate(matchId);
        SendMatchList();
    }

    public MatchController GetMatchController(NetworkConnectionToClient conn)
    {
        // Null while the connection's match has not started or it is in no match, since only
        // started matches are in matchControllers.
        return matchControllers.GetValueOrDefault(playerInfos[conn].matchId);
    }

    public void SendNewQuestionDelay(NetworkConnectionToClient conn, Question question, float delay)
    {
        // Runs on this component; the question goes out after delay seconds of scaled game time.
        StartCoroutine(SendNewQuestion(conn, question, delay));
    }

    private IEnumerator SendNewQuestion(NetworkConnectionToClient conn, Question question, float delay)
    {
        yield return new WaitForSeconds(delay);
        // Only the given connection receives it.
        conn.Send(new ClientPlayMessage { clientMatchOperation = ClientMatchOperation.NewQuestion, question = question });
    }

    public void SendMatchList()
    {
        // Partidas encerradas: o MatchController deixou de ouvir as desconexões
        Delegate[] listeners = OnPlayerDisconnected?.GetInvocationList() ?? new Delegate[0];
        // A controller counts as ended once none of the event's handlers has it as Target. ToList
        // takes the ids first, because the loop removes entries from matchControllers.
        foreach (Guid endedMatchId in matchControllers.Keys.Where(id => !listeners.Any(listener => listener.Target == matchControllers[id])).ToList())
        {
            matchControllers.Remove(endedMatchId);
            matchSubPlayers.Remove(endedMatchId);
            // Members still recorded in the ended match are released to the lobby, so they receive
            // lists again.
            MatchConnections(endedMatchId).ForEach(ClearPlayerInfo);
        }

        // Only open matches are listed, so a started match drops out. players counts the taken
        // slots and maxPlayers is the slot count: one sub-player gives 1 of 8.
        Dictionary<Guid, MatchInfo> matchInfos = openMatches.Keys.ToDictionary(id => id, id => new MatchInfo { matchId = id, players = matchSubPlayers[id].Count(slot => slot.hasPlayer), maxPlayers = matchSubPlayers[id].Length });
        // Only connections in no match receive it, and all of them share one dictionary.
        foreach (NetworkConnectionToClient conn in MatchConnections(Guid.Empty))
        {
            conn.Send(new ClientMatchMessage { clientMatchOperation = ClientMatchOperation.List, matchInfos = matchInfos });
        }
    }

    private void EnterMatch(NetworkConnectionToClient conn, Guid matchId, ClientMatchOperation operation)
    {
        // The id is recorded first, so the room update includes the newcomer and the list refresh
        // skips it.
        playerInfos[conn].matchId = matchId;
        conn.Send(new ClientMatchMessage { clientMatchOperation = operation, matchId = matchId });
        SendRoomUpdate(matchId);
        SendMatchList();
    }

    private void LeaveMatch(NetworkConnectionToClient conn)
    {
        Guid matchId = playerInfos[conn].matchId;
        // A connection in no match has nothing to leave.
        if (matchId == Guid.Empty)
        {
            return;
        }
        // The host leaving an open room cancels it for everyone.
        if (openMatches.TryGetValue(matchId, out NetworkConnectionToClient host) && host == conn)
        {
            CancelMatch(matchId);
            return;
        }

        // Frees the slots of all this connection's sub-players, then clears its record before the
        // room update, so the update no longer lists it.
        foreach (SubPlayerInfo subPlayer in playerInfos[conn].subPlayersInfo)
        {
            matchSubPlayers[matchId][subPlayer.playerId - 1].hasPlayer = false;
        }
        ClearPlayerInfo(conn);
        conn.Send(new ClientMatchMessage { clientMatchOperation = ClientMatchOperation.Departed });
        // A started match is no longer in openMatches and gets no room update.
        if (openMatches.ContainsKey(matchId))
        {
            SendRoomUpdate(matchId);
        }
        SendMatchList();
    }

    private void CancelMatch(Guid matchId)
    {
        // The match is removed first, but members keep its id until ClearPlayerInfo below, so
        // MatchConnections still finds them, the host included.
        openMatches.Remove(matchId);
        matchSubPlayers.Remove(matchId);
        foreach (NetworkConnectionToClient conn in MatchConnections(matchId))
        {
            ClearPlayerInfo(conn);
            conn.Send(new ClientMatchMessage { clientMatchOperation = ClientMatchOperation.Cancelled });
        }
        SendMatchList();
    }

    private void StartMatch(Guid matchId)
    {
        // Leaves the open list before the refresh at the end, so no one else can join and no one
        // counts as host.
        openMatches.Remove(matchId);
        List<NetworkConnectionToClient> connections = MatchConnections(matchId);

        GameObject matchObject = Instantiate(matchControllerPrefab);
        // The match id is set before Spawn.
        matchObject.GetComponent<NetworkMatch>().matchId = matchId;
        MatchController matchController = matchObject.GetComponent<MatchController>();
        foreach (NetworkConnectionToClient conn in connections)
        {
            // Each player's data is keyed by its connection's identity object and carries the
            // index handed out in OnServerReady.
            matchController.matchPlayerData.Add(conn.identity, new MatchPlayerData { playerIndex = playerInfos[conn].playerIndex });
        }
        // Subscribing must come before the SendMatchList below, which prunes as ended any
        // controller missing from the event's handlers.
        OnPlayerDisconnected += matchController.OnPlayerDisconnected;
        matchControllers.Add(matchId, matchController);
        NetworkServer.Spawn(matchObject);

        // One question is shared by every member, and Started reaches all of them before the
        // question does.
        Question question = QuestionsService.GetRandomQuestion();
        connections.ForEach(conn => conn.Send(new ClientMatchMessage { clientMatchOperation = ClientMatchOperation.Started }));
        connections.ForEach(conn => conn.Send(new ClientPlayMessage { clientMatchOperation = ClientMatchOperation.NewQuestion, question = question }));
        SendMatchList();
    }

    private void SendRoomUpdate(Guid matchId)
    {
        List<NetworkConnectionToClient> connections = MatchConnections(matchId);
        // One list of every member's PlayerInfo is sent to each member, the sender included.
        List<PlayerInfo> roomPlayersInfos = connections.Select(conn => playerInfos[conn]).ToList();
        connections.ForEach(conn => conn.Send(new ClientMatchMessage { clientMatchOperation = ClientMatchOperation.UpdateRoom, playerInfos = roomPlayersInfos }));
    }

    private void ClearPlayerInfo(NetworkConnectionToClient conn)
    {
        // The player index survives; only match membership and sub-players are reset.
        playerInfos[conn].matchId = Guid.Empty;
        playerInfos[conn].subPlayersInfo.Clear();
    }

    private List<NetworkConnectionToClient> MatchConnections(Guid matchId)
    {
        // Scans every connection; with Guid.Empty, it yields those in no match.
        return playerInfos.Where(info => info.Value.matchId == matchId).Select(info => info.Key).ToList();
    }
    #endregion
}
