namespace WelveRex
{
    /// <summary>
    /// Draw layer of tiles, sprites and effects. Indexes the effect and particle
    /// layer arrays, so COUNT stays last. TILEMAP_COUNT follows the tile map layers and holds the
    /// distortion effects; FIRST is the front parallax layer and the start of every layer loop.
    /// </summary>
    public enum THRenderLayer
    {
        FIRST,
        BackParallax,
        BG,
        BGWater,
        BGProps,
        Character,
        PrePreFG,
        PreFG,
        PreFGWater,
        FG,
        PostFG,
        TILEMAP_COUNT,
        Lighting,
        COUNT,
        LAST = COUNT,
    }
}
