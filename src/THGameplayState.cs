/*
 * Runs the in-game world: it loads the world layers, areas, backgrounds, factories and shaders,
 * places the heroes at the saved point, and then updates and draws the current layer each frame.
 * Initialize must run before anything else, because it builds the render targets, the
 * cellular-automata renderer and the world layers that Update and Draw index by the current world
 * type. Room changes go through SetWorldLayer, which sets the layer and then calls LoadRoom.
 * LoadRoom keeps the room just left paused as the previous room and plays the new room's ambient
 * sound. Draw first renders the cellular-automata texture and the tile set, then pushes per-frame
 * shader parameters, draws the world layer into the draw buffer and returns that buffer.
 * ScreenshotMap reuses Draw to render every room of every layer into large PNG images.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
namespace WelveRex
{
	internal class THGameplayState : THPrimaryState
	{
		/// <summary>
		/// Runs sub-states of its own; Update and Draw forward to it every frame.
		/// </summary>
		private DalviLinStateManager mStateManager;

		private GraphicsDeviceManager mDeviceManager;

		private ContentManager mContent;

		/// <summary>
		/// Main buffer that Draw renders into and returns. All four screen buffers below use the
		/// graphics draw size and are reallocated together by RebuildRenderTargets.
		/// </summary>
		private RenderTarget2D mDrawBuffer;

		private RenderTarget2D mParallaxBuffer;

		private RenderTarget2D mVisionBuffer;

		/// <summary>
		/// Allocated only when graphics detail is above zero, so it stays null at the lowest detail
		/// setting. Draw checks the same setting before it renders into this buffer.
		/// </summary>
		private RenderTarget2D mDistortionBuffer;

		private Texture2D mCrackedTileTexture;

		private Texture2D mCrackedTileBreachTexture;

		private Texture2D mCrackedCrateTexture;

		private Texture2D mKiBreachPortalTexture;

		private THCellularAutomataRenderer mCellularAutomataRenderer;

		private THShadowRenderer mShadowRenderer;

		private THDamageableTileRenderer mDamageableTileRenderer;

		private Effect mIndraEffect;

		private Effect mTileEffect;

		private Effect mDamageableTileEffect;

		private Effect mGlitchableTileEffect;

		private Effect mNPCEffect;

		private Effect mGridEffect;

		/// <summary>
		/// Clone of the grid shader, so it can use a grid cell size of 8 while the grid shader
		/// keeps 4 without the two overwriting each other's parameters.
		/// </summary>
		private Effect mGlitchBombEffect;

		private Effect mItemEffect;

		private Effect mLaserEffect;

		private Effect mDeferredLightingEffect;

		private Effect mVisionEffect;

		private float mVisionDistortionAmplitude = 6f;

		private float mVisionEdgeY = -120f;

		private const float COUNTDOWN_BEEP_PERIOD = 60f;

		/// <summary>
		/// Length of the escape countdown in frames. At one frame per update it runs 3600 updates,
		/// and the alarm beeps every 60 of them.
		/// </summary>
		internal const float COUNTDOWN_FRAMES = 3600f;

		private THWeaponFactory mWeaponFactory;

		private THEffectsManager mEffectsManager;

		private THPathManager mPathManager;

		private THAIActionFactory mActionFactory;

		private THNPCFactory mNPCFactory;

		private THGlitchFactory mGlitchFactory;

		private THHackFactory mHackFactory;

		private THPasswordManager mPasswordManager;

		public THTileMapGroup mCurrentTileMapGroup;

		protected THWorldLayer mInsideLayer;

		protected THWorldLayer mOutsideLayer;

		protected THWorldLayer mBreachLayer;

		protected THWorldData mWorldData;

		protected THTileMap mTileMap;

		protected Texture2D mTileSetTexture;

		protected Texture2D mTileSetHighContrastTexture;

		protected string mTileSetName;

		/// <summary>
		/// Holds the tile set after the platform-contrast pass. It is redrawn only while
		/// mTileSetContrastDirty is set, and it is copied into mTileSetRenderTarget every frame.
		/// </summary>
		protected RenderTarget2D mTileSetContrastRenderTarget;

		protected RenderTarget2D mTileSetRenderTarget;

		/// <summary>
		/// Starts true so the first DrawTileSet runs the contrast pass. RebuildRenderTargets sets
		/// it again because freshly allocated targets hold no pixels.
		/// </summary>
		protected bool mTileSetContrastDirty = true;

		protected List<THArea> mAreas;

		protected Dictionary<string, THArea> mAreaDictionary = new Dictionary<string, THArea>();

		protected Dictionary<string, THParallaxSet> mBackgroundSetDictionary;

		protected bool mSpriteTilesEnabled;

		protected float mSpriteTileBrightness = 1f;

		private float mSpriteTileAlpha = 1f;

		private THWorldLayerType mCurrentWorldType = THWorldLayerType.Outside;

		/// <summary>
		/// Three slots indexed by (int)THWorldLayerType. LoadWorlds fills them from the tile map
		/// groups, and Shutdown walks exactly three entries.
		/// </summary>
		private THWorldLayer[] mWorldLayers;

		/// <summary>
		/// The room left by the last LoadRoom. It stays activated but fully paused, so a transition
		/// can still draw it; it is deactivated on the next room change unless it is the room being
		/// entered again.
		/// </summary>
		private THRoom mPreviousRoom;

		private THRoom mCurrentRoom;

		private THArea mPreviousArea;

		/// <summary>
		/// Keeps the last known area when a newly entered room has no area of its own (see
		/// LoadRoom).
		/// </summary>
		private THArea mCurrentArea;

		private bool mNormalRoomTransition;

		private bool mUdugRoomTransition;

		private List<THHero> mHeroes = new List<THHero>();

		public THHUD mHUD;

		private THButtonPrompt mButtonPrompt;

		private THIndra mIndra;

		private THDrone mDrone;

		private THHero mCurrentHero;

		private THSwarmTransformState mSwarmTransformState;

		private bool mScheduleShutdown;

		private float mScreenDistortionChance;

		private float mScreenDistoritonChanceAdder;

		private bool mVisionEffectEnabled;

		private float mVisionEffectRadius;

		private float mVisionEffectDarkening;

		private float mVisionEffectAlpha;

		private bool mIsFinalBattle;

		private bool mIsEscapeSequence;

		private bool mUseEmergencyLighting;

		private float mBeepFrames;

		/// <summary>
		/// Counts down during the escape sequence; Update adds the ending state on the frame it
		/// first drops below zero.
		/// </summary>
		private float mCountDownFrames;

		private THSoundEffect mAmbientSound;

		private THSoundEffect mPreviousAmbientSound;

		private THSoundEffect mAlarm;

		/// <summary>
		/// When set, Draw still refreshes the cellular-automata texture and the tile set, but
		/// returns the draw buffer without drawing the world into it.
		/// </summary>
		private bool mBypassRendering;

		private THScreenshotMapPhase mScreenshotMapPhase;

		/// <summary>
		/// Creates a content manager of its own that shares the caller's services, so disposing it
		/// in Shutdown unloads only the assets loaded through this state.
		/// </summary>
		public THGameplayState(GraphicsDeviceManager deviceManager, ContentManager content)
		{
			mDeviceManager = deviceManager;
			mContent = new ContentManager(content.ServiceProvider, "Content");
			mStateManager = new DalviLinStateManager();
		}

		/// <summary>
		/// The steps run in a fixed order. Render targets and shaders come first. The worlds must
		/// load before SetWorldLayer can index mWorldLayers. The HUD must exist before SetHero,
		/// which calls mHUD.UpdateSelectedItems. A room must be current before the save point can
		/// be looked up in it.
		/// </summary>
		public override void Initialize()
		{
			SetPaused(false);
			RebuildRenderTargets();
			// Step and polarity values passed to the cellular-automata renderer.
			float mStepY = 1f / 11f;
			float mPolarity = 0.5f;
			mCellularAutomataRenderer = new THCellularAutomataRenderer(mDeviceManager, mContent, DalviLin.mGraphics.GetCellularAutomataDimensions().X, DalviLin.mGraphics.GetCellularAutomataDimensions().Y, mStepY, mPolarity);
			mShadowRenderer = new THShadowRenderer();
			mDamageableTileRenderer = new THDamageableTileRenderer();
			Texture2D mStaticTexture = DalviLin.mGraphics.GetStaticTexture();
			int staticWidth = DalviLin.mGraphics.GetStaticTexture().Width;
			int staticHeight = DalviLin.mGraphics.GetStaticTexture().Height;
			mCrackedTileTexture = mContent.Load<Texture2D>("Art/TileSets/CrackedTiles");
			mCrackedTileBreachTexture = mContent.Load<Texture2D>("Art/TileSets/CrackedTilesBreach");
			mCrackedCrateTexture = mContent.Load<Texture2D>("Art/TileSets/CrackedCrates");
			mKiBreachPortalTexture = mContent.Load<Texture2D>("Art/Textures/Effects/KiBreachPortal");
			mIndraEffect = DalviLin.mGraphics.CreateShader("THIndraShader");
			mTileEffect = DalviLin.mGraphics.CreateShader("THTileShader");
			mDamageableTileEffect = DalviLin.mGraphics.CreateShader("THDamageableTileShader");
			mGlitchableTileEffect = DalviLin.mGraphics.CreateShader("THGlitchableTileShader");
			mNPCEffect = DalviLin.mGraphics.CreateShader("THNPCShader");
			mGridEffect = DalviLin.mGraphics.CreateShader("THRandomizedGridShader");
			// Clone of the grid shader; the glitch bomb effect later gets its own grid cell size
			// from Draw.
			mGlitchBombEffect = mGridEffect.Clone();
			mItemEffect = DalviLin.mGraphics.CreateShader("THItemShader");
			mLaserEffect = DalviLin.mGraphics.CreateShader("THLaserShader");
			mDeferredLightingEffect = DalviLin.mGraphics.CreateShader("THDeferredLightingShader");
			mVisionEffect = DalviLin.mGraphics.CreateShader("THVisionShader");
			mIndraEffect.CurrentTechnique = mIndraEffect.Techniques["DefaultTechnique"];
			mTileEffect.CurrentTechnique = mTileEffect.Techniques["DefaultTechnique"];
			mDamageableTileEffect.CurrentTechnique = mDamageableTileEffect.Techniques["DefaultTechnique"];
			mGlitchableTileEffect.CurrentTechnique = mGlitchableTileEffect.Techniques["CorruptionTechnique"];
			mNPCEffect.CurrentTechnique = mNPCEffect.Techniques["DefaultTechnique"];
			mGridEffect.CurrentTechnique = mGridEffect.Techniques["DefaultTechnique"];
			mGlitchBombEffect.CurrentTechnique = mGlitchBombEffect.Techniques["DefaultTechnique"];
			mItemEffect.CurrentTechnique = mItemEffect.Techniques["DefaultTechnique"];
			mLaserEffect.CurrentTechnique = mLaserEffect.Techniques["DefaultTechnique"];
			mDeferredLightingEffect.CurrentTechnique = mDeferredLightingEffect.Techniques["DeferredLightingTechnique"];
			mVisionEffect.CurrentTechnique = mVisionEffect.Techniques["DefaultTechnique"];
			DalviLin.mGame.GetBackgroundEffect().CurrentTechnique = DalviLin.mGame.GetBackgroundEffect().Techniques["DefaultTechnique"];
			// These are one-time shader parameters (static texture and sizes). The per-frame ones,
			// such as the cellular-automata texture, offsets and pulse values, are set in Draw.
			THGraphics.SetEffectParameter(mIndraEffect, "StaticTexture", mStaticTexture);
			THGraphics.SetEffectParameter(mIndraEffect, "StaticSize", new Vector2(staticWidth, staticHeight));
			THGraphics.SetEffectParameter(mIndraEffect, "CellularAutomataSize", new Vector2(mCellularAutomataRenderer.GetWidth(), mCellularAutomataRenderer.GetHeight()));
			THGraphics.SetEffectParameter(mNPCEffect, "StaticTexture", mStaticTexture);
			THGraphics.SetEffectParameter(mNPCEffect, "StaticSize", new Vector2(staticWidth, staticHeight));
			THGraphics.SetEffectParameter(mNPCEffect, "CellularAutomataSize", new Vector2(DalviLin.mGraphics.GetCellularAutomataDimensions().X, DalviLin.mGraphics.GetCellularAutomataDimensions().Y));
			THGraphics.SetEffectParameter(DalviLin.mGame.GetSpineEffect(), "StaticTexture", mStaticTexture);
			THGraphics.SetEffectParameter(DalviLin.mGame.GetSpineEffect(), "StaticSize", new Vector2(staticWidth, staticHeight));
			THGraphics.SetEffectParameter(DalviLin.mGame.GetSpineEffect(), "CellularAutomataSize", new Vector2(DalviLin.mGraphics.GetCellularAutomataDimensions().X, DalviLin.mGraphics.GetCellularAutomataDimensions().Y));
			THGraphics.SetEffectParameter(mGridEffect, "CellularAutomataSize", new Vector2(DalviLin.mGraphics.GetCellularAutomataDimensions().X, DalviLin.mGraphics.GetCellularAutomataDimensions().Y));
			THGraphics.SetEffectParameter(mGridEffect, "Intensity", 1f);
			THGraphics.SetEffectParameter(mGlitchBombEffect, "CellularAutomataSize", new Vector2(DalviLin.mGraphics.GetCellularAutomataDimensions().X, DalviLin.mGraphics.GetCellularAutomataDimensions().Y));
			THGraphics.SetEffectParameter(mGlitchBombEffect, "Intensity", 1f);
			THGraphics.SetEffectParameter(mGlitchableTileEffect, "CellularAutomataSize", new Vector2(DalviLin.mGraphics.GetCellularAutomataDimensions().X, DalviLin.mGraphics.GetCellularAutomataDimensions().Y));
			THGraphics.SetEffectParameter(mGlitchableTileEffect, "StaticTexture", mStaticTexture);
			THGraphics.SetEffectParameter(mGlitchableTileEffect, "StaticSize", new Vector2(staticWidth, staticHeight));
			THGraphics.SetEffectParameter(DalviLin.mGame.GetBackgroundEffect(), "CellularAutomataSize", new Vector2(mCellularAutomataRenderer.GetWidth(), mCellularAutomataRenderer.GetHeight()));
			mPasswordManager = new THPasswordManager();
			mGlitchFactory = new THGlitchFactory(mContent, "Content/XML/Glitches.xml");
			mHackFactory = new THHackFactory(mContent, "Content/XML/Hacks.xml");
			mPathManager = new THPathManager();
			mEffectsManager = new THEffectsManager(mContent);
			mWeaponFactory = new THWeaponFactory(mContent);
			// Loads both weapon files into the one factory before InitWeapons runs over the
			// combined set.
			mWeaponFactory.LoadWeapons(mContent, "Content/XML/Weapons.xml");
			mWeaponFactory.LoadWeapons(mContent, "Content/XML/WeaponsNPCs.xml");
			mWeaponFactory.InitWeapons();
			mActionFactory = new THAIActionFactory();
			mNPCFactory = new THNPCFactory();
			mNPCFactory.LoadNPCs("Content/XML/NPCs.xml");
			mNPCFactory.LoadNPCs("Content/XML/NPCProps.xml");
			mNPCFactory.LoadNPCs("Content/XML/NPCEnemies.xml");
			mNPCFactory.LoadNPCs("Content/XML/NPCUtilityDrones.xml");
			LoadWorlds();
			THSaveData current = DalviLin.mGame.GetCurrentSave();
			THWorldLayerType saveWorldType = current.GetSaveWorldType();
			// A null hero means no hero is added to the room yet; the heroes are created below and
			// added to the room explicitly.
			SetWorldLayer(null, saveWorldType, current.GetSaveRoom(saveWorldType));
			mHUD = new THHUD(mContent, current);
			mHUD.UpdateSelectedItems();
			mButtonPrompt = new THButtonPrompt(mContent);
			string savePointName = current.GetSavePoint(saveWorldType);
			// The save point is either a save station object in the room or a named trigger
			// region. The cast yields null in the second case, and the trigger region's bounds are
			// used instead.
			THApocalypseSaveStation mApocalypseSaveStation = mCurrentRoom.GetSaveStation(savePointName) as THApocalypseSaveStation;
			RectangleF boundingRectangle;
			if (mApocalypseSaveStation != null)
			{
				boundingRectangle = mApocalypseSaveStation.GetWorldCollisionBounds().CreateBoundingRect();
			}
			else
			{
				boundingRectangle = mCurrentRoom.GetTriggerRegion(savePointName).GetBounds().CreateBoundingRect();
			}
			// Both heroes are first placed at the bottom-center of the save point's bounds, so
			// they spawn standing on its floor.
			Vector2 bottomCenter = boundingRectangle.GetBottomCenter();
			mIndra = new THIndra(mContent, bottomCenter, current);
			mIndra.SetPosition(bottomCenter);
			mHeroes.Add(mIndra);
			// In the trapped-as-drone state, Indra is created but hidden, so she still exists for
			// code that reads her position and room.
			if (current.GetAvatarState() == THAvatarState.TRAPPED_AS_DRONE)
			{
				mIndra.SetVisible(false);
			}
			mDrone = new THDrone(mContent, bottomCenter, current);
			mDrone.SetPosition(bottomCenter);
			mHeroes.Add(mDrone);
			if (current.GetCurrentHero() == THHeroType.Indra)
			{
				SetHero(mIndra);
				mCurrentRoom.AddHero(mIndra);
			}
			else
			{
				SetHero(mDrone);
				current.GetIndraPos(out var mSavePosition, out var savedRoom, out var savedWorld);
				mIndra.SetPosition(mSavePosition);
				mCurrentRoom.AddHero(mDrone);
				if (current.GetAvatarState() == THAvatarState.NORMAL && savedWorld != null)
				{
					// The saved world name is parsed case-insensitively into the layer enum. For
					// example, "breach" selects THWorldLayerType.Breach.
					THWorldLayerType newWorldType = (THWorldLayerType)Enum.Parse(typeof(THWorldLayerType), savedWorld, ignoreCase: true);
					mWorldLayers[(int)newWorldType].GetRoom(savedRoom).AddHero(mIndra);
					mDrone.TakeControl();
					mIndra.EnterDroneControlAnimation();
				}
				mDrone.Deploy(bottomCenter, THDroneHatchConditions.LOADED_FROM_SAVE);
			}
			DalviLin.GetGameplay().GetPasswordManager().OnPasswordsChanged();
			// The save point chooses the opening UI state: "CheckPoint1" plays the intro, a save
			// station plays the station load sequence, and any other point uses the checkpoint
			// load state.
			if (savePointName == "CheckPoint1")
			{
				DalviLinState initialState = new THIntroLoadState(mCurrentHero, savePointName);
				DalviLin.mGame.AddUIState(initialState);
			}
			else if (mApocalypseSaveStation != null)
			{
				DalviLinState initialState2 = new THApocalypseSaveStationLoadState(mCurrentHero, savePointName, null, false, false);
				DalviLin.mGame.AddUIState(initialState2);
			}
			else
			{
				DalviLinState initialState3 = new THCheckPointLoadState(mCurrentHero, savePointName, null, false, true);
				DalviLin.mGame.AddUIState(initialState3);
			}
		}

		/// <summary>
		/// Frees and reallocates every pooled target. This keeps the buffers in step with the
		/// current draw size and detail setting. The tile set targets are rebuilt only once a tile
		/// set texture exists, and the contrast pass is marked dirty because the new target is
		/// empty.
		/// </summary>
		public override void RebuildRenderTargets()
		{
			DisposeRenderTargets();
			mDrawBuffer = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "THGameplayState.DrawBuffer");
			mParallaxBuffer = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "THGameplayState.ParallaxBuffer");
			mVisionBuffer = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "THGameplayState.VisionBuffer");
			if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
			{
				mDistortionBuffer = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "THGameplayState.DistortionBuffer");
			}
			if (mTileSetTexture != null)
			{
				mTileSetContrastRenderTarget = THRenderTargetPool.Alloc(mTileSetTexture.Width, mTileSetTexture.Height, mTileSetName);
				mTileSetContrastDirty = true;
				mTileSetRenderTarget = THRenderTargetPool.Alloc(mTileSetTexture.Width, mTileSetTexture.Height, mTileSetName);
			}
		}

		/// <summary>
		/// Each Free takes the field by reference. Shutdown still assigns null to the tile set
		/// fields afterwards, and calling this with null fields, as RebuildRenderTargets does on
		/// first use, is expected.
		/// </summary>
		internal void DisposeRenderTargets()
		{
			THRenderTargetPool.Free(ref mDrawBuffer);
			THRenderTargetPool.Free(ref mParallaxBuffer);
			THRenderTargetPool.Free(ref mVisionBuffer);
			THRenderTargetPool.Free(ref mDistortionBuffer);
			THRenderTargetPool.Free(ref mTileSetRenderTarget);
			THRenderTargetPool.Free(ref mTileSetContrastRenderTarget);
		}

		internal RenderTarget2D GetDistortionBuffer()
		{
			return mDistortionBuffer;
		}

		internal RenderTarget2D GetParallaxBuffer()
		{
			return mParallaxBuffer;
		}

		internal RenderTarget2D GetVisionBuffer()
		{
			return mVisionBuffer;
		}

		/// <summary>
		/// Tears down in dependency order. UI states go first so none of them touch the resources
		/// released below. Render targets are returned to the pool before the content manager is
		/// disposed. Rooms are deactivated, sounds are stopped and global CRT and time-stretch
		/// settings are reset. A forced collection then reclaims the released objects.
		/// </summary>
		public override void Shutdown()
		{
			THDebug.Print(THLogPriority.DEBUG, "Shutting down GamePlayState.");
			base.Shutdown();
			DalviLin.mGame.GetUIStateManager().ShutdownAll();
			mWeaponFactory.Shutdown();
			mWeaponFactory = null;
			mCellularAutomataRenderer.Shutdown();
			mCellularAutomataRenderer = null;
			mShadowRenderer.Shutdown();
			mShadowRenderer = null;
			mDamageableTileRenderer.Shutdown();
			mDamageableTileRenderer = null;
			DisposeRenderTargets();
			mTileSetRenderTarget = null;
			mTileSetContrastRenderTarget = null;
			mContent.Dispose();
			mContent = null;
			foreach (KeyValuePair<string, THParallaxSet> mBackgroundSet in mBackgroundSetDictionary)
			{
				mBackgroundSet.Value.Shutdown();
			}
			mBackgroundSetDictionary = null;
			if (mCurrentRoom != null)
			{
				mCurrentRoom.Deactivate();
				mCurrentRoom = null;
			}
			if (mPreviousRoom != null)
			{
				mPreviousRoom.Deactivate();
				mPreviousRoom = null;
			}
			if (mAmbientSound != null)
			{
				mAmbientSound.Stop();
				mAmbientSound = null;
			}
			if (mPreviousAmbientSound != null)
			{
				mPreviousAmbientSound.Stop();
				mPreviousAmbientSound = null;
			}
			// Fixed count of 3 matches the array size made in LoadWorlds.
			for (int i = 0; i < 3; i++)
			{
				mWorldLayers[i].Shutdown();
				mWorldLayers[i] = null;
			}
			mWorldLayers = null;
			mEffectsManager.OnPrimaryStateShutdown();
			mEffectsManager.Shutdown();
			mEffectsManager = null;
			mTileSetTexture = null;
			DalviLin.mGraphics.SetCRTEffectAmount(0f, 0f);
			DalviLin.mGraphics.SetCRTEffectAdder(0f);
			DalviLin.mGame.SetTimeStretch(1f);
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		/// <summary>
		/// Later sets with the same name overwrite earlier ones, because the dictionary indexer
		/// replaces existing keys.
		/// </summary>
		internal void LoadBackgrounds(string xmlName)
		{
			THParallaxXML parallaxXML = (THParallaxXML)THXMLDataLoader.DeserializeUncached(xmlName, typeof(THParallaxXML));
			foreach (THParallaxSetData mBackgroundSet in parallaxXML.mBackgroundSets)
			{
				mBackgroundSetDictionary[mBackgroundSet.mName] = THParallaxSet.Create(mContent, mBackgroundSet);
			}
		}

		/// <summary>
		/// Builds the three world layers from the main tile map named in World.xml, creates the
		/// areas and loads every background set. It then recomputes the save's screen counts from
		/// the freshly built rooms.
		/// </summary>
		internal void LoadWorlds()
		{
			mWorldLayers = new THWorldLayer[3];
			mWorldData = (THWorldData)THXMLDataLoader.DeserializeUncached("Content/Areas/World.xml", typeof(THWorldData));
			string tileMapName = mWorldData.mMainTileMapName;
			mTileMap = mContent.Load<THTileMap>("Art/TileMaps/" + tileMapName);
			mTileMap.Initialize(mContent);
			mTileSetName = mTileMap.mTileSetName;
			string asset = mTileSetName + "HighContrast";
			mAreas = new List<THArea>();
			foreach (THAreaData mArea in mWorldData.mAreas)
			{
				THArea area = new THArea(mArea, mContent);
				mAreas.Add(area);
				mAreaDictionary[mArea.mName] = area;
			}
			mSpriteTilesEnabled = true;
			// The tile set textures are loaded only once; a texture already assigned, for example
			// through SetTileSetTexture, is kept.
			if (mTileSetTexture == null)
			{
				mTileSetTexture = mContent.Load<Texture2D>("Art/TileSets/" + mTileSetName);
				mTileSetHighContrastTexture = mContent.Load<Texture2D>("Art/TileSets/" + asset);
			}
			mTileSetContrastRenderTarget = THRenderTargetPool.Alloc(mTileSetTexture.Width, mTileSetTexture.Height, asset);
			mTileSetRenderTarget = THRenderTargetPool.Alloc(mTileSetTexture.Width, mTileSetTexture.Height, mTileSetName);
			mBackgroundSetDictionary = new Dictionary<string, THParallaxSet>();
			LoadBackgrounds("Content/Art/Backgrounds/XML/FrontParallax.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/Afterworld.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/Antarctica.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/Postarctica.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/PostarcticaBreach.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/Taiga.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/TaigaBreach.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/GlacialLake.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/GlacialLakeBreach.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/HighDesert.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/HighDesertBreach.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/Oasis.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/OasisBreach.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/WorldStream.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/Beach.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/BeachBreach.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/Caverns.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/CavernsBreach.xml");
			LoadBackgrounds("Content/Art/Backgrounds/XML/Filter.xml");
			THSaveData current = DalviLin.mGame.GetCurrentSave();
			// Totals are cleared before the layers are created, then recomputed after all layers
			// exist, so the counts reflect the rooms built here.
			current.ClearTotalItemAndScreenCounts();
			foreach (THTileMapGroup mTileMapGroup in mTileMap.mTileMapGroups)
			{
				THWorldLayerType worldType = mTileMapGroup.GetWorldType();
				THWorldLayer worldLayer = new THWorldLayer(mTileMapGroup, mContent, worldType);
				// Each group's world type becomes its array slot. A second group with the same
				// type would replace the first in both the array and the named layer field.
				mWorldLayers[(int)mTileMapGroup.GetWorldType()] = worldLayer;
				switch (worldType)
				{
				case THWorldLayerType.Outside:
					mOutsideLayer = worldLayer;
					break;
				case THWorldLayerType.Inside:
					mInsideLayer = worldLayer;
					break;
				case THWorldLayerType.Breach:
					mBreachLayer = worldLayer;
					break;
				}
			}
			RebuildPlayerScreenCount();
			current.ComputeTotalScreenCount();
			// Uses mCurrentWorldType, which is Outside until SetWorldLayerOnly changes it.
			mCurrentTileMapGroup = mWorldLayers[(int)mCurrentWorldType].GetTileMapGroup();
		}

		/// <summary>
		/// Recounts how many automap screens the player has visited, per area and in total, across
		/// the Outside and Breach layers. It counts visited cells inside each room's automap
		/// bounds. For example, a room with bounds X 3..4 and Y 2 covers cells (3,2) and (4,2); if
		/// only (3,2) has the VISITED flag, its area and the total each gain 1.
		/// </summary>
		internal void RebuildPlayerScreenCount()
		{
			THSaveData current = DalviLin.mGame.GetCurrentSave();
			current.mScreenCount = 0;
			foreach (THWorldLayer worldLayer in mWorldLayers)
			{
				// The Inside layer is never counted.
				if (worldLayer.GetWorldType() == THWorldLayerType.Inside)
				{
					continue;
				}
				THWorldLayerSaveData worldLayerSaveData = current.GetWorldLayerSaveData(worldLayer.GetWorldType());
				foreach (THAreaSaveData mArea in worldLayerSaveData.mAreas)
				{
					// Per-area counts are zeroed before counting so repeated calls do not
					// accumulate.
					mArea.mScreenCount = 0;
				}
				THAutoMapData autoMap = DalviLin.mGame.GetCurrentSave().GetAutoMap(worldLayer.GetName());
				foreach (THRoom room in worldLayer.GetRoomList())
				{
					THArea area = room.GetArea();
					// Rooms with no area, or whose area is marked as excluded from the count, add
					// nothing.
					if (area != null && !area.GetAreaData().mExcludedFromCount)
					{
						THAreaSaveData areaSaveData = worldLayerSaveData.CreateOrGetAreaSaveData(area.GetName());
						Rectangle autoMapBounds = room.GetAutoMapBounds();
						for (int mY = autoMapBounds.Y; mY < autoMapBounds.Bottom; mY++)
						{
							for (int mX = autoMapBounds.X; mX < autoMapBounds.Right; mX++)
							{
								if ((autoMap.GetDataAtCell(mX, mY) & THAutoMapCellFlags.VISITED) != 0)
								{
									areaSaveData.mScreenCount++;
									current.mScreenCount++;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Switches the current layer and automap without loading a room. Entering Breach from
		/// another layer sets the camera pixel clamp to 2 and tells the drone it entered. Every
		/// other call sets the clamp to 1 and, when the hero is the drone, calls OnBreachExit.
		/// </summary>
		public THWorldLayer SetWorldLayerOnly(THHero hero, THWorldLayerType worldType)
		{
			THDebug.Print(THLogPriority.INFO, "Setting world layer " + worldType.ToString());
			DalviLin.mGame.GetCurrentSave().SetCurrentAutomap(worldType.ToString());
			THDebug.Print(THLogPriority.INFO, "Finished setting world layer " + worldType.ToString());
			THWorldLayerType previousWorldType = mCurrentWorldType;
			mCurrentWorldType = worldType;
			mCurrentTileMapGroup = mWorldLayers[(int)mCurrentWorldType].GetTileMapGroup();
			if (worldType != previousWorldType && worldType == THWorldLayerType.Breach)
			{
				mCamera.SetPixelClamp(2f);
				if (hero == mDrone && mDrone != null)
				{
					mDrone.OnBreachEnter();
				}
			}
			else
			{
				mCamera.SetPixelClamp(1f);
				if (hero == mDrone && mDrone != null)
				{
					mDrone.OnBreachExit();
				}
			}
			return mWorldLayers[(int)worldType];
		}

		public THRoom SetWorldLayer(THHero hero, string worldName, string roomName)
		{
			// A null world name falls back to Outside; any other value must parse,
			// case-insensitively, as a layer name.
			THWorldLayerType newWorldType = ((worldName == null) ? THWorldLayerType.Outside : ((THWorldLayerType)Enum.Parse(typeof(THWorldLayerType), worldName, ignoreCase: true)));
			return SetWorldLayer(hero, newWorldType, roomName);
		}

		public THRoom SetWorldLayer(THHero hero, THWorldLayerType worldType, string roomName)
		{
			SetWorldLayerOnly(hero, worldType);
			return LoadRoom(mWorldLayers[(int)worldType], hero, roomName);
		}

		/// <summary>
		/// Makes newRoomName the current room of the given layer. The room two steps back is
		/// deactivated, and the room just left is paused in place so both can be drawn during a
		/// transition. The ambient sound changes, the hero is moved across, the new room is
		/// activated or unpaused and entered, and the cellular automata is reset.
		/// </summary>
		public THRoom LoadRoom(THWorldLayer worldLayer, THHero hero, string newRoomName)
		{
			THDebug.Print(THLogPriority.DEBUG, "Loading room " + newRoomName);
			// This deactivates the older previous room before mPreviousRoom is overwritten, unless
			// it is the room being entered.
			if (mPreviousRoom != null && mPreviousRoom.GetName() != newRoomName)
			{
				mPreviousRoom.Deactivate();
			}
			if (mCurrentRoom != null)
			{
				THDebug.Print(THLogPriority.DEBUG, "Setting previous room to " + mCurrentRoom.GetName());
			}
			mPreviousRoom = mCurrentRoom;
			if (mPreviousRoom != null)
			{
				// Re-entering the same room, as ScreenshotLayer and SaveGame-style reloads can,
				// skips removing the hero and calling OnExit; the room is still paused until the
				// new current room takes over.
				if (mPreviousRoom.GetName() != newRoomName)
				{
					if (hero != null)
					{
						mPreviousRoom.RemoveHero(hero);
					}
					mPreviousRoom.OnExit();
				}
				mPreviousRoom.SetFullyPaused(true);
			}
			worldLayer.SetCurrentRoom(newRoomName);
			mCurrentRoom = worldLayer.GetCurrentRoom();
			mPreviousAmbientSound = mAmbientSound;
			string property = mCurrentRoom.GetProperty("AmbientSound");
			if (!string.IsNullOrEmpty(property))
			{
				mAmbientSound = DalviLin.mGame.mAudio.CreateSoundEffect(property);
			}
			else
			{
				mAmbientSound = null;
			}
			// A new sound starts and the old one fades. When both are null, or the same instance,
			// nothing changes.
			if (mAmbientSound != mPreviousAmbientSound)
			{
				if (mAmbientSound != null)
				{
					mAmbientSound.Play();
				}
				if (mPreviousAmbientSound != null)
				{
					mPreviousAmbientSound.FadeOut();
				}
			}
			THParallaxSet parallaxSet = worldLayer.GetParallaxSet();
			if (parallaxSet != null)
			{
				DalviLin.mGraphics.SetBreachEffectParams(parallaxSet.GetBreachEffectParams());
			}
			mPreviousArea = mCurrentArea;
			mCurrentArea = mCurrentRoom.GetArea();
			if (mCurrentArea == null)
			{
				mCurrentArea = mPreviousArea;
			}
			if (hero != null)
			{
				mCurrentRoom.AddHero(hero);
				// Brings Indra along when the drone enters the room she is in, but only in the
				// normal avatar state.
				if (hero != mIndra && DalviLin.mGame.GetCurrentSave().GetAvatarState() == THAvatarState.NORMAL && mIndra.GetCurrentRoom() == mCurrentRoom)
				{
					mCurrentRoom.AddHero(mIndra);
				}
			}
			// Rooms are activated only on first entry; a room that is already active, such as one
			// left paused as the previous room, is simply unpaused.
			if (!mCurrentRoom.GetActivated())
			{
				mCurrentRoom.Activate();
			}
			else
			{
				mCurrentRoom.SetFullyPaused(false);
			}
			mCurrentRoom.OnEnter();
			mCellularAutomataRenderer.ScheduleReset();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return mCurrentRoom;
		}

		internal void SetIsInNormalRoomTransition(bool onoff)
		{
			mNormalRoomTransition = onoff;
		}

		internal bool GetIsInNormalRoomTransition()
		{
			return mNormalRoomTransition;
		}

		internal bool GetIsInUdugRoomTransition()
		{
			return mUdugRoomTransition;
		}

		internal void SetIsInUdugRoomTransition(bool onoff)
		{
			mUdugRoomTransition = onoff;
		}

		/// <summary>
		/// True while either kind of room transition is in progress.
		/// </summary>
		internal bool GetIsInAnyRoomTransition()
		{
			return mUdugRoomTransition || mNormalRoomTransition;
		}

		internal void SetIsFinalBattle(bool onoff)
		{
			mIsFinalBattle = onoff;
		}

		internal bool GetIsFinalBattle()
		{
			return mIsFinalBattle;
		}

		/// <summary>
		/// Turning the escape sequence on creates the alarm and restarts the countdown at
		/// COUNTDOWN_FRAMES. Turning it off leaves the countdown and alarm as they are.
		/// </summary>
		internal void SetIsEscapeSequence(bool onoff)
		{
			mIsEscapeSequence = onoff;
			if (onoff)
			{
				mAlarm = DalviLin.mGame.mAudio.CreateSoundEffect("Alarm2", 2);
				SetCountDownFrames(COUNTDOWN_FRAMES);
			}
		}

		internal bool IsEscapeSequence()
		{
			return mIsEscapeSequence;
		}

		internal void SetUseEmergencyLighting(bool onoff)
		{
			mUseEmergencyLighting = onoff;
		}

		internal bool UseEmergencyLighting()
		{
			return mUseEmergencyLighting;
		}

		internal float GetCountDownFrames()
		{
			return mCountDownFrames;
		}

		internal void SetCountDownFrames(float frames)
		{
			mCountDownFrames = frames;
		}

		/// <summary>
		/// Blends between the two emergency colors by the audio pulse value at 4, so the lighting
		/// pulses with the audio pulse. It returns the first color when the pulse is 0 and the
		/// second when it is 1.
		/// </summary>
		internal Color GetEmergencyLightingColor()
		{
			float pulseValue = DalviLin.mGame.mAudio.GetPulseValue(4f);
			return Color.Lerp(DalviLinConstants.mEmergencyLightingColor1, DalviLinConstants.mEmergencyLightingColor2, pulseValue);
		}

		internal THArea GetArea(string name)
		{
			if (mAreaDictionary.ContainsKey(name))
			{
				return mAreaDictionary[name];
			}
			return null;
		}

		internal void SetBypassRendering(bool onoff)
		{
			mBypassRendering = onoff;
		}

		/// <summary>
		/// Setting this true makes the next DrawTileSet rerun the contrast pass, for example after
		/// the platform contrast setting changes.
		/// </summary>
		internal void SetTilesetContrastDirty(bool onoff)
		{
			mTileSetContrastDirty = onoff;
		}

		public THTileMapGroup GetCurrentTileMapGroup()
		{
			return mCurrentTileMapGroup;
		}

		internal THWorldData GetWorldData()
		{
			return mWorldData;
		}

		internal THTileMap GetTileMap()
		{
			return mTileMap;
		}

		internal THWorldLayer GetBreachLayer()
		{
			return mBreachLayer;
		}

		internal THWorldLayer GetOutsideLayer()
		{
			return mOutsideLayer;
		}

		internal THWorldLayer GetInsideLayer()
		{
			return mInsideLayer;
		}

		public RenderTarget2D GetTileSetRenderTarget()
		{
			return mTileSetRenderTarget;
		}

		internal void SetTileSetTexture(Texture2D texture)
		{
			mTileSetTexture = texture;
		}

		internal Texture2D GetTileSetTexture()
		{
			return mTileSetTexture;
		}

		internal string GetTileSetName()
		{
			return mTileSetName;
		}

		internal THIndra GetIndra()
		{
			return mIndra;
		}

		internal THTrace GetTrace()
		{
			// Null unless the current hero is a THTrace.
			return mCurrentHero as THTrace;
		}

		internal THDrone GetDrone()
		{
			return mDrone;
		}

		internal THHero GetHero()
		{
			return mCurrentHero;
		}

		internal List<THHero> GetHeroes()
		{
			return mHeroes;
		}

		/// <summary>
		/// Deactivates the previous hero before activating the new one. It records the hero type in
		/// the save and refreshes the HUD's items, so mHUD must already exist.
		/// </summary>
		internal void SetHero(THHero hero)
		{
			if (mCurrentHero != null)
			{
				mCurrentHero.SetActiveHero(false);
			}
			mCurrentHero = hero;
			hero.SetActiveHero(true);
			DalviLin.mGame.GetCurrentSave().SetCurrentHero(hero.GetHeroType());
			mHUD.UpdateSelectedItems();
		}

		/// <summary>
		/// Saves using the current room, the current world layer and the current area's name, if
		/// any.
		/// </summary>
		internal bool SaveGame(string savePoint, Vector2 savePos)
		{
			string saveArea = null;
			THArea currentArea = GetCurrentArea();
			if (currentArea != null)
			{
				saveArea = currentArea.GetName();
			}
			return SaveGame(savePoint, savePos, GetCurrentRoom().GetName(), saveArea, GetCurrentWorldLayer().GetWorldType());
		}

		/// <summary>
		/// Writes the save point into either the normal or the breach slots depending on the layer.
		/// It also records which layer the active hero saved in, restores hit points and writes
		/// both the save and the settings. It returns false when the save manager reports a nonzero
		/// result, and shows the out-of-disk dialog for that specific result.
		/// </summary>
		internal bool SaveGame(string savePoint, Vector2 savePos, string saveRoom, string saveArea, THWorldLayerType saveLayer)
		{
			THSaveData current = DalviLin.mGame.GetCurrentSave();
			if (GetHero() == DalviLin.GetGameplay().GetIndra())
			{
				current.mSaveWorld = saveLayer.ToString();
			}
			else
			{
				current.mDroneSaveWorld = saveLayer.ToString();
			}
			if (saveLayer != THWorldLayerType.Breach)
			{
				current.mSaveRoom = saveRoom;
				current.mSavePoint = savePoint;
				// An empty area name keeps the previously saved area instead of clearing it.
				if (!string.IsNullOrEmpty(saveArea))
				{
					current.mSaveArea = saveArea;
				}
				current.mSaveRoomPos = savePos;
			}
			else
			{
				current.mBreachSaveRoom = saveRoom;
				current.mBreachSavePoint = savePoint;
				if (!string.IsNullOrEmpty(saveArea))
				{
					current.mBreachSaveArea = saveArea;
				}
				current.mBreachSaveRoomPos = savePos;
			}
			current.SetIndraPos(GetIndra().GetPosition(), GetIndra().GetCurrentRoomName(), GetIndra().GetCurrentWorldName());
			current.RestoreHitPoints();
			DalviLin.GetGameplay().GetDrone().RestoreHitPoints();
			THSaveManager.ClearResults();
			DalviLin.mGame.GetSaveManager().SaveGame(current, DalviLin.mGame.GetCurrentSaveIndex());
			DalviLin.mGame.GetSaveManager().SaveObject(DalviLin.mGame.GetSettingsData(), "Settings.xml");
			bool result = true;
			// Clearing the dirty flag here marks the failure as handled, so it is not reported
			// again.
			if (THSaveManager.GetSaveResult() != 0)
			{
				result = false;
				THSaveManager.mSaveResultDirty = false;
				if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
				{
					THSaveManager.DisplayOutOfSpaceDialog();
				}
			}
			return result;
		}

		/// <summary>
		/// Swaps control from sourceHero to destHero at the source's position, carrying over the
		/// jump or idle state, facing, velocity, ground NPC and flashlight. It refuses with an
		/// error sound in the Breach layer, or when the destination's collision box cannot fit at
		/// that spot.
		/// </summary>
		internal void NanoTransform(THHero sourceHero, THHero destHero)
		{
			if (mCurrentWorldType == THWorldLayerType.Breach)
			{
				DalviLin.mGame.mAudio.mDroneErrorSound.Play(sourceHero.GetPosition());
				return;
			}
			// Ends any swarm transform still running so only one is active at a time.
			if (mSwarmTransformState != null)
			{
				mSwarmTransformState.SetFinished(true);
				mSwarmTransformState.Shutdown();
				mSwarmTransformState = null;
			}
			Vector2 position = sourceHero.GetPosition();
			// The destination's original flip is kept so it can be restored if the transform is
			// refused.
			SpriteEffects flip = destHero.mSprite.GetFlip();
			destHero.mSprite.SetFlip(sourceHero.GetSprite().GetFlip());
			if (sourceHero.GetStateType() == THHeroStates.JUMP)
			{
				THHeroJumpState jumpState = (THHeroJumpState)sourceHero.GetCurrentState();
				THJumpSubState subState = jumpState.GetSubState();
				THJumpSourceState sourceState = jumpState.GetSourceState();
				THJumpSubState newSubState;
				// Mid-air sub-states that came from a ledge, barrel or bouncer become a plain
				// mid-jump. Any other sub-state is kept as it is.
				switch (subState)
				{
				case THJumpSubState.LEDGEJUMP:
				case THJumpSubState.MIDJUMP:
				case THJumpSubState.BARRELSPRING:
				case THJumpSubState.BOUNCERJUMP:
					newSubState = THJumpSubState.MIDJUMP;
					break;
				default:
					newSubState = subState;
					break;
				}
				THJumpSourceState mSourceState;
				// Only the default, barrel and bouncer sources carry over; any other source
				// becomes DEFAULT.
				switch (sourceState)
				{
				case THJumpSourceState.DEFAULT:
				case THJumpSourceState.BARREL:
				case THJumpSourceState.BOUNCER:
					mSourceState = sourceState;
					break;
				default:
					mSourceState = THJumpSourceState.DEFAULT;
					break;
				}
				((THHeroJumpState)destHero.SetState(THHeroStates.JUMP)).Init(destHero, newSubState, mSourceState);
			}
			else
			{
				THHeroIdleState idleState = (THHeroIdleState)destHero.SetState(THHeroStates.IDLE);
				destHero.PlayIdleAnim();
				idleState.Init(destHero);
			}
			THCollisionResults outResults = default(THCollisionResults);
			THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
			THCollidable localCollisionBounds = destHero.GetLocalCollisionBounds();
			THRectanglePhysics.ComputeCharacterVersusRoomCollision(destHero, currentRoom, position, localCollisionBounds, Vector2.Zero, 1f, false, out outResults);
			bool canTransform = false;
			// If the destination collides at the source position, it may be pushed out by at most
			// 8 pixels, and the pushed spot must then be clear. For example, a push of 5 pixels to
			// a clear spot is accepted, while a push of 10 pixels is refused.
			if (outResults.mCollisionDirs != 0)
			{
				Vector2 offset = position - outResults.mNewPosition;
				if (offset.Length() <= 8f)
				{
					position = outResults.mNewPosition;
					THRectanglePhysics.ComputeCharacterVersusRoomCollision(destHero, currentRoom, position, localCollisionBounds, Vector2.Zero, 1f, false, out outResults);
					if (outResults.mCollisionDirs == 0)
					{
						canTransform = true;
					}
				}
			}
			else
			{
				canTransform = true;
			}
			if (!canTransform)
			{
				destHero.mSprite.SetFlip(flip);
				DalviLin.mGame.mAudio.mDroneErrorSound.Play(sourceHero.GetPosition());
				return;
			}
			// Interrupts the source's equipped items; null slots are skipped.
			foreach (THWeapon mEquippedItem in sourceHero.GetEquippedItems())
			{
				mEquippedItem?.Interrupt();
			}
			destHero.SetFacing(sourceHero.GetFacing());
			destHero.SetPosition(position);
			// The destination starts hidden; it is the swarm transform state, created below, that
			// is given both heroes.
			destHero.SetVisible(false);
			THNPC groundNPC = sourceHero.GetGroundNPC();
			// A ground NPC the source stood on is passed to the destination, after the destination
			// dismounts any NPC it had.
			if (groundNPC != null)
			{
				sourceHero.OnNPCDismount(groundNPC);
				sourceHero.SetGroundNPC(null);
			}
			if (destHero.GetGroundNPC() != null)
			{
				destHero.OnNPCDismount(destHero.GetGroundNPC());
			}
			destHero.SetGroundNPC(groundNPC);
			float mMaxFrames = 40f;
			Vector2 velocity = sourceHero.GetVelocity();
			mSwarmTransformState = new THSwarmTransformState(sourceHero, destHero, mMaxFrames);
			DalviLin.mGame.AddUIState(mSwarmTransformState);
			sourceHero.SetPaused(true);
			sourceHero.SetInputPaused(true);
			sourceHero.SetVisible(false);
			DalviLin.GetGameplay().mCamera.SetPositionSmoothing(10f);
			DalviLin.GetGameplay().mCamera.SetGradualDisablePositionSmooth(true);
			DalviLin.GetGameplay().mCamera.Follow(destHero.GetSprite());
			DalviLin.GetGameplay().SetHero(destHero);
			destHero.GetFlashlight().CopyPosition(sourceHero.GetFlashlight());
			destHero.SetInputPaused(false);
			destHero.SetPaused(false);
			destHero.SetVelocity(velocity);
			// The source leaves the room, and the destination is added only if it is not already
			// there, so it is never listed twice.
			currentRoom.RemoveHero(sourceHero);
			if (!currentRoom.ContainsHero(destHero))
			{
				currentRoom.AddHero(destHero);
			}
			sourceHero.OnTransformFrom();
			destHero.OnTransformTo();
		}

		internal void SetSwarmTransformState(THSwarmTransformState state)
		{
			mSwarmTransformState = state;
		}

		internal THSwarmTransformState GetSwarmTransformState()
		{
			return mSwarmTransformState;
		}

		internal THWorldLayer GetCurrentWorldLayer()
		{
			return mWorldLayers[(int)mCurrentWorldType];
		}

		internal THWorldLayerType GetCurrentWorldLayerType()
		{
			return mCurrentWorldType;
		}

		internal THWorldLayer GetWorld(THWorldLayerType worldType)
		{
			return mWorldLayers[(int)worldType];
		}

		internal bool IsBreach()
		{
			return mCurrentWorldType == THWorldLayerType.Breach;
		}

		internal THRoom GetCurrentRoom()
		{
			return mCurrentRoom;
		}

		internal THRoom GetPreviousRoom()
		{
			return mPreviousRoom;
		}

		internal THArea GetCurrentArea()
		{
			return mCurrentArea;
		}

		internal THArea GetPreviousArea()
		{
			return mPreviousArea;
		}

		internal ContentManager GetContent()
		{
			return mContent;
		}

		internal override THEffectsManager GetEffectsManager()
		{
			return mEffectsManager;
		}

		public THPathManager GetPathManager()
		{
			return mPathManager;
		}

		public THAIActionFactory GetAIActionFactory()
		{
			return mActionFactory;
		}

		public THNPCFactory GetNPCFactory()
		{
			return mNPCFactory;
		}

		public DalviLinStateManager GetStateManager()
		{
			return mStateManager;
		}

		public THGlitchFactory GetGlitchFactory()
		{
			return mGlitchFactory;
		}

		public THHackFactory GetHackFactory()
		{
			return mHackFactory;
		}

		public THPasswordManager GetPasswordManager()
		{
			return mPasswordManager;
		}

		public THWeaponFactory GetWeaponFactory()
		{
			return mWeaponFactory;
		}

		public THHUD GetHUD()
		{
			return mHUD;
		}

		public THButtonPrompt GetButtonPrompt()
		{
			return mButtonPrompt;
		}

		public Effect GetLaserEffect()
		{
			return mLaserEffect;
		}

		public Effect GetItemEffect()
		{
			return mItemEffect;
		}

		public Effect GetNPCEffect()
		{
			return mNPCEffect;
		}

		public Effect GetGridEffect()
		{
			return mGridEffect;
		}

		public Effect GetGlitchBombEffect()
		{
			return mGlitchBombEffect;
		}

		public Effect GetTileEffect()
		{
			return mTileEffect;
		}

		public Effect GetDamageableTileEffect()
		{
			return mDamageableTileEffect;
		}

		public Effect GetGlitchableTileEffect()
		{
			return mGlitchableTileEffect;
		}

		public Effect GetIndraEffect()
		{
			return mIndraEffect;
		}

		public Effect GetDeferredLightingEffect()
		{
			return mDeferredLightingEffect;
		}

		internal void ScheduleShutdown(DalviLinState nextState)
		{
			mNextState = nextState;
			mScheduleShutdown = true;
		}

		public Texture2D GetCrackedCrateTexture()
		{
			return mCrackedCrateTexture;
		}

		public Texture2D GetCrackedTileTexture()
		{
			return mCrackedTileTexture;
		}

		public Texture2D GetCrackedTileBreachTexture()
		{
			return mCrackedTileBreachTexture;
		}

		public Texture2D GetCellularAutomataTexture()
		{
			return mCellularAutomataRenderer.GetTexture();
		}

		public THShadowRenderer GetShadowRenderer()
		{
			return mShadowRenderer;
		}

		public THDamageableTileRenderer GetDamageableTileRenderer()
		{
			return mDamageableTileRenderer;
		}

		public float GetScreenDistortionChance()
		{
			return mScreenDistortionChance;
		}

		internal void SetScreenDistortionChance(float chance)
		{
			mScreenDistortionChance = chance;
		}

		public float GetScreenDistortionChanceAdder()
		{
			return mScreenDistoritonChanceAdder;
		}

		internal void SetScreenDistortionChanceAdder(float chance)
		{
			mScreenDistoritonChanceAdder = chance;
		}

		internal void SetSpriteTilesEnabled(bool onoff)
		{
			mSpriteTilesEnabled = onoff;
		}

		internal void SetSpriteTileBrightness(float val)
		{
			mSpriteTileBrightness = val;
		}

		internal void SetSpriteTileAlpha(float val)
		{
			mSpriteTileAlpha = val;
		}

		public THParallaxSet GetParallaxSet(string name)
		{
			if (mBackgroundSetDictionary.ContainsKey(name))
			{
				return mBackgroundSetDictionary[name];
			}
			return null;
		}

		/// <summary>
		/// Each call adds at most one distortion explosion: once remaining drops from 1 to 0, the
		/// loop condition fails. A fresh random number is still drawn on each check. The chance is
		/// the base chance plus the adder, so a total of 0.25 fires on roughly a quarter of calls.
		/// </summary>
		internal void UpdateScreenDistortion(float elapsedFrames)
		{
			float chance = mScreenDistortionChance + mScreenDistoritonChanceAdder;
			int remaining = 1;
			while (DalviLin.mGame.GetDateTimeRandom().NextDouble() <= (double)chance && remaining-- > 0)
			{
				if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
				{
					Vector2 position = new Vector2((float)DalviLin.mGame.GetDateTimeRandom().NextDouble(), (float)DalviLin.mGame.GetDateTimeRandom().NextDouble());
					position *= DalviLin.GetGameplay().GetCamera().GetSize();
					position += DalviLin.GetGameplay().GetCamera().GetTopLeft();
					// Snaps the position down to the 8-pixel grid, so 123.7 becomes 120. For
					// negative coordinates, C# % keeps the sign, so -5 snaps to 0.
					position.X -= position.X % 8f;
					position.Y -= position.Y % 8f;
					THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("DistortionTiles", position);
					if (explosion != null)
					{
						explosion.SetDistortionScale((float)DalviLin.mGame.GetDateTimeRandom().NextDouble());
					}
				}
			}
		}

		/// <summary>
		/// Advances the frame counters, the sub-states, the sprite tiles and the current world
		/// layer every call. Effects, screen distortion and the escape countdown advance only while
		/// gameplay is not paused. It returns false once ScheduleShutdown has been called.
		/// </summary>
		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			// Time is scaled by the game speed setting before anything uses it; mEffectiveFrames
			// sums the scaled time, while mTotalFrames counts calls.
			elapsedFrames *= DalviLin.mGame.GetSettingsData().mGameSpeedMultiplier;
			DalviLin.mGame.GetCurrentSave().mEffectiveFrames += elapsedFrames;
			DalviLin.mGame.GetCurrentSave().mTotalFrames++;
			mStateManager.Update(elapsedFrames, elapsedMusicFrames);
			if (mSpriteTilesEnabled && mCurrentArea != null)
			{
				mCurrentArea.UpdateSpriteTiles(elapsedFrames);
				// During a normal room transition, the area being left keeps animating too,
				// provided it differs from the current area.
				if (mNormalRoomTransition && mPreviousArea != mCurrentArea && mPreviousArea != null)
				{
					mPreviousArea.UpdateSpriteTiles(elapsedFrames);
				}
			}
			mWorldLayers[(int)mCurrentWorldType].Update(elapsedFrames, elapsedMusicFrames, mCamera);
			if (!DalviLin.mGame.GetGameplayPaused())
			{
				mEffectsManager.Update(elapsedFrames);
				UpdateScreenDistortion(elapsedFrames);
				if (IsEscapeSequence())
				{
					float previousCountDownFrames = mCountDownFrames;
					mCountDownFrames -= elapsedFrames;
					mBeepFrames += elapsedFrames;
					// The remainder is carried over, so beeps stay 60 frames apart even with
					// fractional steps. For example, reaching 61.5 plays a beep and leaves 1.5.
					if (mBeepFrames >= COUNTDOWN_BEEP_PERIOD)
					{
						mBeepFrames -= COUNTDOWN_BEEP_PERIOD;
						mAlarm.Play(mCamera.GetPosition());
					}
					// This fires only on the frame the counter crosses from zero or above to below
					// zero, so the ending state is requested once; the type check guards against a
					// duplicate.
					if (previousCountDownFrames >= 0f && mCountDownFrames < 0f)
					{
						if (!DalviLin.mGame.GetUIStateManager().ContainsStateOfType(typeof(THEndingState)))
						{
							DalviLinState stateInstance = new THEndingState();
							DalviLin.mGame.AddUIState(stateInstance);
						}
						else
						{
							THDebug.PrintVerbose(THLogPriority.ERROR, "THGameplayState.Update():  Attempted to add THEndingState more than once!");
						}
					}
				}
			}
			mHUD.Update(elapsedFrames);
			mButtonPrompt.Update(elapsedFrames);
			mCellularAutomataRenderer.Update(elapsedFrames);
			return !mScheduleShutdown;
		}

		internal void SetVisionEffectEnabled(bool onoff)
		{
			mVisionEffectEnabled = onoff;
		}

		internal void SetVisionEffectRadius(float radius)
		{
			mVisionEffectRadius = radius;
		}

		internal void SetVisionEffectDarkening(float val)
		{
			mVisionEffectDarkening = val;
		}

		internal void SetVisionEffectAlpha(float val)
		{
			mVisionEffectAlpha = val;
		}

		internal void SetVisionDistortionAmplitude(float amplitude)
		{
			mVisionDistortionAmplitude = amplitude;
		}

		internal void SetVisionEdgeY(float val)
		{
			mVisionEdgeY = val;
		}

		/// <summary>
		/// Renders the other layer's collision into the vision buffer with the vision shader's tile
		/// technique. In Breach it shows the Outside layer at pixel size 2; otherwise it shows the
		/// Breach layer at pixel size 1. It then draws the first breach portal of that layer that
		/// intersects the camera's pixel bounds.
		/// </summary>
		private void DrawVisionBuffer(SpriteBatch spriteBatch)
		{
			DalviLin.mGraphics.SetRenderTarget(mVisionBuffer);
			mDeviceManager.GraphicsDevice.Clear(Color.Transparent);
			Effect visionEffect = mVisionEffect;
			visionEffect.CurrentTechnique = visionEffect.Techniques["TileTechnique"];
			Texture2D staticTexture = DalviLin.mGraphics.GetStaticTexture();
			THGraphics.SetEffectParameter(visionEffect, "StaticTexture", staticTexture);
			THGraphics.SetEffectParameter(visionEffect, "StaticSize", new Vector2(staticTexture.Width, staticTexture.Height));
			THWorldLayerType worldType;
			if (mCurrentWorldType == THWorldLayerType.Breach)
			{
				THGraphics.SetEffectParameter(visionEffect, "PixelSize", new Vector2(2f));
				worldType = THWorldLayerType.Outside;
			}
			else
			{
				THGraphics.SetEffectParameter(visionEffect, "PixelSize", new Vector2(1f));
				worldType = THWorldLayerType.Breach;
			}
			mWorldLayers[(int)worldType].DrawCollision(spriteBatch, mCamera, visionEffect);
			List<THMapObject> breachPortals = mWorldLayers[(int)worldType].GetTileMapGroup().GetBreachPortals();
			// The batch is begun once, with the sprite effect, and is only ended when something
			// was drawn.
			bool begun = false;
			for (int i = 0; i < breachPortals.Count; i++)
			{
				RectangleF bounds = breachPortals[i].GetBounds();
				if (mCamera.GetPixelBounds().Intersects((Rectangle)bounds) && !begun)
				{
					visionEffect = DalviLin.mGame.GetSpriteEffect();
					visionEffect.CurrentTechnique = visionEffect.Techniques["DefaultTechnique"];
					spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, visionEffect);
					spriteBatch.Draw(mKiBreachPortalTexture, (Rectangle)bounds, Color.White);
					begun = true;
				}
			}
			if (begun)
			{
				spriteBatch.End();
			}
		}

		/// <summary>
		/// Darkens the whole screen by mVisionEffectDarkening, then adds the vision buffer through
		/// the vision shader's post technique at mVisionEffectAlpha, then draws the current room's
		/// breach portals. It must follow DrawVisionBuffer in the same frame.
		/// </summary>
		private void DrawVisionEffectPost(SpriteBatch spriteBatch)
		{
			Color interiorColor = new Color(255, 0, 84, 255);
			Color outlineColor = new Color(164, 0, 194, 255);
			Color gridColor = new Color(215, 0, 120, 255);
			Effect visionEffect = mVisionEffect;
			visionEffect.CurrentTechnique = visionEffect.Techniques["PostTechnique"];
			Texture2D rasterDistortionTexture = DalviLin.mGraphics.GetRasterDistortionTexture();
			THGraphics.SetEffectParameter(visionEffect, "RasterDistortionTexture", rasterDistortionTexture);
			THGraphics.SetEffectParameter(visionEffect, "RasterDistortionSize", new Vector2(rasterDistortionTexture.Width, rasterDistortionTexture.Height));
			THGraphics.SetEffectParameter(visionEffect, "DistortionAmplitude", mVisionDistortionAmplitude);
			float nonSyncedBeatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
			THGraphics.SetEffectParameter(visionEffect, "EdgeY", mVisionEdgeY);
			THGraphics.SetEffectParameter(visionEffect, "Beats", nonSyncedBeatCount);
			THGraphics.SetEffectParameter(visionEffect, "InteriorColor", interiorColor.ToVector4());
			THGraphics.SetEffectParameter(visionEffect, "OutlineColor", outlineColor.ToVector4());
			THGraphics.SetEffectParameter(visionEffect, "GridColor", gridColor.ToVector4());
			THGraphics.SetEffectParameter(visionEffect, "VisionRadius", mVisionEffectRadius);
			Color darkeningColor = new Color(0, 0, 0, 255);
			// The alpha is 255 times the darkening factor, truncated to a byte: 0.5 gives 127, and
			// 0 leaves the screen undarkened.
			darkeningColor.A = (byte)((float)(int)darkeningColor.A * mVisionEffectDarkening);
			spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
			spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), THGraphics.DEFAULT_BOUNDS, null, darkeningColor);
			spriteBatch.End();
			Color visionColor = Color.White;
			visionColor.A = (byte)((float)(int)visionColor.A * mVisionEffectAlpha);
			spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, visionEffect);
			spriteBatch.Draw(mVisionBuffer, Vector2.Zero, null, visionColor);
			spriteBatch.End();
			mCurrentRoom.DrawBreachPortals(spriteBatch, mCamera);
		}

		/// <summary>
		/// Unbinds all 16 texture slots, then renders the cellular-automata texture. That texture
		/// must exist before the shader parameters that reference it are set.
		/// </summary>
		public override RenderTarget2D Draw(SpriteBatch spriteBatch)
		{
			for (int i = 0; i < 16; i++)
			{
				mDeviceManager.GraphicsDevice.Textures[i] = null;
			}
			mCellularAutomataRenderer.Draw(spriteBatch);
			mWorldLayers[(int)mCurrentWorldType].PreRenderParallaxLayers(spriteBatch, mCamera);
			THGraphics.SetEffectParameter(mGridEffect, "CellularAutomataTexture", mCellularAutomataRenderer.GetTexture());
			THGraphics.SetEffectParameter(mGridEffect, "GridCellSize", 4f);
			THGraphics.SetEffectParameter(mGlitchBombEffect, "CellularAutomataTexture", mCellularAutomataRenderer.GetTexture());
			THGraphics.SetEffectParameter(mGlitchBombEffect, "GridCellSize", 8f);
			THGraphics.SetEffectParameter(mGlitchableTileEffect, "CellularAutomataTexture", mCellularAutomataRenderer.GetTexture());
			THGraphics.SetEffectParameter(mGlitchableTileEffect, "GridCellSize", 4f);
			THGraphics.SetEffectParameter(mGlitchableTileEffect, "PulseValue", DalviLin.mGame.mAudio.GetPulseValue(4f));
			THGraphics.SetEffectParameter(mNPCEffect, "StaticOffset", DalviLin.mGraphics.GetStaticTextureOffset());
			THGraphics.SetEffectParameter(mNPCEffect, "CellularAutomataTexture", mCellularAutomataRenderer.GetTexture());
			THGraphics.SetEffectParameter(mNPCEffect, "GridCellSize", 2f);
			THGraphics.SetEffectParameter(mNPCEffect, "PulseValue", DalviLin.mGame.mAudio.GetPulseValue(4f));
			THGraphics.SetEffectParameter(DalviLin.mGame.GetSpineEffect(), "StaticOffset", DalviLin.mGraphics.GetStaticTextureOffset());
			THGraphics.SetEffectParameter(DalviLin.mGame.GetSpineEffect(), "CellularAutomataTexture", mCellularAutomataRenderer.GetTexture());
			THGraphics.SetEffectParameter(DalviLin.mGame.GetSpineEffect(), "GridCellSize", 2f);
			THGraphics.SetEffectParameter(DalviLin.mGame.GetSpineEffect(), "PulseValue", DalviLin.mGame.mAudio.GetPulseValue(4f));
			// The tile set is prepared even when rendering is bypassed, so it stays current for
			// whoever draws tiles next.
			DrawTileSet(spriteBatch);
			if (mBypassRendering)
			{
				return mDrawBuffer;
			}
			DalviLin.mGraphics.SetEffectViewport(DalviLin.mGame.GetSpriteEffect(), mCamera);
			DalviLin.mGraphics.SetEffectViewport(mTileEffect, mCamera);
			DalviLin.mGraphics.SetEffectViewport(mDamageableTileEffect, mCamera);
			DalviLin.mGraphics.SetEffectViewport(mItemEffect, mCamera);
			DalviLin.mGraphics.SetEffectViewport(mNPCEffect, mCamera);
			DalviLin.mGraphics.SetEffectViewport(mIndraEffect, mCamera);
			DalviLin.mGraphics.SetEffectViewport(DalviLin.mGame.GetSpineEffect(), mCamera);
			DalviLin.mGraphics.SetEffectViewport(mLaserEffect, mCamera);
			DalviLin.mGraphics.SetEffectViewport(mGridEffect, mCamera);
			if (mVisionEffectEnabled)
			{
				DalviLin.mGraphics.SetEffectViewport(mVisionEffect, mCamera);
				DrawVisionBuffer(spriteBatch);
			}
			mWorldLayers[(int)mCurrentWorldType].Draw(spriteBatch, mCamera, mDeviceManager, mDrawBuffer, mParallaxBuffer);
			// Udug doors are drawn beneath the overlay quad normally, and above it while a Udug
			// room transition runs.
			if (!mUdugRoomTransition)
			{
				mWorldLayers[(int)mCurrentWorldType].DrawUdugDoors(spriteBatch, mCamera, mTileEffect);
			}
			if (mVisionEffectEnabled)
			{
				DrawVisionEffectPost(spriteBatch);
			}
			mWorldLayers[(int)mCurrentWorldType].DrawOverlayQuad(spriteBatch, mCamera, mTileEffect);
			if (mUdugRoomTransition)
			{
				mWorldLayers[(int)mCurrentWorldType].DrawUdugDoors(spriteBatch, mCamera, mTileEffect);
			}
			mStateManager.Draw(spriteBatch);
			// The distortion pass uses the sprite effect's distortion technique and restores the
			// default technique afterwards, so later sprite draws are not distorted.
			if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
			{
				DalviLin.mGraphics.SetRenderTarget(mDistortionBuffer);
				mDeviceManager.GraphicsDevice.Clear(Color.Gray);
				DalviLin.mGame.GetSpriteEffect().CurrentTechnique = DalviLin.mGame.GetSpriteEffect().Techniques["DistortionTechnique"];
				mEffectsManager.DrawDistortions(spriteBatch, mCamera);
				DalviLin.mGame.GetSpriteEffect().CurrentTechnique = DalviLin.mGame.GetSpriteEffect().Techniques["DefaultTechnique"];
			}
			return mDrawBuffer;
		}

		/// <summary>
		/// Builds the tile set texture the tile renderer samples. The contrast pass blends in the
		/// high-contrast tile set by the platform-contrast setting, and runs only when dirty. Each
		/// frame, that result is copied into mTileSetRenderTarget and the areas' animated sprite
		/// tiles are drawn over it, tinted by brightness and alpha.
		/// </summary>
		internal void DrawTileSet(SpriteBatch spriteBatch)
		{
			if (mTileSetContrastDirty)
			{
				DalviLin.mGraphics.SetRenderTarget(mTileSetContrastRenderTarget);
				spriteBatch.GraphicsDevice.Clear(Color.Transparent);
				float mPlatformContrast = DalviLin.mGame.GetSettingsData().mPlatformContrast;
				Effect colorCorrectionEffect = DalviLin.mGraphics.GetColorCorrectionEffect();
				colorCorrectionEffect.CurrentTechnique = colorCorrectionEffect.Techniques["TileSetContrastTechnique"];
				THGraphics.SetEffectParameter(colorCorrectionEffect, "Contrast", mPlatformContrast);
				THGraphics.SetEffectParameter(colorCorrectionEffect, "HighContrastTexture", mTileSetHighContrastTexture);
				THGraphics.SetEffectParameter(colorCorrectionEffect, "RenderTargetSize", mTileSetContrastRenderTarget.Bounds.Size.ToVector2());
				THGraphics.SetEffectParameter(colorCorrectionEffect, "ViewportSize", mTileSetTexture.Bounds.Size.ToVector2());
				spriteBatch.Begin(SpriteSortMode.Immediate, DalviLin.mGraphics.GetOpaqueBlendState(), SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, colorCorrectionEffect);
				spriteBatch.Draw(mTileSetTexture, Vector2.Zero, Color.White);
				spriteBatch.End();
				mTileSetContrastDirty = false;
			}
			DalviLin.mGraphics.SetRenderTarget(mTileSetRenderTarget);
			spriteBatch.GraphicsDevice.Clear(Color.White);
			spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
			spriteBatch.Draw(mTileSetContrastRenderTarget, Vector2.Zero, Color.White);
			spriteBatch.End();
			if (mSpriteTilesEnabled)
			{
				spriteBatch.Begin(SpriteSortMode.Texture, DalviLin.mGraphics.GetOpaqueBlendState(), SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
				// Brightness fills the color channels and alpha the fourth. For example,
				// brightness 0.5 with alpha 1 gives (0.5, 0.5, 0.5, 1).
				Vector4 vec = new Vector4(mSpriteTileBrightness, mSpriteTileBrightness, mSpriteTileBrightness, mSpriteTileAlpha);
				if (mCurrentArea != null)
				{
					mCurrentArea.DrawSpriteTiles(spriteBatch, vec);
					if (mNormalRoomTransition && mPreviousArea != mCurrentArea && mPreviousArea != null)
					{
						mPreviousArea.DrawSpriteTiles(spriteBatch, vec);
					}
				}
				spriteBatch.End();
			}
		}

		public override void DrawHUD(SpriteBatch spriteBatch)
		{
			mHUD.Draw(spriteBatch);
			if (mButtonPrompt.GetVisible())
			{
				mButtonPrompt.Draw(spriteBatch);
			}
			Rectangle dst = new Rectangle(0, 0, DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
			DrawDebugBuffers(spriteBatch, dst);
		}

		internal override RenderTarget2D GetDrawBuffer()
		{
			return mDrawBuffer;
		}

		internal void DrawDebugBuffers(SpriteBatch spriteBatch, Rectangle dst)
		{
		}

		private void SetScreenshotMapPhase(THScreenshotMapPhase phase)
		{
			mScreenshotMapPhase = phase;
		}

		internal THScreenshotMapPhase GetScreenshotMapPhase()
		{
			return mScreenshotMapPhase;
		}

		/// <summary>
		/// Renders every room of every layer into PNG maps. The hero is hidden and frozen and the
		/// camera is detached so neither moves during capture. The Outside layer is captured in two
		/// passes, parallax and foreground, and Inside and Breach in one combined pass each.
		/// Afterwards the original layer and room are reloaded and control is handed back.
		/// </summary>
		internal void ScreenshotMap()
		{
			int screenWidth = 432;
			int screenHeight = 240;
			// One reusable RGBA buffer of 4 bytes per pixel for a 432 by 240 screen, shared by
			// every CopyScreen call.
			byte[] textureData = new byte[4 * screenWidth * screenHeight];
			THHero iHero = mCurrentHero;
			iHero.SetVisible(false);
			iHero.SetPaused(true);
			iHero.SetInputPaused(true);
			THCamera camera = mCamera;
			camera.Detach();
			THWorldLayer currentWorldLayer = GetCurrentWorldLayer();
			THRoom currentRoom = mCurrentRoom;
			ScreenshotLayer(THWorldLayerType.Outside, THScreenshotMapPhase.Parallax, textureData);
			ScreenshotLayer(THWorldLayerType.Outside, THScreenshotMapPhase.Foreground, textureData);
			ScreenshotLayer(THWorldLayerType.Inside, THScreenshotMapPhase.Parallax | THScreenshotMapPhase.Foreground, textureData);
			ScreenshotLayer(THWorldLayerType.Breach, THScreenshotMapPhase.Parallax | THScreenshotMapPhase.Foreground, textureData);
			SetWorldLayer(iHero, currentWorldLayer.GetWorldType(), currentRoom.GetName());
			camera.Follow(iHero.GetSprite());
			iHero.SetVisible(true);
			iHero.SetPaused(false);
			iHero.SetInputPaused(false);
			SetScreenshotMapPhase(THScreenshotMapPhase.Normal);
			GC.Collect();
		}

		/// <summary>
		/// For each room in the layer, it loads the room and lights it, then draws one screen per
		/// automap cell with the camera centered on that cell. Each result is copied into its place
		/// in a 19872 by 7200 bitmap, which is saved under the layer and phase name. For example,
		/// cell (3,2) centers the camera at (1512, 600) and lands at pixel (1296, 480).
		/// </summary>
		internal void ScreenshotLayer(THWorldLayerType worldType, THScreenshotMapPhase phase, byte[] textureData)
		{
			THDebug.Print(THLogPriority.INFO, string.Concat("SCREENSHOTMAP PHASE ", phase));
			SetScreenshotMapPhase(phase);
			string path = AppDomain.CurrentDomain.BaseDirectory + "/../../../../Content/Art/Previz/ScreenshotMap/" + worldType.ToString() + phase.ToString() + ".png";
			int worldWidth = 19872;
			int worldHeight = 7200;
			int screenWidth = 432;
			int screenHeight = 240;
			System.Drawing.Imaging.ImageFormat png = System.Drawing.Imaging.ImageFormat.Png;
			THHero hero = mCurrentHero;
			THWorldLayer world = GetWorld(worldType);
			// Only the layer is switched here; each room is then loaded through LoadRoom inside
			// the loop.
			SetWorldLayerOnly(hero, worldType);
			using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(worldWidth, worldHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
			{
				List<THRoom> roomList = world.GetRoomList();
				for (int i = 0; i < roomList.Count; i++)
				{
					THRoom room = roomList[i];
					THDebug.Print(THLogPriority.INFO, "Rendering room " + room.GetName() + "(" + i + " of " + roomList.Count + ")");
					LoadRoom(world, mCurrentHero, room.GetName());
					room.SetLit(true, false);
					// Updated with zero elapsed time, so the room settles its state without
					// advancing.
					room.Update(0f);
					Rectangle autoMapBounds = room.GetAutoMapBounds();
					for (int j = autoMapBounds.Y; j < autoMapBounds.Bottom; j++)
					{
						for (int k = autoMapBounds.X; k < autoMapBounds.Right; k++)
						{
							int screenX = k * screenWidth;
							int screenY = j * screenHeight;
							mCamera.SetPosition(screenX + screenWidth / 2, screenY + screenHeight / 2);
							Draw(DalviLin.mGraphics.GetSpriteBatch());
							if (worldType == THWorldLayerType.Breach)
							{
								DalviLin.mGraphics.DrawBreachBackgroundScreenshot(mDrawBuffer, mParallaxBuffer);
							}
							CopyScreen(mDrawBuffer, screenX, screenY, screenWidth, screenHeight, textureData, bitmap, worldWidth, worldHeight);
						}
					}
				}
				THDebug.Print(THLogPriority.INFO, "Saving to file " + path);
				bitmap.Save(path, png);
			}
		}

		/// <summary>
		/// Converts one rendered screen to the bitmap's format and writes it at (screenX, screenY).
		/// Each pixel's first and third bytes are swapped, because the texture data is RGBA while
		/// the bitmap's 32bpp ARGB layout is stored BGRA in memory. Parallax captures become fully
		/// opaque; other captures keep transparent pixels transparent and make every other pixel
		/// opaque.
		/// </summary>
		internal void CopyScreen(Texture2D texture, int screenX, int screenY, int screenWidth, int screenHeight, byte[] textureData, System.Drawing.Bitmap bitmap, int worldWidth, int worldHeight)
		{
			if (texture != null)
			{
				texture.GetData(textureData);
				for (int i = 0; i < textureData.Length; i += 4)
				{
					byte swap = textureData[i];
					textureData[i] = textureData[i + 2];
					textureData[i + 2] = swap;
					if (mScreenshotMapPhase.HasFlag(THScreenshotMapPhase.Parallax))
					{
						textureData[i + 3] = byte.MaxValue;
						continue;
					}
					byte alpha = textureData[i + 3];
					if (alpha > 0)
					{
						alpha = byte.MaxValue;
						textureData[i + 3] = alpha;
					}
				}
				System.Drawing.Rectangle rect = new System.Drawing.Rectangle(screenX, screenY, screenWidth, screenHeight);
				// The locked region covers only this screen, but its rows are laid out at the full
				// bitmap stride. Each 432-pixel row is therefore copied and the pointer then
				// advances by worldWidth * 4 bytes, not screenWidth * 4.
				System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				IntPtr scan = bitmapData.Scan0;
				for (int j = 0; j < screenHeight; j++)
				{
					System.Runtime.InteropServices.Marshal.Copy(textureData, j * screenWidth * 4, scan, screenWidth * 4);
					scan += worldWidth * 4;
				}
				bitmap.UnlockBits(bitmapData);
			}
		}
	}
}
