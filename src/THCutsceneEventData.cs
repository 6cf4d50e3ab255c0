using System.Xml.Serialization;

namespace WelveRex
{
	/// <summary>
	/// One event of a cutscene as read from Dialogue.xml. Events that need more data are written
	/// with xsi:type naming one of the subclasses included below.
	/// </summary>
	[XmlInclude(typeof(THCutsceneDialogueEventData))]
	[XmlInclude(typeof(THCutsceneCharMovementEventData))]
	[XmlInclude(typeof(THCutsceneCharAnimationEventData))]
	public class THCutsceneEventData
	{
		public THCutsceneEventData()
		{
		}

		public THCutsceneEventData(THCutsceneEventData other)
		{
			if( other != null )
			{
				mType = other.mType;
				mDuration = other.mDuration;
				if( other.mCharacter != null )
				{
					mCharacter = string.Copy(other.mCharacter);
				}
			}
		}

		[XmlAttribute("mType")]
		public THCutsceneEventType mType;

		/// <summary>
		/// In frames: the length of a PAUSE, a FADE_OUT_MUSIC or a TIMED dialogue event.
		/// </summary>
		[XmlAttribute("mDuration")]
		public float mDuration;

		/// <summary>
		/// Name of the character in the room the event acts on; dialogue also looks its colours up
		/// by this name in GameConstants.
		/// </summary>
		[XmlAttribute("mCharacter")]
		public string mCharacter;
	}

	public class THCutsceneCharMovementEventData : THCutsceneEventData
	{
		[XmlAttribute("mDestX")]
		public float mDestX;

		[XmlAttribute("mDestY")]
		public float mDestY;

		[XmlAttribute("mSpeed")]
		public float mSpeed = 1.0f;
	}

	public class THCutsceneCharAnimationEventData : THCutsceneEventData
	{
		[XmlAttribute("mCharacterAnim")]
		public string mCharacterAnim;
	}
}
