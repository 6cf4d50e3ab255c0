namespace WelveRex
{
    /// <summary>
    /// The three world layers of the map; a tile map group is named after its layer. The values
    /// index THGameplayState.mWorldLayers, and THSaveData walks Breach up to MAX.
    /// </summary>
    public enum THWorldLayerType
    {
        NONE = -1,
        Breach = 0,
        Outside,
        Inside,
        MAX,
    }
}
