namespace WelveRex
{
	/// <summary>
	/// Picks which of the speaker's colour sets (THCutsceneCharacter) a dialogue window uses.
	/// </summary>
	public enum THCutsceneDialogueStyle
	{
		Speech,
		Thought,
		Ansible,
	}
}
