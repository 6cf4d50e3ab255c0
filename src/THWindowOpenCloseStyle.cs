/*
 * Chooses how a window opens and closes: a vertical rollout or an alpha fade.
 */
namespace WelveRex
{
    public enum THWindowOpenCloseStyle
    {
        VERTICAL_ROLLOUT,
        ALPHA_FADE,
    }
}
