namespace WelveRex
{
    /// <summary>
    /// Bit flags: two characters are enemies when their allegiances share no bit
    /// (THCharacter.IsEnemy), so NONE is everyone's enemy and ALL is no one's.
    /// </summary>
    [System.Flags]
    public enum THAllegiance
    {
        NONE = 0,
        FOE = 1 << 0,
        FRIEND = 1 << 1,
        NEUTRAL = 1 << 2,
        ALL = FOE | FRIEND | NEUTRAL,
    }
}
