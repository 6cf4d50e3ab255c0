/*
 * Holds tunable perception and behavior settings for one NPC, loaded with XmlSerializer. Vision
 * range and FOV, in degrees, plus the two display flags are read as XML attributes; the remaining
 * public fields use the serializer's default element mapping.
 */
using System.Xml.Serialization;


namespace WelveRex
{
	public class THAIData
    {
        [XmlAttribute("mVisionRange")]
        public float mVisionRange = 160.0f;
        [XmlAttribute("mFOV")]
        public float mFOV = 90.0f;

        [XmlAttribute("mShowVisionCone")]
        public bool mShowVisionCone = true;
        [XmlAttribute("mShowEmotes")]
        public bool mShowEmotes = true;

		/// <summary>
		/// Distance around the eye within which an aggro NPC sees enemies regardless of facing or
		/// walls. The larger enemy extent is added to it.
		/// </summary>
		public float mAggroOmniscienceRadius = 32.0f;
        public float mDefaultCooldown = 20.0f;
        public float mMinAggroRange = 17.0f;
        public float mMaxAggroRange = 27.0f;
        public float mHuntDistance = 64.0f;

        public THPatrolType mPatrolType;
        public float mSurpriseFrames = 60.0f;

        public float mThinkFrames = 10.0f;

		/// <summary>
		/// Scales every suspicion growth rate; 1 keeps the base rates.
		/// </summary>
		public float mSuspicionGrowthMultiplier = 1f;
    }
}
