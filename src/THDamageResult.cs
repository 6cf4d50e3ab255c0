using System;

namespace WelveRex
{
    /// <summary>
    /// What a hit did, as flags that callers test with &.
    /// </summary>
    [Flags]
    public enum THDamageResult
    {
        NONE = 0,
        DIED = 1,
        WOUNDED = 2,
        WOUNDED_OR_DIED = DIED | WOUNDED,
        REPELLED = 4,
        HIT_PLAIN_TILE = 8,
        DAMAGE_ZERO = 16,
        DAMAGE_APPLIED_NONE_KILLED = 32,
    }
}
