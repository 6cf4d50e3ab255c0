/*
 * Holds physics constants, UI colours and a list of cutscene characters that XML deserialization
 * fills in. Initialize indexes that list by name so GetCutsceneCharacter can answer lookups,
 * falling back to the "Default" entry.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace WelveRex
{
	public class DalviLinConstants
	{
		public const float GRAVITY = 0.75f;
		public const float MAX_FALL_SPEED = 5f;
		
		public Color mHeadingColor = new Color(62, 238, 241);
		public Color mLabelColor = new Color(128, 245, 255);
		public Color mKeyColor = new Color(9, 255, 181);
		public Color mFrameOuterBorderColor = new Color(60, 213, 255);
		public Color mFrameOuterBGColor = new Color(0, 9, 33);
		public Color mFrameInnerBorderColor = new Color(0, 214, 166);
		public Color mFrameInnerBGColor = new Color(0, 9, 33);
		public Color mMessageBoxBorderColor = new Color(0, 214, 166);
		public Color mMessageBoxBGColor = new Color(14, 19, 53);

        /// <summary>
        /// Static, so every instance and every caller shares one pair of emergency lighting
        /// colours.
        /// </summary>
        public static Color mEmergencyLightingColor1 = new Color(255, 64, 64, 255);
        public static Color mEmergencyLightingColor2 = new Color(255, 128, 255, 255);

        /// <summary>
        /// Each deserialized THCutsceneCharacter element becomes one list entry.
        /// </summary>
        [XmlElement("THCutsceneCharacter")]
        public List<THCutsceneCharacter> mCutsceneCharacters;
        /// <summary>
        /// Null until Initialize runs; calling GetCutsceneCharacter earlier throws
        /// NullReferenceException.
        /// </summary>
        private Dictionary<string, THCutsceneCharacter> mCutsceneCharacterDictionary;

        /// <summary>
        /// A null, empty or unknown name returns the "Default" character; if no character has that
        /// name, the indexer throws KeyNotFoundException.
        /// </summary>
        internal THCutsceneCharacter GetCutsceneCharacter(string name)
        {
            if (!String.IsNullOrEmpty(name) && mCutsceneCharacterDictionary.ContainsKey(name))
            {
                return mCutsceneCharacterDictionary[name];
            }

            return mCutsceneCharacterDictionary["Default"];
        }

        internal void Initialize()
        {
            mCutsceneCharacterDictionary = new Dictionary<string, THCutsceneCharacter>();

            foreach (THCutsceneCharacter character in mCutsceneCharacters)
            {
                // The indexer overwrites existing keys, so with duplicate names the last entry in
                // the list wins.
                mCutsceneCharacterDictionary[character.mName] = character;
            }
        }
	}
}
