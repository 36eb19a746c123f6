using System.Collections.Generic;
using System;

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
