/*
 * Holds one save slot: the public fields and XmlElement lists are what XML serialization writes,
 * while protected dictionaries, counters and ability flags are rebuilt at run time. Initialize
 * runs once after loading; it indexes the lists into dictionaries and sets, creates absent world
 * layers, pads passwords and quick-select slots, upgrades older layouts and ends in
 * RebuildInventory. RebuildInventory recomputes derived stats, equippable lists and avatar state
 * from items, skills and key points, and runs again after each new item or skill. Stat getters
 * combine its results with cheat values, and PreSave copies the switch and automap dictionaries
 * back into their lists before writing.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelveRex
{
#region Public classes
    public class THSaveData
    {
        /// <summary>
        /// Fallback for ComputeTotalScreenCount when no area reports a screen total, and the
        /// starting value of mTotalScreenCount.
        /// </summary>
        private const int TOTAL_SCREEN_COUNT = 1215;

        /// <summary>
        /// Five password slots and five equipped slots per hero; Initialize pads or resizes the
        /// list and arrays to these sizes.
        /// </summary>
        internal const int  MAX_PASSWORDS               = 5;
        internal const int  MAX_EQUIPPED_ITEMS          = 5;
        /// <summary>
        /// Initialize pads mItemQuickSelect with empty strings up to nine entries.
        /// </summary>
        internal const int  MAX_QUICK_SELECT_WEAPONS    = 9;
        internal const int  STARTING_MAX_HIT_POINTS     = 300;
        internal const int  STARTING_MAX_STAMINA_POINTS = 96;
        internal const int  STARTING_MAX_NANO_POINTS    = 300;
        /// <summary>
        /// Each health node or Health skill level adds 50 maximum hit points, and each NanoPoints
        /// skill level adds 50 maximum nano points.
        /// </summary>
        internal const int  HIT_POINTS_PER_HEALTH_NODE  = 50;
        internal const int  NANO_POINTS_PER_NANO_NODE   = 50;
        /// <summary>
        /// Five health fragments or six power fragments count as one effective node; the remainders
        /// are what GetEffectiveHealthFragments and GetEffectivePowerFragments return.
        /// </summary>
        internal const int  FRAGMENTS_PER_HEALTH_NODE   = 5;
        internal const int  FRAGMENTS_PER_POWER_NODE    = 6;
        internal const int  STAMINA_POINTS_PER_STAMINA_NODE = 32;
        internal const int  MAX_POWER_MATRICES          = 4;

        /// <summary>
        /// Each Nanolattice upgrade multiplies mDamageResistance by its factor, so holding all
        /// three leaves about 0.614 of incoming damage.
        /// </summary>
        internal const float NANOLATTICE1_DAMAGE_RESISTANCE = 0.85f;
        internal const float NANOLATTICE2_DAMAGE_RESISTANCE = 0.85f;
        internal const float NANOLATTICE3_DAMAGE_RESISTANCE = 0.85f;

        /// <summary>
        /// Hard-difficulty factors; the enemy-damage and both health-drop getters below multiply
        /// their cheat value by them when mDifficulty is HARD.
        /// </summary>
        internal const float HARD_PC_DAMAGE_MULTIPLIER = 0.9f;
        internal const float HARD_ENEMY_DAMAGE_MULTIPLIER = 1.1f;
        internal const float HARD_BOSS_SPEED_FACTOR = 1.25f;
        internal const float HARD_HEALTH_DROP_PERCENT_MULTIPLIER = 0.75f;
        internal const float HARD_HEALTH_DROP_AMOUNT_MULTIPLIER = 0.75f;

        public int              mScreenSize = 4;
        public THHeroType       mCurrentHero = THHeroType.Indra;
        public THDifficultySetting  mDifficulty;
        /// <summary>
        /// Item names in each hero's five equipped slots; null is an empty slot, as UnequipItem
        /// writes.
        /// </summary>
        public string[]         mEquippedItems = new string[MAX_EQUIPPED_ITEMS];
        public string[]         mDroneEquippedItems = new string[MAX_EQUIPPED_ITEMS];
        public string           mLastSelectedItem;
        public string           mDroneLastSelectedItem;
        /// <summary>
        /// Save positions are kept twice: the main set for other layers and the mBreach set for the
        /// Breach layer, chosen by GetSaveRoom, GetSavePoint and GetSaveRoomPos, while GetSaveWorld
        /// picks between mSaveWorld and mDroneSaveWorld by current hero.
        /// </summary>
        public string           mSaveWorld = "Outside";
        public string           mSaveRoom;
        public string           mSavePoint = "CheckPoint1";
        public string           mSaveArea = "";
        public Vector2          mSaveRoomPos;
        public string           mDroneSaveWorld = "Outside";
        public string           mBreachSaveRoom;
        public string           mBreachSavePoint;
        public string           mBreachSaveArea = "";
        public Vector2          mBreachSaveRoomPos;
        public Vector2          mIndraPos;
        public string           mIndraRoomName;
        public string           mIndraWorldName;
        /// <summary>
        /// Goal markers written by UpdateGoals from completed key points, or by SetGoalPos for the
        /// first one.
        /// </summary>
        public Vector2          mGoalPos1 = Vector2.Zero;
        public Vector2          mGoalPos2 = Vector2.Zero;
        /// <summary>
        /// mTotalFrames is the older counter; Initialize copies it into mEffectiveFrames when that
        /// is 0, and AddSpeedrunCheckpoint records mEffectiveFrames rounded.
        /// </summary>
        public long             mTotalFrames;
        public double           mEffectiveFrames;
        public int              mScreenCount;
        public int              mTotalScreenCount = TOTAL_SCREEN_COUNT;
        public int              mNumDeaths;
        public int              mRedGooDestroyed;
        public int              mBricksDestroyed;
        public int              mWeedsWhacked;
        public bool             mIsSpeedRun;
        public bool             mUseRealTimers = false;
        public THInventorySubScreen mLastMapSubScreen;
        public int              mBaseSeed;
        public float            mHallucinationAmount = 0;
        public bool             mTranslatePrimordial;
        public bool             mTranslateVykhya;
        public bool             mJustinBailey;

        /// <summary>
        /// XmlElement on a list writes each entry as a repeated element with the given name and no
        /// wrapper element.
        /// </summary>
        [XmlElement("QuickSelectItem")]
        public List<string>     mItemQuickSelect = new List<string>();

        [XmlElement("THItemRecord")]
        public List<THItemRecord> mItems = new List<THItemRecord>();

        [XmlElement("Skill")]
        public List<string>     mSkills = new List<string>();

        // General save data
        [XmlElement("THSwitchSaveData")]
        public List<THSwitchSaveData> mSwitches = new List<THSwitchSaveData>();

        [XmlElement("KeyPoint")]
        public List<string>     mKeyPointsCompleted = new List<string>();

        /// <summary>
        /// Read by THPasswordManager through GetPassword; Initialize guarantees at least
        /// MAX_PASSWORDS entries.
        /// </summary>
        [XmlElement("PasswordEntry")]
        public List<THPasswordSaveEntry> mPasswords = new List<THPasswordSaveEntry>();

        /// <summary>
        /// Unlike the other lists it starts null; Initialize creates it when absent and PreSave
        /// refills it from mAutoMapDictionary.
        /// </summary>
        [XmlElement("AutoMap")]
        public List<THAutoMapData> mAutoMaps;

        [XmlElement("SpeedrunCheckpoint")]
        public List<THSpeedrunCheckpoint> mSpeedrunCheckpoints = new List<THSpeedrunCheckpoint>();

        [XmlElement("NPCGlitched")]
        public List<string>     mNPCsGlitched = new List<string>();

        [XmlElement("HacksUsed")]
        public List<THHackEffectType> mHacksUsed = new List<THHackEffectType>();

        [XmlElement("WorldLayer")]
        public List<THWorldLayerSaveData>   mWorldLayerSaveData = new List<THWorldLayerSaveData>();

        [XmlElement("NPC")]
        public List<THNPCSaveData>          mNPCSaveData = new List<THNPCSaveData>();

        /// <summary>
        /// Four entries; CopySaveData assigns them element by element.
        /// </summary>
        [XmlElement("PowerMatrix")]
        public THPowerMatrixContents[]      mPowerMatrixContents = new THPowerMatrixContents[MAX_POWER_MATRICES];

        /// <summary>
        /// Runtime indexes over the serialized lists, rebuilt by Initialize; the Add methods below
        /// update a list and its index together, while switches and automaps live in their
        /// dictionaries until PreSave copies them back.
        /// </summary>
        protected Dictionary<string, THItemRecord> mItemDictionary = new Dictionary<string, THItemRecord>();
        protected HashSet<string> mItemHashSet = new HashSet<string>();
        protected Dictionary<string, int> mSkillTypeCounts = new Dictionary<string, int>();
        protected HashSet<string> mSkillSet = new HashSet<string>();
        protected Dictionary<string, THSwitchSaveData> mSwitchDictionary = new Dictionary<string, THSwitchSaveData>();
        protected Dictionary<string, THSecretWorldSaveData> mSecretWorldSaveDataDictionary = new Dictionary<string, THSecretWorldSaveData>();
        protected Dictionary<string, THAutoMapData> mAutoMapDictionary = new Dictionary<string, THAutoMapData>();
        /// <summary>
        /// The key-point, glitched-NPC and hack tables map each key to itself and are used as sets.
        /// </summary>
        protected Dictionary<string, string> mKeyPointsSet = new Dictionary<string, string>();
        protected Dictionary<string, string> mNPCsGlitchedSet = new Dictionary<string, string>();

        protected Dictionary<THHackEffectType, THHackEffectType> mHacksSet = new Dictionary<THHackEffectType, THHackEffectType>();
        protected Dictionary<uint, THNPCSaveData> mNPCSaveDataDictionary = new Dictionary<uint, THNPCSaveData>();
        /// <summary>
        /// One runtime view per world layer, holding the layer's save data plus room and
        /// damaged-tile lookups; Initialize creates one for each layer from Breach up to MAX.
        /// </summary>
        protected Dictionary<THWorldLayerType, THWorldLayerRuntimeData> mWorldLayerDictionary = new Dictionary<THWorldLayerType, THWorldLayerRuntimeData>();
        protected string        mCurrentAutoMapName = "";
        protected THAutoMapData mCurrentAutoMap;

        /// <summary>
        /// The maxima and counts below are zeroed and recomputed by RebuildInventory; the current
        /// pools mHitPoints, mDroneHitPoints and mNanoPoints are left alone by it.
        /// </summary>
        protected int           mHitPoints;
        protected int           mMaxHitPoints;
        protected int           mDroneHitPoints;
        protected int           mMaxStaminaPoints;
        protected float         mNanoPoints;
        protected float         mMaxNanoPoints;
        protected float         mNanoCloudSpeed;
        protected int           mNumPowerMatrices;
        protected int           mNumPowerNodes;
        protected int           mNumPowerNodeFragments;
        protected int           mEffectivePowerNodes;
        protected int           mEffectiveMeleePower;
        protected float         mEffectiveMeleeSpeed;
        protected int           mEffectiveRangedPower;
        protected float         mEffectiveRangedSpeed;
        protected int           mDroneEffectiveMeleePower;
        protected float         mDroneEffectiveMeleeSpeed;
        protected int           mNumSizeNodes;
        protected int           mNumRangeNodes;
        protected int           mNumHealthNodes;
        protected int           mNumHealthNodeFragments;
        protected int           mEffectiveHealthNodes;
        protected int           mNumStaminaNodes;
        protected int           mEffectiveStaminaNodes;
        protected int           mHackingLevel;
        protected int           mHackingSpeed;
        protected int           mHackingRange = 1;
        protected float         mTurboZipChargeTime;
        protected float         mDamageResistance = 1f;
        protected int           mItemCount;
        protected int           mSkillCount;
        protected int           mWeaponCount;
        protected int           mApocalypseNodeCount;
        protected int           mArmCount;
        protected int           mHealthCount;
        protected int           mNoteCount;
        public float            mNumApocalypsePoints;
        /// <summary>
        /// Jump physics per hero above and below water; RebuildInventory sets most of them from the
        /// avatar state and upgrades, and the getters multiply them by cheat factors.
        /// </summary>
        protected float         mIndraJumpHeight = 40;
        protected float         mIndraJumpVelocity = 4;
        protected float         mIndraGravity = 0.1111f;
        protected float         mIndraJumpReleaseGravity = 0.625f;
        protected float         mIndraUnderwaterJumpHeight = 40;
        protected float         mIndraUnderwaterJumpVelocity = 4;
        protected float         mIndraUnderwaterGravity = 0.1111f;
        protected float         mIndraUnderwaterJumpReleaseGravity = 0.625f;
        protected float         mDroneJumpHeight = 56;
        protected float         mDroneJumpVelocity = 4;
        protected float         mDroneGravity = 0.14285715f;
        protected float         mDroneJumpReleaseGravity = 0.625f;
        protected float         mDroneUnderwaterJumpHeight = 56;
        protected float         mDroneUnderwaterJumpVelocity = 4;
        protected float         mDroneUnderwaterGravity = 0.14285715f;
        protected float         mDroneUnderwaterJumpReleaseGravity = 0.625f;
        protected float         mCrawlMultiplier = 1f;
        protected float         mBackStabMultiplier = 1f;

        /// <summary>
        /// Makes Initialize return at once after its first run on this object.
        /// </summary>
        protected bool          mInitialized;
        protected bool          mEnhancedLaunch;
        protected bool          mCompass;
        protected bool          mAmashilama;
        protected bool          mLiru;
        protected bool          mLedgeHang;
        protected bool          mClimbWalls;
        protected bool          mEnterBreach;
        protected bool          mDroneFlight;
        protected bool          mTurboZip;
        protected bool          mZaltu;
        protected bool          mHacking;
        protected bool          mFastTravel;
        protected bool          mMeleeCharge;
        protected bool          mDroneMeleeCharge;
        protected bool          mMeleeChargeProjectile;
        protected bool          mDroneChargeProjectile;
        protected bool          mFullHealthProjectile;
        protected bool          mGroundPound;
        protected bool          mNightVision;
        protected bool          mCompassGem;
        public bool             mHasDrone;
        public bool             mCheatsUsed;
        /// <summary>
        /// Compared with &gt;= in several methods, so those checks depend on the declared order of
        /// THAvatarState.
        /// </summary>
        protected THAvatarState mAvatarState;
        
        /// <summary>
        /// Rebuilt by RebuildInventory and returned by reference from GetEquippableItems,
        /// GetUsableItems, GetLore and GetUpgrades, so a held reference shows each later rebuild's
        /// contents.
        /// </summary>
        protected List<THItemData> mIndraEquippableItemData = new List<THItemData>();
        protected List<THItemData> mDroneEquippableItemData = new List<THItemData>();
        protected List<THItemData> mIndraUsableItemData = new List<THItemData>();
        protected List<THItemData> mDroneUsableItemData = new List<THItemData>();
        protected List<THItemData> mUpgradeData = new List<THItemData>();
        protected List<THItemData> mLoreData = new List<THItemData>();

        /// <summary>
        /// Cheat adjustments written by THPasswordManager; mDefaultCheatValues keeps an untouched
        /// THCheatValues for restoring single fields when a cheat password is turned off.
        /// </summary>
        private THCheatValues mCheatValues = new THCheatValues();
        private readonly THCheatValues mDefaultCheatValues = new THCheatValues();

        protected bool          mIsDemoSave = false;

        /// <summary>
        /// Starting values for a new game: 300 hit points, 150 for the drone, 96 stamina and no
        /// nano points; RebuildInventory recomputes the maxima later.
        /// </summary>
        public THSaveData()
        {
            mHitPoints = STARTING_MAX_HIT_POINTS;
            mMaxHitPoints = STARTING_MAX_HIT_POINTS;
            mDroneHitPoints = STARTING_MAX_HIT_POINTS / 2;
            mMaxStaminaPoints = STARTING_MAX_STAMINA_POINTS;
            mNanoPoints = 0;
            mMaxNanoPoints = 0;
        }

        /// <summary>
        /// Copies another save's state into this object. Value fields and strings are assigned,
        /// string lists are copied into new lists, and passwords, automaps, world layers and NPC
        /// records are cloned through copy constructors; item records and speedrun checkpoints are
        /// shared with the other save. Runtime dictionaries and derived stats are not touched here.
        /// </summary>
        internal void CopySaveData(THSaveData other)
        {
            mCurrentHero = other.mCurrentHero;
            mScreenSize = other.mScreenSize;
            mDifficulty = other.mDifficulty;
            // CopyTo writes into this save's existing arrays, which must be at least as long as
            // the other's.
            other.mEquippedItems.CopyTo(mEquippedItems, 0);
            other.mDroneEquippedItems.CopyTo(mDroneEquippedItems, 0);
            mLastSelectedItem = other.mLastSelectedItem;
            mDroneLastSelectedItem = other.mDroneLastSelectedItem;
            mSaveWorld = other.mSaveWorld;
            mSaveRoom = other.mSaveRoom;
            mSavePoint = other.mSavePoint;
            mSaveArea = other.mSaveArea;
            mSaveRoomPos = other.mSaveRoomPos;
            mDroneSaveWorld = other.mDroneSaveWorld;
            mBreachSaveRoom = other.mBreachSaveRoom;
            mBreachSavePoint = other.mBreachSavePoint;
            mBreachSaveRoomPos = other.mBreachSaveRoomPos;
            mIndraPos = other.mIndraPos;
            mIndraRoomName = other.mIndraRoomName;
            mIndraWorldName = other.mIndraWorldName;
            mGoalPos1 = other.mGoalPos1;
            mGoalPos2 = other.mGoalPos2;
            mTotalFrames = other.mTotalFrames;
            mEffectiveFrames = other.mEffectiveFrames;
            mScreenCount = other.mScreenCount;
            mNumDeaths = other.mNumDeaths;
            mRedGooDestroyed = other.mRedGooDestroyed;
            mBricksDestroyed = other.mBricksDestroyed;
            mWeedsWhacked = other.mWeedsWhacked;
            mIsSpeedRun = other.mIsSpeedRun;
            mUseRealTimers = other.mUseRealTimers;
            mLastMapSubScreen = other.mLastMapSubScreen;
            mBaseSeed = other.mBaseSeed;
            mHallucinationAmount = other.mHallucinationAmount;
            mTranslatePrimordial = other.mTranslatePrimordial;
            mTranslateVykhya = other.mTranslateVykhya;
            mHasDrone = other.mHasDrone;
            mCheatsUsed = other.mCheatsUsed;
            mNumApocalypsePoints = other.mNumApocalypsePoints;

            mItemQuickSelect = new List<string>(other.mItemQuickSelect);
            mItems = new List<THItemRecord>(other.mItems);
            mSkills = new List<string>(other.mSkills);
            mSwitches = new List<THSwitchSaveData>(other.mSwitches);
            mKeyPointsCompleted = new List<string>(other.mKeyPointsCompleted);
            mPasswords = new List<THPasswordSaveEntry>();
            for (int i = 0; i < other.mPasswords.Count; i++)
                mPasswords.Add(new THPasswordSaveEntry(other.mPasswords[i]));
            mAutoMaps = new List<THAutoMapData>();
            for (int i = 0; i < other.mAutoMaps.Count; i++)
                mAutoMaps.Add(new THAutoMapData(other.mAutoMaps[i]));
            mSpeedrunCheckpoints = new List<THSpeedrunCheckpoint>();
            for (int i = 0; i < other.mSpeedrunCheckpoints.Count; i++)
                mSpeedrunCheckpoints.Add(other.mSpeedrunCheckpoints[i]);
            mNPCsGlitched = new List<string>(other.mNPCsGlitched);
            mHacksUsed = new List<THHackEffectType>(other.mHacksUsed);
            mWorldLayerSaveData = new List<THWorldLayerSaveData>();
            for (int i = 0; i < other.mWorldLayerSaveData.Count; i++)
            {
                THWorldLayerSaveData world = new THWorldLayerSaveData(other.mWorldLayerSaveData[i]);
                mWorldLayerSaveData.Add(world);
            }
            mNPCSaveData = new List<THNPCSaveData>();
            for (int i = 0; i < other.mNPCSaveData.Count; i++)
            {
                THNPCSaveData npcData = new THNPCSaveData(other.mNPCSaveData[i]);
                mNPCSaveData.Add(npcData);
            }

            for (int i = 0; i < other.mPowerMatrixContents.Length; i++)
            {
                mPowerMatrixContents[i] = other.mPowerMatrixContents[i];
            }
        }

        internal void SetIsDemoSave(bool onoff)
        {
            mIsDemoSave = onoff;
        }

        public bool GetIsDemoSave()
        {
            return mIsDemoSave;
        }

        internal THCheatValues GetCheatValues()
        {
            return mCheatValues;
        }

        internal THCheatValues GetDefaultCheatValues()
        {
            return mDefaultCheatValues;
        }

        /// <summary>
        /// Refills health. Example: with a maximum of 400, a save trapped as the drone and playing
        /// the drone gets 200 main hit points, otherwise 400; the drone's own pool becomes 200 and
        /// nano points reach the cheat-adjusted maximum.
        /// </summary>
        internal void RestoreHitPoints()
        {
            if (mAvatarState >= THAvatarState.TRAPPED_AS_DRONE)
            {
                if (mCurrentHero == THHeroType.Drone)
                {
                    mHitPoints = GetMaxHitPoints() / 2;
                }
                else
                {
                    mHitPoints = GetMaxHitPoints();
                }
            }
            else
            {
                mHitPoints = GetMaxHitPoints();
            }
            mDroneHitPoints = GetDroneMaxHitPoints();
            mNanoPoints = GetMaxNanoPoints();
        }

        /// <summary>
        /// Builds the runtime view of freshly loaded data, once per object. Lists the serializer
        /// left null become empty ones, and it ends in RebuildInventory so derived stats are ready.
        /// </summary>
        internal void Initialize()
        {
            if (mInitialized)
                return;

            THDebug.PrintVerbose(THLogPriority.INFO, "Initializing save data.");
            mInitialized = true;
            // Only some indexes are cleared; the switch, NPC and automap dictionaries are filled
            // below by key assignment, so repeated names overwrite instead of throwing.
            mSkillSet.Clear();
            mItemDictionary.Clear();
            mItemHashSet.Clear();
            mSkillTypeCounts.Clear();
            mKeyPointsSet.Clear();
            mNPCsGlitchedSet.Clear();
            mHacksSet.Clear();
            mWorldLayerDictionary.Clear();

            if (mItems == null)
                mItems = new List<THItemRecord>();

            THItemFactory itemFactory = DalviLin.mGame.GetItemFactory();
            for (int i = 0; i < mItems.Count; i++)
            {
                THItemRecord itemRecord = mItems[i];
                // Each stored record is replaced by the item factory's record of the same name, so
                // only the name is taken from the save file.
                itemRecord = itemFactory.GetItemData(itemRecord.mName).mItemRecord;
                mItems[i] = itemRecord;
                mItemDictionary[itemRecord.mName] = itemRecord;
                mItemHashSet.Add(itemRecord.mName);
            }

            THSkillManager skillManager = DalviLin.mGame.GetSkillManager();
            if (mSkills == null)
                mSkills = new List<string>();

            skillManager.GetSkillTreeData(); // Make sure tree data is initialized
            // Counts skills per type; for example two Health skills give a Health count of 2,
            // which RebuildInventory turns into 100 extra hit points.
            foreach (string name in mSkills)
            {
                mSkillSet.Add(name);
                THSkillData skillData = skillManager.GetSkillData(name);
                if (mSkillTypeCounts.ContainsKey(skillData.mType))
                    mSkillTypeCounts[skillData.mType]++;
                else
                    mSkillTypeCounts[skillData.mType] = 1;
            }

            if (mSwitches == null)
                mSwitches = new List<THSwitchSaveData>();
            foreach (THSwitchSaveData switchData in mSwitches)
            {
                mSwitchDictionary[switchData.mName] = switchData;
            }

            if (mKeyPointsCompleted == null)
                mKeyPointsCompleted = new List<string>();
            foreach (string keyPoint in mKeyPointsCompleted)
            {
                mKeyPointsSet[keyPoint] = keyPoint;
            }

            foreach (string name in mNPCsGlitched)
            {
                mNPCsGlitchedSet[name] = name;
            }

            foreach (THHackEffectType hackType in mHacksUsed)
            {
                mHacksSet[hackType] = hackType;
            }

            foreach (THNPCSaveData npcSaveData in mNPCSaveData)
            {
                mNPCSaveDataDictionary[npcSaveData.mID] = npcSaveData;
            }

            foreach (THWorldLayerSaveData layerSaveData in mWorldLayerSaveData)
            {
                layerSaveData.Initialize();
                THWorldLayerRuntimeData runtimeLayerData = new THWorldLayerRuntimeData(layerSaveData);
                mWorldLayerDictionary[layerSaveData.mWorldLayer] = runtimeLayerData;
            }
            // Loops over the enum from Breach to just below MAX, so it depends on those members'
            // order.
            for (THWorldLayerType world = THWorldLayerType.Breach; world < THWorldLayerType.MAX; world++)
            {
                // The first time the game is played, none of these will already exist...
                if (!mWorldLayerDictionary.ContainsKey(world))
                {
                    THWorldLayerSaveData data = new THWorldLayerSaveData(world);
                    // A layer created here gets its seed from GetDateTimeRandom and is added to
                    // both the dictionary and the serialized list, so the seed is saved.
                    int seed = DalviLin.mGame.GetDateTimeRandom().Next();
                    data.mSeed = seed;
                    THWorldLayerRuntimeData runtimeData = new THWorldLayerRuntimeData(data);
                    mWorldLayerDictionary[world] = runtimeData;
                    mWorldLayerSaveData.Add(data);
                }
            }

            if (mPasswords == null)
                mPasswords = new List<THPasswordSaveEntry>();
            // Pads to five password slots; quick-select slots below are padded with empty strings,
            // not null.
            while (mPasswords.Count < MAX_PASSWORDS)
                mPasswords.Add(new THPasswordSaveEntry());

            while (mItemQuickSelect.Count < MAX_QUICK_SELECT_WEAPONS)
                mItemQuickSelect.Add("");

            if (mAutoMaps == null)
                mAutoMaps = new List<THAutoMapData>();
            // Automaps are initialized and indexed by world name; a later one with the same name
            // replaces an earlier one, and PreSave writes only the dictionary's entries.
            foreach (THAutoMapData autoMapData in mAutoMaps)
            {
                autoMapData.Initialize();
                mAutoMapDictionary[autoMapData.mWorldName] = autoMapData;
            }

            // Handle deprecated <TotalFrames> instead of <TotalEffectiveFrames>
            if (mEffectiveFrames == 0)
            {
                mEffectiveFrames = mTotalFrames;
            }

            // Handle deprecated save data with less than 5 items
            if (mEquippedItems.Length != MAX_EQUIPPED_ITEMS)
            {
                // Example: a three-entry array becomes five entries, the first three copied and
                // the last two null; a longer array is cut to five.
                string[] newEquippedItems = new string[MAX_EQUIPPED_ITEMS];
                for (int i = 0; i < MAX_EQUIPPED_ITEMS; i++)
                {
                    if (i < mEquippedItems.Length)
                        newEquippedItems[i] = mEquippedItems[i];
                }
                mEquippedItems = newEquippedItems;
            }
            if (mDroneEquippedItems.Length != MAX_EQUIPPED_ITEMS)
            {
                string[] newEquippedItems = new string[MAX_EQUIPPED_ITEMS];
                for (int i = 0; i < MAX_EQUIPPED_ITEMS; i++)
                {
                    if (i < mDroneEquippedItems.Length)
                        newEquippedItems[i] = mDroneEquippedItems[i];
                }
                mDroneEquippedItems = newEquippedItems;
            }

            RebuildInventory(); // Catch equippable items
        }

        /// <summary>
        /// After Initialize, indexes 0 to 4 are present.
        /// </summary>
        internal THPasswordSaveEntry GetPassword(int index)
        {
            return mPasswords[index];
        }

        /// <summary>
        /// Returns null for an index past the end; the name overload returns -1 when no slot holds
        /// the name.
        /// </summary>
        public string GetItemQuickSelect(int index)
        {
            if (index < mItemQuickSelect.Count)
                return mItemQuickSelect[index];

            return null;
        }

        public int GetItemQuickSelect(string name)
        {
            for (int i = 0; i < mItemQuickSelect.Count; i++)
            {
                if (mItemQuickSelect[i] == name)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns the first slot holding null or an empty string, or -1 when all are filled.
        /// </summary>
        public int GetNextAvailableQuickSelect()
        {
            for (int i = 0; i < mItemQuickSelect.Count; i++)
            {
                if (string.IsNullOrEmpty(mItemQuickSelect[i]))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Puts value at index and, if value already sat in another slot, moves the item from index
        /// into that slot, so the two swap. Example: slots A, B, C with SetItemQuickSelect(0, "C")
        /// become C, B, A; if value appears more than once, its last slot is used.
        /// </summary>
        internal void SetItemQuickSelect(int index, string value)
        {
            int currSpot = -1;
            for (int i = 0; i < mItemQuickSelect.Count; i++)
            {
                if (mItemQuickSelect[i] == value)
                    currSpot = i;
            }
            if (currSpot != -1)
                mItemQuickSelect[currSpot] = mItemQuickSelect[index];
            mItemQuickSelect[index] = value;
        }

        /// <summary>
        /// Sets both goal markers from completed key points; each chain checks its latest entry
        /// first, the first completed one wins, and Vector2.Zero is written where a chain ends or
        /// nothing matches. Example: with DLG_OracleTerminal2 and DLG_OracleTerminal1 done,
        /// mGoalPos2 becomes (16624, 4024).
        /// </summary>
        internal void UpdateGoals()
        {
            if (IsCompleted("DLG_OracleTerminal4"))
                mGoalPos2 = new Vector2(19007, 4464);
            else if (IsCompleted("DLG_LostMeridian"))
                mGoalPos2 = Vector2.Zero;
            else if (IsCompleted("DLG_OracleTerminal3"))
                mGoalPos2 = new Vector2(17278, 3983);
            else if (IsCompleted("DLG_OracleTerminal2"))
                mGoalPos2 = new Vector2(16624, 4024);
            else if (IsCompleted("DLG_OracleTerminal1"))
                mGoalPos2 = new Vector2(14320, 5912);
            else
                mGoalPos2 = Vector2.Zero;

            if (IsCompleted("DLG_MeridianBasement1"))
                mGoalPos1 = Vector2.Zero;
            else if (IsCompleted("DLG_RussianBaseAnsible"))
                mGoalPos1 = new Vector2(19008, 5016);
            else if (IsCompleted("DLG_CliffTownAnsible"))
                mGoalPos1 = new Vector2(10760, 5456);
            else if (IsCompleted("DLG_TelescopeAnsible"))
                mGoalPos1 = new Vector2(6072, 3826);
            else if (IsCompleted("DLG_JonestownAnsible"))
                mGoalPos1 = new Vector2(10216, 756);
            else
                mGoalPos1 = Vector2.Zero;
        }

        /// <summary>
        /// Recomputes derived state in fixed stages: reset, avatar state, item pass, power
        /// matrices, skill types, node totals, jump physics. Counters are reset first, so calling
        /// it after each AcquireItem or AcquireSkill does not accumulate them.
        /// </summary>
        internal void RebuildInventory()
        {
            THDebug.Print(THLogPriority.DEBUG, "Rebuilding inventory.");
            mMaxHitPoints = STARTING_MAX_HIT_POINTS;
            mMaxStaminaPoints = STARTING_MAX_STAMINA_POINTS;
            // The nano maximum starts at 0 and is set to 300 by ArmMushhus or ArmGudAnna, not
            // added, so both together still give 300 before NanoPoints skills add 50 each.
            mMaxNanoPoints = 0;
            mNumPowerNodes = 0;
            mNumPowerNodeFragments = 0;
            mEffectivePowerNodes = 0;
            mEffectiveMeleePower = 0;
            mEffectiveMeleeSpeed = 0;
            mEffectiveRangedPower = 0;
            mEffectiveRangedSpeed = 0;
            mDroneEffectiveMeleePower = 0;
            mDroneEffectiveMeleeSpeed = 0;
            mNumSizeNodes = 0;
            mNumRangeNodes = 0;
            mNumHealthNodes = 0;
            mNumHealthNodeFragments = 0;
            mNumPowerMatrices = 0;
            mEffectiveHealthNodes = 0;
            mNumStaminaNodes = 0;
            mEffectiveStaminaNodes = 0;
            // Hacking level restarts at 1 and range at 0 on every rebuild before the HackingLevel
            // and HackingRange skills add to them.
            mHackingLevel = 1;
            mHackingSpeed = 0;
            mHackingRange = 0;
            mTurboZipChargeTime = 1;
            mNanoCloudSpeed = 0;
            mDamageResistance = 1f;
            mItemCount = 0;
            mArmCount = 0;
            mSkillCount = 0;
            mWeaponCount = 0;
            mHealthCount = 0;
            mNoteCount = 0;
            mApocalypseNodeCount = 0;
            // Only these ability flags are cleared; flags such as mAmashilama or mHacking, set by
            // the cases below, are not reset here.
            mEnhancedLaunch = false;
            mCompass = false;
            mLedgeHang = false;
            mClimbWalls = false;
            mEnterBreach = false;
            mCrawlMultiplier = 1f;
            mBackStabMultiplier = 1f;
            mAvatarState = THAvatarState.NORMAL;

            mIndraEquippableItemData.Clear();
            mDroneEquippableItemData.Clear();
            mIndraUsableItemData.Clear();
            mDroneUsableItemData.Clear();
            mUpgradeData.Clear();
            mLoreData.Clear();

            // Decided before the item pass because the ArmUman case reads it to choose between
            // ExitDrone and ExitDroneGateBroken; ArmAnuman may later raise it to NANO.
            if (IsCompleted("GateBreaker"))
                mAvatarState = THAvatarState.TRAPPED_AS_DRONE;

            UpdateGoals();

            THItemFactory itemFactory = DalviLin.mGame.GetItemFactory();

            // Set once ArmAnuman is seen, so a later ArmUman adds neither itself nor an exit item;
            // with the removals in the ArmAnuman case, ArmUman is not left in the Indra equippable
            // list whichever order the two come in.
            bool foundUman = false;
            // TetheredCharge is given to the drone on every rebuild, first in its list;
            // TetheredCharge2 later replaces it.
            THItemData tetheredCharge = itemFactory.GetItemData("TetheredCharge");
            mDroneEquippableItemData.Add(tetheredCharge);
            // Power matrices are collected here and appended to both heroes' usable lists after
            // the loop, so they come after every other usable item.
            List<THItemData> powerMatrixItemData = new List<THItemData>();

            foreach (THItemRecord itemRecord in mItems)
            {
                THItemData itemData = itemFactory.GetItemData(itemRecord.mName);
                // Names the factory does not know are skipped entirely, counts included.
                if (itemData == null)
                {
                    continue;
                }
                bool addToEquippableItems = true;
                switch (itemData.mItemRecord.mType)
                {
                    case THItemType.TOOL:
                        if (itemRecord.mName == "ArmUman")
                        {
                            // Either ArmUman or ArmAnuman enables the drone and Breach access.
                            mHasDrone = true;
                            mEnterBreach = true;
                            if (foundUman)
                                addToEquippableItems = false;
                            else
                            {
                                THItemData exitDroneItemData;
                                if (mAvatarState == THAvatarState.NORMAL)
                                {
                                    exitDroneItemData = itemFactory.GetItemData("ExitDrone");
                                }
                                else
                                {
                                    exitDroneItemData = itemFactory.GetItemData("ExitDroneGateBroken");
                                    // Equipped ExitDrone entries are renamed to the gate-broken
                                    // variant so the drone's slots match the item now offered.
                                    for (int equipment = 0; equipment < mDroneEquippedItems.Length; equipment++)
                                    {
                                        if (mDroneEquippedItems[equipment] == "ExitDrone")
                                            mDroneEquippedItems[equipment] = "ExitDroneGateBroken";
                                    }
                                }
                                mDroneEquippableItemData.Add(exitDroneItemData);
                            }
                        }
                        else if (itemRecord.mName == "ArmAnuman")
                        {
                            mHasDrone = true;
                            mEnterBreach = true;
                            foundUman = true;
                            mAvatarState = THAvatarState.NANO;

                            THItemData exitDroneNanoItemData = itemFactory.GetItemData("ExitDroneNano");
                            // ArmAnuman supersedes ArmUman: the old arm and the exit item already
                            // added are removed, equipped slots are renamed, and ExitDroneNano is
                            // offered instead; only the first match in each list is removed.
                            for (int idx = 0; idx < mIndraEquippableItemData.Count; idx++)
                            {
                                if (mIndraEquippableItemData[idx].mItemRecord.mName == "ArmUman")
                                {
                                    mIndraEquippableItemData.RemoveAt(idx);
                                    break;
                                }
                            }
                            for (int idx = 0; idx < mDroneEquippableItemData.Count; idx++)
                            {
                                if (mDroneEquippableItemData[idx].mItemRecord.mName == "ExitDrone" || mDroneEquippableItemData[idx].mItemRecord.mName == "ExitDroneGateBroken")
                                {
                                    mDroneEquippableItemData.RemoveAt(idx);
                                    break;
                                }
                            }
                            for (int i = 0; i < mEquippedItems.Length; i++)
                            {
                                if (mEquippedItems[i] == "ArmUman")
                                {
                                    mEquippedItems[i] = "ArmAnuman";
                                }
                            }
                            for (int i = 0; i < mDroneEquippedItems.Length; i++)
                            {
                                if (mDroneEquippedItems[i] == "ExitDrone" || mDroneEquippedItems[i] == "ExitDroneGateBroken")
                                {
                                    mDroneEquippedItems[i] = "ExitDroneNano";
                                }
                            }
                            mDroneEquippableItemData.Add(exitDroneNanoItemData);
                        } 
                        else if (itemRecord.mName == "ArmTilhar")
                        {
                            // ArmTilhar and ArmMushhus also give the drone a Drone-suffixed item,
                            // and ArmMushhus enables hacking and sets the nano maximum to 300.
                            THItemData tilharItemData = itemFactory.GetItemData("ArmTilharDrone");
                            mDroneEquippableItemData.Add(tilharItemData);
                        }
                        else if (itemRecord.mName == "ArmMushhus")
                        {
                            mMaxNanoPoints = STARTING_MAX_NANO_POINTS;
                            mHacking = true;
                            THItemData mushhusItemData = itemFactory.GetItemData("ArmMushhusDrone");
                            mDroneEquippableItemData.Add(mushhusItemData);
                        }
                        else if (itemRecord.mName == "BronzeAxe")
                        {
                            // BronzeAxe, TetheredCharge2 and UlGishru replace Iceaxe,
                            // TetheredCharge and Gishru: the older item leaves the equippable list
                            // and is renamed in equipped slots. Removal only finds the older item
                            // if it was added earlier, which for Iceaxe and Gishru depends on
                            // their place in mItems.
                            for (int idx = 0; idx < mIndraEquippableItemData.Count; idx++)
                            {
                                if (mIndraEquippableItemData[idx].mItemRecord.mName == "Iceaxe")
                                {
                                    mIndraEquippableItemData.RemoveAt(idx);
                                    break;
                                }
                            }
                            for (int i = 0; i < mEquippedItems.Length; i++)
                            {
                                if (mEquippedItems[i] == "Iceaxe")
                                {
                                    mEquippedItems[i] = "BronzeAxe";
                                }
                            }
                        }
                        else if (itemRecord.mName == "TetheredCharge2")
                        {
                            for (int idx = 0; idx < mDroneEquippableItemData.Count; idx++)
                            {
                                if (mDroneEquippableItemData[idx].mItemRecord.mName == "TetheredCharge")
                                {
                                    mDroneEquippableItemData.RemoveAt(idx);
                                    break;
                                }
                            }
                            for (int i = 0; i < mEquippedItems.Length; i++)
                            {
                                if (mDroneEquippedItems[i] == "TetheredCharge")
                                {
                                    mDroneEquippedItems[i] = "TetheredCharge2";
                                }
                            }
                        }
                        else if (itemRecord.mName == "UlGishru")
                        {
                            for (int idx = 0; idx < mIndraEquippableItemData.Count; idx++)
                            {
                                if (mIndraEquippableItemData[idx].mItemRecord.mName == "Gishru")
                                {
                                    mIndraEquippableItemData.RemoveAt(idx);
                                    break;
                                }
                            }
                            for (int i = 0; i < mEquippedItems.Length; i++)
                            {
                                if (mEquippedItems[i] == "Gishru")
                                {
                                    mEquippedItems[i] = "UlGishru";
                                }
                            }
                        }
                        // Tools go to the hero or heroes named by mUsableBy; any other value adds
                        // the tool to no list.
                        if (addToEquippableItems)
                        {
                            switch (itemData.mItemRecord.mUsableBy)
                            {
                                case THHeroType.Indra:
                                    mIndraEquippableItemData.Add(itemData);
                                    break;
                                case THHeroType.Drone:
                                    mDroneEquippableItemData.Add(itemData);
                                    break;
                                case THHeroType.ALL:
                                    mIndraEquippableItemData.Add(itemData);
                                    mDroneEquippableItemData.Add(itemData);
                                    break;
                            }
                        }
                        break;

                    case THItemType.USABLE:
                        if (itemRecord.mName == "ArmGudAnna")
                        {
                            mMaxNanoPoints = STARTING_MAX_NANO_POINTS;
                        }
                        else if (itemRecord.mName == "BreachAttractor")
                        {
                            THItemData dbreachAttractor = itemFactory.GetItemData("BreachAttractorDrone");
                            mDroneUsableItemData.Add(dbreachAttractor);
                        }
                        // Power matrices are set aside whatever their mUsableBy; other usables go
                        // to the hero lists here, so BreachAttractor is listed alongside its drone
                        // variant.
                        if (itemRecord.mName.StartsWith("PowerMatrix"))
                        {
                            mNumPowerMatrices++;
                            THItemData exitDroneItemData = itemFactory.GetItemData(itemRecord.mName);
                            powerMatrixItemData.Add(exitDroneItemData);
                        }
                        else
                        {
                            switch(itemData.mItemRecord.mUsableBy)
                            {
                                case THHeroType.Indra:
                                    mIndraUsableItemData.Add(itemData);
                                    break;
                                case THHeroType.Drone:
                                    mDroneUsableItemData.Add(itemData);
                                    break;
                                case THHeroType.ALL:
                                    mIndraUsableItemData.Add(itemData);
                                    mDroneUsableItemData.Add(itemData);
                                    break;
                            }
                        }
                        break;

                    case THItemType.LORE:
                        mLoreData.Add(itemData);
                        break;

                    // Node items only raise counts; their effect on hit points and power is
                    // applied after the loop.
                    case THItemType.HEALTH_NODE:
                        mNumHealthNodes++;
                        break;

                    case THItemType.HEALTH_NODE_FRAGMENT:
                        mNumHealthNodeFragments++;
                        break;

                    case THItemType.POWER_NODE:
                        mNumPowerNodes++;
                        break;

                    case THItemType.POWER_NODE_FRAGMENT:
                        mNumPowerNodeFragments++;
                        break;

                    case THItemType.SIZE_NODE:
                        mNumSizeNodes++;
                        break;

                    case THItemType.RANGE_NODE:
                        mNumRangeNodes++;
                        break;

                    case THItemType.PERMANENT_UPGRADE:
                        if (itemRecord.mName == "ArmAmashilama")
                        {
                            mAmashilama = true;
                            mTranslatePrimordial = true;
                        }
                        else if (itemRecord.mName == "ArmBarash")
                        {
                            mDroneFlight = true;
                        }
                        else if (itemRecord.mName == "ArmDun")
                        {
                            mFastTravel = true;
                        }
                        else if (itemRecord.mName == "ArmImdugBir")
                        {
                            mTurboZip = true;
                        }
                        else if (itemRecord.mName == "ArmLiru")
                        {
                            mLiru = true;
                        }
                        else if (itemRecord.mName == "ArmNinhursag")
                        {
                            mClimbWalls = true;
                        }
                        else if (itemRecord.mName == "ArmRah")
                        {
                            mMeleeCharge = true;
                        }
                        else if (itemRecord.mName == "ArmSheshkala")
                        {
                            mLedgeHang = true;
                        }
                        else if (itemRecord.mName == "ArmUsanRah")
                        {
                            mDroneMeleeCharge = true;
                        }
                        else if (itemRecord.mName == "ArmZaltu")
                        {
                            mZaltu = true;
                        }
                        else if (itemRecord.mName == "CarnelianRing")
                        {
                            mMeleeChargeProjectile = true;
                        }
                        else if (itemRecord.mName == "Compass")
                        {
                            mCompass = true;
                        }
                        else if (itemRecord.mName == "CompassGem")
                        {
                            mCompassGem = true;
                        }
                        else if (itemRecord.mName == "EyeRing")
                        {
                            mNightVision = true;
                        }
                        else if (itemRecord.mName == "Halusan")
                        {
                            mDroneChargeProjectile = true;
                        }
                        else if (itemRecord.mName == "Nanolattice1")
                        {
                            // Multiplicative: 1 × 0.85 × 0.85 × 0.85 ≈ 0.614 with all three;
                            // SubtractHitPoints scales damage by the result.
                            mDamageResistance = mDamageResistance * NANOLATTICE1_DAMAGE_RESISTANCE;
                        }
                        else if (itemRecord.mName == "Nanolattice2")
                        {
                            mDamageResistance = mDamageResistance * NANOLATTICE2_DAMAGE_RESISTANCE;
                        }
                        else if (itemRecord.mName == "Nanolattice3")
                        {
                            mDamageResistance = mDamageResistance * NANOLATTICE3_DAMAGE_RESISTANCE;
                        }
                        else if (itemRecord.mName == "RoyalBracelet")
                        {
                            mGroundPound = true;
                        }
                        else if (itemRecord.mName == "RoyalRing")
                        {
                            mFullHealthProjectile = true;
                        }
                        // Every permanent upgrade, named above or not, is listed for GetUpgrades.
                        mUpgradeData.Add(itemData);
                        break;
                }

                // Completion counts skip items flagged mExcludedFromCount; a name starting with
                // Arm counts as an arm, and nodes and fragments both count toward health.
                // AcquireItem compares these totals with the factory's for trophies.
                if (!itemData.mItemRecord.mExcludedFromCount)
                {
                    mItemCount++;
                    if (itemData.mItemRecord.mName.StartsWith("Arm"))
                        mArmCount++;
                    switch (itemData.mItemRecord.mType)
                    {
                        case THItemType.APOCALYPSE_NODE:
                            mApocalypseNodeCount++;
                            break;
                        case THItemType.HEALTH_NODE:
                        case THItemType.HEALTH_NODE_FRAGMENT:
                            mHealthCount++;
                            break;
                        case THItemType.LORE:
                            mNoteCount++;
                            break;
                    }
                    if (itemData.mItemRecord.mTrophyStat == THTrophyStat.WEAPONCOUNT)
                        mWeaponCount++;
                }
            }

            foreach (THItemData itemData in powerMatrixItemData)
            {
                mIndraUsableItemData.Add(itemData);
                mDroneUsableItemData.Add(itemData);
            }


            // mSkillCount was zeroed above, so this sets it to the number of acquired skills.
            mSkillCount += mSkills.Count;
            // Each skill type adds its count to one stat. Examples: 2 Health skills add 100 hit
            // points, 3 TurboZipChargeTime skills take the charge time from 1 to about 0.01, and 2
            // CrawlSpeed skills make the crawl multiplier 2; unlisted types change nothing.
            foreach (KeyValuePair<string, int> pair in mSkillTypeCounts)
            {
                int value = pair.Value;
                string key = pair.Key;
                if (key == "DroneMeleeDamage")
                {
                    mDroneEffectiveMeleePower += value;
                }
                else if (key == "DroneMeleeSpeed")
                {
                    mDroneEffectiveMeleeSpeed += value;
                }
                else if (key == "HackingLevel")
                {
                    mHackingLevel += value;
                }
                else if (key == "HackingSpeed")
                {
                    mHackingSpeed += value;
                }
                else if (key == "HackingRange")
                {
                    mHackingRange += value;
                }
                else if (key == "Health")
                {
                    mMaxHitPoints += value * HIT_POINTS_PER_HEALTH_NODE;
                }
                else if (key == "MeleeDamage")
                {
                    mEffectiveMeleePower += value;
                }
                else if (key == "MeleeSpeed")
                {
                    mEffectiveMeleeSpeed += value;
                }
                else if (key == "NanoCloudSpeed")
                {
                    mNanoCloudSpeed += value;
                }
                else if (key == "NanoPoints")
                {
                    mMaxNanoPoints += value * NANO_POINTS_PER_NANO_NODE;
                }
                else if (key == "RangedDamage")
                {
                    mEffectiveRangedPower += value;
                }
                else if (key == "RangedSpeed")
                {
                    mEffectiveRangedSpeed += value;
                }
                else if (key == "Stamina")
                {
                    mMaxStaminaPoints += value * STAMINA_POINTS_PER_STAMINA_NODE;
                }
                else if (key == "TurboZipChargeTime")
                {
                    mTurboZipChargeTime -= value * 0.33f;
                }
                else if (key == "CrawlSpeed")
                {
                    mCrawlMultiplier += value * 0.5f;
                }
                else if (key == "BackStab")
                {
                    // Like the crawl multiplier, this starts at 1 each rebuild and each level adds
                    // half.
                    mBackStabMultiplier += value * 0.5f;
                }
            }

            // Fragments count only in whole nodes. Example: 3 nodes and 7 fragments give 3 + 7/5 =
            // 4 effective nodes, adding 200 to the 300 base; 13 power fragments give 2 power
            // nodes, added to both melee and ranged power.
            mEffectiveHealthNodes += mNumHealthNodes + (mNumHealthNodeFragments / FRAGMENTS_PER_HEALTH_NODE);
            mMaxHitPoints += mEffectiveHealthNodes * HIT_POINTS_PER_HEALTH_NODE;

            mEffectivePowerNodes += mNumPowerNodes + (mNumPowerNodeFragments / FRAGMENTS_PER_POWER_NODE);
            mEffectiveRangedPower += mEffectivePowerNodes;
            mEffectiveMeleePower += mEffectivePowerNodes;

            mEffectiveStaminaNodes += mNumStaminaNodes;
            mMaxStaminaPoints += mEffectiveStaminaNodes * STAMINA_POINTS_PER_STAMINA_NODE;

            // Each preset satisfies gravity = velocity² / (2 × height): for the default, 3.333² /
            // 80 ≈ 0.1389, and for NANO, 4.5² / 144 = 0.140625. Velocities are negative, and the
            // getters multiply them and the gravities by cheat factors.
            if (mAvatarState == THAvatarState.NANO)
            {
                mIndraJumpHeight = 72f;
                mIndraJumpVelocity = -4.5f;
                mIndraGravity = 0.140625f;
                mIndraJumpReleaseGravity = 0.625f;
            }
            else if (mAmashilama)
            {
                mIndraJumpHeight = 56f;
                mIndraJumpVelocity = -4f;
                mIndraGravity = 0.14285715f;
                mIndraJumpReleaseGravity = 0.625f;
            }
            else
            {
                mIndraJumpHeight = 40f;
                mIndraJumpVelocity = -3.3333333f;
                mIndraGravity = 0.1388889f;
                mIndraJumpReleaseGravity = 0.625f;
            }
            mDroneJumpVelocity = -4f;
            mDroneGravity = 0.14285715f;
            mDroneJumpReleaseGravity = 0.625f;

            // With Liru, underwater heights become 104, launch speed grows by one and gravity
            // follows the same formula. Example: default Indra gets velocity -4.333 and gravity
            // 18.78 / 208 ≈ 0.0903. Without Liru underwater values copy the surface ones, with the
            // drone's height at 56.
            if (mLiru)
            {
                mIndraUnderwaterJumpHeight = 104f;
                mIndraUnderwaterJumpVelocity = mIndraJumpVelocity - 1f;
                mIndraUnderwaterGravity = mIndraUnderwaterJumpVelocity * mIndraUnderwaterJumpVelocity / (2f * mIndraUnderwaterJumpHeight);
                mIndraUnderwaterJumpReleaseGravity = 0.75f;
                mDroneUnderwaterJumpHeight = 104f;
                mDroneUnderwaterJumpVelocity = mDroneJumpVelocity - 1f;
                mDroneUnderwaterGravity = mDroneUnderwaterJumpVelocity * mDroneUnderwaterJumpVelocity / (2f * mDroneUnderwaterJumpHeight);
                mDroneUnderwaterJumpReleaseGravity = 0.75f;
            }
            else
            {
                mIndraUnderwaterJumpHeight = mIndraJumpHeight;
                mIndraUnderwaterJumpVelocity = mIndraJumpVelocity;
                mIndraUnderwaterGravity = mIndraGravity;
                mIndraUnderwaterJumpReleaseGravity = mIndraJumpReleaseGravity;
                mDroneUnderwaterJumpHeight = 56f;
                mDroneUnderwaterJumpVelocity = mDroneJumpVelocity;
                mDroneUnderwaterGravity = mDroneGravity;
                mDroneUnderwaterJumpReleaseGravity = mDroneJumpReleaseGravity;
            }
        }

        /// <summary>
        /// Must run before writing the save: switch and automap changes live only in their
        /// dictionaries, so both lists are rebuilt from them in dictionary order, and each automap
        /// runs its own PreSave.
        /// </summary>
        internal void PreSave()
        {
            mSwitches.Clear();
            foreach (KeyValuePair<string, THSwitchSaveData> switchData in mSwitchDictionary)
            {
                mSwitches.Add(switchData.Value);
            }
            mAutoMaps.Clear();
            foreach (KeyValuePair<string, THAutoMapData> autoMapData in mAutoMapDictionary)
            {
                THAutoMapData data = autoMapData.Value;
                data.PreSave();
                mAutoMaps.Add(data);
            }
        }

        public void SetCurrentHero(THHeroType heroType)
        {
            mCurrentHero = heroType;
        }

        public THHeroType GetCurrentHero()
        {
            return mCurrentHero;
        }

        internal void SetGoalPos(Vector2 goalPos)
        {
            mGoalPos1 = goalPos;
        }

        /// <summary>
        /// Parses the current hero's save world name into THWorldLayerType, ignoring case; a name
        /// that is not a member throws.
        /// </summary>
        internal THWorldLayerType GetSaveWorldType()
        {
            return (THWorldLayerType)Enum.Parse(typeof(THWorldLayerType), GetSaveWorld(), true);
        }

        /// <summary>
        /// Indra uses mSaveWorld; any other hero value uses mDroneSaveWorld.
        /// </summary>
        internal string GetSaveWorld()
        {
            if (mCurrentHero == THHeroType.Indra)
                return mSaveWorld;
            else
                return mDroneSaveWorld;
        }

        internal string GetSaveRoom(THWorldLayerType worldLayer)
        {
            if (worldLayer == THWorldLayerType.Breach)
                return mBreachSaveRoom;
            else
                return mSaveRoom;
        }

        internal string GetSavePoint(THWorldLayerType worldLayer)
        {
            if (worldLayer == THWorldLayerType.Breach)
                return mBreachSavePoint;
            else
                return mSavePoint;
        }

        internal Vector2 GetSaveRoomPos(THWorldLayerType worldLayer)
        {
            if (worldLayer == THWorldLayerType.Breach)
                return mBreachSaveRoomPos;
            else
                return mSaveRoomPos;
        }

        public void SetIndraPos(Vector2 position, string room, string world)
        {
            mIndraPos = position;
            mIndraRoomName = room;
            mIndraWorldName = world;
        }

        public void GetIndraPos(out Vector2 pos, out string room, out string world)
        {
            pos = mIndraPos;
            room = mIndraRoomName;
            world = mIndraWorldName;
        }

        public bool ContainsAutoMap(string name)
        {
            return mAutoMapDictionary.ContainsKey(name);
        }

        internal void AddAutoMap(THAutoMapData mapData)
        {
            mAutoMapDictionary[mapData.mWorldName] = mapData;
        }

        /// <summary>
        /// An unknown name leaves the current automap unchanged; VisitPosition and
        /// UpdateAutoMapRoom act on the current automap, so one must have been set.
        /// </summary>
        internal void SetCurrentAutomap(string name)
        {
            if (mAutoMapDictionary.ContainsKey(name))
            {
                mCurrentAutoMapName = name;
                mCurrentAutoMap = mAutoMapDictionary[name];
            }
        }

        internal void VisitPosition(Vector2 position)
        {
            mCurrentAutoMap.VisitPosition(position);
        }

        internal void UpdateAutoMapRoom(THRoom room, Rectangle roomBounds)
        {
            mCurrentAutoMap.AutoMapRoom(room, roomBounds, true);
        }

        public THAutoMapData GetCurrentAutoMap()
        {
            return mCurrentAutoMap;
        }

        public string GetCurrentAutoMapName()
        {
            return mCurrentAutoMapName;
        }

        public THAutoMapData GetAutoMap(string name)
        {
            if (mAutoMapDictionary.ContainsKey(name))
                return mAutoMapDictionary[name];

            return null;
        }

        /// <summary>
        /// Returns null when the layer has no runtime entry.
        /// </summary>
        public THWorldLayerSaveData GetWorldLayerSaveData(THWorldLayerType layerType)
        {
            if (mWorldLayerDictionary.ContainsKey(layerType))
                return mWorldLayerDictionary[layerType].mLayerSaveData;
            return null;
        }

        /// <summary>
        /// Zeroes screen totals and clears the item names of every area in every layer, Inside
        /// included.
        /// </summary>
        internal void ClearTotalItemAndScreenCounts()
        {
            mTotalScreenCount = 0;

            if (mWorldLayerSaveData != null && mWorldLayerSaveData.Count > 0)
            {
                foreach (THWorldLayerSaveData worldData in mWorldLayerSaveData)
                {
                    foreach (THAreaSaveData areaData in worldData.mAreas)
                    {
                        areaData.mTotalScreenCount = 0;
                        areaData.mItems.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Sums the area screen totals of every layer except Inside. Example: areas of 400 and 300
        /// give 700; a sum of 0 is replaced by 1215, which is stored and returned.
        /// </summary>
        internal float ComputeTotalScreenCount()
        {
            mTotalScreenCount = 0;
            if (mWorldLayerSaveData != null && mWorldLayerSaveData.Count > 0)
            {
                foreach (THWorldLayerSaveData worldData in mWorldLayerSaveData)
                {
                    if (worldData.mWorldLayer == THWorldLayerType.Inside)
                        continue;

                    foreach (THAreaSaveData areaData in worldData.mAreas)
                    {
                        mTotalScreenCount += areaData.mTotalScreenCount;
                    }
                }
            }
            if (mTotalScreenCount == 0)
                mTotalScreenCount = TOTAL_SCREEN_COUNT;
            return mTotalScreenCount;
        }

        /// <summary>
        /// Consumables are never recorded and a name already held is ignored, so mItems,
        /// mItemDictionary and mItemHashSet keep one entry per name.
        /// </summary>
        internal void AddItemToDictionary(THItemRecord item)
        {
            if (!item.mConsumable && !mItemDictionary.ContainsKey(item.mName))
            {
                mItemDictionary[item.mName] = item;
                mItems.Add(item);
                mItemHashSet.Add(item.mName);
            }
        }

        /// <summary>
        /// Records the item, rebuilds derived state and refreshes the HUD, then applies one-off
        /// effects: a health node or fragment refills health, three named arms fill nano points,
        /// and an apocalypse node adds its value. The refills come after RebuildInventory so they
        /// use the raised maxima.
        /// </summary>
        internal void AcquireItem(THItemData itemData)
        {
            THItemRecord item = itemData.mItemRecord;

            THDebug.Print(THLogPriority.DEBUG, "THSaveData.AcquireItem " + item.mName);
            AddItemToDictionary(item);

            RebuildInventory();

            DalviLin.GetGameplay().GetHUD().UpdateSelectedItems();

            if (item.mType == THItemType.HEALTH_NODE || item.mType == THItemType.HEALTH_NODE_FRAGMENT)
            {
                // When you acquire a health node, refill your hit points
                RestoreHitPoints();
            }
            if (item.mName == "ArmGudAnna" || item.mName == "ArmMushhus" || item.mName == "ArmTilhar")
            {
                mNanoPoints = mMaxNanoPoints;
            }

            if (item.mType == THItemType.APOCALYPSE_NODE)
            {
                // The value is truncated first: an mValue of 2.7 adds 2.
                mNumApocalypsePoints = mNumApocalypsePoints + (int)itemData.mValue;
            }

            // Check to see if we unlock certain trophies
            THItemFactory itemFactory = DalviLin.mGame.GetItemFactory();
            // Each trophy unlocks once its count from RebuildInventory reaches the factory's total
            // and it is not yet unlocked; Skills100 follows the apocalypse node count.
            if (mItemCount >= itemFactory.GetNonConsumableItemCount() && !(DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Items100)))
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Items100);
            if (mArmCount >= itemFactory.GetArmCount() && !(DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Arms100)))
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Arms100);
            if (mWeaponCount >= itemFactory.GetWeaponCount() && !(DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Weapons100)))
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Weapons100);
            if (mHealthCount >= itemFactory.GetHealthCount() && !(DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Health100)))
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Health100);
            if (mApocalypseNodeCount >= itemFactory.GetApocalypseNodeCount() && !(DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Skills100)))
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Skills100);
            if (mNoteCount >= itemFactory.GetNoteCount() && !(DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Notes100)))
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Notes100);
        }

        /// <summary>
        /// Adds a skill name once, keeping mSkills, mSkillSet and mSkillTypeCounts in step; a
        /// duplicate returns false and AcquireSkill then does nothing.
        /// </summary>
        private bool AddSkill(THSkillData skill)
        {
            // No duplicates
            if (mSkillSet.Contains(skill.mName))
                return false;

            mSkills.Add(skill.mName);
            mSkillSet.Add(skill.mName);
            if (mSkillTypeCounts.ContainsKey(skill.mType))
                mSkillTypeCounts[skill.mType]++;
            else
                mSkillTypeCounts[skill.mType] = 1;

            return true;
        }

        /// <summary>
        /// A Health skill also adds to current health after RebuildInventory raised the maximum.
        /// Example: a trapped save playing the drone gains 25, capped at half the maximum;
        /// otherwise it gains 50, capped at the maximum.
        /// </summary>
        internal void AcquireSkill(THSkillData skill)
        {
            if (!AddSkill(skill))
                return;

            RebuildInventory();

            if (skill.mType == "Health")
            {
                if (mAvatarState >= THAvatarState.TRAPPED_AS_DRONE)
                {
                    if (mCurrentHero == THHeroType.Drone)
                    {
                        mHitPoints += HIT_POINTS_PER_HEALTH_NODE / 2;
                        mHitPoints = Math.Min(mHitPoints, GetMaxHitPoints() / 2);
                    }
                    else
                    {
                        mHitPoints += HIT_POINTS_PER_HEALTH_NODE;
                        mHitPoints = Math.Min(mHitPoints, GetMaxHitPoints());
                    }
                }
                else
                {
                    mHitPoints += HIT_POINTS_PER_HEALTH_NODE;
                    mHitPoints = Math.Min(mHitPoints, GetMaxHitPoints());
                }
            }
        }

        /// <summary>
        /// Only the dictionary is updated; PreSave copies it into mSwitches.
        /// </summary>
        internal void SaveSwitchData(THSwitchSaveData item)
        {
            mSwitchDictionary[item.mName] = item;
        }

        internal THSwitchSaveData GetSwitchData(string name)
        {
            if (mSwitchDictionary.ContainsKey(name))
                return mSwitchDictionary[name];
            else
                return null;
        }

        internal static int GetFragmentsPerHealthNode()
        {
            return FRAGMENTS_PER_HEALTH_NODE;
        }

        internal float GetNumApocalypsePoints()
        {
            return mNumApocalypsePoints;
        }

        internal int GetEffectiveHealthNodes()
        {
            return mEffectiveHealthNodes;
        }

        internal int GetNumHealthNodeFragments()
        {
            return mNumHealthNodeFragments;
        }

        /// <summary>
        /// Leftover fragments toward the next node: 7 fragments at 5 per node gives 2.
        /// </summary>
        internal int GetEffectiveHealthFragments()
        {
            return mNumHealthNodeFragments % FRAGMENTS_PER_HEALTH_NODE;
        }

        internal List<THItemData> GetEquippableItems(THHeroType heroType)
        {
            if (heroType == THHeroType.Indra)
                return mIndraEquippableItemData;
            else
                return mDroneEquippableItemData;
        }

        internal string[] GetEquippedItems(THHeroType heroType)
        {
            if (heroType == THHeroType.Indra)
                return mEquippedItems;
            else
                return mDroneEquippedItems;
        }

        internal List<THItemData> GetUsableItems(THHeroType heroType)
        {
            if (heroType == THHeroType.Indra)
                return mIndraUsableItemData;
            else
                return mDroneUsableItemData;
        }

        internal string GetLastSelectedItem(THHeroType heroType)
        {
            if (heroType == THHeroType.Indra)
                return mLastSelectedItem;
            else
                return mDroneLastSelectedItem;
        }

        /// <summary>
        /// Power matrices, flashlights and ArmKi items are shared, so selecting one sets both
        /// heroes' last selection; other names set only the given hero's.
        /// </summary>
        internal void SetLastSelectedItem(THHeroType heroType, string name)
        {
            if (name.StartsWith("PowerMatrix") || name.StartsWith("Flashlight") || name.StartsWith("ArmKi"))
            {
                mLastSelectedItem = name;
                mDroneLastSelectedItem = name;
            }
            else if (heroType == THHeroType.Indra)
                mLastSelectedItem = name;
            else
                mDroneLastSelectedItem = name;
        }

        internal List<THItemData> GetLore()
        {
            return mLoreData;
        }

        internal List<THItemData> GetUpgrades()
        {
            return mUpgradeData;
        }


        internal int GetItemCount()
        {
            return mItemCount;
        }

        internal int GetSkillCount()
        {
            return mSkillCount;
        }

        internal int GetScreenCount()
        {
            return mScreenCount;
        }

        internal bool GetEnhancedLaunch()
        {
            return mEnhancedLaunch;
        }

        internal bool GetHasAmashilama()
        {
            return mAmashilama;
        }

        internal bool GetHasLiru()
        {
            return mLiru;
        }

        internal bool GetHasCompass()
        {
            return mCompass;
        }

        internal bool GetHasCompassGem()
        {
            return mCompassGem;
        }

        internal bool GetHasDroneFlight()
        {
            return mDroneFlight;
        }

        internal bool GetLedgeHang()
        {
            return mLedgeHang;
        }

        internal bool GetClimbWalls()
        {
            return mClimbWalls;
        }

        internal bool GetEnterBreach()
        {
            return mEnterBreach;
        }

        internal THAvatarState GetAvatarState()
        {
            return mAvatarState;
        }

        /// <summary>
        /// Picks the highest Nanolattice held; null when none is held.
        /// </summary>
        internal string GetColorScheme()
        {
            string colorScheme = null;
            if (IsItemAcquired("Nanolattice3"))
            {
                colorScheme = "Lattice3";
            }
            else if (IsItemAcquired("Nanolattice2"))
            {
                colorScheme = "Lattice2";
            }
            else if (IsItemAcquired("Nanolattice1"))
            {
                colorScheme = "Lattice1";
            }
            return colorScheme;
        }
        internal bool GetHasTurboZip()
        {
            return mTurboZip;
        }

        internal bool GetHasFastTravel()
        {
            return mFastTravel;
        }

        internal bool GetHasHacking()
        {
            return mHacking;
        }

        internal bool GetHasMeleeCharge()
        {
            return mMeleeCharge;
        }

        internal bool GetHasDroneMeleeCharge()
        {
            return mDroneMeleeCharge;
        }

        internal bool GetHasMeleeChargeProjectile()
        {
            return mMeleeChargeProjectile;
        }

        internal bool GetHasDroneChargeProjectile()
        {
            return mDroneChargeProjectile;
        }

        internal bool GetHasFullHealthProjectile()
        {
            return mFullHealthProjectile;
        }

        internal bool GetHasGroundPound()
        {
            return mGroundPound;
        }

        internal bool GetHasNightVision()
        {
            return mNightVision;
        }

        internal bool GetHasZaltu()
        {
            return mZaltu;
        }

        /// <summary>
        /// Index must be 0 to 4; the HUD is refreshed to show the change.
        /// </summary>
        internal void EquipItem(THHeroType heroType, string weapon, int index)
        {
            if (heroType == THHeroType.Indra)
                mEquippedItems[index] = weapon;
            else
                mDroneEquippedItems[index] = weapon;
            DalviLin.GetGameplay().GetHUD().UpdateSelectedItems();
        }

        internal void UnequipItem(THHeroType heroType, int index)
        {
            if (heroType == THHeroType.Indra)
                mEquippedItems[index] = null;
            else
                mDroneEquippedItems[index] = null;
            DalviLin.GetGameplay().GetHUD().UpdateSelectedItems();
        }

        internal int GetEquippedIndex(THHeroType heroType, string name)
        {
            string[] equippedItems;
            if (heroType == THHeroType.Indra)
                equippedItems = mEquippedItems;
            else
                equippedItems = mDroneEquippedItems;

            for (int i = 0; i < equippedItems.Length; i++)
            {
                if (equippedItems[i] == name)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Records a key point once. GateBreaker also sets TRAPPED_AS_DRONE and moves the drone's
        /// hit points into the main pool, clamped to 1 through the maximum by SetHitPoints; goals
        /// are then recomputed.
        /// </summary>
        internal void AddKeyPoint(string point)
        {
            if (!mKeyPointsSet.ContainsKey(point))
            {
                mKeyPointsSet[point] = point;
                mKeyPointsCompleted.Add(point);

                if (point == "GateBreaker")
                {
                    mAvatarState = THAvatarState.TRAPPED_AS_DRONE;
                    SetHitPoints(GetDroneHitPoints());
                }
                UpdateGoals();
            }
        }

        internal void AddGlitchedNPC(string name)
        {
            if (!mNPCsGlitchedSet.ContainsKey(name))
            {
                mNPCsGlitchedSet[name] = name;
                mNPCsGlitched.Add(name);
            }
        }

        /// <summary>
        /// Each hack type counts once; the first distinct hack unlocks Hack, and the 25th and later
        /// unlock Hacker if still locked.
        /// </summary>
        internal void AddHack(THHackEffectType hackType)
        {
            if (!mHacksSet.ContainsKey(hackType))
            {
                mHacksSet[hackType] = hackType;
                mHacksUsed.Add(hackType);
                if (mHacksUsed.Count == 1)
                {
                    if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Hack))
                    {
                        DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Hack);
                    }
                }
                else if (mHacksUsed.Count >= 25)
                {
                    if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Hacker))
                    {
                        DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Hacker);
                    }
                }
            }
        }

        /// <summary>
        /// The layer must already have a runtime entry or the indexer throws; checking the HashSet
        /// keeps duplicate indexes out of the serialized list.
        /// </summary>
        internal void AddDamagedTile(THWorldLayerType layer, int index)
        {
            THWorldLayerRuntimeData runtimeWorldData = mWorldLayerDictionary[layer];
            THWorldLayerSaveData worldData = runtimeWorldData.mLayerSaveData;

            if (!runtimeWorldData.mDamagedTiles.Contains(index))
            {
                runtimeWorldData.mDamagedTiles.Add(index);
                worldData.mDamagedTiles.Add(index);
            }
        }

        internal bool GetDamagedTile(THWorldLayerType layer, int index)
        {
            if (mWorldLayerDictionary.ContainsKey(layer))
            {
                if (mWorldLayerDictionary[layer].mDamagedTiles.Contains(index))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The serialized room list gets an entry only the first time a name is seen; later calls
        /// replace only the dictionary entry, so the list keeps the first object for that name.
        /// </summary>
        internal void UpdateRoomSaveData(THWorldLayerType layer, THRoomSaveData roomSaveData)
        {
            THWorldLayerRuntimeData runtimeWorldData = mWorldLayerDictionary[layer];
            THWorldLayerSaveData worldData = runtimeWorldData.mLayerSaveData;
            if (!runtimeWorldData.mRooms.ContainsKey(roomSaveData.mName))
            {
                worldData.mRooms.Add(roomSaveData);
            }
            runtimeWorldData.mRooms[roomSaveData.mName] = roomSaveData;
        }

        /// <summary>
        /// Returns null for a room with no entry; the layer must have a runtime entry.
        /// </summary>
        internal THRoomSaveData GetRoomSaveData(THWorldLayerType layer, string roomName)
        {
            THWorldLayerRuntimeData runtimeWorldData = mWorldLayerDictionary[layer];
            THWorldLayerSaveData worldData = runtimeWorldData.mLayerSaveData;

            if (!runtimeWorldData.mRooms.ContainsKey(roomName))
                return null;

            return runtimeWorldData.mRooms[roomName];
        }

        /// <summary>
        /// Null is ignored; an NPC joins the serialized list only on the first sight of its ID.
        /// </summary>
        internal void UpdateNPCSaveData(THNPCSaveData npcSaveData)
        {
            if (npcSaveData == null)
                return;

            if (!mNPCSaveDataDictionary.ContainsKey(npcSaveData.mID))
                mNPCSaveData.Add(npcSaveData);
            mNPCSaveDataDictionary[npcSaveData.mID] = npcSaveData;
        }

        internal THNPCSaveData GetNPCSaveData(uint id)
        {
            if (mNPCSaveDataDictionary.ContainsKey(id))
                return mNPCSaveDataDictionary[id];
            return null;
        }

        /// <summary>
        /// The name is looked up in the text table with a NAME_ prefix and stored as that text;
        /// names without an entry add nothing. The time is mEffectiveFrames rounded to a whole
        /// frame.
        /// </summary>
        internal void AddSpeedrunCheckpoint(string name)
        {
            name = "NAME_" + name;
            if (!DalviLin.mGame.GetText().ContainsKey(name))
                return;
            name = DalviLin.mGame.GetText().GetText(name);
            mSpeedrunCheckpoints.Add(new THSpeedrunCheckpoint(name, (long)Math.Round(mEffectiveFrames)));
        }

        /// <summary>
        /// Only the cheat factor applies, so default cheats give 1.
        /// </summary>
        internal float GetPCDamageMultiplier()
        {
            float factor = 1f;
            return factor * mCheatValues.mPCDamage;
        }

        /// <summary>
        /// Example: HARD with a neutral cheat factor gives 1.1; with the enemy damage cheat at 2 it
        /// gives 2.2.
        /// </summary>
        internal float GetEnemyDamageDifficultyMultiplier()
        {
            float factor = 1f;
            if (mDifficulty == THDifficultySetting.HARD)
                factor = HARD_ENEMY_DAMAGE_MULTIPLIER;
            return factor * mCheatValues.mEnemyDamage;
        }

        /// <summary>
        /// Example: HARD with neutral cheats gives 0.75.
        /// </summary>
        internal float GetHealthDropPercentDifficultyMultiplier()
        {
            float factor = 1f;
            if (mDifficulty == THDifficultySetting.HARD)
                factor = HARD_HEALTH_DROP_PERCENT_MULTIPLIER;
            return factor * mCheatValues.mHealthDropPercent;
        }

        internal float GetHealthDropAmountDifficultyMultiplier()
        {
            float factor = 1f;
            if (mDifficulty == THDifficultySetting.HARD)
                factor = HARD_HEALTH_DROP_AMOUNT_MULTIPLIER;
            return factor * mCheatValues.mHealthDropAmount;
        }

        internal static int GetFragmentsPerPowerNode()
        {
            return FRAGMENTS_PER_POWER_NODE;
        }

        /// <summary>
        /// Returns 0 for a type with no skills.
        /// </summary>
        internal int GetSkillCount(string skillType)
        {
            if (mSkillTypeCounts.ContainsKey(skillType))
                return mSkillTypeCounts[skillType];
            else
                return 0;
        }

        /// <summary>
        /// The cheat power-node bonus is added here and also to each power getter below, melee,
        /// ranged and drone melee alike.
        /// </summary>
        internal int GetEffectivePowerNodes()
        {
            return mEffectivePowerNodes + mCheatValues.mEffectivePowerNodes;
        }

        internal int GetNumPowerMatrices()
        {
            return mNumPowerMatrices;
        }

        internal int GetEffectiveMeleePower()
        {
            return mEffectiveMeleePower + mCheatValues.mEffectivePowerNodes;
        }

        internal float GetEffectiveMeleeSpeed()
        {
            return mEffectiveMeleeSpeed;
        }

        internal int GetEffectiveRangedPower()
        {
            return mEffectiveRangedPower + mCheatValues.mEffectivePowerNodes;
        }

        internal float GetEffectiveRangedSpeed()
        {
            return mEffectiveRangedSpeed;
        }
        internal int GetDroneEffectiveMeleePower()
        {
            return mDroneEffectiveMeleePower + mCheatValues.mEffectivePowerNodes;
        }

        internal float GetDroneEffectiveMeleeSpeed()
        {
            return mDroneEffectiveMeleeSpeed;
        }

        internal int GetHackingLevel()
        {
            return mHackingLevel;
        }

        internal float GetHackingSpeed()
        {
            return mHackingSpeed;
        }

        internal float GetHackingRange()
        {
            return mHackingRange;
        }

        internal float GetTurboZipChargeTime()
        {
            return mTurboZipChargeTime;
        }

        internal int GetNumPowerNodeFragments()
        {
            return mNumPowerNodeFragments;
        }

        internal int GetEffectivePowerFragments()
        {
            return mNumPowerNodeFragments % FRAGMENTS_PER_POWER_NODE;
        }

        internal float GetNanoCloudSpeed()
        {
            return mNanoCloudSpeed;
        }

        internal int GetNumSizeNodes()
        {
            return mNumSizeNodes + mCheatValues.mNumSizeNodes;
        }

        internal int GetNumRangeNodes()
        {
            return mNumRangeNodes + mCheatValues.mNumRangeNodes;
        }

        internal int GetHitPoints()
        {
            return mHitPoints;
        }

        /// <summary>
        /// Clamps to at least 1, so this never sets health to 0; SubtractHitPoints can reach 0.
        /// </summary>
        internal void SetHitPoints(int points)
        {
            mHitPoints = MathHelper.Clamp(points, 1, GetMaxHitPoints());
        }

        internal int GetDroneHitPoints()
        {
            return mDroneHitPoints;
        }

        internal int GetMaxHitPoints()
        {
            return mMaxHitPoints + mCheatValues.mMaxHitPoints;
        }

        /// <summary>
        /// Half the cheat-adjusted maximum, rounded down: 301 gives 150.
        /// </summary>
        internal int GetDroneMaxHitPoints()
        {
            return GetMaxHitPoints()/2;
        }

        internal int GetMaxStaminaPoints()
        {
            return mMaxStaminaPoints + mCheatValues.mMaxStaminaPoints;
        }

        internal float GetNanoPoints()
        {
            return mNanoPoints;
        }

        internal float GetMaxNanoPoints()
        {
            return mMaxNanoPoints + mCheatValues.mMaxNanoPoints;
        }

        /// <summary>
        /// Physics getters multiply the base by the cheat factor; underwater gravity and velocity
        /// reuse the surface factors.
        /// </summary>
        internal float GetIndraGravity()
        {
            return mIndraGravity * mCheatValues.mIndraGravity;
        }

        internal float GetIndraJumpHeight()
        {
            return mIndraJumpHeight;
        }

        internal float GetIndraUnderwaterJumpHeight()
        {
            return mIndraUnderwaterJumpHeight;
        }

        internal float GetIndraJumpVelocity()
        {
            return mIndraJumpVelocity * mCheatValues.mIndraJumpVelocity;
        }

        internal float GetIndraJumpReleaseGravity()
        {
            return mIndraJumpReleaseGravity * mCheatValues.mIndraJumpReleaseGravity;
        }

        internal float GetIndraUnderwaterGravity()
        {
            return mIndraUnderwaterGravity * mCheatValues.mIndraGravity;
        }

        internal float GetIndraUnderwaterJumpVelocity()
        {
            return mIndraUnderwaterJumpVelocity * mCheatValues.mIndraJumpVelocity;
        }

        internal float GetIndraUnderwaterJumpReleaseGravity()
        {
            return mIndraUnderwaterJumpReleaseGravity * mCheatValues.mIndraJumpReleaseGravity;
        }

        internal float GetDroneJumpHeight()
        {
            return mDroneJumpHeight;
        }

        internal float GetDroneUnderwaterJumpHeight()
        {
            return mDroneUnderwaterJumpHeight;
        }

        internal float GetDroneGravity()
        {
            return mDroneGravity * mCheatValues.mDroneGravity;
        }

        internal float GetDroneJumpVelocity()
        {
            return mDroneJumpVelocity * mCheatValues.mDroneJumpVelocity;
        }

        internal float GetDroneJumpReleaseGravity()
        {
            return mDroneJumpReleaseGravity * mCheatValues.mDroneJumpReleaseGravity;
        }

        internal float GetDroneUnderwaterGravity()
        {
            return mDroneUnderwaterGravity * mCheatValues.mDroneGravity;
        }

        internal float GetDroneUnderwaterJumpVelocity()
        {
            return mDroneUnderwaterJumpVelocity * mCheatValues.mDroneJumpVelocity;
        }

        internal float GetDroneUnderwaterJumpReleaseGravity()
        {
            return mDroneUnderwaterJumpReleaseGravity * mCheatValues.mDroneJumpReleaseGravity;
        }

        internal float GetCrawlMultiplier()
        {
            return mCrawlMultiplier;
        }

        internal float GetBackStabMultiplier()
        {
            return mBackStabMultiplier;
        }

        /// <summary>
        /// Floors at zero and always returns true.
        /// </summary>
        internal bool SubtractApocalypsePoints(float nodes)
        {
            mNumApocalypsePoints = mNumApocalypsePoints - nodes;
            if (mNumApocalypsePoints < 0)
            {
                mNumApocalypsePoints = 0;
            }
            return true;
        }

        /// <summary>
        /// Caps at the cheat-adjusted maximum and always returns true.
        /// </summary>
        public bool AddHitPoints(int hitPoints)
        {
            mHitPoints = Math.Min(mHitPoints + hitPoints, GetMaxHitPoints());
            return true;
        }
        /// <summary>
        /// Heals the pool the drone uses. At NANO or above, healing outside the Breach layer is
        /// halved but at least 1 (5 gives 2, 1 gives 1) and goes to the main pool; trapped as drone
        /// it goes to the main pool in full; otherwise to the drone's own pool. Each case caps at
        /// half the maximum.
        /// </summary>
        public bool AddDroneHitPoints(int hitPoints)
        {
            if (mAvatarState >= THAvatarState.NANO)
            {
                THWorldLayerType worldLayerType = DalviLin.GetGameplay().GetCurrentWorldLayerType();
                if (worldLayerType != THWorldLayerType.Breach)
                {
                    hitPoints = Math.Max(hitPoints / 2, 1);
                }
                mHitPoints = Math.Min(mHitPoints + hitPoints, GetDroneMaxHitPoints());
            }
            else if (mAvatarState >= THAvatarState.TRAPPED_AS_DRONE)
                mHitPoints = Math.Min(mHitPoints + hitPoints, GetDroneMaxHitPoints());
            else
                mDroneHitPoints = Math.Min(mDroneHitPoints + hitPoints, GetDroneMaxHitPoints());
            return true;
        }

        /// <summary>
        /// Damage is scaled by mDamageResistance and truncated: 10 damage with one Nanolattice
        /// (0.85) removes 8. Health floors at 0.
        /// </summary>
        internal void SubtractHitPoints(int hitPoints)
        {
            mHitPoints -= (int) (hitPoints*mDamageResistance);
            if (mHitPoints < 0)
                mHitPoints = 0;
        }

        /// <summary>
        /// Once trapped as the drone, drone damage hits the main pool; before that it hits the
        /// drone's own pool with the same scaling.
        /// </summary>
        internal void SubtractDroneHitPoints(int hitPoints)
        {
            if (mAvatarState >= THAvatarState.TRAPPED_AS_DRONE)
            {
                SubtractHitPoints(hitPoints);
            }
            else
            {
                mDroneHitPoints -= (int) (hitPoints*mDamageResistance);
                if (mDroneHitPoints < 0)
                    mDroneHitPoints = 0;
            }
        }

        /// <summary>
        /// Caps at mMaxNanoPoints, without the cheat bonus GetMaxNanoPoints adds.
        /// </summary>
        public void AddNanoPoints(float points)
        {
            mNanoPoints = Math.Min(mNanoPoints + points, mMaxNanoPoints);
        }

        public void SubtractNanoPoints(float points)
        {
            mNanoPoints = mNanoPoints - points;
            if (mNanoPoints < 0)
            {
                mNanoPoints = 0;
            }
        }

        /// <summary>
        /// Uses the set built by Initialize and kept current by AddItemToDictionary.
        /// </summary>
        public bool IsItemAcquired(string name)
        {
            return mItemHashSet.Contains(name);
        }

        internal HashSet<string> GetItemHashSet()
        {
            return mItemHashSet;
        }

        public bool IsSkillAcquired(string name)
        {
            return mSkillSet.Contains(name);
        }

        public bool IsCompleted(string keypoint)
        {
            if (mKeyPointsSet.ContainsKey(keypoint))
                return true;

            return false;
        }
    }
#endregion
}
