/*
 * Five music playback states; STOPPED is value 0, the default of an unset field.
 */
namespace WelveRex
{
    public enum THMusicState
    {
        STOPPED,
        LOADING,
        PLAYING,
        PAUSED,
        FADING_OUT,
    }
}
