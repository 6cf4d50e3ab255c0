namespace WelveRex
{
    public enum THAllegiance
    {
        NONE,
        ALL,
        FOE,
        FRIEND,
        NEUTRAL,
    }
}
