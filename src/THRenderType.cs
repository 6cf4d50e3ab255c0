namespace WelveRex
{
    /// <summary>
    /// Blend mode of a sprite, effect or tile layer. Also indexes the per-type buckets of
    /// THEffectLayer, so COUNT must stay last. Types from START on are the additive-style ones the
    /// effects manager draws in one loop; START itself blends additively (THGraphics.GetBlendState).
    /// </summary>
    public enum THRenderType
    {
        Alpha,
        Distortion,
        UIAlpha,
        START,
        Additive = START,
        Lighten,
        Darken,
        Multiply,
        COUNT,
    }
}
