/*
 * Outcomes a path search can report: none, goal found, or already closest.
 */
namespace WelveRex
{
    public enum THPathFindingResults
    {
        NONE,
        GOAL_FOUND,
        ALREADY_AT_CLOSEST,
    }
}
