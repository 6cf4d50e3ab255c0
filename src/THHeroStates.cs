namespace WelveRex
{
    /// <summary>
    /// A set of hero states: weapons name the states they may not fire in
    /// (ExcludedHeroStates), which THHeroState.CanFire and THHero test bit by bit.
    /// </summary>
    [System.Flags]
    public enum THHeroStates
    {
        NONE = 0,
        IDLE = 1 << 0,
        HATCH = 1 << 1,
        NANOCLOUD = 1 << 2,
        FLY = 1 << 3,
        JUMP = 1 << 4,
        PARALYSIS = 1 << 5,
        WOUND = 1 << 6,
        PROJECTILE = 1 << 7,
        DEATH = 1 << 8,
        ZIP = 1 << 9,
        RUN = 1 << 10,
        ENERGYCAGE = 1 << 11,
        CROUCHWALK = 1 << 12,
        LEDGEGRAB = 1 << 13,
        CROUCH = 1 << 14,
        HACK = 1 << 15,
        WALLCLIMB = 1 << 16,
        SWIM = 1 << 17,
        GRAPPLE_REEL_IN = 1 << 18,
        GRAPPLE_SWING = 1 << 19,
        GRAPPLE_LATCH = 1 << 20,
        WALLTELEPORT = 1 << 21,
    }
}
