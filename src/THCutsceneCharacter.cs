using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace WelveRex
{
	/// <summary>
	/// A speaker's dialogue window colours and thought sound, one THCutsceneCharacter element of
	/// GameConstants.xml each. The entry named "Default" serves every unlisted speaker.
	/// </summary>
	public class THCutsceneCharacter
	{
		[XmlAttribute("mName")]
		public string mName;

		public Color mSpeechBorderColor = Color.White;
		public Color mSpeechBGColor = Color.Black;
		public Color mSpeechTextColor = Color.White;

		public Color mThoughtBGColor = Color.Black;
		public Color mThoughtTextColor = Color.White;
		public string mThoughtOpenSoundEffect;

		public Color mAnsibleBorderColor = Color.White;
		public Color mAnsibleBGColor = Color.Black;
		public Color mAnsibleTextColor = Color.White;
	}
}
