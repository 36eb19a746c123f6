/*
 * Runs a single match on the server and relays its events to the clients in it. The server gets a
 * ServerPlayMessage and, for a chosen answer, hands it to the MatchController that
 * NetworkController finds for the sender's connection. That controller picks one random question
 * and sends each player in matchPlayerData two things: the answer that was chosen, and later the
 * new question. Clients handle ClientPlayMessage by updating the UI. An exit request, or a
 * disconnect by one of its players, ends the match. Ending it notifies the clients, unhooks the
 * disconnect event, waits briefly, resends the match list and destroys the object.
 */
using System.Collections;
using UnityEngine;
using Mirror;

[RequireComponent(typeof(NetworkMatch))]
public class MatchController : NetworkBehaviour
{

    /// <summary>
    /// Keyed by each player's NetworkIdentity. OnServerChoosenAnswer walks it to reach every
    /// connection in the match. OnPlayerDisconnected uses it to decide whether a disconnect belongs
    /// to this match.
    /// </summary>
    internal readonly SyncDictionary<NetworkIdentity, MatchPlayerData> matchPlayerData = new SyncDictionary<NetworkIdentity, MatchPlayerData>();

    bool playAgain = false;

    void OnEnable()
    {

    }

    public override void OnStartServer()
    {
        NetworkServer.RegisterHandler<ServerPlayMessage>(OnServerPlayMessage);
    }

    public override void OnStartClient()
    {
        NetworkClient.RegisterHandler<ClientPlayMessage>(OnClientPlayMessage);
    }

    [ServerCallback]
    void OnServerPlayMessage(NetworkConnectionToClient conn, ServerPlayMessage msg)
    {
        if (!NetworkServer.active) { return; }

        Debug.Log("DEBUG - MatchController - OnServerPlayMessage");
        Debug.Log($"serverMatchOperation: {msg.serverMatchOperation}");

        if (msg.serverMatchOperation == ServerMatchOperation.ChoosenAnswer)
        {
            // Handlers are registered globally rather than per match, so the receiving instance
            // may not own the sender's match. The lookup routes the message to the sender's
            // controller, and the null-conditional call drops it when the connection has no match.
            NetworkController.instance.GetMatchController(conn)?.OnServerChoosenAnswer(conn, msg.playerId, msg.optionId);
        }
    }

    [ClientCallback]
    void OnClientPlayMessage(ClientPlayMessage msg)
    {
        if (!NetworkClient.active) { return; }

        Debug.Log("DEBUG - MatchController - OnClientPlayMessage");
        Debug.Log($"clientMatchOperation: {msg.clientMatchOperation}");

        switch (msg.clientMatchOperation)
        {
            case ClientMatchOperation.NewQuestion:
                UI.instance.currentQuestion = msg.question;
                UI.instance.RenderQuestion();
                break;

            case ClientMatchOperation.ChoosenAnswer:
                UI.instance.ChoosenAnswer(msg.playerId, msg.optionId);
                break;
        }
    }

    [ServerCallback]
    void OnServerChoosenAnswer(NetworkConnectionToClient conn, int playerId, int optionId)
    {
        if (!NetworkServer.active) { return; }

        Debug.Log("DEBUG - MatchController - OnServerChoosenAnswer");
        // Chosen once before the loop so every player in the match gets the same question.
        Question newQuestion = QuestionsService.GetRandomQuestion();
        
        foreach (var player in matchPlayerData)
        {
            player.Key.connectionToClient.Send(new ClientPlayMessage
            {
                clientMatchOperation = ClientMatchOperation.ChoosenAnswer,
                playerId = playerId,
                optionId = optionId,
            });

            // Queued after the answer echo above, with a delay of 3, so the next question follows
            // the echoed choice.
            NetworkController.instance.SendNewQuestionDelay(player.Key.connectionToClient, newQuestion, 3f);
        }
    }

    [Client]
    public void RequestExitGame()
    {
        Debug.Log("DEBUG - MatchController - RequestExitGame");
        // Passing null is enough: for a command with a sender parameter, Mirror fills in the
        // calling connection on the server.
        CmdRequestExitGame(null);
    }

    /// <summary>
    /// requiresAuthority = false lets any client in the match call this, not only the object's
    /// owner.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdRequestExitGame(NetworkConnectionToClient sender = null)
    {
        Debug.Log("DEBUG - MatchController - CmdRequestExitGame");
        StartCoroutine(ServerEndMatch(sender, false));
    }

    [ServerCallback]
    public void OnPlayerDisconnected(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active) { return; }

        Debug.Log("DEBUG - MatchController - OnPlayerDisconnected");

        // Ignores disconnects of connections whose player is not in this match.
        if (matchPlayerData.ContainsKey(conn.identity))
        {
            StartCoroutine(ServerEndMatch(conn, true));
        }
    }

    [ServerCallback]
    public IEnumerator ServerEndMatch(NetworkConnectionToClient conn, bool disconnected)
    {
        if (!NetworkServer.active) { yield break; }

        Debug.Log("DEBUG - MatchController - ServerEndMatch");

        RpcExitGame();

        // Unsubscribed before the wait, so another disconnect during the delay does not start a
        // second end sequence on this object.
        NetworkController.instance.OnPlayerDisconnected -= OnPlayerDisconnected;

        // Waits 0.1 s and then one more frame so RpcExitGame is sent before NetworkServer.Destroy
        // removes the object on the clients.
        yield return new WaitForSeconds(0.1f);

        yield return null;

        NetworkController.instance.SendMatchList();

        NetworkServer.Destroy(gameObject);
    }

    [ClientRpc]
    public void RpcExitGame()
    {
        Debug.Log("DEBUG - MatchController - RpcExitGame");
        NetworkController.instance.OnMatchEnded();
    }


}
