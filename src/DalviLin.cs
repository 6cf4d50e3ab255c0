using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Reflection;

namespace WelveRex
{
	class DalviLin : Game
	{
		public static DalviLin	mGame;
		public static THGraphics mGraphics;
		public static THAssetManager mAssetManager;

		/// <summary>
		/// The render rate above which logic updates are batched, measured with the FPS value from
		/// the previous Draw.
		/// </summary>
		private const float MAX_FRAMERATE = 75.0f;
		/// <summary>
		/// Logic waits until at least this many 60 fps frames have built up.
		/// </summary>
		private const float PREFERRED_UPDATE_PERIOD = 1.0f;
		/// <summary>
		/// 60 * 60: frames in a minute at 60 fps (and seconds in an hour).
		/// </summary>
		internal const float SECONDS_PER_HOUR = 3600.0f;
		/// <summary>
		/// The game screen is the standard 432 pixels wide, not an extra wide one.
		/// </summary>
		internal const bool EXTRA_WIDE_SCREEN = false;

		/// <summary>
		/// Sound priorities, used as the number of instances a sound effect may play at once.
		/// </summary>
		internal static class PRIORITY
		{
			internal const int _3FLUFF = 3;
			internal const int _4TEMP = 4;
		}

		private float mElapsedFramesSinceLastUpdate;
		private float mElapsedMusicFramesSinceLastUpdate;

		// Visibile Game Screen
		private SpriteBatch mSpriteBatch;  
		
		//UI stuff
        private THSpriteSheetData mUISpriteSheet;
        private Texture2D mUISpriteTexture;

        //Font stuff
		private THFont mPrimordialCodeFont8x8;
		private THFont mPrimordialScriptFont8x8;
		private THFont mPrimordialScriptFont10x10;
        private THFont mVykhyaFont8x8;
        private THFont AV8pt;
        private THFont mMoire16pt;
        private THFont mHooge0655_8pt;
        private THFont mSimSun_9pt;
        private THFont mUni0553_6pt;
        private THFont mUni0553_8pt;
        private THFont mPxPlusIBMBIOS_6pt;
        private THFont mNotoSansMonoCJKJpRegular12pt;
        private THFont mNotoSansMonoCJKJpRegular16pt;
        private THFont mNotoSansMonoCJKSCRegular12pt;
        private THFont mNotoSansMonoCJKSCRegular16pt;

        private THTextManager mTextManager;
        private THTextManager mDialogueTextManager;
        
        private THCutsceneFactory mCutsceneFactory;

        // Shaders
        private Effect mBackgroundEffect;
		private Effect mSpriteEffect;
		private Effect mUIEffect;
	    private Effect mSpineEffect;
	    private Effect mVignetteEffect;
		
		//Our global content manager must come after the other content object definitions because all content will be 
		//unloaded during the Content manager's dispose method.  If the content manager isn't disposed before these other
		//objects, the content manager's dispose method may cause a null pointer exception
		public ContentManager mContent;

		//XML saved game information.
		private DalviLinConstants mGameConstants;
		private THSaveManager mSaveManager;
		private THSaveData mCurrentSave;
		private THSaveData mDefaultSave;
		/// <summary>
		/// Valid values are 0 to 2.
		/// </summary>
		private int mCurrentSaveIndex;  //Can be 0-2, similar to how there are 3 slots to save games in a cartridge in a console.
		private THSettingsData mSettingsData;
		
		// Audio
		public THAudio mAudio;

		private THFastRandom mConstantRandom;
		private THFastRandom mDateTimeRandom;
		
		// Input
		public THInput mInput;

		// Timers
		private THStopwatch mSpeedrunStopWatch;

		// state stuff
		public static THPrimaryState mPrimaryState;
		private DalviLinStateManager mStateManager;
		private DalviLinStateManager mUIStateManager;  //Handles UI states

		// factories
		private DalviLinStateFactory mGameStateFactory;
		private THItemFactory mItemFactory;
		private THSkillManager mSkillManager;

		private THTrophyManager mTrophyManager;

		private THLeaderboardManager mLeaderboardManager;

		// language
		private THLanguageOption mLanguage;

		private THEpic mEpic;

#if WINDOWS
		private THCutsceneEditor mCutsceneEditor;
#endif

		// mouse state
		private MouseState mOldMouseState;
		private MouseState mMouseState;
		private Point mOldMousePos;
		private Point mMousePos;

		// continuously updated approximation of mouse position in world coordinates using current room
		private Point mWorldMousePos;

		// render frame count
		private float mCurrentRenderFrames = 0;
		private float mTotalRenderFrames = 0;
		private TimeSpan mLastRenderTimeStamp;
		public double mRenderFPS = 0.0f;
		
		// logic frame count
		private float mCurrentLogicFrames = 0;
		private float mTotalLogicFrames = 0;
		private TimeSpan mLastLogicTimeStamp;
		public double mLogicFPS = 0.0f;	

		// Pause flag
		private bool mGameplayPaused;
		
		public static THGameplayState GetGameplay()
		{
			// This is a hard cast, so it throws InvalidCastException when the primary state is not
			// gameplay; check IsGameplay first.
			return (THGameplayState) mPrimaryState;
		}

		public static THPrimaryState GetPrimaryState()
		{
			return mPrimaryState;
		}

		internal static THCharacter FindCharacter(String charName)
		{
		    THCharacter retVal = null;

			// Null or empty names, and any call outside gameplay, return null. "Indra" is resolved
			// to the hero rather than looked up among the room's NPCs.
			if(!String.IsNullOrEmpty(charName) && IsGameplay())
			{
				if(charName == "Indra")
					retVal = GetGameplay().GetHero();
				else
					retVal = GetGameplay().GetCurrentRoom().GetNPC(charName);
			}

			return retVal;
		}

		public static THFastRandom GetRoomRandom()
		{
			// When gameplay is active each room has its own generator; otherwise the fixed-seed
			// generator is used.
			THGameplayState gameplayState = mPrimaryState as THGameplayState;
			if (gameplayState != null)
			{
				return gameplayState.GetCurrentRoom().GetRandom();
			}

			return mGame.mConstantRandom;
		}

		public static bool IsGameplay()
		{
			return mPrimaryState is THGameplayState;
		}

		public DalviLin()
		{   
			THDebug.Print(THLogPriority.INFO, "Creating Game.");
			mGame = this;

            mEpic = new THEpic();
		    mEpic.Initialize();

			// xml game data
			mGameConstants = (DalviLinConstants) THXMLDataLoader.Deserialize("Content/XML/GameConstants.xml", typeof(DalviLinConstants));
			mGameConstants.Initialize();

			// settings
			mSaveManager = new THSaveManager();

			// A missing or unreadable settings file gives null, and defaults are used in its
			// place. Empty control mappings are then filled separately, so a settings file without
			// mappings still gets default controls.
			mSettingsData = mSaveManager.LoadObject(typeof (THSettingsData), "Settings.xml") as THSettingsData;
			if (mSettingsData == null)
			{
				THDebug.Print(THLogPriority.INFO, "Settings object was null; initializing new object.");
				mSettingsData = new THSettingsData();
			}
			
			THDebug.Print(THLogPriority.INFO, "Initializing settings data.");
			mSettingsData.Initialize();

			THDebug.Print(THLogPriority.INFO, "Initializing control mappings.");
			if (mSettingsData.mButtonMappings.Count == 0)
			{
				mSettingsData.InitializeButtonMappings();
			}

			if (mSettingsData.mKeyMappings.Count == 0)
			{
				mSettingsData.InitializeKeyMappings();
			}

			// graphics
			THDebug.Print(THLogPriority.INFO, "Creating Graphics object.");
			mGraphics = new THGraphics(this);

			// random
			mConstantRandom = new THFastRandom(1934232355);
			// Tick count is truncated to int; only the seed's variation matters.
			mDateTimeRandom = new THFastRandom((int)DateTime.Now.Ticks);

			// stopwatch
			mSpeedrunStopWatch = new THStopwatch();

			// fixed time step
			IsFixedTimeStep = false; // we want to decouple updates from our rendering to gracefully handle lag

			// content manager and miscellaneous
			THDebug.Print(THLogPriority.INFO, "Creating global Content Manager.");
			// This is created in the constructor so the asset manager and audio below can share it
			// before LoadContent runs.
			mContent = new ContentManager(Services, "Content");
			mAssetManager = new THAssetManager(mContent);

			// trophies
			THDebug.Print(THLogPriority.INFO, "Creating Trophy Manager.");
			mTrophyManager = new THTrophyManager();
			mTrophyManager.Init();

			// leaderboard manager
			THDebug.Print(THLogPriority.INFO, "Initializing Leaderboard Manager.");
			mLeaderboardManager = new THLeaderboardManager();
			mLeaderboardManager.Init();

			// factories
			THDebug.Print(THLogPriority.INFO, "Initializing Factories.");
			// Factory registration must come before DalviLinStateFactory is built, since the
			// attributes fill the factories on registration.
			InitializeFactoryDelegates();
			mGameStateFactory = new DalviLinStateFactory();


			// states
			mStateManager = new DalviLinStateManager();
			mUIStateManager = new DalviLinStateManager();

			// language
			THDebug.Print(THLogPriority.INFO, "Initializing Languages.");
			InitializeLanguages();
			// GetSystemLanguage always returns English, so startup language is fixed until
			// InitializeLanguage is called again.
			InitializeLanguage(DalviLin.GetSystemLanguage());
			
			// default save data
			mDefaultSave = (THSaveData) THXMLDataLoader.Deserialize("Content/XML/DefaultSaveData.xml", typeof(THSaveData));

			// audio
			THDebug.Print(THLogPriority.INFO, "Initializing Audio.");
			mAudio = new THFMODAudio(mContent);
			
			//Make sure the game window's mouse cursor is visible
			IsMouseVisible = true;

			THDebug.Print(THLogPriority.INFO, "Done creating Game.");
		}

        internal THEpic GetEpic()
        {
            return mEpic;
        }
		
		public static THLanguageOption GetSystemLanguage()
		{
			return THLanguageOption.English;
		}

#if WINDOWS
		internal void OnEditorClosed(THCutsceneEditor editor)
		{
			mCutsceneEditor = null;
		}
#endif

		internal bool IsEditorOpen()
		{
#if WINDOWS
			return mCutsceneEditor != null;
#else
			return false;
#endif
		}
		
		// clean up when game is exiting
		protected override void OnExiting(object sender, ExitingEventArgs args)
		{
			base.OnExiting(sender, args);

			if (mEpic != null)
			{
                mEpic.Shutdown();
                mEpic = null;
			}
		}

		internal void InitializeFactoryDelegates()
		{
			// Every type in the running assembly is scanned once; attributes declared on base
			// classes count too, because inherit is true.
			var types = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
			foreach (var type in types)
			{
				// A type may carry the attribute at most once here, since GetCustomAttribute
				// throws when it finds more than one match.
				var factoryAttribute = Attribute.GetCustomAttribute(type, typeof(THFactoryAttribute), true) as THFactoryAttribute;
				
				// only add to the factory if the type has our attribute
				if (factoryAttribute != null)
				{
					factoryAttribute.AddToFactory();
				}
			}
		}

		private void InitializeLanguages()
		{
			mTextManager = new THTextManager();
			mTextManager.AddCSVFile("Content/Text/Hacks.csv");
			mTextManager.AddCSVFile("Content/Text/Items.csv");
			mTextManager.AddCSVFile("Content/Text/Messages.csv");
			mTextManager.AddCSVFile("Content/Text/Notes.csv");						
			mTextManager.AddCSVFile("Content/Text/NPCs.csv");
			mTextManager.AddCSVFile("Content/Text/Skills.csv");
			mTextManager.AddCSVFile("Content/Text/UI.csv");

			mDialogueTextManager = new THTextManager();
			mDialogueTextManager.AddCSVFile("Content/Text/Dialogue.csv");

			mCutsceneFactory = new THCutsceneFactory(Services, @"Content/Text/Dialogue.xml");
		}

		// set current language
		internal void InitializeLanguage(THLanguageOption languageOption)
		{
			THDebug.Print(THLogPriority.INFO, "Initializing language: " + languageOption.ToString());
			// Both text managers and the font getters read the language, so switch it only through
			// this method to keep them in step.
			mLanguage = languageOption;
			mTextManager.SetCurrentLanguage(languageOption);
			mDialogueTextManager.SetCurrentLanguage(languageOption);
		}

		// gets our current language
		public THLanguageOption GetLanguage()
		{
			return mLanguage;
		}

		public bool LanguageIsUnicode()
		{
			switch (mLanguage)
			{
				case THLanguageOption.Russian:
				case THLanguageOption.Japanese:
				case THLanguageOption.Chinese:
					return true;
			}
			return false;
		}

		// save manager	
		public THSaveManager GetSaveManager()
		{
			return mSaveManager;
		}

		// trophy manager
		public THTrophyManager GetTrophyManager()
		{
			return mTrophyManager;
		}
		
		// leaderboard manager
		public THLeaderboardManager GetLeaderboardManager()
		{
			return mLeaderboardManager;
		}

		// handles pausing the game
		public bool GetGameplayPaused()
		{
			return mGameplayPaused;
		}

		internal void SetGameplayPaused(bool onoff)
		{
			mGameplayPaused = onoff;

			if (onoff)
			{
				mAudio.PauseGame();
			}
			else
			{
				mAudio.ResumeGame();
			}
		}
		
		public THTextManager GetText()
		{
			return mTextManager;
		}

		public THTextManager GetDialogueText()
		{
			return mDialogueTextManager;
		}

		public float GetTotalRenderFrames()
		{ 
			return this.mTotalRenderFrames;
		}

		internal float GetTotalLogicFrames()
		{
			return mTotalLogicFrames;
		}
		
		// Accessor functions for global shaders
		internal Effect GetBackgroundEffect()
		{
			return mBackgroundEffect;
		}

		internal Effect GetUIEffect()
		{
			return mUIEffect;
		}

		internal Effect GetSpriteEffect()
		{
			return mSpriteEffect;
		}

		internal Effect GetSpineEffect()
		{
			return mSpineEffect;
		}

		internal Effect GetVignetteEffect()
		{
			return mVignetteEffect;
		}

		internal THItemFactory GetItemFactory()
		{
			return mItemFactory;
		}

		internal THSkillManager GetSkillManager()
		{
			return mSkillManager;
		}

		internal THCutsceneFactory GetCutsceneFactory()
		{
			return mCutsceneFactory;
		}

		public DalviLinStateFactory GetGameStateFactory()
		{
			return mGameStateFactory;
		}

		public DalviLinConstants GetGameConstants()
		{
			return mGameConstants;
		}

		public THSaveData GetDefaultSave()
		{
			return mDefaultSave;
		}

		public THSaveData GetCurrentSave()
		{
			return mCurrentSave;
		}

		internal void SetCurrentSave(THSaveData saveData)
		{
			mCurrentSave = saveData;
		}

		public int GetCurrentSaveIndex()
		{
			return mCurrentSaveIndex;
		}

		internal void SetCurrentSaveIndex(int newIndex)
		{
			mCurrentSaveIndex = newIndex;
		}

		internal void SetSettingsData(THSettingsData settingsData)
		{
			mSettingsData = settingsData;
		}

		public THSettingsData GetSettingsData()
		{
			return mSettingsData;
		}

		internal float GetPCDamageMultiplier()
		{
			// Both factors multiply, so either one at 0 removes damage; this requires a current
			// save to be set.
			return mCurrentSave.GetPCDamageMultiplier() * mSettingsData.mPlayerDamageMultiplier;
		}

		internal float GetEnemyDamageMultiplier()
		{
			return mCurrentSave.GetEnemyDamageDifficultyMultiplier() * mSettingsData.mEnemyDamageMultiplier;
		}
		
		internal void InitializeInput()
		{
			THDebug.Print(THLogPriority.INFO, "Initializing Input.");
			// On first call the input is built from settings; later calls reload mappings and icon
			// style into the existing instance, so its other state carries over.
			if(mInput == null)
			{
				mInput = new THInput(mSettingsData);
			}
			else
			{
				mInput.LoadButtonSettings(mSettingsData);
				mInput.LoadKeySettings(mSettingsData);
				mInput.SetIconStyle(mSettingsData.mIconStyle);
			}
		}

		public THStopwatch GetSpeedrunStopWatch()
		{
			return mSpeedrunStopWatch;
		}

		// Returns a random number generator to be used for things that want to be different 
		// everytime the game runs
		public THFastRandom GetDateTimeRandom()
		{
			return mDateTimeRandom;
		}

		// Returns a random number generator that always has the same seed
		public THFastRandom GetConstantRandom()
		{
			return mConstantRandom;
		}

		// state getters
		internal DalviLinStateManager GetStateManager()
		{
			return mStateManager;
		}

		// gets our UI state manager
		internal DalviLinStateManager GetUIStateManager()
		{
			return mUIStateManager;
		}

		// add primary state to our state list
		internal void AddPrimaryState(THPrimaryState state)
		{
			THDebug.PrintVerbose(THLogPriority.DEBUG, "Adding primary state:" + state.ToString());
			mPrimaryState = state;
			mStateManager.AddState(state);
		}

		// add UI state to our state list
		internal void AddUIState(DalviLinState state)
		{
			THDebug.PrintVerbose(THLogPriority.DEBUG, "Adding UI state:" + state.ToString());
			mUIStateManager.AddState(state);
		}

		// font getters
		public THFont GetSmallFont()
		{
			return GetSmallFont(mLanguage);
		}

        public THFont GetSmallFont(THLanguageOption language)
        {
            switch(language)
            {
                case THLanguageOption.Russian:
                    return mUni0553_6pt;
                case THLanguageOption.Japanese:
                case THLanguageOption.Chinese:
                    return mUni0553_6pt;
            }

			return mUni0553_6pt;
		}	
		
		public THFont GetMediumFont()
		{
			return GetMediumFont(mLanguage);
		}

        public THFont GetMediumFont(THLanguageOption language)
		{
			switch (language)
			{
                case THLanguageOption.Russian:
                    return mHooge0655_8pt;
                case THLanguageOption.Japanese:
                    return mHooge0655_8pt;
				case THLanguageOption.Chinese:
					return mSimSun_9pt;
                default:
                    return mHooge0655_8pt;
            }
		}

        public THFont GetMediumMonoFont()
        {
            return GetMediumMonoFont(mLanguage);
        }

        public THFont GetMediumMonoFont(THLanguageOption language)
        {
            switch (language)
            {
                case THLanguageOption.English:
                    return AV8pt;
                case THLanguageOption.Japanese:
                    return mNotoSansMonoCJKJpRegular12pt;
                case THLanguageOption.Chinese:
                    return mNotoSansMonoCJKSCRegular12pt;
                default:
                    return mPxPlusIBMBIOS_6pt;
            }
        }

        internal THFont GetAV8ptFont()
        {
            return AV8pt;
        }

        public THFont GetPrimordialCodeFont8x8()
		{
			return mPrimordialCodeFont8x8;
		}

		public THFont GetPrimordialScriptFont8x8()
		{
			return mPrimordialScriptFont8x8;
		}

		public THFont GetPrimordialScriptFont10x10()
		{
			return mPrimordialScriptFont10x10;
		}

		public THFont GetVykhyaFont8x8()
		{
			return mVykhyaFont8x8;
		}

		public THFont GetHeadingFont()
		{
			switch (mLanguage)
			{
				case THLanguageOption.Japanese:
					return mNotoSansMonoCJKJpRegular16pt;
				case THLanguageOption.Chinese:
					return mNotoSansMonoCJKSCRegular16pt;
				default:
					return mMoire16pt;
			}
		}

		// global content accessors
		public THSpriteSheetData GetUISpriteSheet()
		{
		    return mUISpriteSheet;
		}

		public Texture2D GetUISpriteTexture()
		{
		    return mUISpriteTexture;
		}

		//Handle loading initial game content before the game begins.
		protected override void LoadContent()
		{
		    THRenderTargetPool.Initialize();

			THDebug.Print(THLogPriority.INFO, "Loading content.");

			// audio
			mAudio.LoadContent();

			// art
			mAssetManager.LoadContent();

			// load fonts
			LoadFonts();

			// graphics content
			mGraphics.LoadContent(mContent);
			mSpriteBatch = mGraphics.GetSpriteBatch();

            
            //Load GUI stuff
            mUISpriteSheet = (THSpriteSheetData)THXMLDataLoader.Deserialize("Content/Art/Sprites/Packed/UISprites.xml", typeof(THSpriteSheetData));
			mUISpriteTexture = mContent.Load<Texture2D>("Art/Sprites/Packed/" + mUISpriteSheet.mSpriteData.mTextureName);

			// shader content
			mBackgroundEffect = mGraphics.CreateShader("THBackgroundShader");
			mSpriteEffect = mGraphics.CreateShader("THSpriteShader");
			mUIEffect = mGraphics.CreateShader("THUIShader");
			mSpineEffect = mGraphics.CreateShader("THSpineShader");
			mVignetteEffect = mGraphics.CreateShader("THVignetteShader");

			// set default techniques for each shader we need to use.
			mBackgroundEffect.CurrentTechnique = mBackgroundEffect.Techniques["DefaultTechnique"];
			mSpriteEffect.CurrentTechnique = mSpriteEffect.Techniques["DefaultTechnique"];
			mUIEffect.CurrentTechnique = mUIEffect.Techniques["DefaultTechnique"];
			mVignetteEffect.CurrentTechnique = mVignetteEffect.Techniques["DefaultTechnique"];

			// item factory
			mItemFactory = new THItemFactory(mContent, "Content/XML/Items.xml");

			// skill manager
			mSkillManager = new THSkillManager(mContent, "Content/XML/Skills.xml");

			
			// initialize save data
			mDefaultSave.Initialize();
			
			//Restore hitpoints in case player was hurt last level. 
			mDefaultSave.RestoreHitPoints();

			// add initial game state; starts playing logo animation
			AddPrimaryState(new THCompanyLogoState(mGraphics.GetDeviceManager(), mContent));
			
			THDebug.Print(THLogPriority.INFO, "Finished loading content.");
		}

		internal void LoadFonts()
		{
			mPrimordialCodeFont8x8 = new THFont(mContent, "PrimordialCodeFont8x8", 8, 8);
			mPrimordialScriptFont8x8 = new THFont(mContent, "PrimordialScriptFont8x8", 8, 8);
			mPrimordialScriptFont10x10 = new THFont(mContent, "PrimordialScriptFont10x10", 10, 10);
			mVykhyaFont8x8 = new THFont(mContent, "VykhyaFont8x8", 8, 8);

            //Our new monospace fonts
            AV8pt = new THSpriteFont(mContent, "Fonts/AV8ptMonogame");
            mMoire16pt = new THSpriteFont(mContent, "Fonts/Moire16pt");
            mHooge0655_8pt = new THSpriteFont(mContent, "Fonts/Hooge0655_8pt");
            mHooge0655_8pt.SetOffset(new Vector2(0, -4));
            mSimSun_9pt = new THSpriteFont(mContent, "Fonts/SimSun_9pt");
            mSimSun_9pt.SetOffset(new Vector2(0, -4));
            mUni0553_6pt = new THSpriteFont(mContent, "Fonts/Uni0553_6pt");
            mUni0553_6pt.SetOffset(new Vector2(0, -3));
            mUni0553_8pt = new THSpriteFont(mContent, "Fonts/Uni0553_8pt");
            mUni0553_8pt.SetOffset(new Vector2(0, -4));
            mPxPlusIBMBIOS_6pt = new THSpriteFont(mContent, "Fonts/PxPlusIBMBIOS_6pt");
            mPxPlusIBMBIOS_6pt.SetOffset(new Vector2(0, -4));
            mNotoSansMonoCJKJpRegular12pt = new THSpriteFont(mContent, "Fonts/NotoSansMonoCJKJpRegular12pt"); 
            mNotoSansMonoCJKJpRegular12pt.SetOffset(new Vector2(0, -6));
            mNotoSansMonoCJKJpRegular16pt = new THSpriteFont(mContent, "Fonts/NotoSansMonoCJKJpRegular16pt");
            mNotoSansMonoCJKJpRegular16pt.SetOffset(new Vector2(0, -8));
            mNotoSansMonoCJKSCRegular12pt = new THSpriteFont(mContent, "Fonts/NotoSansMonoCJKSCRegular12pt");
            mNotoSansMonoCJKSCRegular12pt.SetOffset(new Vector2(0, -6));
            mNotoSansMonoCJKSCRegular16pt = new THSpriteFont(mContent, "Fonts/NotoSansMonoCJKSCRegular16pt");
            mNotoSansMonoCJKSCRegular16pt.SetOffset(new Vector2(0, -8));
        }

        internal void RebuildRenderTargets()
		{
			// get the current primary state and rebuild render targets, if they need it
			mPrimaryState.RebuildRenderTargets();
		}

		// sets the timestretch for debugging
		internal void SetTimeStretch(float timeStretch)
		{
			mTimeStretch = timeStretch;
		}

#if WINDOWS
		internal void SetMouseCursor(System.Windows.Forms.Cursor cursor)
		{
			((System.Windows.Forms.Form) System.Windows.Forms.Control.FromHandle(Window.Handle)).Cursor = cursor;
		}
#endif

		/// <summary>
		/// Gets the mouse state and converts its position to game coordinates
		/// </summary>
		private void UpdateMouse()
		{
			mOldMouseState = mMouseState;
			mMouseState = Mouse.GetState();

			mOldMousePos = mMousePos;
			// The window position is divided by the integer window scale to get game pixels; for
			// example, x 640 at scale 2 gives 320.
			mMousePos.X = mMouseState.X / mGame.GetSettingsData().mWindowScale;
			mMousePos.Y = mMouseState.Y / mGame.GetSettingsData().mWindowScale;

			// Positions outside the game bounds leave the world position and the editor events
			// unchanged for that tick.
			if (THGraphics.DEFAULT_BOUNDS.Contains(mMousePos))
			{
				mWorldMousePos = mMousePos;

				if (IsGameplay())
				{
					Vector2 topLeft = GetGameplay().GetCamera().GetTopLeft();
					// World position adds the camera's top-left corner, truncated to int.
					mWorldMousePos = new Point((int)topLeft.X + mMousePos.X, (int)topLeft.Y + mMousePos.Y);
				}

#if WINDOWS
				if (mCutsceneEditor != null)
				{
					if (mMouseState.LeftButton == ButtonState.Pressed)
					{
						// A click fires only on the press edge, and a release only on the release
						// edge; holding the button sends move events with the pressed flag set.
						if (mOldMouseState.LeftButton == ButtonState.Released)
						{
							mCutsceneEditor.OnInGameMouseClick(mMousePos.X, mMousePos.Y, mWorldMousePos.X, mWorldMousePos.Y);
						}
					}
					else if (mOldMouseState.LeftButton == ButtonState.Pressed)
					{
						mCutsceneEditor.OnInGameMouseRelease(mMousePos.X, mMousePos.Y, mWorldMousePos.X, mWorldMousePos.Y);
					}

					if (mMousePos.X != mOldMousePos.X || mMousePos.Y != mOldMousePos.Y)
					{
						mCutsceneEditor.OnInGameMouseMove(mMousePos.X, mMousePos.Y, mWorldMousePos.X, mWorldMousePos.Y, mMouseState.LeftButton == ButtonState.Pressed);
					}
				}
#endif
			}
		}

		internal bool MouseClicked()
		{
			if (THGraphics.DEFAULT_BOUNDS.Contains(mMousePos))
			{
				if (mMouseState.LeftButton == ButtonState.Pressed)
				{
					if (mOldMouseState.LeftButton == ButtonState.Released)
					{
						return true;
					}
				}
			}

			return false;
		}

		internal Point GetWorldMousePos()
		{
			return mWorldMousePos;
		}

		protected override void Update(GameTime gameTime)
		{
			// calculate a frame time based on a baseline_fps of 60
			float frameTime = (float)gameTime.ElapsedGameTime.TotalSeconds * 60.0f;

			// update audio
			float musicFrameTime = mAudio.Update(frameTime);

			// when rendering at a high framerate, accumulate frame time and only update once a full frame has elapsed
			if (mRenderFPS >= MAX_FRAMERATE)
			{
				// At or above MAX_FRAMERATE draws, updates are batched until a whole frame unit
				// has built up. Music time is batched alongside so both clocks advance together
				// once the logic finally runs.
				mElapsedFramesSinceLastUpdate += frameTime;
				mElapsedMusicFramesSinceLastUpdate += musicFrameTime;
				
				// if the elapsed frames are below our preferred update period, early out and try again later
				if (mElapsedFramesSinceLastUpdate < PREFERRED_UPDATE_PERIOD) 
				{
					// The early return still calls base.Update so the framework keeps running its
					// components, but no game logic runs on this tick.
					base.Update(gameTime);
					return;
				}
				
				// The batched totals replace this tick's values, so no elapsed time is lost; for
				// example, four ticks of 0.3 give one update of 1.2.
				frameTime = mElapsedFramesSinceLastUpdate;
				musicFrameTime = mElapsedMusicFramesSinceLastUpdate;

				mElapsedFramesSinceLastUpdate = 0f;
				mElapsedMusicFramesSinceLastUpdate = 0f;
			}
			
			// cap framerate. If we're running less than an average of 30fps, the game will likely slow down the rest of the updates.
			const float maxFrameTime = 2.0f;
			// With the cap at 2.0, any tick slower than 30 fps advances the game by at most two
			// frames, so a long stall slows the game rather than making it jump ahead.
			if (frameTime > maxFrameTime) frameTime = maxFrameTime;

			// The stretch is applied after the clamp, so a stretch above 1 can push frameTime past
			// maxFrameTime.
			frameTime *= mTimeStretch;

		    mEpic.Update(frameTime);            
        
			// Works for keyboard or controller
			if (mInput != null)
			{
				mInput.Update(frameTime);
			}

            KeyboardState keyboardState = Keyboard.GetState();
            // The editor opens once on F8; OnEditorClosed clears the reference so it can be opened
            // again.
#if WINDOWS
            if (keyboardState.IsKeyDown(Keys.F8) && mCutsceneEditor == null)
            {
                mCutsceneEditor = new THCutsceneEditor(this, mContent);
                mCutsceneEditor.Show();
            }
#endif

			UpdateMouse();

			// update states; only update as many as we have to for performance reasons
			mStateManager.Update(frameTime, musicFrameTime);
			if (mStateManager.GetStateCount() > 0)
			{
				// The primary state is read back from slot 0 after the update, since a state
				// update may have swapped or removed it; an empty manager leaves the previous
				// primary state in place.
				mPrimaryState = (THPrimaryState) DalviLin.mGame.GetStateManager().GetState(0);
			}
			mUIStateManager.Update(frameTime, musicFrameTime);

			// update trophies
			mTrophyManager.Update(frameTime);

			// mInput is dereferenced here without the null check used above, so InitializeInput
			// must have run before the first Update.
			if (mInput.ActionDepressed(THInputActions.ToggleFullScreen))
			{
				mGraphics.ToggleFullScreen();
			}

			// calculate FPS for logic thread
			UpdateFPS(gameTime, ref mLastLogicTimeStamp, ref mCurrentLogicFrames, ref mTotalLogicFrames, ref mLogicFPS);
			
			// update graphics
			mGraphics.Update(frameTime, musicFrameTime);

			base.Update(gameTime);
		}

		protected override void Draw(GameTime gameTime)
		{
			// do not call base.Draw(gameTime) or anything else that changes render targets unless necessary

			// do the primary state first
			RenderTarget2D target = mPrimaryState.Draw(mSpriteBatch);

			// UV distortion buffer is used for a few things
			RenderTarget2D distortionTarget = null;
			RenderTarget2D parallaxTarget = null;

			THGameplayState gameplayState = mPrimaryState as THGameplayState;
			if (gameplayState != null)
			{
				distortionTarget = gameplayState.GetDistortionBuffer();
				parallaxTarget = gameplayState.GetParallaxBuffer();
			}

			// draw everything else in the UI buffer, then composite to backbuffer
			if (target != null)
			{
				// deal with any UI state that requires a unique target first
				mUIStateManager.DrawToCustomRenderTargets(mSpriteBatch);

				// draw all secondary UI states on top of primary state's target
				mGraphics.SetRenderTarget(mGraphics.GetUIBuffer());
				// The UI buffer is cleared to transparent so the HUD and UI states lay over the
				// gameplay target without the previous frame's UI showing through.
				mGraphics.GetDeviceManager().GraphicsDevice.Clear(Color.Transparent);
				mPrimaryState.DrawHUD(mSpriteBatch);
				mUIStateManager.Draw(mSpriteBatch);

				// special composite shader for Breach because it uses multiple layers
				if (gameplayState != null && gameplayState.GetCurrentWorldLayerType() == THWorldLayerType.Breach)
				{
					mGraphics.DrawBreachComposite(target, parallaxTarget);
				}
				else
				{
					mGraphics.DrawComposite(target, distortionTarget);
				}
			}

			// calculate FPS for Render thread
			UpdateFPS(gameTime, ref mLastRenderTimeStamp, ref mCurrentRenderFrames, ref mTotalRenderFrames, ref mRenderFPS);

			

			// call this last to wind everything down
			base.Draw(gameTime);
		}

		/// <summary>
		/// This is shared by the logic and render counters through ref parameters, so each caller
		/// keeps its own timestamp and counts.
		/// </summary>
		protected static void UpdateFPS(GameTime gameTime, ref TimeSpan lastTimeStamp, ref float currentFrameCount, ref float totalFrameCount, ref double fps)
		{
			currentFrameCount += 1;
			totalFrameCount += 1;

			// Elapsed time is measured from the last reset, so the rate is refreshed about once a
			// second; for example, 72 frames over 1.2 s gives 60 fps. The total counter keeps
			// running and is never reset.
			double elapsed = (gameTime.TotalGameTime.TotalMilliseconds - lastTimeStamp.TotalMilliseconds) / 1000;

			if (elapsed >= 1)
			{
				fps = currentFrameCount / elapsed;
				currentFrameCount = 0;
				lastTimeStamp = gameTime.TotalGameTime;
			}
		}

		public double GetRenderFPS()
		{ 
			return mRenderFPS;
		}

		public double GetLogicFPS()
		{
			return mLogicFPS;
		}

		private float mTimeStretch = 1.0f;
	}

}
