using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace WelveRex
{
	/// <summary>
	/// Root element of Dialogue.xml: one THCutscene element per cutscene.
	/// </summary>
	[XmlRoot("THCutscenes")]
	public class THCutsceneDataList
	{
		[XmlElement("THCutscene")]
		public List<THCutsceneData> mCutscenes;
	}

	/// <summary>
	/// One cutscene as read from Dialogue.xml. Its name is also the save key point that records
	/// that it started ("_COMPLETED" is added when it ends).
	/// </summary>
	public class THCutsceneData
	{
		[XmlAttribute("mName")]
		public string mName;

		[XmlAttribute("mProgressionType")]
		public THCutsceneProgressionType mProgressionType;

		/// <summary>
		/// Frames to wait before the first event loads.
		/// </summary>
		[XmlAttribute("mDelay")]
		public float mDelay;

		[XmlAttribute("mPauseHeroInput")]
		public bool mPauseHeroInput;

		[XmlAttribute("mPauseHeroUpdate")]
		public bool mPauseHeroUpdate;

		[XmlAttribute("mPauseRoomUpdate")]
		public bool mPauseRoomUpdate;

		[XmlAttribute("mPauseHeroInputOnFinish")]
		public bool mPauseHeroInputOnFinish;

		[XmlAttribute("mPauseHeroUpdateOnFinish")]
		public bool mPauseHeroUpdateOnFinish;

		[XmlAttribute("mSynchronizeToMusic")]
		public bool mSynchronizeToMusic;

		/// <summary>
		/// Ends every cutscene already running before this one starts.
		/// </summary>
		[XmlAttribute("mEndCurrentCutscenes")]
		public bool mEndCurrentCutscenes;

		/// <summary>
		/// Path of a THParallaxXML file whose sets dialogue events name in mParallaxSet.
		/// </summary>
		[XmlAttribute("mParallaxXML")]
		public string mParallaxXML;

		/// <summary>
		/// Drawn over the whole screen unless transparent, the default.
		/// </summary>
		public Color mBackgroundColor = Color.Transparent;

		public bool ShouldSerializemBackgroundColor()
		{
			return mBackgroundColor != Color.Transparent;
		}

		[XmlElement("THTextEvent")]
		public List<THTextEventData> mGlobalTextEvents;

		[XmlElement("CutsceneSprite")]
		public List<THCutsceneSpriteData> mGlobalSprites;

		[XmlElement("THCutsceneEvent")]
		public List<THCutsceneEventData> mEvents = new List<THCutsceneEventData>();
	}
}
