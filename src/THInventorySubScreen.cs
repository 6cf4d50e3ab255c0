namespace WelveRex
{
    public enum THInventorySubScreen
    {
        // Page order of THInventoryScreenState (the map first); a start page that is not present
        // falls back to START, and the save's default 0 opens the map.
        START,
        INVENTORY,
        SKILLS,
        NOTES,
        PASSWORD,
    }
}
