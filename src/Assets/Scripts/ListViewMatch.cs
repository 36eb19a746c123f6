/// <summary>
/// Holds one match row's id and player counts, all kept as strings.
/// </summary>
public class ListViewMatch
{
    public string Id { get; set; }
    public string CurrentPlayers { get; set; }
    public string MaxPlayers { get; set; }
}
