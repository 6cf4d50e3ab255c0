namespace WelveRex
{
    /// <summary>
    /// Result of the last save or load (THSaveManager). Ok must be 0: callers test for Ok and for != 0.
    /// </summary>
    public enum THSaveResult
    {
        Ok = 0,
        OutOfDiskSpace,
        Corrupted,
        Unknown,
    }
}
