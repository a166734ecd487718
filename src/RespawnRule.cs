namespace ArenaPvP
{
    /// <summary>When a dead player returns, as the "Respawn rule" description names them.</summary>
    public enum RespawnRule { Timer, AfterChoice, TimerAndChoice }
}
