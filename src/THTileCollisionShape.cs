namespace WelveRex
{
    /// <summary>
    /// Shape of a solid tile, kept in the low two bits of its THTileFlags (THCollisionTile.CollisionShape).
    /// PLATFORM must have the value-2 bit set: THCollisionTile.GetPassableOrPlatform tests that bit.
    /// </summary>
    public enum THTileCollisionShape : uint
    {
        SQUARE = 0,
        LINE_FILLED = 1,
        PLATFORM = 2,
    }
}
