namespace ArenaPvP
{
    /// <summary>How rewards are chosen, in the order of the "Reward selection" description.</summary>
    public enum ItemSelection { Random, Command, Draft, Weighted }
}
