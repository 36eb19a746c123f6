/*
 * Shared data and message types for lobby and match play. The operation enums select the action a
 * message carries. ServerPlayMessage takes a chosen answer to the server, and ClientPlayMessage
 * carries answers and new questions back to clients.
 */
using System.Collections.Generic;
using System;
using Mirror;

public class MatchSubPlayersInfo
{

    public int playerId;
    public bool hasPlayer;
}

[Serializable]
public class PlayerInfo
{
    public int playerIndex;
    public Guid matchId;
    public List<SubPlayerInfo> subPlayersInfo = new List<SubPlayerInfo>();
}

[Serializable]
public class SubPlayerInfo
{
    public Guid randomId;
    public int playerId;
    public string playerName;
    public bool ready;
}

[Serializable]
public class MatchInfo
{
    public Guid matchId;
    public int players;
    public int maxPlayers;
}

[Serializable]
public class MatchPlayerData
{
    public int playerIndex;
}

/// <summary>
/// Byte-backed, so each value travels as its position. Inserting a member shifts every later value
/// and breaks peers running a different build.
/// </summary>
public enum ServerMatchOperation : byte
{
    None,
    Create,
    Join,
    Leave,
    Cancel,
    Start,
    Ready,
    /// <summary>
    /// The only operation MatchController's server handler acts on.
    /// </summary>
    ChoosenAnswer
}

public enum ClientMatchOperation : byte
{
    None,
    List,
    Created,
    Joined,
    Departed,
    Cancelled,
    UpdateRoom,
    Started,
    /// <summary>
    /// Clients read the question field of ClientPlayMessage for this operation.
    /// </summary>
    NewQuestion,
    ChoosenAnswer
}

public struct ServerMatchMessage : NetworkMessage
{
    public ServerMatchOperation serverMatchOperation;
    public Guid matchId;
    public int playerId;
}

public struct ClientMatchMessage : NetworkMessage
{
    public ClientMatchOperation clientMatchOperation;
    public Guid matchId;
    public List<PlayerInfo> playerInfos;
    /// <summary>
    /// Keyed by match id.
    /// </summary>
    public Dictionary<Guid, MatchInfo> matchInfos;
}

public struct ServerPlayMessage : NetworkMessage
{
    public ServerMatchOperation serverMatchOperation;
    public int playerId;
    public int optionId;
}

public struct ClientPlayMessage : NetworkMessage
{
    public ClientMatchOperation clientMatchOperation;
    public int playerId;
    public int optionId;
    public Question question;
}
