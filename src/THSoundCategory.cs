namespace WelveRex
{
    public enum THSoundCategory
    {
        // Its callers pass it as the instance count of a sound effect, so it is one instance.
        MenuGameplayFX = 1,
    }
}
