namespace WelveRex
{
    public enum THTextAlignment
    {
        Center,
        Left,
        Right,
    }
}
