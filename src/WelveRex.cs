/*
 * Enumerates controller icon styles and difficulty levels.
 */
namespace WelveRex
{
    public enum THControllerIconStyle
    {
        XBox360,
        NSwitch,
        PS4,
        Blank,
        /// <summary>
        /// Has value four, equal to the number of styles above.
        /// </summary>
        COUNT
    }

    public enum THDifficultySetting : int
    {
        NORMAL = 0,
        HARD = 1,
    }
}
