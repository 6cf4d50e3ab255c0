namespace WelveRex
{
    public enum THInventorySubScreen
    {
        SKILLS,
        NOTES,
        PASSWORD,
        START,
        INVENTORY,
    }
}
