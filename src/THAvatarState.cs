namespace WelveRex
{
    /// <summary>
    /// How far the story has taken Indra's body. The order matters: code compares with &lt; and &gt;.
    /// </summary>
    public enum THAvatarState
    {
        NORMAL,
        TRAPPED_AS_DRONE,
        NANO,
    }
}
