namespace WelveRex
{
	/// <summary>
	/// What one cutscene event does. The XML names the member in the event's mType attribute.
	/// </summary>
	public enum THCutsceneEventType
	{
		DIALOGUE,
		PAUSE,
		CHAR_MOVEMENT,
		CHAR_PLAY_ANIM,
		CHAR_QUEUE_ANIM,
		CHAR_HIDE,
		FADE_OUT_MUSIC,
		KILL_HERO,
	}
}
