namespace ArenaPvP
{
    /// <summary>The match modes, in the order the lobby's mode buttons and vote counts use.</summary>
    public enum ArenaMode { FFA, Teams, KOTH }
}
