/*
 * Holds the XML-mapped secret-world settings (worlds, template pools, and item pools per
 * difficulty) and a manager that loads them from a fixed content file, indexes the worlds by name
 * and seeds a new save. The constructor only loads the file. Initialize must run before
 * GetSecretWorldData, which returns null for every name until then.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
	public class THTemplatePool
	{
		/// <summary>
		/// XmlElement on a list writes each string as its own repeated mTemplate element, with no
		/// wrapping list element.
		/// </summary>
		[XmlElement("mTemplate")]
		public List<string> mTemplates;
	}

	public class THSecretWorldData
	{
		public string mName;
		public string mSourceWorld;
		public string mDifficulty;
		public THTemplatePool mTemplatePool;

		[XmlElement("TileSetVariantName")]
		public List<string> mTileSetVariantNames;

		public int mMinRows;
		public int mMaxRows;
		public int mMinRowLength;
		public int mMaxRowLength;
		public int mMinRowHeight;
		public int mMaxRowHeight;
		public int mMinCorridorLength;
		public int mMaxCorridorLength;
		public int mMinAdditionalRooms;
		public int mMaxAdditionalRooms;

		public float mTemplateVariation = 0.33f;
		public float mTemplateVisualVariation = 0.4f;
		public float mConnectAdjacentRoomsChance = 50;
	}

	public class THItemPool
	{
		[XmlAttribute("mName")]
		public string mName;

		[XmlElement("mItem")]
		public List<string> mItems;
	}

	public class THSecretDifficultySettings
	{
		[XmlAttribute("mName")]
		public string mName;
		public int mNumWorlds;

		[XmlElement("mItemPool")]
		public List<THItemPool> mItemPools;
	}

	public class THSecretWorldSettings
	{
		[XmlElement("THSecretWorldData")]
		public List<THSecretWorldData> mSecretWorlds;

		[XmlElement("mDifficulty")]
		public List<THSecretDifficultySettings> mDifficultySettings;
	}

	internal class THSecretWorldManager
	{
		private THFastRandom mRandom;

		protected Dictionary<string, THSecretWorldData> mSecretWorldsByName = new Dictionary<string, THSecretWorldData>();

		private readonly THSecretWorldSettings mSecretWorldXML;

		public THSecretWorldManager()
		{
			mSecretWorldXML = (THSecretWorldSettings)THXMLDataLoader.Deserialize("Content/XML/SecretWorldSettings.xml", typeof (THSecretWorldSettings));
		}

		internal void Initialize()
		{
			foreach (THSecretWorldData data in mSecretWorldXML.mSecretWorlds)
			{
				// Assigning through the indexer rather than Add means a world name repeated in the
				// XML keeps the last entry instead of throwing.
				mSecretWorldsByName[data.mName] = data;
			}
		}

		public THSecretWorldData GetSecretWorldData(string name)
		{
			// An unknown name returns null rather than throwing, so callers must check the result.
			if (mSecretWorldsByName.ContainsKey(name))
			{
				return mSecretWorldsByName[name];
			}
			else
			{
				return null;
			}
		}

		internal void GenerateNewSave(THSaveData saveData)
		{
			THDebug.Print(THLogPriority.INFO, "Generating new secret world data.");

			// One seed drives both the manager's new generator and saveData.mBaseSeed, so the two
			// start from the same value.
			int seed = DalviLin.mGame.GetDateTimeRandom().Next();

			mRandom = new THFastRandom(seed);

			saveData.mBaseSeed = seed;
		}
	}
}
