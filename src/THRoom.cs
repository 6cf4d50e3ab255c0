/*
 * Represents one rectangular room of a world layer. The constructor reads the room's properties,
 * camera bounds and map objects from the shared tile map, and records item counts, screen counts
 * and automap cells in the current save. Activate builds the live contents: damageable,
 * force-field and lattice tiles, surface and field effects, glitch tiles, NPCs, items, doors, save
 * stations and regions. Deactivate shuts those contents down and writes back any tile state
 * changed while the room was active. Between those two calls, Update, the enter/exit and event
 * hooks, and the Draw methods work on the live lists, and objects added mid-update wait in pending
 * lists until UpdateGameObjectList merges them. Camera-bounds and force-field state are mirrored
 * into the save so they survive the room being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	/// <summary>
	/// Construction reads only static map and save data; the object lists and tile dictionaries
	/// used by gameplay exist only between Activate and Deactivate.
	/// </summary>
	class THRoom
	{
		#region Type Declarations

		/// <summary>
		/// Read from the CamBounds object's CamBoundsType property. LockOnEnter is 0 and
		/// BreakOnExit is 1, so the HasFlag(BreakOnExit) test in UpdateCameraBoundsAgainst is true
		/// only for BreakOnExit.
		/// </summary>
		enum THCameraBoundsType
		{
			LockOnEnter,
			BreakOnExit,
		}

		#endregion

		/// <summary>
		/// The map object that defines this room. Its name keys the room's save data, and
		/// GetProperty reads room settings such as Area, LightSwitch and BossName from it.
		/// </summary>
		private THMapObject mRoomObject;
		/// <summary>
		/// May be null until DisableCameraBounds or DisableForceFields first creates a record.
		/// Every reader checks for null.
		/// </summary>
		private THRoomSaveData mRoomSaveData;
		private RectangleF mBoundsPixels;
		/// <summary>
		/// Taken from the first CamBounds object that intersects the room. It is meaningful only
		/// when mHasCameraBounds is set.
		/// </summary>
		private RectangleF mCameraBounds;
		/// <summary>
		/// Room bounds in 16-pixel tiles, found by integer division. Pixel bounds (864, 480, 432,
		/// 240) give tile bounds (54, 30, 27, 15).
		/// </summary>
		private Rectangle mBoundsTiles;
		private THWorldLayer mWorldLayer;
		private THTileMapGroup mTileMapGroup;
		private ContentManager mContent;

		/// <summary>
		/// Holds the Objects, Doors and Lights layer entries inside the room. UpdateRoomActions
		/// rescans it for RoomAction entries.
		/// </summary>
		private List<THMapObject> mMapObjects;

		private List<THHero> mHeroes = new List<THHero>();

		private List<THMapObject> mPathObjects;
		private List<THMapObject> mPollinatableObjects;
		private List<THMapObject> mPropertyObjects;
		private List<THMapObject> mVolumetricSoundObjects;
		private List<THMapObject> mFieldEffectObjects;

		/// <summary>
		/// Live lists and their pending lists are allocated in Activate and set to null in
		/// Deactivate, so they are null while the room is inactive. New NPCs go to the to-add list
		/// because UpdateGameObjectList may be enumerating the live list at that moment.
		/// </summary>
		List<DalviLinObject> mNPCs;
		List<DalviLinObject> mNPCsToAdd;
		List<DalviLinObject> mNPCsToRemove;
		List<DalviLinObject> mItems;
		List<DalviLinObject> mItemsToRemove;
        List<DalviLinObject> mConsumables;
        List<DalviLinObject> mConsumablesToRemove;
		List<DalviLinObject> mGameObjects;
		List<DalviLinObject> mGameObjectsToRemove;

		private THBoss mBoss;
		private THElsenova mElsenova;

		private List<THUdugDoor> mUdugDoorList = new List<THUdugDoor>();
		/// <summary>
		/// Name lookup for doors. mUdugDoorList holds the same doors in insertion order for
		/// EnterDoor to scan.
		/// </summary>
		private Dictionary<string, THUdugDoor> mUdugDoors = new Dictionary<string,THUdugDoor>();

		private List<THMapObject> mBlackFadeTransitions = new List<THMapObject>();

		/// <summary>
		/// Maps tile-map index to damageable tile for hit lookups. mDamageableTiles holds the same
		/// tiles in activation order for updating and drawing.
		/// </summary>
		private Dictionary<int, THDamageableTile> mDamageableTileDictionary;
		private List<THDamageableTile> mDamageableTiles;
		/// <summary>
		/// Tile indices whose passability Enable/DisableLatticeCollision toggle together.
		/// </summary>
		private List<int> mLatticeTiles;

		private Dictionary<int, THSurfaceEffect> mSurfaceEffectDictionary;
		private Dictionary<int, THSurfaceEffect> mFieldEffectDictionary;
		/// <summary>
		/// Maps each Fields map object to its effect, filled in Activate. Unlike the per-tile
		/// dictionaries, Deactivate does not clear it.
		/// </summary>
		private Dictionary<THMapObject, THSurfaceEffect> mFieldEffectRegionDictionary;
		/// <summary>
		/// Records the first-seen state of each tile changed while the room is active.
		/// StoreOriginalTileState fills it, and Deactivate writes every entry back to the tile map.
		/// </summary>
		private Dictionary<int, THTileState> mOriginalTileStateDictionary;

		private THGlitchManager mGlitchManager;

		private List<THTriggerRegion> mTriggerRegions = new List<THTriggerRegion>();
		private List<THGenericRegion> mGenericRegions = new List<THGenericRegion>();

		private Dictionary<string, THMapObject> mPathDictionary = new Dictionary<string, THMapObject>();
		/// <summary>
		/// Holds one path graph per distinct path-parameter set, shared by every NPC that resolves
		/// to those parameters. Deactivate does not clear it, so later activations reuse graphs
		/// built earlier.
		/// </summary>
		private Dictionary<THPathParams, THPathGraph> mPathGraphDictionary = new Dictionary<THPathParams, THPathGraph>();
		/// <summary>
		/// Lists uncollected items in this room with their world positions. CountItemsAndScreens
		/// builds it once, and RemoveItemLocation shrinks it.
		/// </summary>
		private List<THItemLocation> mItemLocations = new List<THItemLocation>();

		/// <summary>
		/// Starts paused so that Update does nothing before the first Activate. SetFullyPaused also
		/// sets mLogicPaused.
		/// </summary>
		private bool mFullyPaused = true;
		private bool mLogicPaused;
		private bool mActivated;
		private bool mFullyInRoom;
		private bool mLit = true;
		private bool mUseLighting;
		private Color mAmbientLightColor = Color.White;
		private float mAmbientLightIntensity = 1.0f;
		/// <summary>
		/// Ticks run from 0 to 60. Update raises them while lit, and UpdateAmbientLightIntensity
		/// maps them to an intensity in steps of one fifth.
		/// </summary>
		private float mAmbientLightFadeTicks = 60f;
		/// <summary>
		/// Holds the top Y of the last drowning field found in Activate. It stays -1 until such a
		/// field is found.
		/// </summary>
		private float mWaterLevel =  -1.0f;
		/// <summary>
		/// mHasCameraBounds means the room has a CamBounds rectangle at all. mUseCameraBounds means
		/// that rectangle is currently enforced, and it is cleared when the bounds are broken.
		/// </summary>
		private bool mHasCameraBounds;
		private bool mUseCameraBounds;
		private bool mOverrideCameraBoundsOnAutoMap;
		private bool mHideMap;
		private bool mDeferParallaxDisplay;
		private THCameraBoundsType mCameraBoundsType;
		/// <summary>
		/// Activate overwrites this from the save, defaulting to true.
		/// </summary>
		private bool mForceFieldActivated = true;
		private float mSubmergedCloudY = -1f;
		
		private List<THDamageableTile> mForceFieldTiles;
		private List<THExteriorDoor> mExteriorDoors;
		private List<THVolumetricSound> mVolumetricSounds;
		private Dictionary<string, THSaveStation> mSaveStationDictionary;
		private List<THSaveStation> mSaveStations;
		private List<THDayLight> mDayLights;

		/// <summary>
		/// Both generators start from mSeed and are reinitialised in Activate, so their sequences
		/// repeat on every activation.
		/// </summary>
		private THFastRandom mRandom;
		private THFastRandom mSpawnRandom;
		/// <summary>
		/// Derived from the room's position on a 432x240-pixel grid. It is also used as the automap
		/// ID.
		/// </summary>
		private int mSeed;

		private THRoomType mRoomType = THRoomType.Generic;
		private string mAreaName = "Postarctica";
		private string mMusicTrack;
		private float mMuffling;
		private float mVocalMix;
		private bool mIsIndraApocalypse;
		public RectangleF RectangleFcharBounds { get; private set; }
		
		private uint mAutoMapID;
		
		/// <summary>
		///  Create a room.
		///  Don't initialize actual objects until we are activated.
		/// </summary>
		public THRoom(ContentManager content, THMapObject roomObject, THWorldLayer worldLayer)
		{
			mContent = content;
			mRoomObject = roomObject;

			mBoundsPixels = roomObject.GetBounds();
			mBoundsTiles = new Rectangle(
				(int)mBoundsPixels.X / 16,
				(int)mBoundsPixels.Y / 16,
				(int)mBoundsPixels.Width / 16,
				(int)mBoundsPixels.Height / 16);

			// Overwrites the field's default with whatever the Area property holds. An empty
			// result turns off CountItemsAndScreens and makes GetArea return null.
			mAreaName = roomObject.GetProperty("Area");

			// Each room must have a unique seed for determinism
			int roomX = (int)(mBoundsPixels.X / 432f);
			int roomY = (int)(mBoundsPixels.Y / 240f);
			int roomWidth = worldLayer.GetAutoMapBounds().Width;
			// Row-major index of the room's top-left cell, using the automap width as the row
			// length. A room at pixel (864, 480) on a 20-cell-wide map gets roomX 2, roomY 2 and
			// seed 2 * 20 + 2 = 42.
			mSeed = roomY * roomWidth + roomX;
			mRandom = new THFastRandom(mSeed);
			mSpawnRandom = new THFastRandom(mSeed);

			mWorldLayer = worldLayer;
			mTileMapGroup = worldLayer.GetTileMapGroup();

			// Because the seed doubles as the automap ID, IDs are distinct exactly when seeds are.
			SetAutoMapID((uint)mSeed);

			// Null when the save has no record for this room name in this world type.
			mRoomSaveData = DalviLin.mGame.GetCurrentSave().GetRoomSaveData(mWorldLayer.GetWorldType(), mRoomObject.mName);

			string roomType = roomObject.GetProperty("RoomType");
			if (!string.IsNullOrEmpty(roomType))
			{
				// The parse ignores case. A value that names no THRoomType makes Enum.Parse throw.
				mRoomType = (THRoomType)Enum.Parse(typeof(THRoomType), roomType, true);
			}

			mMusicTrack = roomObject.GetProperty("MusicTrack");

			// Parsed with the invariant culture, so "0.5" reads the same in any locale. Muffling
			// and VocalMix stay 0 when absent, and OnEnter passes both to QueueSong.
			string muffling = roomObject.GetProperty("Muffling");
			if (muffling != null)
			{
				mMuffling = float.Parse(muffling, System.Globalization.CultureInfo.InvariantCulture);
			}
			string vocalMix = roomObject.GetProperty("VocalMix");
			if (vocalMix != null)
			{
				mVocalMix = float.Parse(vocalMix, System.Globalization.CultureInfo.InvariantCulture);
			}

			string hideMap = roomObject.GetProperty("HideMap");
			if (!string.IsNullOrEmpty(hideMap))
			{
				mHideMap = bool.Parse(hideMap);
			}

			string deferParallax = roomObject.GetProperty("DeferParallaxDisplay");
			if (!string.IsNullOrEmpty(deferParallax))
			{
				mDeferParallaxDisplay = bool.Parse(deferParallax);
			}

			string submergedCloudY = roomObject.GetProperty("SubmergedCloudY");
			if (!string.IsNullOrEmpty(submergedCloudY))
			{
				mSubmergedCloudY = float.Parse(submergedCloudY, System.Globalization.CultureInfo.InvariantCulture);
			}

			// Any LightSwitch value turns lighting on. SetUsesLighting ignores the request while
			// emergency lighting is in use.
			if (GetProperty("LightSwitch") != null)
			{
				SetUsesLighting(true);
			}

			string ambientLightColor = roomObject.GetProperty("AmbientLightColor");
			if (ambientLightColor != null)
			{
				mAmbientLightColor = THUtil.HTMLToColor(ambientLightColor);
			}

			// Only the first CamBounds object that intersects the room is used; the break below
			// ends the search.
			THMapObjectGroup camBoundsGroup = mTileMapGroup.GetObjectGroup("CamBounds");
			if (camBoundsGroup != null)
			{
				foreach (THMapObject camBoundsObject in camBoundsGroup.GetObjects())
				{
					RectangleF camBoundsRect = camBoundsObject.GetBounds();
					if (mBoundsPixels.Intersects(camBoundsRect))
					{
						mHasCameraBounds = true;
						mUseCameraBounds = true;
						mCameraBounds = camBoundsRect;

						// A saved broken flag keeps the bounds known (mHasCameraBounds) but not
						// enforced. A LockOnEnter room can then re-lock them in
						// UpdateCameraBoundsAgainst.
						if (mRoomSaveData != null && mRoomSaveData.mCameraBoundsBroken)
						{
							mUseCameraBounds = false;
						}

						string cameraBoundsType = camBoundsObject.GetProperty("CamBoundsType");
						if (!string.IsNullOrEmpty(cameraBoundsType))
						{
							mCameraBoundsType = (THCameraBoundsType)Enum.Parse(typeof(THCameraBoundsType), cameraBoundsType, true);
						}
						else
						{
							// A missing CamBoundsType defaults to BreakOnExit.
							mCameraBoundsType = THCameraBoundsType.BreakOnExit;
						}

						string overrideCamBoundsOnAutoMap = camBoundsObject.GetProperty("OverrideCamBoundsOnAutoMap");
						if (!string.IsNullOrEmpty(overrideCamBoundsOnAutoMap))
						{
							mOverrideCameraBoundsOnAutoMap = bool.Parse(overrideCamBoundsOnAutoMap);
						}

						break;
					}
				}
			}

			// Object queries use the room's pixel rectangle truncated to integers.
			mMapObjects = worldLayer.GetTileMapGroup().GetObjectsInBounds("Objects", (Rectangle)mBoundsPixels);

			// Counting runs before Doors and Lights are appended, so only Objects-layer entries
			// feed the item and screen counts.
			CountItemsAndScreens(mMapObjects);

			// Get doors and lights also
			mMapObjects.AddRange(worldLayer.GetTileMapGroup().GetObjectsInBounds("Doors", (Rectangle)mBoundsPixels));
			mMapObjects.AddRange(worldLayer.GetTileMapGroup().GetObjectsInBounds("Lights", (Rectangle)mBoundsPixels));

			// Paths, pollinatables, volumetric sounds and fields use the intersecting query, so
			// objects that only overlap the room are included. Objects, Doors, Lights and
			// Properties use GetObjectsInBounds.
			mPathObjects = worldLayer.GetTileMapGroup().GetObjectsIntersectingBounds("Paths", (Rectangle)mBoundsPixels);
			foreach (THMapObject pathObject in mPathObjects)
			{
				// Keyed by name, so a later path with a repeated name replaces the earlier one.
				mPathDictionary[pathObject.mName] = pathObject;
			}

			mPollinatableObjects = worldLayer.GetTileMapGroup().GetObjectsIntersectingBounds("Pollinatables", (Rectangle)mBoundsPixels);
			mVolumetricSoundObjects = worldLayer.GetTileMapGroup().GetObjectsIntersectingBounds("VolumetricSounds", (Rectangle)mBoundsPixels);
			mFieldEffectObjects = worldLayer.GetTileMapGroup().GetObjectsIntersectingBounds("Fields", (Rectangle)mBoundsPixels);
			mPropertyObjects = worldLayer.GetTileMapGroup().GetObjectsInBounds("Properties", (Rectangle)mBoundsPixels);

			/// Update automap bounds in save
			THAutoMapData autoMap = DalviLin.mGame.GetCurrentSave().GetAutoMap(worldLayer.GetName());
			// When camera bounds are enforced, the automap gets both the room cells and the
			// camera-bounds cells; otherwise it gets only the room cells.
			if (autoMap != null)
			{
				Rectangle autoMapBounds = GetAutoMapBounds();

				if (mUseCameraBounds)
				{
					Rectangle autoMapCameraBounds = GetAutoMapCameraBounds();
					autoMap.AutoMapCamBounds(this, autoMapBounds, autoMapCameraBounds);
				}
				else
				{
					autoMap.AutoMapRoom(this, autoMapBounds, false);
				}
			}
		}

		/// <summary>
		/// Initialize the room from map data
		/// </summary>
		internal void Activate()
		{
			mActivated = true;

			// Both generators and the NPC spawn counter are reset before any NPC is created, so
			// the room's spawns repeat the same way on each activation.
			mRandom.Reinitialise(mSeed);
			mSpawnRandom.Reinitialise(mSeed);
			THNPC.ResetSpawnCount();

			DalviLin.GetGameplay().GetEffectsManager().OnRoomActivate();	

			// A new glitch manager is made per activation. Deactivate shuts it down and sets it to
			// null.
			mGlitchManager = new THGlitchManager(mContent, mWorldLayer, this);

			// All per-activation tile dictionaries and lists are recreated here and filled by
			// ActivateTile below.
			mDamageableTileDictionary = new Dictionary<int, THDamageableTile>();
			mSurfaceEffectDictionary = new Dictionary<int, THSurfaceEffect>();
			mFieldEffectDictionary = new Dictionary<int, THSurfaceEffect>();
			mFieldEffectRegionDictionary = new Dictionary<THMapObject, THSurfaceEffect>();
			mOriginalTileStateDictionary = new Dictionary<int, THTileState>();
			mDamageableTiles = new List<THDamageableTile>();
			mForceFieldTiles = new List<THDamageableTile>();
			mLatticeTiles = new List<int>();
			THCollisionTile[] collisionTiles = mTileMapGroup.GetCollisionTiles();
			int tilesWidth = mTileMapGroup.mWidthTiles;

			// Visits every tile of the room in row-major order, with index = row * map width +
			// column. On a 200-tile-wide map, column 5 of row 3 is index 605. Tiles without
			// properties are skipped.
			for (int i = mBoundsTiles.Top; i < mBoundsTiles.Bottom; i++)
			{
				for (int j = mBoundsTiles.Left; j < mBoundsTiles.Right; j++)
				{
					int index = (int)(i * tilesWidth + j);

					THProperties properties = mTileMapGroup.GetProperties(index);
					if (properties != null)
					{
						ActivateTile(index, properties);
					}
				}
			}

			// Each damageable tile covered by a property object's rectangle takes that rectangle
			// as its crack bounds. A tile covered by several property objects keeps the last one.
			foreach (THMapObject propertyObject in mPropertyObjects)
			{
				Rectangle rect = (Rectangle)propertyObject.GetBounds();
				Rectangle rectTiles = new Rectangle(
					rect.X / 16,
					rect.Y / 16,
					rect.Width / 16,
					rect.Height / 16);

				for (int i = rectTiles.Top; i < rectTiles.Bottom; i++)
				{
					for (int j = rectTiles.Left; j < rectTiles.Right; j++)
					{
						int index = (int)(i * tilesWidth + j);

						// Reads the collision flag directly. The dictionary check then skips
						// flagged tiles that ActivateTile did not register, such as those with an
						// empty FG entry.
						if ((collisionTiles[index].mFlags & THTileFlags.FLAG_DAMAGEABLE) == THTileFlags.FLAG_DAMAGEABLE)
						{
							if (mDamageableTileDictionary.ContainsKey(index))
							{
								mDamageableTileDictionary[index].SetCrackBounds(rect);
							}
						}
					}
				}
			}

			// The save says the force fields were turned off, so they are destroyed immediately
			// and silently. DisableForceFields acts only while mForceFieldActivated is true.
			if (mRoomSaveData != null && mRoomSaveData.mForceFieldActivated == false)
			{
				DisableForceFields(true);
			}

			// Resolves each Fields object's effect. A drowning effect sets the water level to that
			// object's top edge, so with several drowning fields the last one wins.
			foreach (THMapObject fieldEffectObject in mFieldEffectObjects)
			{
				string fieldEffectString = fieldEffectObject.GetProperty("FieldEffect");
				if (!string.IsNullOrEmpty(fieldEffectString))
				{
					THSurfaceEffect fieldEffect = DalviLin.GetGameplay().GetEffectsManager().GetSurfaceEffect(fieldEffectString);
					mFieldEffectRegionDictionary[fieldEffectObject] = fieldEffect;

					if (fieldEffect.GetCanDrown())
					{
						mWaterLevel = fieldEffectObject.GetBounds().Top;
					}
				}
			}

			// Every damageable tile starts from its reset state on each activation.
			foreach (THDamageableTile damageableTile in mDamageableTiles)
			{
				damageableTile.Reset();
			}

			// Get any glitch tiles in the room
			THMapObjectGroup glitchGroup = mTileMapGroup.GetObjectGroup("Glitches");
			if (glitchGroup != null)
			{
				foreach (THMapObject glitchGroupTileGroup in glitchGroup.GetObjects())
				{
					Rectangle glitchTileGroupPixelBounds = (Rectangle)glitchGroupTileGroup.GetBounds();
					// Only GlitchableTile objects that overlap the room go to the glitch manager.
					if (mBoundsPixels.Intersects(glitchTileGroupPixelBounds) &&
						glitchGroupTileGroup.GetMapObjectType() == THMapObjectType.GlitchableTile)
					{
						mGlitchManager.AddTileGroup(glitchGroupTileGroup);
					}
				}
			}

			// Re-reads the force-field state from the save, defaulting to on, because ActivateTile
			// and DisableForceFields both wrote this field above.
			if (mRoomSaveData != null)
			{
				mForceFieldActivated = mRoomSaveData.mForceFieldActivated;
			}
			else
			{
				mForceFieldActivated = true;
			}

			if (mForceFieldActivated)
			{
				foreach (THDamageableTile damageableTile in mForceFieldTiles)
				{
					damageableTile.Reset();
				}
			}
			else
			{
				// Fields saved as off are made hidden and passable without playing their
				// destruction.
				foreach (THDamageableTile damageableTile in mForceFieldTiles)
				{
					int tileIndex = damageableTile.mTileMapIndex;
					mTileMapGroup.SetHidden(tileIndex, true);
					mTileMapGroup.SetPassable(tileIndex, true);
				}
			}

			// mVolumetricSounds stays null when the room has no sound objects, and every user
			// checks for null.
			if (mVolumetricSoundObjects.Count > 0)
			{
				mVolumetricSounds = new List<THVolumetricSound>();
				foreach (THMapObject volumetricSoundObject in mVolumetricSoundObjects)
				{
					THVolumetricSound volumetricSound = new THVolumetricSound(volumetricSoundObject);
					mVolumetricSounds.Add(volumetricSound);
				}
			}

			// The capacities are only initial sizes; the lists grow as needed.
			mNPCs = new List<DalviLinObject>(16);
			mNPCsToAdd = new List<DalviLinObject>(16);
			mNPCsToRemove = new List<DalviLinObject>(8);
			mItems = new List<DalviLinObject>(4);
			mItemsToRemove = new List<DalviLinObject>(4);
            mConsumables = new List<DalviLinObject>(64);
            mConsumablesToRemove = new List<DalviLinObject>(64);
			mGameObjects = new List<DalviLinObject>(16);
			mGameObjectsToRemove = new List<DalviLinObject>(64);
			mSaveStationDictionary = new Dictionary<string, THSaveStation>();
			mSaveStations = new List<THSaveStation>();
			mExteriorDoors = new List<THExteriorDoor>();
			// Builds live objects from map objects according to their type. Types without a case
			// are ignored.
			foreach (THMapObject mapObject in mMapObjects)
			{
				THMapObjectType type = mapObject.GetMapObjectType();
				switch (type)
				{
					// Characters
					case THMapObjectType.Boss:
					case THMapObjectType.NPC:
					case THMapObjectType.TileNPC:
						{
							// A map object with no NPC data creates nothing.
							THNPCData npcData = DalviLin.GetGameplay().GetNPCFactory().GetNPCData(mapObject.mName);

							if (npcData != null)
							{
								// Ensure that path graph is created before our NPC
								if (npcData.mLocomotorData != null &&
									npcData.mLocomotorData.mLocomotorType != THLocomotorType.None)
								{
									THPathParams pathParams = DalviLin.GetGameplay().GetPathManager().GetPathParams(npcData.mLocomotorData);
									
									THPathGraph pathGraph = null;
									// The graph is built only for the first NPC with these path
									// parameters; later NPCs with equal parameters reuse the
									// stored graph.
									if (!mPathGraphDictionary.ContainsKey(pathParams))
									{
										pathGraph = pathParams.CreatePathGraph(this);
										mPathGraphDictionary[pathParams] = pathGraph;
									}
									else
									{
										pathGraph = mPathGraphDictionary[pathParams];
									}
								}

								THNPC npc = DalviLin.GetGameplay().GetNPCFactory().Create(mContent, mapObject);
								if (npc != null)
								{
									// Added directly to mNPCs because nothing is enumerating that
									// list during activation.
									AddNPCImmediate(npc);
									// Ensure we respect the NPC's preconfigured animation frame
									npc.UpdateVisualOnly(0);
								}
							}
						}
						break;
					case THMapObjectType.ApocalypseUrn:
						{
							// The urn's item key is its ItemName property, falling back to the
							// object name. If that item is already acquired, the urn is not
							// spawned at all.
							string apNodeItemName = mapObject.GetProperty("ItemName");
							if (string.IsNullOrEmpty(apNodeItemName))
							{
								apNodeItemName = mapObject.mName;
							}

							if (!DalviLin.mGame.GetCurrentSave().IsItemAcquired(apNodeItemName))
							{
								THNPC npc = DalviLin.GetGameplay().GetNPCFactory().Create(mContent, mapObject);
								if (npc != null)
								{
									AddNPCImmediate(npc);
                                    // Ensure we respect the NPC's preconfigured animation frame
									npc.UpdateVisualOnly(0);
								}
							}
						}
						break;
					case THMapObjectType.BreachPortal:
						{
							THBreachPortal breachPortal = new THBreachPortal(mapObject, mContent, mTileMapGroup.GetWorldType());
							AddGameObject(breachPortal);
							breachPortal.UpdateVisualOnly(0);
						}
						break;
					case THMapObjectType.ExteriorDoor:
						{
							THExteriorDoor exteriorDoor;
							// The FreightElevator SubType selects the elevator subclass. Exterior
							// doors live in their own list, not in mGameObjects.
							if (mapObject.GetProperty("SubType") == "FreightElevator")
							{
								exteriorDoor = new THFreightElevator(mapObject, mContent, mTileMapGroup.GetWorldType());
							}
							else
							{
								exteriorDoor = new THExteriorDoor(mapObject, mContent, mTileMapGroup.GetWorldType());
							}
							mExteriorDoors.Add(exteriorDoor);
							exteriorDoor.UpdateVisualOnly(0);
						}
						break;
					case THMapObjectType.ParticleObject:
						{
							DalviLinObject particleObject = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().CreateParticleObject(mContent, mapObject);
							if (particleObject != null)
							{
								AddGameObject(particleObject);
								// Particle objects get one zero-length full Update rather than
								// UpdateVisualOnly.
								particleObject.Update(0);
							}
						}
						break;
					case THMapObjectType.Item:
						{
							THItem item = DalviLin.mGame.GetItemFactory().CreateNonConsumable(mapObject);
							if (item != null)
							{
								AddItem(item);
							}
						}
						break;
					case THMapObjectType.RoomAction:
						// A room action whose trigger conditions already hold is applied during
						// activation, not only on a later switch change.
						UpdateRoomAction(mapObject);
						break;
					case THMapObjectType.SavePoint:
						{
							RectangleF bounds = mapObject.GetBounds();
							THSaveStation saveStation;
							// SubType selects the station class, defaulting to
							// THApocalypseSaveStation. Save point names must be unique within the
							// room, because Dictionary.Add throws on a repeated key.
							if (mapObject.GetProperty("SubType") == "MeridianSavePoint")
							{
								saveStation = new THMeridianSaveStation(mapObject, mContent, bounds);
							}
							else if (mapObject.GetProperty("SubType") == "UpstreamPort")
							{
								string anim = mapObject.GetProperty("Animation");
								saveStation = new THUpstreamPort(mapObject, mContent, anim, bounds);
							}
							else
							{
								saveStation = new THApocalypseSaveStation(mapObject, mContent, bounds);
							}
							
							mSaveStations.Add(saveStation);
							mSaveStationDictionary.Add(mapObject.mName, saveStation);
						}
						break;
					case THMapObjectType.TriggerRegion:
						{
							RectangleF checkBounds = mapObject.GetBounds();

							THTriggerRegion triggerRegion = new THTriggerRegion(mapObject, checkBounds);
							mTriggerRegions.Add(triggerRegion);
						}
						break;
					case THMapObjectType.GenericRegion:
						{
							RectangleF bounds = mapObject.GetBounds();

							THGenericRegion genericRegion = new THGenericRegion(mapObject, bounds);
							mGenericRegions.Add(genericRegion);
						}
						break;
					default:
						break;
				}
			}

			// Only NPCs that are alive or dying receive the activate hook.
			if (mNPCs != null)
			{
				foreach (DalviLinObject gameObject in mNPCs)
				{
					if (gameObject.IsAlive() || gameObject.IsDying())
					{
						gameObject.OnRoomActivate();
					}
				}
			}

			DalviLin.GetGameplay().GetPasswordManager().OnRoomActivate();

			// Unpausing comes last, so Update does no work until the room is fully built.
			SetFullyPaused(false);
		}

		/// <summary>
		/// Builds mItemLocations from items, apocalypse urns and NPC item bags. It registers each
		/// name in the area's save data, drops acquired items from the local list, and adds the
		/// room's whole screens to the area total. It does nothing when the room has no area name
		/// or the world layer has no save data.
		/// </summary>
		private void CountItemsAndScreens(List<THMapObject> mapObjects)
		{
			if (!string.IsNullOrEmpty(mAreaName))
			{
				// Count items and screens to update areaSaveData
				THWorldLayerType worldLayerType = mWorldLayer.GetWorldType();
				// Inside rooms are counted under the Outside layer's save data.
				if (worldLayerType == THWorldLayerType.Inside)
				{
					worldLayerType = THWorldLayerType.Outside;
				}
				THSaveData saveData = DalviLin.mGame.GetCurrentSave();
				THWorldLayerSaveData worldLayerSaveData = saveData.GetWorldLayerSaveData(worldLayerType);

				if (worldLayerSaveData != null)
				{
					THArea area = GetArea();
					THAreaSaveData areaSaveData = worldLayerSaveData.CreateOrGetAreaSaveData(mAreaName);

					foreach (THMapObject mapObject in mapObjects)
					{
						THMapObjectType type = mapObject.GetMapObjectType();
						switch (type)
						{
							case THMapObjectType.Item:
								mItemLocations.Add(new THItemLocation(mapObject.mName, mapObject.GetBounds().Center));
								break;
							case THMapObjectType.ApocalypseUrn:
								// An urn named ApocalypseNode is listed under its ItemName
								// property; any other urn is listed under its own name.
								if (mapObject.mName == "ApocalypseNode")
								{
									mItemLocations.Add(new THItemLocation(mapObject.GetProperty("ItemName"), mapObject.GetBounds().Center));
								}
								else
								{
									mItemLocations.Add(new THItemLocation(mapObject.mName, mapObject.GetBounds().Center));
								}
								break;
							case THMapObjectType.NPC:
								{
									// ItemBagDrop takes precedence over ItemBag. Every bag entry
									// is placed at the NPC's centre.
									string itemBagName = mapObject.GetProperty("ItemBagDrop");
									if (itemBagName == null)
										itemBagName = mapObject.GetProperty("ItemBag");

									if (itemBagName != null)
									{
										THItemBagData itemBagData = DalviLin.mGame.GetItemFactory().GetItemBagData(itemBagName);
										foreach (THItemBagEntry itemEntry in itemBagData.mItemBagEntries)
										{
											type = itemEntry.mMapObjectType;
											switch (type)
											{
												case THMapObjectType.ApocalypseUrn:
													if (itemEntry.mName == "ApocalypseNode")
													{
														mItemLocations.Add(new THItemLocation(itemEntry.mContainedItemName, mapObject.GetBounds().Center));
													}
													else
													{
														mItemLocations.Add(new THItemLocation(itemEntry.mName, mapObject.GetBounds().Center));
													}
													break;
												case THMapObjectType.Item:
													// Bag items marked mExcludedFromCount are skipped;
													// urn entries in a bag are always listed.
													if (DalviLin.mGame.GetItemFactory().GetItemData(itemEntry.mName).mItemRecord.mExcludedFromCount == false)
													{
														mItemLocations.Add(new THItemLocation(itemEntry.mName, mapObject.GetBounds().Center));
													}
													break;
											}
										}
									}
								}
								break;
							default:
								break;
						}
					}

					// Every name is added to the area's item list, acquired or not, and acquired
					// ones are then removed from mItemLocations. The index advances only when
					// nothing was removed, because RemoveAt shifts the next entry into slot i.
					for (int i = 0; i < mItemLocations.Count; )
					{
						areaSaveData.mItems.Add(mItemLocations[i].mName);

						if (saveData.IsItemAcquired(mItemLocations[i].mName))
						{
							mItemLocations.RemoveAt(i);
						}
						else
						{
							++i;
						}
					}

					// Screens count only for a known, non-excluded area. The check uses the room's
					// own world type, so Inside rooms add no screens even though their items were
					// counted under Outside.
					if (area != null && 
						area.GetAreaData().mExcludedFromCount == false && 
						mWorldLayer.GetWorldType() != THWorldLayerType.Inside)
					{
						Rectangle screenBounds = (Rectangle)mBoundsPixels;
						// Counts whole 432x240 screens by integer division. An 864x480 room adds 2
						// * 2 = 4, while a room narrower or shorter than one screen adds 0.
						screenBounds.Width /= 432;
						screenBounds.Height /= 240;
						
						int screenArea = screenBounds.Width * screenBounds.Height;
						
						areaSaveData.mTotalScreenCount += screenArea;
					}
				}
			}
		}
		
		public THWorldLayer GetWorldLayer()
		{
			return mWorldLayer;
		}

		public THTileMapGroup GetTileMapGroup()
		{
			return mTileMapGroup;
		}

		public List<THMapObject> GetMapObjects()
		{
			return mMapObjects;
		}

		internal void SetAutoMapID( uint id )
		{
			mAutoMapID = id;
		}

		internal uint GetAutoMapID()
		{
			return mAutoMapID;
		}

		/// <summary>
		/// Starts from the tile map's nearest ledge, then lets mountable NPCs compete. An NPC's
		/// candidate is the top-left corner of its collision box when facing right, and the
		/// top-right otherwise, and it must lie inside bounds. Every entry of mNPCs must be a
		/// THNPC, because the foreach casts to it.
		/// </summary>
		internal bool GetNearestLedge(Vector2 sourcePoint, THFacingDirs facingDir, RectangleF bounds, out Vector2 ledgePos, out int ledgeIndex, out THNPC ledgeNPC, int minHeight = 3, bool rayIntersection = false, float maxDistance = 512f)
		{
			bool foundLedge = false;
			ledgePos = Vector2.Zero;
			ledgeIndex = -1;
			ledgeNPC = null;

			float nearestSqrDistance;
			// Distances are compared squared; the default 512 becomes 262144.
			float maxSqrDistance = maxDistance * maxDistance;

			foundLedge = mTileMapGroup.GetNearestLedge(sourcePoint, facingDir, bounds, out ledgePos, out ledgeIndex, out nearestSqrDistance, minHeight, rayIntersection, maxDistance);

			foreach (THNPC npc in mNPCs)
			{
				if (npc.IsMountable())
				{
					RectangleF maskBounds = npc.GetWorldCollisionBounds().CreateBoundingRect();
					
					Vector2 ledgeCandidate;
					if (facingDir == THFacingDirs.Right)
					{
						ledgeCandidate = maskBounds.GetTopLeft();
					}
					else
					{
						ledgeCandidate = maskBounds.GetTopRight();
					}

					if (bounds.Contains(ledgeCandidate))
					{
						float tileLedgeSqrDistance = (sourcePoint - ledgeCandidate).LengthSquared();
						// The test is "no greater than", so on a tie the NPC beats the tile ledge.
						// A winning NPC reports ledgeIndex -1 and sets ledgeNPC.
						if (tileLedgeSqrDistance <= nearestSqrDistance && 
							tileLedgeSqrDistance < maxSqrDistance)
						{
							nearestSqrDistance = tileLedgeSqrDistance;
							ledgePos = ledgeCandidate;
							ledgeNPC = npc;
							ledgeIndex = -1;
							foundLedge = true;
						}
					}
				}
			}

			return foundLedge;
		}

		internal THMapObject GetPathObject(string name)
		{
			if (mPathDictionary.ContainsKey(name))
			{
				return mPathDictionary[name];
			}
			return null;
		}

		/// <summary>
		/// Returns the nearest vertex across all path objects. Paths reporting index -1 are
		/// skipped, and ties keep the earlier path because the test is strict. The outputs stay
		/// null and -1 when nothing qualifies.
		/// </summary>
		internal void GetNearestPathObject(Vector2 position, out THMapObject pathObject, out int nearestIndex)
		{
			pathObject = null;
			nearestIndex = -1;

			float nearestDistance = float.MaxValue;
			foreach (THMapObject mapObject in mPathObjects)
			{
				int index;
				float distance;
				mapObject.GetNearestVertex(position, out index, out distance);

				if (index != -1 && distance < nearestDistance)
				{
					nearestDistance = distance;
					pathObject = mapObject;
					nearestIndex = index;
				}
			}
		}

		internal List<THMapObject> GetPathObjects()
		{
			return mPathObjects;
		}

		/// <summary>
		/// Returns null when the locomotor data maps to no path parameters, or when Activate built
		/// no graph for them.
		/// </summary>
		internal THPathGraph GetPathGraph(THLocomotorData locomotorData)
		{
			THPathParams pathParams = DalviLin.GetGameplay().GetPathManager().GetPathParams(locomotorData);

			if (pathParams != null)
			{
				return GetPathGraph(pathParams);
			}
			return null;
		}

		internal THPathGraph GetPathGraph(THPathParams pathParams)
		{
			if (!mPathGraphDictionary.ContainsKey(pathParams))
			{
				return null;
			}

			return mPathGraphDictionary[pathParams];
		}

		internal List<THMapObject> GetPollinatables()
		{
			return mPollinatableObjects;
		}

		internal List<THVolumetricSound> GetVolumetricSounds()
		{
			return mVolumetricSounds;
		}

		internal List<THMapObject> GetVolumetricSoundObjects()
		{
			return mVolumetricSoundObjects;
		}

		public THFastRandom GetRandom()
		{
			return mRandom;
		}

		public THFastRandom GetSpawnRandom()
		{
			return mSpawnRandom;
		}

		public Rectangle GetPixelBounds()
		{
			return (Rectangle)mBoundsPixels;
		}

		public RectangleF GetPixelBoundsF()
		{
			return mBoundsPixels;
		}

		public Rectangle GetTileBounds()
		{
			return mBoundsTiles;
		}

		/// <summary>
		/// Returns the enforced camera rectangle, otherwise the room rectangle, both truncated to
		/// integers.
		/// </summary>
		public Rectangle GetCameraBounds()
		{
			if (mUseCameraBounds)
			{
				return (Rectangle)mCameraBounds;
			}

			return (Rectangle)mBoundsPixels;
		}

		/// <summary>
		/// Breaks the camera bounds for good. The broken flag is saved, so the constructor leaves
		/// the bounds off on later loads.
		/// </summary>
		internal void DisableCameraBounds()
		{
			if (mUseCameraBounds)
			{
				// The old camera cells are read before mUseCameraBounds is cleared, because
				// GetAutoMapCameraBounds goes through GetCameraBounds, which would then return the
				// room rectangle.
				Rectangle oldCameraBounds = GetAutoMapCameraBounds();				
				Rectangle autoMapBounds = GetAutoMapBounds();

				mUseCameraBounds = false;

				if (mRoomSaveData == null)
				{
					mRoomSaveData = new THRoomSaveData(mRoomObject.mName);
				}
				mRoomSaveData.mCameraBoundsBroken = true;
				DalviLin.mGame.GetCurrentSave().UpdateRoomSaveData(mWorldLayer.GetWorldType(), mRoomSaveData);

				// Replaces the camera-bounds cells on the current automap with the plain room
				// cells.
				THAutoMapData autoMap = DalviLin.mGame.GetCurrentSave().GetCurrentAutoMap();
				autoMap.ClearCamBounds(this, oldCameraBounds);
				autoMap.AutoMapRoom(this, autoMapBounds, true);
			}
		}

		internal bool GetUseCameraBounds()
		{
			return mUseCameraBounds;
		}

		internal bool GetHideMap() 
		{ 
			return mHideMap; 
		}

		internal bool DeferParallaxDisplay()
		{
			return mDeferParallaxDisplay;
		}

		internal float GetSubmergedCloudY()
		{
			return mSubmergedCloudY;
		}

		internal void UpdateCameraBoundsAgainst(THBaseSprite sprite)
		{
			if (mHasCameraBounds)
			{
				THCamera camera = DalviLin.GetGameplay().GetCamera();
				// Only the sprite the camera follows can break or restore the bounds.
				if (sprite == camera.GetFollowSprite())
				{
					RectangleF spriteBounds = sprite.GetWorldCollisionBounds().CreateBoundingRect();

					if (GetUseCameraBounds())
					{
						bool breakCameraBounds = false;
						if (mCameraBoundsType.HasFlag(THCameraBoundsType.BreakOnExit))
						{
							// We need to check both rooms explicitly
							if (mBoundsPixels.Intersects(spriteBounds))
							{
								// A sprite fully inside the room but poking out of the camera
								// rectangle breaks the bounds. A sprite partly in the room breaks
								// them only once it no longer touches the camera rectangle. A
								// sprite wholly outside the room changes nothing.
								if (mBoundsPixels.Contains(spriteBounds))
								{
									if (mCameraBounds.Contains(spriteBounds) == false)
									{
										breakCameraBounds = true;
									}
								}
								else if (mCameraBounds.Intersects(spriteBounds) == false)
								{
									breakCameraBounds = true;
								}
							}

							if (breakCameraBounds)
							{
								// This breaks the bounds of the current room, which need not be
								// this room.
								DalviLin.GetGameplay().GetCurrentRoom().DisableCameraBounds();
								// When smoothing is off, a temporary smoothing of 30 that
								// gradually turns itself off softens the jump to the unbounded
								// camera.
								if (camera.GetPositionSmoothing() == 0)
								{
									camera.SetPositionSmoothing(30f);
									camera.SetGradualDisablePositionSmooth(true);
								}
							}
						}
					}
					else if (mCameraBoundsType == THCameraBoundsType.LockOnEnter)
					{
						// For lock-on-enter rooms whose bounds are not in force, entering the
						// bounds fully puts them back in force.
						if (mCameraBounds.Contains(spriteBounds))
						{
							// Re-locking sets only the in-memory flag; the saved broken flag and
							// the automap are left as they were.
							mUseCameraBounds = true;
							if (camera.GetPositionSmoothing() == 0)
							{
								camera.SetPositionSmoothing(30f);
								camera.SetGradualDisablePositionSmooth(true);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Converts pixel bounds to automap cells by dividing x and width by 432 and y and height
		/// by 240, with sizes of at least 1. Pixel bounds (864, 240, 200, 480) give (2, 1, 1, 2),
		/// since 200 / 432 is 0 and is raised to 1.
		/// </summary>
		public Rectangle GetAutoMapBounds()
		{
			Rectangle autoMapBounds = GetPixelBounds();
			autoMapBounds.X /= 432;
			autoMapBounds.Y /= 240;
			autoMapBounds.Width = Math.Max(1, autoMapBounds.Width / 432);
			autoMapBounds.Height = Math.Max(1, autoMapBounds.Height / 240);
			return autoMapBounds;
		}

		public Rectangle GetAutoMapCameraBounds()
		{
			// Uses the same conversion on GetCameraBounds, so it yields the room cells when camera
			// bounds are not enforced.
			Rectangle autoMapBounds = GetCameraBounds();
			autoMapBounds.X /= 432;
			autoMapBounds.Y /= 240;
			autoMapBounds.Width = Math.Max(1, autoMapBounds.Width / 432);
			autoMapBounds.Height = Math.Max(1, autoMapBounds.Height / 240);
			return autoMapBounds;
		}

		public THMapObject GetRoomObject()
		{
			return mRoomObject;
		}

		public THExteriorDoor GetExteriorDoorContaining(Vector2 point)
		{
			// Returns the first door in list order whose rectangle contains the point, or null.
			for (int i = 0; i < mExteriorDoors.Count; ++i)
			{
				THExteriorDoor exteriorDoor = mExteriorDoors[i];
				if (exteriorDoor.GetBoundingRect().Contains(point))
				{
					return exteriorDoor;
				}
			}

			return null;
		}

		public List<THExteriorDoor> GetExteriorDoorsContainedBy(RectangleF bounds)
		{
			// Returns null rather than an empty list when no door lies wholly inside bounds.
			List<THExteriorDoor> doors = null;
			for (int i = 0; i < mExteriorDoors.Count; ++i)
			{
				THExteriorDoor exteriorDoor = mExteriorDoors[i];
				if (exteriorDoor != null)
				{
					if (bounds.Contains(exteriorDoor.GetBoundingRect()))
					{
						if (doors == null)
						{
							doors = new List<THExteriorDoor>();
						}
						doors.Add(exteriorDoor);
					}
				}
			}

			return doors;
		}

		public THExteriorDoor GetExteriorDoor(string name)
		{
			for (int i = 0; i < mExteriorDoors.Count; ++i)
			{
				THExteriorDoor exteriorDoor = mExteriorDoors[i];
				if (exteriorDoor.GetName() == name)
				{
					return exteriorDoor;
				}
			}

			return null;
		}

		public List<DalviLinObject> GetNPCs()
		{
			return mNPCs;
		}

		public THNPC GetNPC(string name)
		{
			// Returns the first NPC with that name. Every entry must be a THNPC for the foreach
			// cast.
			foreach(THNPC npc in mNPCs)
			{
				if (npc.GetName() == name)
				{
					return npc;
				}
			}

			return null;
		}

		internal THSaveStation GetSaveStation(string name)
		{
			if (mSaveStationDictionary.ContainsKey(name))
			{
				return mSaveStationDictionary[name];
			}
			return null;
		}
		
		internal List<THSaveStation> GetSaveStations()
		{
			return mSaveStations;
		}

		internal List<THDayLight> GetDayLights()
		{
			return mDayLights;
		}

		internal void AddDayLight(THDayLight dayLight)
		{
			// The list is created on the first add, so GetDayLights returns null until then.
			if (mDayLights == null)
			{
				mDayLights = new List<THDayLight>();
			}

			mDayLights.Add(dayLight);
		}

		internal void AddUdugDoor(THUdugDoor door)
		{
			// A repeated name replaces the dictionary entry, but both doors stay in the list.
			mUdugDoors[door.GetName()] = door;
			mUdugDoorList.Add(door);
		}

		public THUdugDoor GetUdugDoor(string name)
		{
			if (mUdugDoors.ContainsKey(name))
			{
				return mUdugDoors[name];
			}
			return null;
		}

		public List<THUdugDoor> GetUdugDoorList()
		{
			return mUdugDoorList;
		}

		internal void AddBlackFadeTransition(THMapObject mapObject)
		{
			mBlackFadeTransitions.Add(mapObject);
		}

		internal bool IntersectsBlackFadeTransition(RectangleF bounds)
		{
			for (int i = 0; i < mBlackFadeTransitions.Count; ++i)
			{
				if (mBlackFadeTransitions[i].GetBounds().Intersects(bounds))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Checks if character should enter a door. Returns true if they should.
		/// </summary>
		public bool EnterDoor(THHero character, Vector2 velocity, float elapsedFrames)
		{
			// Forward cast our character's bounds.
			RectangleF rectBounds = character.GetWorldCollisionBounds().CreateBoundingRect();
			// Forward cast: the bounds shift by velocity times elapsed frames, so a door is caught
			// before the character reaches it. Velocity (2, 0) over 1.5 frames moves the rectangle
			// 3 pixels right.
			rectBounds.Location += velocity * elapsedFrames;

			RectangleF visualRect = character.GetVisualBounds();
			visualRect.Location += velocity * elapsedFrames;

			// Double up the rect to find the union between our actual collision rect and our visual rect
			RectangleF doubleRect = RectangleF.Union(rectBounds, visualRect);

			string direction;
			string targetDoor;

			foreach (THUdugDoor door in mUdugDoorList)
			{
				// The first door that reports an entry wins. Clearing the ground NPC detaches the
				// hero from anything it stood on.
				if (door.EnteredDoor(ref rectBounds, ref doubleRect, false, out direction, out targetDoor))
				{
					door.EnterDoor(character, velocity, elapsedFrames, direction, targetDoor);
					character.SetGroundNPC(null);
					return true;
				}
			}

			return false;
		}

		public bool EnteredDoorFromAbove(THHero character)
		{
			// The hero's sprite must be a THAimingSprite. Aiming is switched to the last aiming
			// direction so the visual bounds match that pose, and it is restored only when no door
			// is entered.
			THAimingSprite sprite = character.GetSprite() as THAimingSprite;
			THAimingDirs initialAiming = sprite.GetAiming();

			if (initialAiming != character.GetLastAimingDir())
			{
				sprite.SetAiming(character.GetLastAimingDir());
			}

			RectangleF rectBounds = character.GetWorldCollisionBounds().CreateBoundingRect();
			rectBounds.Height += 1;// Little bit of extra space to margin it a bit more lenient with the trigger.

			RectangleF visualRect = character.GetVisualBounds();

			// Double up the rect to find the union between our actual collision rect and our visual rect +1
			RectangleF doubleRect = RectangleF.Union(rectBounds, visualRect);

			string direction;
			string targetDoor;

			foreach (THUdugDoor door in mUdugDoorList)
			{
				if (door.EnteredDoor(ref rectBounds, ref doubleRect, true, out direction, out targetDoor))
				{
					// Passes zero velocity and zero frames because these bounds were not forward
					// cast.
					door.EnterDoor(character, Vector2.Zero, 0f, direction, targetDoor);
					character.SetGroundNPC(null);
					return true;
				}
			}

			if (sprite.GetAiming() != initialAiming)
			{
				sprite.SetAiming(initialAiming);
			}

			return false;
		}

		internal void AddDamageableTile(int tileIndex, THDamageableTile damageableTile)
		{
			mDamageableTileDictionary[tileIndex] = damageableTile;
			mDamageableTiles.Add(damageableTile);
		}

		internal void AddSurfaceEffect(int tileIndex, THSurfaceEffect surfaceEffect)
		{
			mSurfaceEffectDictionary[tileIndex] = surfaceEffect;
		}

		internal void AddFieldEffect(int tileIndex, THSurfaceEffect surfaceEffect)
		{
			mFieldEffectDictionary[tileIndex] = surfaceEffect;
		}


		/// <summary>
		/// Only the first store per tile is kept, so a restore returns the tile to its state before
		/// the first change. Properties pass through the THProperties copy constructor, and null
		/// stays null. Returns true only when a state was stored.
		/// </summary>
		internal bool StoreOriginalTileState(int tileIndex, THProperties properties)
		{
			if (mOriginalTileStateDictionary.ContainsKey(tileIndex) == false)
			{
				THProperties newProperties = null;
				if (properties != null)
				{
					newProperties = new THProperties(properties);
				}

				THTileState newTileState = new THTileState(mTileMapGroup.GetCollisionTiles()[tileIndex], newProperties);
				mOriginalTileStateDictionary[tileIndex] = newTileState;
				return true;
			}

			return false;
		}

		internal THTileState GetOriginalTileState(int tileIndex)
		{
			if (mOriginalTileStateDictionary.ContainsKey(tileIndex))
			{
				return mOriginalTileStateDictionary[tileIndex];
			}

			return null;
		}

		/// <summary>
		/// Restores the tile but keeps the entry, so Deactivate writes it back again.
		/// </summary>
		internal void RestoreOriginalTileState(int tileIndex)
		{
			if (mOriginalTileStateDictionary.ContainsKey(tileIndex))
			{
				THTileState tileState = mOriginalTileStateDictionary[tileIndex];

				mTileMapGroup.GetCollisionTiles()[tileIndex] = tileState.mCollisionTile;
				mTileMapGroup.SetProperties(tileIndex, tileState.mProperties);
			}
		}

		public THRoomType GetRoomType()
		{
			return mRoomType;
		}

		internal THArea GetArea()
		{
			if (!string.IsNullOrEmpty(mAreaName))
			{
				return DalviLin.GetGameplay().GetArea(mAreaName);
			}

			return null;
		}

		/// <summary>
		/// Chooses the track in this order. During the Indra apocalypse it returns "SILENCE". For
		/// an unfinished boss it returns the room's BossTrack in Boss rooms or a fixed growl track
		/// in BossFoyer rooms. Otherwise it uses the room's MusicTrack, and when that is empty, the
		/// current area's track.
		/// </summary>
		public string GetMusicTrack()
		{
			if (mIsIndraApocalypse)
			{
				return "SILENCE";
			}
			
			string track = mMusicTrack;

			if (mRoomType == THRoomType.Boss || mRoomType == THRoomType.BossFoyer)
			{
				string bossName = GetProperty("BossName");
				if (!DalviLin.mGame.GetCurrentSave().IsCompleted(bossName))
				{
					if (mRoomType == THRoomType.Boss)
					{
						// An empty BossTrack leaves track empty, so the area track is used rather
						// than the room's MusicTrack.
						track = GetProperty("BossTrack");
						if (!string.IsNullOrEmpty(track))
						{
							return track;
						}
					}
					else if (mRoomType == THRoomType.BossFoyer)
					{
						return "WelveRexBossGrowl1";
					}
				}
			}

			if (string.IsNullOrEmpty(track))
			{
				// Uses the gameplay's current area, not necessarily this room's Area property.
				THArea area = DalviLin.GetGameplay().GetCurrentArea();
				if (area != null)
				{
					track = area.GetMusicTrack();

					if (!string.IsNullOrEmpty(track) && 
						area.GetAreaData().mName == "Postarctica" && 
						!DalviLin.mGame.GetCurrentSave().GetHasAmashilama()) 
					{
						// A non-empty Postarctica track is swapped for the arctic wind track until
						// the save has the Amashilama.
						track = "AV2_ArcticWind";
					}
				}

			}

			return track;
		}

		internal void SetNPCBrightness(float brightness)
		{
			foreach (DalviLinObject gameObject in mNPCs)
			{
				// Applies a grey tint with full alpha; brightness 0.5 halves each colour channel.
				gameObject.GetSprite().SetTint(new Vector4(brightness, brightness, brightness, 1.0f));
			}
		}

		public string GetProperty(string name)
		{
			return mRoomObject.GetProperty(name);			
		}

		internal void AddNPCImmediate(THNPC npc)
		{
			// Use this only when nothing is enumerating mNPCs; AddNPC is the deferred form.
			mNPCs.Add(npc);
			npc.OnAddedToRoom(this);
		}

		internal void AddNPC(DalviLinObject npc)
		{
			// Queues the NPC. UpdateGameObjectList merges it into mNPCs and updates it in the same
			// frame.
			mNPCsToAdd.Add(npc);
		}

		public bool ContainsNPC(DalviLinObject npc)
		{
			// Also checks the queue, so an NPC added this frame counts as present before the
			// merge.
			return (mNPCs.Contains(npc) || mNPCsToAdd.Contains(npc));
		}

		internal void SetBoss(THBoss boss)
		{
			mBoss = boss;
		}

		public THBoss GetBoss()
		{
			return mBoss;
		}

		internal void SetElsenova(THElsenova elsenova)
		{
			mElsenova = elsenova;
		}

		internal void AddItem(DalviLinObject item)
		{
			mItems.Add(item);
		}

		public List<DalviLinObject> GetItems()
		{
			return mItems;
		}

		internal List<THItemLocation> GetItemLocations()
		{
			return mItemLocations;
		}

		internal void RemoveItemLocation(string name)
		{
			THDebug.Print(THLogPriority.DEBUG, "THRoom.RemoveItemLocation " + name);
			// Removes only the first matching entry, and logs a warning when none matches.
			for (int i = 0; i < mItemLocations.Count; ++i)
			{
				if (mItemLocations[i].mName == name)
				{
					mItemLocations.RemoveAt(i);
					return;
				}
			}

			THDebug.PrintVerbose(THLogPriority.WARN, "Attempted to remove item location for " + name + ", but it was not found.");
		}

		internal void AddConsumable(DalviLinObject consumable)
		{
			mConsumables.Add(consumable);
		}

		internal void AddGameObject(DalviLinObject gameObject)
		{
			mGameObjects.Add(gameObject);
		}

		internal List<DalviLinObject> GetGameObjects()
		{
			return mGameObjects;
		}

		/// <summary>
		/// Builds runtime state for one tile from its properties. A Damageable tile needs a
		/// DamageableType and an FG layer entry other than uint.MaxValue. A ForceField tile needs
		/// only a DamageableType.
		/// </summary>
		internal void ActivateTile(int tileIndex, THProperties properties)
		{
			switch (properties.mType)
			{
				case THMapObjectType.Damageable:
					{
						string damageableType = properties.GetProperty("DamageableType");
						if (!string.IsNullOrEmpty(damageableType))
						{
							if (mTileMapGroup.GetTileLayer(THRenderLayer.FG).mTiles[tileIndex] !=
								uint.MaxValue)
							{
								THDamageableTileData damageableTileData =
									DalviLin.mAssetManager.GetDamageableTileData(damageableType);

								THDamageableTile damageableTile = new THDamageableTile(mContent, damageableTileData,
									mTileMapGroup, tileIndex, this);
								AddDamageableTile(tileIndex, damageableTile);
							}
						}
					}
					break;
				case THMapObjectType.ForceField:
					{
						string damageableType = properties.GetProperty("DamageableType");
						if (!string.IsNullOrEmpty(damageableType))
						{
							THDamageableTileData damageableTileData =
								DalviLin.mAssetManager.GetDamageableTileData(damageableType);

							THDamageableTile damageableTile = new THDamageableTile(mContent, damageableTileData,
								mTileMapGroup, tileIndex, this);
							// Force-field tiles are kept apart from mDamageableTiles, so Update
							// and DamageTile never reach them. Any one of them marks the fields as
							// on.
							mForceFieldTiles.Add(damageableTile);
							mForceFieldActivated = true;
						}
					}
					break;
				case THMapObjectType.Lattice:
					mLatticeTiles.Add(tileIndex);
					break;
				case THMapObjectType.DamageTrigger:
					break;
                case THMapObjectType.ExteriorDoor:
                    break;
				default:
					break;
			}

			// Surface and field effects do not depend on the type switch, and one tile can carry
			// both.
			if (mTileMapGroup.GetIsSurface(tileIndex))
			{
				string surfaceEffectString = properties.GetProperty("SurfaceEffect");
				if (!string.IsNullOrEmpty(surfaceEffectString))
				{
					THSurfaceEffect surfaceEffect = DalviLin.GetGameplay().GetEffectsManager().GetSurfaceEffect(surfaceEffectString);
					AddSurfaceEffect(tileIndex, surfaceEffect);
				}
			}

			if (mTileMapGroup.GetIsField(tileIndex))
			{
				string fieldEffectString = properties.GetProperty("FieldEffect");
				if (!string.IsNullOrEmpty(fieldEffectString))
				{
					THSurfaceEffect fieldEffect = DalviLin.GetGameplay().GetEffectsManager().GetSurfaceEffect(fieldEffectString);
					AddFieldEffect(tileIndex, fieldEffect);
				}
			}
		}

		internal void OnEnter()
		{
			// Lighting is set without a fade, so the room starts at its final light level.
			UpdateLitState(false);

			if (mVolumetricSounds != null)
			{
				foreach (THVolumetricSound volumetricSound in mVolumetricSounds)
				{
					volumetricSound.OnRoomEnter();
				}
			}

			if (DalviLin.GetGameplay().GetHero() != null)
			{
				DalviLin.GetGameplay().GetHero().OnRoomEnter(this);
			}

			// A room without BossName counts as having no killed boss.
			bool bossKilled = false;
			string bossName = GetProperty("BossName");
			if (!string.IsNullOrEmpty(bossName))
			{
				bossKilled = DalviLin.mGame.GetCurrentSave().IsCompleted(bossName);
			}

			if (mNPCs != null)
			{
				foreach (DalviLinObject gameObject in mNPCs)
				{
					if (gameObject.IsAlive() || gameObject.IsDying())
					{
						gameObject.OnRoomEnter(this);
					}
				}
			}

			foreach (DalviLinObject gameObject in mGameObjects)
			{
				if (gameObject.IsAlive() || gameObject.IsDying())
				{
					gameObject.OnRoomEnter(this);
				}
			}

			foreach (THExteriorDoor exteriorDoor in mExteriorDoors)
			{
				exteriorDoor.OnRoomEnter(this);
			}

			foreach (THDamageableTile damageableTile in mDamageableTiles)
			{
				damageableTile.OnRoomEnter();
			}

			if (mGlitchManager != null)
			{
				mGlitchManager.OnRoomEnter();
			}

			// In an unfinished boss room, music volume is cut to 0 when the playing track is not
			// the boss track; no song is queued here. Other rooms change music only outside an
			// escape sequence.
			if (mRoomType == THRoomType.Boss && !bossKilled)
			{
				if (DalviLin.mGame.mAudio.GetCurrentTrack().mName != GetMusicTrack())
				{
					DalviLin.mGame.mAudio.SetMusicVolume(0);
				}
			}
			else if (DalviLin.GetGameplay().IsEscapeSequence() == false)
			{
				string trackToPlay = GetMusicTrack();

				if (!string.IsNullOrEmpty(trackToPlay))
				{
					// Queue song then fade out to auto-fade-in on switch to new song
					DalviLin.mGame.mAudio.FadeOutSong(180f);
					// "SILENCE" fades out the current song without queueing a new one.
					if (trackToPlay != "SILENCE")
					{
						DalviLin.mGame.mAudio.QueueSong(trackToPlay, true, mMuffling, mVocalMix);
					}
				}
			}
		}
		
		/// <summary>
		/// Mirrors OnEnter's hooks for the hero, live objects, doors, effects, glitches and sounds,
		/// then clears the fully-in-room flag.
		/// </summary>
		internal void OnExit()
		{
			DalviLin.GetGameplay().GetHero().OnRoomExit(this);

			if (mNPCs != null)
			{
				foreach (DalviLinObject gameObject in mNPCs)
				{
					if (gameObject.IsAlive() || gameObject.IsDying())
					{
						gameObject.OnRoomExit(this);
					}
				}
			}

			if (mGameObjects != null)
			{
				foreach (DalviLinObject gameObject in mGameObjects)
				{
					if (gameObject.IsAlive() || gameObject.IsDying())
					{
						gameObject.OnRoomExit(this);
					}
				}
			}

			foreach (THExteriorDoor exteriorDoor in mExteriorDoors)
			{
				exteriorDoor.OnRoomExit(this);
			}

			DalviLin.GetGameplay().GetEffectsManager().OnRoomExit();

			if (mGlitchManager != null)
			{
				mGlitchManager.OnRoomExit();
			}

			if (mVolumetricSounds != null)
			{
				foreach (THVolumetricSound volumetricSound in mVolumetricSounds)
				{
					volumetricSound.OnRoomExit();
				}
			}

			mFullyInRoom = false;
		}

		/// <summary>
		/// Passes the changed rectangle and the room's tile bounds to each path graph, then lets
		/// live AI NPCs react to the new collision.
		/// </summary>
		internal void OnCollisionChanged(Rectangle changeBounds)
		{
			foreach (KeyValuePair<THPathParams, THPathGraph> pathGraphPair in mPathGraphDictionary)
			{
				pathGraphPair.Value.OnCollisionChanged(mBoundsTiles, changeBounds);
			}

			foreach (DalviLinObject gameObject in mNPCs)
			{
				THAINPC npc = gameObject as THAINPC;
				if (npc != null)
				{
					if (npc.IsAlive() || npc.IsDying())
					{
						npc.OnCollisionChanged();
					}
				}
			}
		}

		internal void OnHeroDied()
		{
			if (mNPCs != null)
			{
				foreach (DalviLinObject gameObject in mNPCs)
				{
					if (gameObject.IsAlive() || gameObject.IsDying())
					{
						gameObject.OnHeroDied();
					}
				}
			}
		}

		internal void OnHeroSpawned()
		{
			if (mNPCs != null)
			{
				foreach (DalviLinObject gameObject in mNPCs)
				{
					if (gameObject.IsAlive() || gameObject.IsDying())
					{
						gameObject.OnHeroSpawned();
					}
				}
			}
		}

		internal void SetIsIndraApocalypse(bool onoff)
		{
			mIsIndraApocalypse = onoff;
		}

		internal bool IsIndraApocalypse()
		{
			return mIsIndraApocalypse;
		}

		/// <summary>
		/// Starts a camera shake and plays the optional sound. Then every crate that can shake
		/// loose, whose collision centre lies within damageRadius pixels of position, takes damage
		/// with no source or weapon.
		/// </summary>
		internal void DoImpactShake(float waveLength, float amplitude, float duration, Vector2 position, float damageRadius, THSoundEffect sound)
		{
			DalviLin.GetGameplay().GetCamera().StartShake(waveLength, amplitude, duration);

			if (sound != null)
			{
				sound.Play();
			}

			// Damage anyone in range.
			// For now, just crates.
			for (int i = 0; i < mNPCs.Count; ++i)
			{
				THCrate crate = mNPCs[i] as THCrate;
				if (crate != null && crate.CanShakeLoose())
				{
					Vector2 distance = crate.GetWorldCollisionBounds().GetCenter() - position;
					if (distance.Length() < damageRadius)
					{
						THCollisionResults results = new THCollisionResults();
						crate.TakeDamage(null, null, ref results);
					}
				}
			}
		}

		internal void UpdateRoomActions()
		{
			foreach (THMapObject mapObject in mMapObjects)
			{
				if (mapObject.GetMapObjectType() == THMapObjectType.RoomAction)
				{
					UpdateRoomAction(mapObject);
				}
			}
		}

		internal void UpdateRoomAction(THMapObject mapObject)
		{
			// Applies one RoomAction only when its trigger conditions hold. TypeChange copies a
			// tile block on the given render layer from tile (SourceX, SourceY) to the object's
			// tile position. Bounds (320, 160, 64, 32) copy a 4x2 block to tile (20, 10).
			if (THTriggerRegion.EvaluateTriggerConditions(mapObject))
			{
				THRoomAction action = (THRoomAction)Enum.Parse(typeof(THRoomAction), mapObject.GetProperty("Action"), true);
				switch (action)
				{
					case THRoomAction.TypeChange:
						{						
							RectangleF destBounds = mapObject.GetBounds();
							int sourceX = int.Parse(mapObject.GetProperty("SourceX"));
							int sourceY = int.Parse(mapObject.GetProperty("SourceY"));
							int tileDestX = (int)destBounds.X / 16;
							int tileDestY = (int)destBounds.Y / 16;
							int tileWidth = (int)destBounds.Width / 16;
							int tileHeight = (int)destBounds.Height / 16;

							THRenderLayer renderLayer = (THRenderLayer)Enum.Parse(typeof(THRenderLayer), mapObject.GetProperty("RenderLayer"), true);

							mTileMapGroup.CopyTiles(mTileMapGroup, renderLayer, new Rectangle(sourceX, sourceY, tileWidth, tileHeight),
								new Point(tileDestX, tileDestY));
						}
						break;
				}
			}
		}

		public bool GetFullyInRoom()
		{
			return mFullyInRoom;
		}

		internal void SetFullyInRoom(bool onoff)
		{
			mFullyInRoom = onoff;
		} 

		internal void SetUsesLighting(bool onoff)
		{
			// Ignored while emergency lighting is in use, like SetLit.
			if (DalviLin.GetGameplay().UseEmergencyLighting() == false)
			{
				mUseLighting = onoff;
			}
		}

		internal bool UsesLighting()
		{
			return mUseLighting;
		}

		internal bool GetLit()
		{
			return mLit;
		}

		/// <summary>
		/// Lit with fade restarts the ticks at 0, so Update ramps intensity up over 60 frames. Lit
		/// without fade jumps straight to 60. Unlit sets 0, and Update never raises the ticks while
		/// unlit, so the room goes dark at once.
		/// </summary>
		internal void SetLit(bool lit, bool doFade)
		{
			if (DalviLin.GetGameplay().UseEmergencyLighting() == false)
			{
				mLit = lit;

				if (lit)
				{
					if (doFade)
					{
						mAmbientLightFadeTicks = 0;
					}
					else
					{
						mAmbientLightFadeTicks = 60f;
					}
				}
				else
				{
					mAmbientLightFadeTicks = 0;
				}
			}
		}

		internal Color GetAmbientLightColor()
		{
			// Multiplying a Color by a float scales every channel, alpha included.
			return mAmbientLightColor * mAmbientLightIntensity;
		}

		/// <summary>
		/// Intensity is ticks / 60, rounded up to the next fifth when below 1. 20 ticks give 0.333,
		/// times 5 is 1.67, ceiling 2, divided by 5 is 0.4. 0 ticks give 0 and 60 give 1.
		/// </summary>
		private void UpdateAmbientLightIntensity()
		{
			mAmbientLightIntensity = mAmbientLightFadeTicks / 60f;

			if (mAmbientLightIntensity < 1.0f)
			{
				// steps evaluates to 5.
				const float steps = 1 / (1.0f / 5);
				mAmbientLightIntensity *= steps;
				mAmbientLightIntensity = (float)Math.Ceiling(mAmbientLightIntensity);
				mAmbientLightIntensity /= steps;
			}
		}

		internal void OnSwitchChanged(string switchName)
		{
			string switchKey = GetProperty("LightSwitch");
			// Lighting fades only when the changed switch is this room's LightSwitch. All NPCs,
			// game objects and doors see every switch change, and room actions are re-evaluated,
			// which can copy tiles.
			if (switchName != null &&
				switchName == switchKey)
			{
				UpdateLitState(true);
			}

			foreach(DalviLinObject npc in mNPCs)
			{
				npc.UpdatePowerState(true, switchName);
			}

			foreach (DalviLinObject gameObject in mGameObjects)
			{
				gameObject.UpdatePowerState(true, switchName);
			}

			foreach (THExteriorDoor door in mExteriorDoors)
			{
				door.UpdatePowerState(true, switchName);
			}

			UpdateRoomActions();
		}

		private void UpdateLitState(bool doFade)
		{
			// Acts only in rooms with a LightSwitch. A switch with no save record counts as off.
			// Intensity is recomputed immediately so the change shows even while the room is
			// paused.
			string switchKey = GetProperty("LightSwitch");
			if (switchKey != null)
			{
				THSwitchSaveData switchSaveData = DalviLin.mGame.GetCurrentSave().GetSwitchData(switchKey);
				if (switchSaveData != null)
				{
					SetLit(switchSaveData.mOnOff, doFade);
					UpdateAmbientLightIntensity();
				}
				else
				{
					SetLit(false, doFade);
					UpdateAmbientLightIntensity();
				}
			}
		}

		internal float GetWaterLevel()
		{
			return mWaterLevel;
		}

		internal void SetWaterLevel(float level)
		{
			mWaterLevel = level;
		}

		internal List<THGenericRegion> GetGenericRegions()
		{
			return mGenericRegions;
		}

		internal List<THGenericRegion> GetGenericRegionsMatching(string name)
		{
			// Matches by substring of the region's map-object name and returns a new list each
			// call, empty when none match.
			List<THGenericRegion> matchingRegions = new List<THGenericRegion>();

			for (int i = 0; i < mGenericRegions.Count; ++i)
			{
				if (mGenericRegions[i].GetMapObject().mName.Contains(name))
				{
					matchingRegions.Add(mGenericRegions[i]);
				}
			}

			return matchingRegions;
		}

		internal THTriggerRegion GetTriggerRegion(string name)
		{
			for (int i = 0; i < mTriggerRegions.Count; ++i)
			{
				if (mTriggerRegions[i].GetMapObject().mName == name)
				{
					return mTriggerRegions[i];
				}
			}

			return null;
		}

		internal void CheckTriggerRegions()
		{
			foreach (THTriggerRegion triggerRegion in mTriggerRegions)
			{
				triggerRegion.Update();
			}
		}

		public bool RequestSave(THCharacter character, string savePoint)
		{
			// Returns false when no station has that name; otherwise the station's own Save
			// result.
			if (!mSaveStationDictionary.ContainsKey(savePoint))
			{
				return false;
			}

			return mSaveStationDictionary[savePoint].Save(character);
		}
		
		/// <summary>
		/// Full pause stops everything in Update except volumetric sounds. Logic pause alone still
		/// lets glitches, visual-only updates, doors and save stations run.
		/// </summary>
		internal void SetFullyPaused(bool onoff)
		{
			mFullyPaused = onoff;
			SetLogicPaused(onoff);
		}

		internal void SetLogicPaused(bool onoff)
		{
			mLogicPaused = onoff;
		}

		public bool GetActivated()
		{
			return mActivated;
		}

		public string GetName()
		{
			return mRoomObject.mName;
		}

		/// <summary>
		/// Each live object gets OnRoomDeactivate followed by Shutdown, and the per-activation
		/// lists are dropped. Original tile states are then written back, so tile changes made
		/// while active do not outlast the activation. Path graphs, door lists, field regions and
		/// lattice indices are kept.
		/// </summary>
		internal void Deactivate()
		{
			// The log line prints even when the guard below returns early.
			THDebug.Print(THLogPriority.DEBUG, "Deactivating room " + GetName());

			// Don't deactivate more than once
			if (!mActivated)
				return;

			mActivated = false;

			if (mHeroes != null)
			{
				mHeroes.Clear();
			}

			if (mNPCs != null)
			{
				foreach (DalviLinObject gameObject in mNPCs)
				{
					gameObject.OnRoomDeactivate();
					gameObject.Shutdown();
				}
			}

			if (mItems != null)
			{
				foreach (DalviLinObject gameObject in mItems)
				{
					gameObject.OnRoomDeactivate();
					gameObject.Shutdown();
				}
			}

            if (mConsumables != null)
			{
				foreach (DalviLinObject gameObject in mConsumables)
				{
					gameObject.OnRoomDeactivate();
					gameObject.Shutdown();
				}
			}

			if (mGameObjects != null)
			{
				foreach (DalviLinObject gameObject in mGameObjects)
				{
					gameObject.OnRoomDeactivate();
					gameObject.Shutdown();
				}
			}

			if (mSaveStations != null)
			{
				foreach (THSaveStation saveStation in mSaveStations)
				{
					saveStation.OnRoomDeactivate();
					saveStation.Shutdown();
				}
			}

			if (mExteriorDoors != null)
			{
				foreach (THExteriorDoor exteriorDoor in mExteriorDoors)
				{
					exteriorDoor.OnRoomDeactivate();
					exteriorDoor.Shutdown();
				}
			}

			mNPCs = null;
			mNPCsToAdd = null;
			mNPCsToRemove = null;

			mItems = null;
			mItemsToRemove = null;

			mConsumables = null;
			mConsumablesToRemove = null;

			mGameObjects = null;
			mGameObjectsToRemove = null;

			mSaveStationDictionary = null;
			mSaveStations = null;

			// Cleared rather than nulled, because these lists are created with the object and
			// Activate refills them.
			mTriggerRegions.Clear();
			mGenericRegions.Clear();

			mBoss = null;
			mElsenova = null;

			if (mDayLights != null)
			{
				mDayLights.Clear();
			}
			
			if (mGlitchManager != null)
			{
				mGlitchManager.Shutdown();
				mGlitchManager = null;
			}


			mDamageableTileDictionary = null;
			mDamageableTiles = null;
			mSurfaceEffectDictionary = null;
			mFieldEffectDictionary = null;

			mForceFieldTiles = null;

			// Writes back every changed tile's collision and properties, then drops the record;
			// Activate creates a fresh one.
			THCollisionTile[] collisionTiles = mTileMapGroup.GetCollisionTiles();
			foreach (KeyValuePair<int, THTileState> pair in mOriginalTileStateDictionary)
			{
				collisionTiles[pair.Key] = pair.Value.mCollisionTile;
				mTileMapGroup.SetProperties(pair.Key, pair.Value.mProperties);
			}
			mOriginalTileStateDictionary = null;

			if (mVolumetricSounds != null)
			{
				foreach (THVolumetricSound volumetricSound in mVolumetricSounds)
				{
					volumetricSound.Shutdown();
				}
				mVolumetricSounds = null;
			}
		}

		/// <summary>
		/// In visual-only mode, alive or dying objects get UpdateVisualOnly and nothing is added or
		/// removed. Otherwise live objects get a full Update and the rest are collected, then
		/// removed and shut down after the loop, since removing inside the foreach would throw.
		/// After that the pending additions are drained.
		/// </summary>
		internal void UpdateGameObjectList(float elapsedFrames,
			List<DalviLinObject> gameObjects,
			List<DalviLinObject> gameObjectsToAdd,
			List<DalviLinObject> gameObjectsToRemove,
			bool visualOnly)
		{
			if (gameObjects != null)
			{
				if (visualOnly)
				{
					// It is assumed objects here will not be planning to add/remove themselves at this time
					foreach (DalviLinObject gameObject in gameObjects)
					{
						if (gameObject.IsAlive() || gameObject.IsDying())
						{
							gameObject.UpdateVisualOnly(elapsedFrames);
						}
					}
				}
				else
				{
					foreach (DalviLinObject gameObject in gameObjects)
					{
						if (gameObject.IsAlive() || gameObject.IsDying())
						{
							gameObject.Update(elapsedFrames);
						}
						else
						{
							gameObjectsToRemove.Add(gameObject);
						}
					}

					foreach (DalviLinObject gameObject in gameObjectsToRemove)
					{
						gameObjects.Remove(gameObject);
						gameObject.Shutdown();
					}
					gameObjectsToRemove.Clear();

					// New NPCs outside of initialization need handling now
					// so that we can keep order more consistent
					while (gameObjectsToAdd != null && gameObjectsToAdd.Count > 0)
					{
						// A snapshot is taken because the pending list is cleared before the new
						// objects update. Their updates may queue further objects, and the while
						// loop picks those up on its next pass.
						List<DalviLinObject> newObjects = new List<DalviLinObject>(gameObjectsToAdd);
						foreach (DalviLinObject gameObject in gameObjectsToAdd)
						{
							gameObjects.Add(gameObject);
						}
						gameObjectsToAdd.Clear();

						foreach (DalviLinObject gameObject in newObjects)
						{
							if (gameObject.IsAlive() || gameObject.IsDying())
							{
								gameObject.Update(elapsedFrames);
							}
							else
							{
								gameObjectsToRemove.Add(gameObject);
							}
						}

						foreach (DalviLinObject gameObject in gameObjectsToRemove)
						{
							gameObjects.Remove(gameObject);
							gameObject.Shutdown();
						}
						gameObjectsToRemove.Clear();
					}
				}
			}
		}

		internal void AddHero(THHero hero)
		{
			// Duplicates are ignored. The room is recorded on the hero, lighting is set without a
			// fade, and then the enter hook runs.
			if (mHeroes.Contains(hero) == false)
			{
				mHeroes.Add(hero);
				hero.RecordCurrentRoom(this, mWorldLayer.GetName());
				hero.OnAddedToRoom(this);

				UpdateLitState(false);

				hero.OnRoomEnter(this);
			}
		}

		internal void RemoveHero(THHero hero)
		{
			if (mHeroes.Contains(hero))
			{
				mHeroes.Remove(hero);
			}
		}

		internal bool ContainsHero(THHero hero)
		{
			return mHeroes.Contains(hero);
		}

		internal List<THHero> GetHeroes()
		{
			return mHeroes;
		}

		internal void DrawPathGraphs(SpriteBatch spriteBatch, THCamera camera)
		{
			foreach (KeyValuePair<THPathParams, THPathGraph> pathGraphPair in mPathGraphDictionary)
			{
				pathGraphPair.Value.Draw(spriteBatch, camera);
			}
		}

		internal THTileNPC GetTileNPC(int xTile, int yTile)
		{
			// Returns the first tile NPC whose tile bounds contain the tile, or null while the
			// room is inactive.
			if (mNPCs != null)
			{
				foreach (DalviLinObject gameObject in mNPCs)
				{
					THTileNPC npc = gameObject as THTileNPC;
					if (npc != null)
					{
						if (npc.GetTileBounds().Contains(xTile, yTile))
						{
							return npc;
						}
					}
				}
			}

			return null;
		}

		public THDamageableTile GetDamageableTile(int index)
		{
			if (mDamageableTileDictionary.ContainsKey(index))
			{
				return mDamageableTileDictionary[index];
			}
			return null;
		}
		
		public THGlitchableTile GetGlitchableTile(int index)
		{
			return mGlitchManager.GetGlitchableTile(index);
		}

		public THGlitchManager GetGlitchManager()
		{
			return mGlitchManager;
		}

		public THSurfaceEffect GetSurfaceEffect(int index)
		{
			if (mSurfaceEffectDictionary.ContainsKey(index))
			{
				return mSurfaceEffectDictionary[index];
			}
			return null;
		}

		public THSurfaceEffect GetFieldEffect(int index)
		{
			if (mFieldEffectDictionary.ContainsKey(index))
			{
				return mFieldEffectDictionary[index];
			}
			return null;
		}
		
		public THSurfaceEffect GetFieldEffect(THMapObject mapObject)
		{
			if (mFieldEffectRegionDictionary.ContainsKey(mapObject))
			{
				return mFieldEffectRegionDictionary[mapObject];
			}
			return null;
		}

		internal List<THMapObject> GetFieldEffectObjects()
		{
			return mFieldEffectObjects;
		}

		/// <summary>
		/// Turns the fields off only if they are on. Each tile is destroyed, and the sound plays
		/// only when the change is not immediate. The state is saved, creating the room's save
		/// record if needed.
		/// </summary>
		internal void DisableForceFields(bool immediate)
		{
			if (mForceFieldActivated)
			{
				mForceFieldActivated = false;
				foreach (THDamageableTile damageableTile in mForceFieldTiles)
				{
					damageableTile.Destruct(immediate);
				}

				if (!immediate)
				{
					DalviLin.mGame.mAudio.mForceFieldDeactivateSound.Play();
				}

				if (mRoomSaveData == null)
				{
					mRoomSaveData = new THRoomSaveData(mRoomObject.mName);
				}
				mRoomSaveData.mForceFieldActivated = mForceFieldActivated;
				DalviLin.mGame.GetCurrentSave().UpdateRoomSaveData(mWorldLayer.GetWorldType(), mRoomSaveData);
			}
		}

		internal void EnableForceFields(bool immediate)
		{
			// The save is updated only when the room already has a save record. Each tile is reset
			// and made solid and damageable again.
			if (mForceFieldActivated == false)
			{
				mForceFieldActivated = true;
				if (mRoomSaveData != null)
				{
					mRoomSaveData.mForceFieldActivated = mForceFieldActivated;
					DalviLin.mGame.GetCurrentSave().UpdateRoomSaveData(mWorldLayer.GetWorldType(), mRoomSaveData);
				}
				foreach (THDamageableTile damageableTile in mForceFieldTiles)
				{
				    damageableTile.Reset();
					mTileMapGroup.SetPassable(damageableTile.mTileMapIndex, false);
					mTileMapGroup.SetDamageable(damageableTile.mTileMapIndex, true);

                    // When the change is not immediate and the tile data names a rebirth
                    // explosion, the explosion starts at the tile centre and receives the tile's
                    // details; otherwise the tile is shown at once.
                    if (!immediate && !string.IsNullOrEmpty(damageableTile.GetDamageableTileData().mRebirthExplosion))
                    {
                        THDamageableRebirthExplosion explosion =  DalviLin.GetGameplay().GetEffectsManager()
                            .StartExplosion(damageableTile.GetDamageableTileData().mRebirthExplosion,
                            mTileMapGroup.GetBounds(damageableTile.mTileMapIndex).Center, null, null) as THDamageableRebirthExplosion;
                        if (explosion != null)
                        {
                            explosion.SetTileInfo(damageableTile, mTileMapGroup, damageableTile.mTileMapIndex);
                        }
                        else
                        {
                            // Fallback just in case
                            mTileMapGroup.SetHidden(damageableTile.mTileMapIndex, false);
                        }
                    }
                    else
                    {
                        mTileMapGroup.SetHidden(damageableTile.mTileMapIndex, false);
                    }
				}
			}
		}

		internal void DisableLatticeCollision()
		{
			for (int i = 0; i < mLatticeTiles.Count; ++i)
			{
				mTileMapGroup.SetPassable(mLatticeTiles[i], true);
			}
		}

		internal void EnableLatticeCollision()
		{
			for (int i = 0; i < mLatticeTiles.Count; ++i)
			{
				mTileMapGroup.SetPassable(mLatticeTiles[i], false);
			}
		}

		internal void RevealUdugDoors()
		{
			foreach (KeyValuePair<string, THUdugDoor> pair in mUdugDoors)
			{
				pair.Value.SetVisible(true);
			}
		}

		internal THDamageResult DamageTile(int index, THWeapon weapon)
		{
			THDamageResult result = THDamageResult.NONE;

			THCollisionTile[] collisionTiles = mTileMapGroup.GetCollisionTiles();
			// A weapon whose mask shares a bit with 67108864u affects only glitchable tiles. It
			// returns here, skipping property-based handling even when no glitch tile was hit.
			if ((weapon.GetDamageTypeMask() & 67108864u) != 0)
			{
				if (collisionTiles[index].GetGlitchable())
				{
					THGlitchableTile glitchableTile = GetGlitchableTile(index);
					if (glitchableTile != null && glitchableTile.TakeDamage(weapon))
					{
						result = THDamageResult.WOUNDED;
					}
				}

				return result;
			}
			
			THProperties properties = mTileMapGroup.GetProperties(index);
			if (properties != null)
			{
				switch (properties.mType)
				{
					case THMapObjectType.DamageTrigger:
						{
							// The DamageTrigger tile's Action property selects the effect; an
							// empty or unknown action leaves the result NONE.
							string action = properties.GetProperty("Action");
							if (!string.IsNullOrEmpty(action))
							{
								if (action == "DisableForceField")
								{
									DisableForceFields(false);
									result = THDamageResult.WOUNDED;
								}
								else if (action == "EnableFilter")
								{
									// Force fields are disabled on every hit. The pistons, key
									// point and cutscene happen only the first time, and WOUNDED
									// is returned either way.
									DisableForceFields(false);
									if (!DalviLin.mGame.GetCurrentSave().IsCompleted("FilterRepaired"))
									{
										foreach(DalviLinObject gameObject in mNPCs)
										{
											THPiston piston = gameObject as THPiston;
											if (piston != null)
											{
												piston.Enable();
											}
										}
										DalviLin.mGame.GetCurrentSave().AddKeyPoint("FilterRepaired");
										THCutsceneState filterRepaired =
											DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_FilterRepaired", DalviLin.GetGameplay().GetContent(), null);
										DalviLin.mGame.AddUIState(filterRepaired);
									}
									result = THDamageResult.WOUNDED;
								}
								else if (action == "EnableRepairDrones")
								{
									// Drones hatch, fields drop and the cutscene plays only before
									// RepairDronesEnabled is recorded; later hits just return
									// WOUNDED.
									if (!DalviLin.mGame.GetCurrentSave().IsCompleted("RepairDronesEnabled"))
									{
										foreach (DalviLinObject gameObject in mNPCs)
										{
											if (gameObject is THRepairDrone)
											{
												(gameObject as THRepairDrone).HatchAndExit(80f);
											}
										}
										DisableForceFields(false);
										DalviLin.mGame.GetCurrentSave().AddKeyPoint("RepairDronesEnabled");
										THCutsceneState repairDrones =
											DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_RepairDronesEnabled", DalviLin.GetGameplay().GetContent(), null);
										DalviLin.mGame.AddUIState(repairDrones);
									}
									result = THDamageResult.WOUNDED;
								}
							}
						}
						break;
					case THMapObjectType.Damageable:
						{
							// Damageable tiles respond only to weapons whose mask shares a bit
							// with 16777216u. The tile's result is OR'd into the return value.
							if ((weapon.GetDamageTypeMask() & 16777216u) != 0)
							{
								THDamageableTile damageableTile = GetDamageableTile(index);
								if (damageableTile != null)
								{
									result |= damageableTile.TakeDamage(weapon);
								}
							}
						}
						break;
				}
			}

			return result;
		}

		internal void Update(float elapsedFrames)
		{
			// Volumetric sounds update even while the room is fully paused.
			if (mVolumetricSounds != null)
			{
				foreach (THVolumetricSound volumetricSound in mVolumetricSounds)
				{
					volumetricSound.Update();
				}
			}

			if (mFullyPaused)
				return;

			if (mLit)
			{
				// The ticks climb by elapsed frames and are clamped at 60, so at one frame per
				// tick a fade from 0 reaches full light after 60 frames.
				mAmbientLightFadeTicks += elapsedFrames;

				if (mAmbientLightFadeTicks >= 60f)
				{
					mAmbientLightFadeTicks = 60f;
				}

				UpdateAmbientLightIntensity();
			}

			if (!mLogicPaused)
			{
				// Damageable tiles animate only while logic runs.
				foreach (THDamageableTile damageableTile in mDamageableTiles)
				{
					damageableTile.Update(elapsedFrames);
				}
			}

			// Create a copy of the paused state, since the room state may change before we need it below
			bool visualOnly = mLogicPaused;

			// Glitches are allowed to update even if room is paused
			mGlitchManager.Update(elapsedFrames);

			// Update NPCs 
			UpdateGameObjectList(elapsedFrames, mNPCs, mNPCsToAdd, mNPCsToRemove, visualOnly);

			// Items, consumables and game objects have no add queue, so null is passed for it.
			UpdateGameObjectList(elapsedFrames, mItems, null, mItemsToRemove, visualOnly);

            UpdateGameObjectList(elapsedFrames, mConsumables, null, mConsumablesToRemove, visualOnly);

			UpdateGameObjectList(elapsedFrames, mGameObjects, null, mGameObjectsToRemove, visualOnly);

			// Doors and save stations update even while logic is paused.
			if (mExteriorDoors != null)
			{
				foreach (THExteriorDoor exteriorDoor in mExteriorDoors)
				{
					exteriorDoor.Update(elapsedFrames);
				}
			}

			if (mSaveStationDictionary != null)
			{
				foreach (THSaveStation saveStation in mSaveStations)
				{
					saveStation.Update(elapsedFrames);
				}
			}
		}

		internal void DrawDamageableTilesAndNPCs(SpriteBatch spriteBatch, THCamera camera, bool shadingOnly =  false)
		{
			// Draws only when both lists exist, that is while the room is active, and at least one
			// of them is non-empty.
			if (mDamageableTiles != null && mNPCs != null &&
				(mDamageableTiles.Count > 0 || mNPCs.Count > 0))
			{
				DalviLin.GetGameplay().GetDamageableTileRenderer().Draw(mDamageableTiles, mNPCs, mTileMapGroup, this, camera, shadingOnly);
			}
		}

		internal void DrawGlitchableTiles(SpriteBatch spriteBatch, THCamera camera, string technique)
		{
			if (mGlitchManager != null)
			{
				mGlitchManager.Draw(spriteBatch, camera, mTileMapGroup);
			}
		}

		internal void DrawNPCWeapons(SpriteBatch spriteBatch, THCamera camera)
		{
			if (mNPCs != null)
			{
				foreach (DalviLinObject gameObject in mNPCs)
				{
					gameObject.DrawWeapons(spriteBatch, camera);
				}
			}
		}

		/// <summary>
		/// Culls objects whose visual bounds miss the camera rectangle. Objects without a sprite
		/// are always drawn.
		/// </summary>
		private void DrawGameObjectList(List<DalviLinObject> gameObjects, SpriteBatch spriteBatch, THCamera camera, THRenderLayer renderLayer, Effect effect)
		{
			Rectangle screenBounds = camera.GetPixelBounds();
			if (gameObjects != null && gameObjects.Count > 0)
			{
				foreach (DalviLinObject gameObject in gameObjects)
				{
					if (gameObject.GetSprite() == null || screenBounds.Intersects((Rectangle)gameObject.GetVisualBounds()))
					{
						gameObject.DrawLayer(spriteBatch, camera, effect, renderLayer);
					}
				}
			}
		}

		internal void DrawItems(SpriteBatch spriteBatch, THCamera camera)
		{
			DrawGameObjectList(mItems, spriteBatch, camera, THRenderLayer.Character, DalviLin.GetGameplay().GetItemEffect());
		}

		internal void DrawHeroes(SpriteBatch spriteBatch, THCamera camera)
		{
			var techniqueEffect = DalviLin.GetGameplay().GetIndraEffect();
			if (mHeroes != null && mHeroes.Count > 0)
			{
				foreach (THHero hero in mHeroes)
				{
					hero.Draw(spriteBatch, camera, techniqueEffect);
				}
			}
		}

		internal void DrawNPCs(SpriteBatch spriteBatch, THCamera camera, THRenderLayer renderLayer)
		{
			Rectangle screenBounds = camera.GetPixelBounds();

			// NPCs are skipped during a screenshot-map phase, while game objects are still drawn
			// with the DefaultTechnique.
			if ((int)DalviLin.GetGameplay().GetScreenshotMapPhase() == (int)THScreenshotMapPhase.None)
			{
				DrawGameObjectList(mNPCs, spriteBatch, camera, renderLayer, DalviLin.GetGameplay().GetNPCEffect());
			}
			
			var effect = DalviLin.mGame.GetSpriteEffect();
			effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
			DrawGameObjectList(mGameObjects, spriteBatch, camera, renderLayer, effect);
		}
		
		internal void DrawBreachPortals(SpriteBatch spriteBatch, THCamera camera)
		{
			if (mGameObjects != null && mGameObjects.Count > 0)
			{
				var screenBounds = camera.GetPixelBounds();
				Effect effect = DalviLin.mGame.GetSpriteEffect();
				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

				foreach (DalviLinObject gameObject in mGameObjects)
				{
					// This post-foreground pass draws only breach portals that have a sprite and
					// are on screen.
					if (gameObject is THBreachPortal && gameObject.mSprite != null && screenBounds.Intersects((Rectangle)gameObject.GetVisualBounds()))
					{
						gameObject.DrawPostFG(spriteBatch, camera, effect);
					}
				}
			}
		}

		/// <summary>
		/// Runs its own additive Begin/End batch for NPC lighting, so it must not be called while
		/// the same SpriteBatch is already begun, because Begin would throw.
		/// </summary>
		internal void DrawLights(SpriteBatch spriteBatch, THCamera camera)
		{
			if ((int)DalviLin.GetGameplay().GetScreenshotMapPhase() != (int)THScreenshotMapPhase.None)
			{
				return;
			}

			Rectangle screenBounds = camera.GetPixelBounds();

			if (mNPCs != null && mNPCs.Count > 0)
			{
				Effect effect = DalviLin.mGame.GetSpriteEffect();
				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
				BlendState blendState = BlendState.Additive;

				spriteBatch.Begin(SpriteSortMode.Deferred, blendState, SamplerState.PointClamp,
                            DepthStencilState.None, RasterizerState.CullNone,
                            effect);
				foreach (DalviLinObject gameObject in mNPCs)
				{
					if (gameObject.GetSprite() == null || screenBounds.Intersects((Rectangle)gameObject.GetVisualBounds()))
					{
						gameObject.DrawLighting(spriteBatch, camera, effect);
					}
				}
				spriteBatch.End();
			}
		}

		/// <summary>
		/// Uses the same additive batch pattern as DrawLights for NPC glows, and is likewise
		/// skipped during a screenshot-map phase.
		/// </summary>
		internal void DrawGlows(SpriteBatch spriteBatch, THCamera camera)
		{
			if ((int)DalviLin.GetGameplay().GetScreenshotMapPhase() != (int)THScreenshotMapPhase.None)
			{
				return;
			}

			Rectangle screenBounds = camera.GetPixelBounds();
			Effect effect = DalviLin.mGame.GetSpriteEffect();
			if (mNPCs != null && mNPCs.Count > 0)
			{
				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
				BlendState blendState =
					BlendState.Additive;

				spriteBatch.Begin(SpriteSortMode.Deferred,
					blendState, SamplerState.PointClamp,
                    DepthStencilState.None, RasterizerState.CullNone,
					effect);
				foreach (DalviLinObject gameObject in mNPCs)
				{
					if (gameObject.GetSprite() == null || screenBounds.Intersects((Rectangle)gameObject.GetVisualBounds()))
					{
						gameObject.DrawGlow(spriteBatch, camera, effect);
					}
				}
				spriteBatch.End();
			}
		}

		internal void DrawExteriorDoorsBG(SpriteBatch spriteBatch, THCamera camera)
		{
			Effect effect = DalviLin.mGame.GetSpriteEffect();
			foreach (THExteriorDoor exteriorDoor in mExteriorDoors)
			{
				exteriorDoor.DrawBG(spriteBatch, camera, effect);
			}
		}

		internal void DrawExteriorDoorsPostFG(SpriteBatch spriteBatch, THCamera camera)
		{
			Effect effect = DalviLin.mGame.GetSpriteEffect();
			foreach (THExteriorDoor exteriorDoor in mExteriorDoors)
			{
				exteriorDoor.DrawPostFG(spriteBatch, camera, effect);
			}
		}

		internal void DrawSaveStationsBG(SpriteBatch spriteBatch, THCamera camera)
		{
			Effect effect = DalviLin.mGame.GetSpriteEffect();
			foreach (THSaveStation saveStation in mSaveStations)
			{
				saveStation.DrawBG(spriteBatch, camera, effect);
			}
		}

		internal void DrawSaveStations(SpriteBatch spriteBatch, THCamera camera)
		{
			Effect effect = DalviLin.mGame.GetSpriteEffect();
			foreach (THSaveStation saveStation in mSaveStations)
			{
				saveStation.Draw(spriteBatch, camera, effect);
			}
		}

        internal void DrawConsumables(SpriteBatch spriteBatch, THCamera camera)
        {
            Rectangle screenBounds = camera.GetPixelBounds();

            if (mConsumables != null && mConsumables.Count > 0)
            {
                Effect effect = DalviLin.GetGameplay().GetItemEffect();
                // The item effect's pulse, white-fade and glow parameters are zeroed so
                // consumables draw plain. The batch sorts back to front and uses point-wrap
                // sampling.
                THGraphics.SetEffectParameter(effect, "PulseVal", 0.0f);
                THGraphics.SetEffectParameter(effect, "WhiteFade", 0.0f);
                THGraphics.SetEffectParameter(effect, "GlowVal", 0.0f);

                spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied, SamplerState.PointWrap,
                    DepthStencilState.None, RasterizerState.CullNone,
                    effect);
                foreach (DalviLinObject gameObject in mConsumables)
                {
                    if (screenBounds.Intersects((Rectangle)gameObject.GetVisualBounds()))
                    {
                        gameObject.Draw(spriteBatch, camera, effect);
                    }
                }
                spriteBatch.End();
            }
        }
	}
}
