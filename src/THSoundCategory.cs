namespace WelveRex
{
    public enum THSoundCategory
    {
        MenuGameplayFX,
    }
}
