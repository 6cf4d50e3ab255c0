/*
 * Selects the hero-position test in UpdateButtonPrompt; NONE skips prompting.
 */
namespace WelveRex
{
    public enum THButtonPromptDetectionType
    {
        NONE,
        BOUNDS_IN_FRONT_OF_HERO,
        BOUNDS_CONTAINS_HERO_CENTER,
        BOUNDS_CONTAINS_HERO_VISUAL,
    }
}
