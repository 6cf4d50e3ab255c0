namespace WelveRex
{
	/// <summary>
	/// How a cutscene's dialogue advances: INPUT waits for OK or Cancel, TIMED runs each event for
	/// its mDuration, and PROMPT waits for input with a prompt cursor.
	/// </summary>
	public enum THCutsceneProgressionType
	{
		INPUT,
		TIMED,
		PROMPT,
	}
}
