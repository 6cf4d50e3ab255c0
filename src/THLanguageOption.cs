namespace WelveRex
{
    /// <summary>
    /// Languages of the text tables. The options menu lists every value in order, so the values
    /// must run 0..n-1.
    /// </summary>
    public enum THLanguageOption
    {
        English,
        Russian,
        Japanese,
        Chinese,
    }
}
