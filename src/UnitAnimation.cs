namespace ProjectMomentum.Client
{
    /// <summary>
    /// The animations a unit sprite sheet can hold. Each unit family maps them to its own sheet
    /// rows through its *AnimationRows table.
    /// </summary>
    public enum UnitAnimation
    {
        Idle,
        Attack,
        Hit,
        Dead,
        Summon,
        ShieldBash,
        Cast,
        Block
    }
}
