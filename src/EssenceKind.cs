namespace ArenaPvP
{
    /// <summary>Reward classes; the values are fixed by the rarity filter and the picker's encoding.</summary>
    public enum EssenceKind { White, Green, Red, Lunar, Void, Equipment, Boss, Expansion }
}
