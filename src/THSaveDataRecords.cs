/*
 * XML records for parts of a save: NPC states, password slots, speedrun checkpoints, areas, rooms
 * and world layers, plus THCheatValues, the cheat adjustments with neutral defaults. Most records
 * have a parameterless constructor for the serializer and a copy constructor reached from
 * THSaveData.CopySaveData. THWorldLayerSaveData indexes its areas by name after Initialize, and
 * THWorldLayerRuntimeData wraps one layer with room and damaged-tile lookups for THSaveData.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace WelveRex
{
	public class THNPCSaveData
	{
		[XmlAttribute("mName")]
		public string mName;

		[XmlAttribute("ID")]
		public uint mID;

		[XmlAttribute("mIsAlive")]
		public bool mIsAlive = true;

		public THNPCSaveData()
		{
		}
		public THNPCSaveData(string name, uint id)
		{
			mName = name;
			mID = id;
		}

		public THNPCSaveData(THNPCSaveData other)
		{
			mName = other.mName;
			mID = other.mID;
			mIsAlive = other.mIsAlive;
			mInfectionTime = other.mInfectionTime;
			mStateValue = other.mStateValue;
			mX = other.mX;
			mY = other.mY;
		}

		/// <summary>
		/// With DefaultValue(-1), XmlSerializer leaves out fields still at -1, and the -1
		/// initializers restore them on load.
		/// </summary>
		[System.ComponentModel.DefaultValue(-1)]
		public int mInfectionTime = -1;
		
		[System.ComponentModel.DefaultValue(-1)]
		public int mStateValue = -1;

		[System.ComponentModel.DefaultValue(-1)]
		public int mX = -1;

		[System.ComponentModel.DefaultValue(-1)]
		public int mY = -1;
	}

	public class THSecretWorldSaveData
	{
		public string mSourceWorldName;
		public string mSecretWorldName;
		public string mPrimaryItem;
		public string mSecondaryItem;
	}

	public class THPasswordSaveEntry
	{
		public bool mEnabled;
		/// <summary>
		/// Starts as an empty string rather than null; the copy constructor duplicates the string.
		/// </summary>
		public string mPassword = "";

		public THPasswordSaveEntry()
		{
		}

		public THPasswordSaveEntry(THPasswordSaveEntry other)
		{
			mPassword = string.Copy(other.mPassword);
			mEnabled = other.mEnabled;
		}
	}

	public class THSpeedrunCheckpoint
	{
		public string mName;
		public long mFrames;

		public THSpeedrunCheckpoint()
		{
		}

		public THSpeedrunCheckpoint(string name, long frames)
		{
			mName = name;
			mFrames = frames;
		}
	}

	/// <summary>
	/// Neutral defaults: the integer fields are bonuses added by THSaveData's getters and start at
	/// 0, while the float fields are factors starting at 1 that its physics and damage getters
	/// multiply by.
	/// </summary>
	internal class THCheatValues
	{
		public int mNumSizeNodes;
		public int mNumRangeNodes;
		public int mMaxHitPoints;
		public int mMaxStaminaPoints;
		public int mMaxNanoPoints;
		public int mEffectivePowerNodes;
		public float mIndraJumpVelocity = 1.0f;
		public float mIndraGravity = 1.0f;
		public float mIndraJumpReleaseGravity = 1.0f;
		public float mDroneJumpVelocity = 1.0f;
		public float mDroneGravity = 1.0f;
		public float mDroneJumpReleaseGravity = 1.0f;
		public float mPCWeaponCooldown = 1.0f;
		public float mPCProjectileSpeed = 1.0f;
		public float mPCDamage = 1.0f;
		public float mEnemyDamage = 1.0f;
		public float mHealthDropPercent = 1.0f;
		public float mHealthDropAmount = 1.0f;
		public float mDroneLaunchSpeed = 1.0f;
	}

	public class THAreaSaveData
	{
		[XmlAttribute("mName")]
		public string mName;

		[XmlAttribute("mScreenCount")]
		public int mScreenCount;

		[XmlAttribute("mTotalScreenCount")]
		public int mTotalScreenCount;

		[XmlAttribute("mExcludedCount")]
		public bool mExcludedFromCount;

		[XmlElement("mItem")]
		public HashSet<string> mItems = new HashSet<string>();

		public THAreaSaveData()
		{
		}
		public THAreaSaveData(string name)
		{
			mName = name;
		}

		public THAreaSaveData(THAreaSaveData other)
		{
			mName = other.mName;
			mTotalScreenCount = other.mTotalScreenCount;
			mExcludedFromCount = other.mExcludedFromCount;
			mItems = new HashSet<string>(other.mItems);
		}
	}

	public class THRoomSaveData
	{
		[XmlAttribute("mName")]
		public string mName;

		public THRoomSaveData()
		{
		}

		public THRoomSaveData(string name)
		{
			mName = name;
		}

		public THRoomSaveData(THRoomSaveData other)
		{
			mName = other.mName;
			mForceFieldActivated = other.mForceFieldActivated;
			mCameraBoundsBroken = other.mCameraBoundsBroken;
		}

		[XmlAttribute("mForceFieldActivated")]
		public bool mForceFieldActivated = true;

		[XmlAttribute("mCameraBoundsBroken")]
		public bool mCameraBoundsBroken = false;
	}

	public class THWorldLayerSaveData
	{
		[XmlAttribute("mWorldLayer")]
		public THWorldLayerType mWorldLayer;

		public int mSeed;

		public List<THAreaSaveData> mAreas = new List<THAreaSaveData>();
		public List<THRoomSaveData> mRooms = new List<THRoomSaveData>();

		[XmlArray("mDamagedTiles")]
		[XmlArrayItem("index")]
		public List<int> mDamagedTiles = new List<int>();

		public THWorldLayerSaveData()
		{
		}

		public THWorldLayerSaveData(THWorldLayerType layer)
		{
			mWorldLayer = layer;
		}

		/// <summary>
		/// Indexes areas by name, keeping the last of any duplicates, then rewrites mAreas from the
		/// index so it holds one entry per name. Must run before CreateOrGetAreaSaveData, which
		/// consults only the index.
		/// </summary>
		internal void Initialize()
		{
			foreach (THAreaSaveData areaSaveData in mAreas)
			{
				mAreaSaveDataDictionary[areaSaveData.mName] = areaSaveData;
			}
			mAreas.Clear();
			foreach (var kVp in mAreaSaveDataDictionary)
			{
				mAreas.Add(kVp.Value);
			}
		}

		/// <summary>
		/// Copies rooms, areas and damaged tiles into new objects; the area index stays empty until
		/// Initialize.
		/// </summary>
		public THWorldLayerSaveData(THWorldLayerSaveData other)
		{
			mWorldLayer = other.mWorldLayer;

			foreach (THRoomSaveData roomSaveData in other.mRooms)
			{
				mRooms.Add(new THRoomSaveData(roomSaveData));
			}

			foreach (THAreaSaveData areaSaveData in other.mAreas)
			{
				mAreas.Add(new THAreaSaveData(areaSaveData));
			}

			mDamagedTiles = new List<int>(other.mDamagedTiles);
		}

		/// <summary>
		/// Returns the indexed area or creates one, adding it to both the list and the index so the
		/// two stay matched.
		/// </summary>
		internal THAreaSaveData CreateOrGetAreaSaveData(string areaName)
		{
			if (mAreaSaveDataDictionary.ContainsKey(areaName))
			{
				return mAreaSaveDataDictionary[areaName];
			}
			THAreaSaveData saveData = new THAreaSaveData(areaName);
			mAreas.Add(saveData);
			mAreaSaveDataDictionary[areaName] = saveData;
			return saveData;
		}
		/// <summary>
		/// Runtime-only index; being private, it is not written by the serializer.
		/// </summary>
		private Dictionary<string, THAreaSaveData> mAreaSaveDataDictionary = new Dictionary<string, THAreaSaveData>();
	}

	public class THWorldLayerRuntimeData
	{
        public THWorldLayerSaveData mLayerSaveData;
        public Dictionary<string, THAreaSaveData> Areas = new Dictionary<string, THAreaSaveData>();
        public Dictionary<string, THRoomSaveData> mRooms = new Dictionary<string, THRoomSaveData>();
        public HashSet<int> mDamagedTiles = new HashSet<int>();

        /// <summary>
        /// Indexes the layer's rooms by name, a later duplicate winning, and copies damaged tile
        /// indexes into a set; the save data object itself is shared, not copied.
        /// </summary>
        public THWorldLayerRuntimeData(THWorldLayerSaveData saveData)
        {
            mLayerSaveData = saveData;
            foreach (THRoomSaveData roomData in saveData.mRooms)
            {
                mRooms[roomData.mName] = roomData;
            }
			foreach (int index in saveData.mDamagedTiles)
			{
				mDamagedTiles.Add(index);
			}
        }
	}
}
