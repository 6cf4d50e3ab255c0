using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace WelveRex
{
    /// <summary>
    /// The layer owns its rooms and doors, and it reads the rest of the game state (save, gameplay,
    /// graphics) through the static DalviLin accessors instead of holding it.
    /// </summary>
    class THWorldLayer
    {
        /// <summary>
        /// Screen size in pixels; the constructor divides the pixel bounds by these to get
        /// mBoundsAutoMap in whole screens.
        /// </summary>
        public const int SCREEN_WIDTH = 432;
        public const int SCREEN_HEIGHT = 240;

        private const float CRT_FADE_DISTANCE = 256.0f;
        private const float MAX_CRT_STRENGTH = 0.5f;
        /// <summary>
        /// Water alpha moves by elapsedFrames / 120 per update, so fading from 1.0 down to the 0.5
        /// floor takes 60 frames.
        /// </summary>
        private const float WATER_FADE_FRAMES = 120.0f;
        /// <summary>
        /// Lowest value mWaterAlpha reaches while the hero's field effect allows drowning.
        /// </summary>
        private const float SUMBERGED_WATER_ALPHA = 0.5f;
        /// <summary>
        /// Lowest alpha for the submerged cloud fade; at a rate of 1/60 per frame, dropping from
        /// 1.0 to 0.35 takes 39 frames.
        /// </summary>
        private const float SUBMERGED_CLOUD_ALPHA = 0.35f;
        private const float SUBMERGED_CLOUD_FADE_FRAMES = 60.0f;
        /// <summary>
        /// Length of the front-parallax crossfade; mFrontParallaxFadeTicks counts from 0 up to this
        /// value and is then held there.
        /// </summary>
        private const float FRONT_PARALLAX_FADE_FRAMES = 120.0f;

        /// <summary>
        /// Set only through SetPreDoorBrightness. Below 1.0 it makes DrawOverlayQuad darken the
        /// view, and it also scales the front parallax brightness.
        /// </summary>
        float mBrightness     = 1.0f;
        /// <summary>
        /// Grey level used as the tile tint in Draw and DrawLighting; 1.0 draws tiles untinted.
        /// </summary>
        float mTileBrightness = 1.0f;
        /// <summary>
        /// Brightness for the back parallax; multiplied by mBrightness, it also sets the front
        /// parallax brightness.
        /// </summary>
        float mBackgroundBrightness = 1.0f;

        THWorldLayerType        mWorldType;
        protected THTileMapGroup    mTileMapGroup;

        /// <summary>
        /// Map extent in tiles, always starting at 0,0; the tile drawing methods clip the camera's
        /// tile bounds against it.
        /// </summary>
        protected Rectangle         mBoundsTiles;
        /// <summary>
        /// The same extent in pixels, at 16 pixels per tile.
        /// </summary>
        protected RectangleF        mBoundsPixels;
        /// <summary>
        /// The same extent in whole screens; its width and height size the auto-map data.
        /// </summary>
        protected Rectangle         mBoundsAutoMap;

        protected bool              mIsSecretArea;
        protected string            mName;

        /// <summary>
        /// Rooms keyed by map object name. For duplicate names the last room loaded wins here,
        /// while mRoomList keeps both.
        /// </summary>
        protected Dictionary<string,THRoom> mRoomDictionary = new Dictionary<string, THRoom>();
        /// <summary>
        /// Rooms in load order. GetRoomContaining and ExitRoom scan this list, so when rooms
        /// overlap the first match wins.
        /// </summary>
        protected List<THRoom>              mRoomList = new List<THRoom>();

        /// <summary>
        /// Null until SetCurrentRoom succeeds.
        /// </summary>
        protected THRoom            mCurrentRoom;

        /// <summary>
        /// Back parallax for the current room, or null when the room names no usable set.
        /// </summary>
        protected THParallaxSet     mParallaxSet;
        /// <summary>
        /// Back parallax set and bounds from before the last SetCurrentRoom. They are shown instead
        /// of the current ones while a normal room transition defers parallax, or when the current
        /// set is null.
        /// </summary>
        protected THParallaxSet     mPreviousParallaxSet;

        /// <summary>
        /// The current front set fades in while the previous one fades out, both over
        /// FRONT_PARALLAX_FADE_FRAMES. The previous reference is dropped once the fade completes.
        /// </summary>
        protected THParallaxSet     mFrontParallaxSet;
        protected THParallaxSet     mPreviousFrontParallaxSet;

        protected RectangleF        mParallaxBounds;
        protected RectangleF        mPreviousParallaxBounds;

        /// <summary>
        /// Fixed bounds that every front parallax set is updated and drawn against; they are not
        /// taken from the map.
        /// </summary>
        protected RectangleF        mFrontParallaxBounds
                                        = new RectangleF( 0.0f, 0.0f, 12960.0f, 12960.0f );

        float                       mWaterAlpha           = 1.0f;
        float                       mSubmergedCloudAlpha  = 1.0f;
        /// <summary>
        /// Starts at the end of the fade, so a front set only fades in after SetCurrentRoom finds a
        /// set different from the previous one.
        /// </summary>
        float                       mFrontParallaxFadeTicks = FRONT_PARALLAX_FADE_FRAMES;

        protected List<THUdugDoor> mUdugDoorList     = new List<THUdugDoor>();  //for all doors in this world layer
        protected List<THUdugDoor> mUdugEntranceDoors = new List<THUdugDoor>(); //for just the entrance doors
        /// <summary>
        /// Doors are not drawn until SetUdugDoorAlpha raises this above zero.
        /// </summary>
        float                      mUdugDoorAlpha    = 0.0f;

        /// <summary>
        /// One sprite sheet and one texture, loaded once and passed to every THUdugDoor this layer
        /// creates.
        /// </summary>
        private THSpriteSheetData   mDoorSpriteSheet;
        private Texture2D           mDoorTexture;

        //--- This is needed for the load/save state (when something is picked up)
        public ContentManager       mContent;

        /// <summary>
        /// Leaves every field at its default, so mContent, the door art and the tile map are null
        /// until something fills them, for example CopyMembersFrom.
        /// </summary>
        public THWorldLayer()
        {

        }

        /// <summary>
        /// The order of steps matters. The door art must be loaded before InitializeMapObjects
        /// creates doors, and the bounds must be set before CreateAutoMapData reads mBoundsAutoMap.
        /// </summary>
        public THWorldLayer( THTileMapGroup tileMapGroup, ContentManager content, THWorldLayerType worldType )
        {
            mWorldType  = worldType;
            mContent    = content;
            mTileMapGroup = tileMapGroup;
            // This name is the key InitializeMapObjects uses to fetch the auto map from the save.
            mName       = tileMapGroup.GetWorldType().ToString();

            //--- Door stuff
            mDoorSpriteSheet = (THSpriteSheetData)THXMLDataLoader.Deserialize( "Content/Art/Sprites/Packed/Doors.xml", typeof(THSpriteSheetData) );
            // The texture name comes from the deserialized sheet, so it can only be loaded after
            // the XML is read.
            mDoorTexture     = mContent.Load<Texture2D>( "Art/Sprites/Packed/" + mDoorSpriteSheet.mSpriteData.mTextureName );

            mBoundsTiles = new Rectangle( 0, 0, tileMapGroup.mWidthTiles, tileMapGroup.mHeightTiles );
            // Example: a 81 by 45 tile map gives 1296 by 720 pixels, which becomes 3 by 3 screens
            // for the auto map below.
            mBoundsPixels = new RectangleF( mBoundsTiles.X * 16, mBoundsTiles.Y * 16,
                tileMapGroup.mWidthTiles * 16, tileMapGroup.mHeightTiles * 16 
            );

            //--- NOTE: This will round to the nearest screen, i don't think we'll need to do any smarter than this
            mBoundsAutoMap = new Rectangle( (int)mBoundsPixels.X / SCREEN_WIDTH, (int)mBoundsPixels.Y / SCREEN_HEIGHT,
                (int)mBoundsPixels.Width / SCREEN_WIDTH, (int)mBoundsPixels.Height / SCREEN_HEIGHT );

            // An auto map is only created when the save has none for this world type, so reloading
            // a layer keeps the exploration already stored.
            if( !DalviLin.mGame.GetCurrentSave().ContainsAutoMap( worldType.ToString() ) )
            {
                DalviLin.mGame.GetCurrentSave().AddAutoMap( CreateAutoMapData() );
            }

            // Each time a layer is constructed, bloom brightness is reset to full.
            DalviLin.mGraphics.SetBloomBrightness( 1.0f );

            // This runs last because it reads the auto map that may have just been added above.
            InitializeMapObjects();
        }

        internal THWorldLayerType GetWorldType()
        {
            return mWorldType;
        }

        /// <summary>
        /// Rooms load before doors because each door is matched against mRoomList. A missing
        /// "Rooms" or "Doors" group simply leaves that part empty.
        /// </summary>
        internal void InitializeMapObjects()
        {
            // This can be null, in which case doors are still linked to rooms but nothing is
            // recorded on the auto map.
            THAutoMapData autoMapData = DalviLin.mGame.GetCurrentSave().GetAutoMap( mName );

            //--- Load rooms
            THMapObjectGroup rooms = this.mTileMapGroup.GetObjectGroup( "Rooms" );
            if( rooms != null )
            {
                foreach( THMapObject mapObject in rooms.GetObjects() )
                {
                    THRoom newRoom = new THRoom( mContent, mapObject, this );
                    // The indexer overwrites any earlier room with the same name instead of
                    // throwing.
                    mRoomDictionary[mapObject.mName] = newRoom;
                    mRoomList.Add( newRoom );
                }
            }

            //--- Load doors
            THMapObjectGroup doors = this.mTileMapGroup.GetObjectGroup( "Doors" );
            if( doors != null )
            {
                foreach( THMapObject mapObject in doors.GetObjects() )
                {
                    switch( mapObject.GetMapObjectType() )
                    {
                        case THMapObjectType.RoomTransition:
                            foreach( THRoom room in mRoomList )
                            {
                                // The transition is added to every room it overlaps, not just the
                                // first one.
                                if( mapObject.GetBounds().Intersects( room.GetPixelBounds() ) )
                                {
                                    room.AddBlackFadeTransition( mapObject );
                                }
                            }
                            break;

                        case THMapObjectType.UdugDoor:
                            {
                                // Every door shares the layer's sprite data and texture instead of
                                // loading its own.
                                THUdugDoor door = new THUdugDoor( mapObject, mContent, mDoorSpriteSheet.mSpriteData, mDoorTexture );
                                foreach( THRoom room in mRoomList )
                                {
                                    // A door that spans several rooms is linked both ways with
                                    // each of them and is marked on the auto map for each.
                                    if( door.GetDoorBounds().ComputeIntersection( room.GetPixelBounds() ) )
                                    {
                                        door.AddRoom( room );
                                        room.AddUdugDoor( door );

                                        if( autoMapData != null )
                                        {
                                            autoMapData.AutoMapUdugDoor( room, door );
                                        }
                                    }
                                }

                                // The door joins the layer-wide list even when it overlaps no
                                // room.
                                mUdugDoorList.Add( door );
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies only the content manager and the door art. Rooms, bounds, parallax and the tile
        /// map stay as they are.
        /// </summary>
        internal void CopyMembersFrom( THWorldLayer other )
        {
            this.mContent      = other.mContent;
            this.mDoorSpriteSheet = other.mDoorSpriteSheet;
            this.mDoorTexture  = other.mDoorTexture;
        }

        /// <summary>
        /// Heroes are notified before the tile map shuts down. mTileMapGroup is null afterwards, so
        /// drawing, ExitRoom and SetCurrentRoom cannot be used on this layer again.
        /// </summary>
        internal void Shutdown()
        {
            foreach( THHero hero in DalviLin.GetGameplay().GetHeroes() )
            {
                hero.OnAreaShutdown();
            }

            mTileMapGroup.Shutdown();
            mTileMapGroup = null;
        }

        internal string GetName()
        {
            return mName;
        }

        internal THTileMapGroup GetTileMapGroup()
        {
            return mTileMapGroup;
        }

        internal bool GetIsSecretArea()
        {
            return mIsSecretArea;
        }

        public ContentManager GetContent()
        {
            return mContent;
        }

        public List<THRoom> GetRoomList()
        {
            return mRoomList;
        }

        /// <summary>
        /// Returns null for an unknown name; SetCurrentRoom turns that null into an exception.
        /// </summary>
        public THRoom GetRoom( string name )
        {
            if( mRoomDictionary.ContainsKey( name ) )
            {
                return mRoomDictionary[name];
            }

            return null;
        }


        /// <summary>
        /// Rooms are tested against their float pixel bounds in load order. The first one
        /// containing the point is returned, or null if the point lies outside every room.
        /// </summary>
        public THRoom GetRoomContaining( Vector2 point )
        {
            for( int i = 0; i < mRoomList.Count; ++i )
            {
                THRoom room = mRoomList[i];
                if( room.GetPixelBoundsF().Contains( point ) )
                {
                    return room;
                }
            }

            return null;
        }

        public THRoom GetCurrentRoom()
        {
            return mCurrentRoom;
        }

        /// <summary>
        /// Before replacing the parallax, it saves the outgoing back set, its bounds and the
        /// outgoing front set. The draw and update code can then keep showing the previous back set
        /// during a deferred transition and crossfade the front sets.
        /// </summary>
        internal void SetCurrentRoom( string name )
        {
            THRoom newCurrRoom = GetRoom( name );
            if( newCurrRoom != null )
            {
                mCurrentRoom = newCurrRoom;

                mPreviousParallaxSet = mParallaxSet;
                mPreviousParallaxBounds = mParallaxBounds;

                mPreviousFrontParallaxSet = mFrontParallaxSet;

                // The room's "ParallaxBounds" property names an object in the "Parallax" group.
                // That object's "ParallaxSet" property in turn names the set to fetch from
                // gameplay.
                string parallaxBounds = mCurrentRoom.GetProperty( "ParallaxBounds" );
                if( !string.IsNullOrEmpty( parallaxBounds ) )
                {
                    // The "Parallax" group is dereferenced directly, so any room that sets
                    // ParallaxBounds requires that group to exist in the map.
                    THMapObject parallaxLayer = mTileMapGroup.GetObjectGroup( "Parallax" ).GetObject( parallaxBounds );

                    if( parallaxLayer != null )
                    {
                        string parallaxSetName = parallaxLayer.GetProperty( "ParallaxSet" );
                        if( !string.IsNullOrEmpty( parallaxSetName ) )
                        {
                            mParallaxSet = DalviLin.GetGameplay().GetParallaxSet( parallaxSetName );
                        }
                        else
                        {
                            mParallaxSet = null;
                        }

                        // The bounds are taken whenever the parallax object is found, even if it
                        // names no set.
                        mParallaxBounds = parallaxLayer.GetBounds();
                    }
                    else
                    {
                        // In this branch and the next, mParallaxBounds keeps its old value; only
                        // the set is cleared.
                        mParallaxSet = null;
                    }
                }
                else
                {
                    mParallaxSet = null;
                }

                string frontParallaxSet = mCurrentRoom.GetProperty( "FrontParallax" );
                if( !string.IsNullOrEmpty( frontParallaxSet ) )
                {
                    mFrontParallaxSet = DalviLin.GetGameplay().GetParallaxSet( frontParallaxSet );
                }
                else
                {
                    mFrontParallaxSet = null;
                }

                // Compares references. Moving between rooms that get the same set instance keeps
                // the fade where it is, while any change (including to or from null) restarts it
                // at 0 ticks.
                if (mFrontParallaxSet != mPreviousFrontParallaxSet)
                {
                    mFrontParallaxFadeTicks = 0.0f;
                }
            }
            else
            {
                throw new Exception( "Room " + name + " does not exist." );
            }
        }

        internal THParallaxSet GetParallaxSet()
        {
            return mParallaxSet;
        }

        internal THParallaxSet GetPreviousParallaxSet()
        {
            return mPreviousParallaxSet;
        }

        /// <summary>
        /// Jumps straight to the end of the crossfade: the new front set is at full alpha and the
        /// old one is no longer updated or drawn.
        /// </summary>
        internal void ClearPreviousFrontParallax()
        {
            mPreviousFrontParallaxSet = null;
            mFrontParallaxFadeTicks = FRONT_PARALLAX_FADE_FRAMES;
        }

        internal List<THUdugDoor> GetDoorList()
        {
            return mUdugDoorList;
        }

        internal List<THUdugDoor> GetEntranceDoors()
        {
            return mUdugEntranceDoors;
        }

        internal Rectangle GetPixelBounds()
        {
            return (Rectangle)mBoundsPixels;
        }

        internal Rectangle GetAutoMapBounds()
        {
            return mBoundsAutoMap;
        }

        /// <summary>
        /// The data array has one entry per screen cell, so a 3 by 3 screen layer gets 9 zeroed
        /// entries.
        /// </summary>
        internal THAutoMapData CreateAutoMapData()
        {
            THAutoMapData autoMapData = new THAutoMapData();

            autoMapData.mWorldName      = mName;
            autoMapData.mWorldType      = mWorldType;
            autoMapData.mWidthScreens   = GetAutoMapBounds().Width;
            autoMapData.mHeightScreens  = GetAutoMapBounds().Height;

            //--- Create a blank texture data to match the size of the tiles
            autoMapData.SetData( new uint[autoMapData.mWidthScreens * autoMapData.mHeightScreens] );

            return autoMapData;
        }

        public float GetBrightness()
        {
            return mBrightness;
        }

        /// <summary>
        /// This value drives both the black overlay in DrawOverlayQuad and the front parallax
        /// brightness.
        /// </summary>
        internal void SetPreDoorBrightness( float val )
        {
            mBrightness = val;
        }

        /// <summary>
        /// A value of 0 or less makes DrawUdugDoors skip all doors.
        /// </summary>
        internal void SetUdugDoorAlpha(float val)
        {
            mUdugDoorAlpha = val;
        }

        public float GetTileBrightness()
        {
            return mTileBrightness;
        }

        internal void SetTileBrightnesss( float val )
        {
            mTileBrightness = val;
        }

        public float GetBackgroundBrightness()
        {
            return mBackgroundBrightness;
        }

        internal void SetBackgroundBrightness( float fade )
        {
            mBackgroundBrightness = fade;
        }

        /// <summary>
        /// Returns true when a door in the current room handles the hero, or when a slide
        /// transition has been queued. Otherwise it returns false and the hero stays in the current
        /// room.
        /// </summary>
        public bool ExitRoom( THHero character, Vector2 velocity, float elapsedFrames )
        {
            if( mCurrentRoom.EnterDoor(character, velocity,elapsedFrames) )
            {
                return true;
            }

            RectangleF charBounds = character.GetWorldCollisionBounds().CreateBoundingRect();
            RectangleF currRoomBounds = mCurrentRoom.GetPixelBoundsF();

            //--- NOTE: A room can only transition to the neighboring room if the direction if the velocity intersects
            //          the edge of the room plane.

            if( velocity.X > 0.0f && charBounds.Right >= currRoomBounds.Right )
            {
                //--- Exiting right edge
                for( int i = 0; i < mRoomList.Count; ++i )
                {
                    THRoom room = mRoomList[i];

                    RectangleF roomBounds = room.GetPixelBoundsF();
                    // A neighbour qualifies only if its left edge exactly equals the current
                    // room's right edge (float equality), the hero's bounds overlap it, and the
                    // tiles under the hero are passable or a platform. Example: current room spans
                    // 0 to 432, neighbour starts at 432, hero's right edge is at 440 while moving
                    // right, so a RIGHT slide is queued.
                    if( currRoomBounds.Right == roomBounds.Left && charBounds.Intersects( roomBounds ) &&
                        mTileMapGroup.GetBoundsPassableOrPlatform( charBounds ) )
                    {
                        THRoomTransition newRoomTransition = new THRoomTransition( mCurrentRoom, room, character, THRoomSlideDir.RIGHT );
                        // The transition is pushed as a UI state. Only this one is queued, because
                        // the method returns immediately after.
                        DalviLin.mGame.AddUIState( newRoomTransition );
                        return true;
                    }
                }
            }
            else if( velocity.X < 0.0f && charBounds.Left < currRoomBounds.Left )
            {
                for( int i = 0; i < mRoomList.Count; ++i )
                {
                    THRoom room = mRoomList[i];
                    RectangleF roomBounds = room.GetPixelBoundsF();

                    // Mirror of the right-edge case: the neighbour's right edge must equal the
                    // current room's left edge.
                    if( currRoomBounds.Left == roomBounds.Right && charBounds.Intersects( roomBounds ) &&
                        mTileMapGroup.GetBoundsPassableOrPlatform( charBounds ) )
                    {
                        THRoomTransition newRoomTransition = new THRoomTransition( mCurrentRoom, room, character, THRoomSlideDir.LEFT );
                        DalviLin.mGame.AddUIState( newRoomTransition );
                        return true;
                    }
                }
            }

            // Upward exits need negative Y velocity and the hero's top above the room's top edge;
            // the neighbour's bottom must equal that top edge.
            if( velocity.Y < 0.0f && charBounds.Top < currRoomBounds.Top )
            {
                for( int i = 0; i < mRoomList.Count; ++i )
                {
                    THRoom room = mRoomList[i];
                    RectangleF roomBounds = room.GetPixelBoundsF();

                    if( currRoomBounds.Top == roomBounds.Bottom && charBounds.Intersects( roomBounds ) &&
                        mTileMapGroup.GetBoundsPassableOrPlatform( charBounds ) )
                    {
                        THRoomTransition newRoomTransition = new THRoomTransition( mCurrentRoom, room, character, THRoomSlideDir.UP );
                        DalviLin.mGame.AddUIState( newRoomTransition );
                        return true;
                    }
                }
            }
            else if( velocity.Y > 0.0f && charBounds.Bottom > currRoomBounds.Bottom )
            {
                for( int i = 0; i < mRoomList.Count; ++i )
                {
                    THRoom room = mRoomList[i];
                    RectangleF roomBounds = room.GetPixelBoundsF();

                    // Downward exits need the neighbour's top to equal the current room's bottom
                    // edge.
                    if( currRoomBounds.Bottom == roomBounds.Top && charBounds.Intersects( roomBounds ) &&
                        mTileMapGroup.GetBoundsPassableOrPlatform( charBounds ) )
                    {
                        THRoomTransition newRoomTransition = new THRoomTransition( mCurrentRoom, room, character, THRoomSlideDir.DOWN );
                        DalviLin.mGame.AddUIState( newRoomTransition );
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Doors and the camera update even while gameplay is paused; the room and the heroes
        /// update only when it is not paused.
        /// </summary>
        internal void Update( float elapsedFrames, float elapsedMusicFrames, THCamera camera )
        {
            foreach (THUdugDoor udugDoor in mCurrentRoom.GetUdugDoorList())
            {
                udugDoor.Update(elapsedFrames);
            }

            //--- This prevents the posibility of the player getting trapped by a door back in the room he was previously in
            if (DalviLin.GetGameplay().GetIsInUdugRoomTransition())
            {
                // Doors in the previous room keep updating only while the gameplay reports an Udug
                // room transition.
                THRoom prevRoom = DalviLin.GetGameplay().GetPreviousRoom();
                if (prevRoom != null)
                {
                    foreach (THUdugDoor udugDoor in prevRoom.GetUdugDoorList())
                    {
                        udugDoor.Update(elapsedFrames);
                    }
                }
            }


            THGameplayState gameState = DalviLin.GetGameplay();

            if( !DalviLin.mGame.GetGameplayPaused() )
            {
                mCurrentRoom.Update( elapsedFrames );

                THIndra indra = gameState.GetIndra();
                THDrone drone = gameState.GetDrone();

                // Indra is updated while it is the active hero or while the save reports
                // NORMAL, so the non-active body keeps running in that state. The drone is
                // updated only when it is active.
                if( indra.GetIsActiveHero() || DalviLin.mGame.GetCurrentSave().GetAvatarState() == THAvatarState.NORMAL )
                {
                    indra.Update( elapsedFrames );
                }

                if( drone.GetIsActiveHero() )
                {
                    drone.Update( elapsedFrames );
                }
            }

            camera.Update( elapsedFrames );

            // This selection must match DrawParallaxLayers and PreRenderParallaxLayers, so that
            // the set being updated is the same set being drawn.
            if( (gameState.GetIsInNormalRoomTransition() && mCurrentRoom.DeferParallaxDisplay()) || mParallaxSet == null )
            {
                if( mPreviousParallaxSet != null )
                {
                    mPreviousParallaxSet.Update( elapsedFrames, DalviLin.GetGameplay().GetCamera(), mPreviousParallaxBounds );
                }
            }
            else
            {
                mParallaxSet.Update( elapsedFrames, DalviLin.GetGameplay().GetCamera(), mParallaxBounds );
            }

            // Ticks count up from 0 after a front-set change and are clamped at
            // FRONT_PARALLAX_FADE_FRAMES.
            mFrontParallaxFadeTicks += elapsedFrames;
            if (mFrontParallaxFadeTicks >= FRONT_PARALLAX_FADE_FRAMES)
            {
                mFrontParallaxFadeTicks = FRONT_PARALLAX_FADE_FRAMES;

                // Done fading in, get rid of the reference to the previous
                mPreviousFrontParallaxSet = null;
            }

            THHero hero = DalviLin.GetGameplay().GetHero();

            // A value of -1 means the room has no cloud line, and the cloud alpha is left
            // unchanged.
            float cloudY = mCurrentRoom.GetSubmergedCloudY();

            if (cloudY != -1f)
            {
                //--- Reduce submerged cloud alpha if the hero has gone below the cloud line
                if (hero.GetPosition().Y > cloudY)
                {
                    // Example: starting at 1.0 with 30 frames elapsed below the line gives 0.5;
                    // after 39 frames it is clamped at 0.35.
                    mSubmergedCloudAlpha -= elapsedFrames / SUBMERGED_CLOUD_FADE_FRAMES;
                    if (mSubmergedCloudAlpha < SUBMERGED_CLOUD_ALPHA)
                    {
                        mSubmergedCloudAlpha = SUBMERGED_CLOUD_ALPHA;
                    }
                }
                else
                {
                    mSubmergedCloudAlpha += elapsedFrames / SUBMERGED_CLOUD_FADE_FRAMES;
                    if (mSubmergedCloudAlpha > 1.0f)
                    {
                        mSubmergedCloudAlpha = 1.0f;
                    }
                }
            }

            if( mFrontParallaxSet != null )
            {
                // The front set's alpha is the cloud alpha times the crossfade fraction. Example:
                // cloud alpha 0.35 at 60 of 120 ticks gives 0.175.
                mFrontParallaxSet.SetAlpha( mSubmergedCloudAlpha * (mFrontParallaxFadeTicks / FRONT_PARALLAX_FADE_FRAMES) );
                mFrontParallaxSet.Update( elapsedFrames, DalviLin.GetGameplay().GetCamera(), mFrontParallaxBounds );
            }

            if (mPreviousFrontParallaxSet != null)
            {
                // The outgoing front set fades out on the same tick count as the new one fades in,
                // so at 30 ticks it draws at 0.75 while the new set is at 0.25. It updates against
                // mFrontParallaxBounds, as the current front set does.
                mPreviousFrontParallaxSet.SetAlpha( 1.0f - ( mFrontParallaxFadeTicks / FRONT_PARALLAX_FADE_FRAMES ) );
                mPreviousFrontParallaxSet.Update( elapsedFrames, DalviLin.GetGameplay().GetCamera(), mFrontParallaxBounds );
            }


            // Water tiles fade toward 0.5 while the hero's field effect allows drowning, and back
            // toward 1.0 otherwise.
            if( hero.GetCurrentFieldEffect().GetCanDrown() )
            {
                mWaterAlpha -= elapsedFrames / WATER_FADE_FRAMES;
                if( mWaterAlpha < SUMBERGED_WATER_ALPHA )
                {
                    mWaterAlpha = SUMBERGED_WATER_ALPHA;
                }
            }
            else
            {
                mWaterAlpha += elapsedFrames / WATER_FADE_FRAMES;
                if( mWaterAlpha > 1.0f )
                {
                    mWaterAlpha = 1.0f;
                }
            }
        }          

        /// <summary>
        /// The effect argument is replaced by the gameplay's deferred lighting effect. The shadow
        /// render target filled by DrawLighting is then drawn at the origin with the
        /// double-and-multiply blend state.
        /// </summary>
        internal void DrawLightingQuad( SpriteBatch spriteBatch, THCamera camera, Effect effect )
        {
            effect = DalviLin.GetGameplay().GetDeferredLightingEffect();

            THGraphics.SetEffectParameter( effect, "RenderTargetSize", DalviLin.mGraphics.GetDrawDimensions() );
            THGraphics.SetEffectParameter( effect, "ViewportSize", camera.GetSize() );
            
            // Ambient colour priority: emergency lighting first, then the ambient colour of a
            // lighting room that is lit, otherwise zero.
            if( DalviLin.GetGameplay().UseEmergencyLighting() )
            {
                THGraphics.SetEffectParameter( effect, "AmbientLightColor", DalviLin.GetGameplay().GetEmergencyLightingColor().ToVector3() );
            }
            else if( mCurrentRoom.UsesLighting() && mCurrentRoom.GetLit() )
            {
                THGraphics.SetEffectParameter( effect, "AmbientLightColor", mCurrentRoom.GetAmbientLightColor().ToVector3() );
            }
            else
            {
                THGraphics.SetEffectParameter( effect, "AmbientLightColor", Vector3.Zero );
            }

            RectangleF bounds = camera.GetPixelBounds();
            BlendState blendState = DalviLin.mGraphics.GetDoubleAndMultiplyBlendState();

            spriteBatch.Begin( SpriteSortMode.Immediate,
                blendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect, null );

            spriteBatch.Draw( DalviLin.GetGameplay().GetShadowRenderer().GetRenderTarget(), Vector2.Zero, Color.White );

            spriteBatch.End();
        }

        /// <summary>
        /// Draws only while mBrightness is below 1. It swaps the effect to DefaultTechnique, covers
        /// the camera bounds with the blank texture, then restores the caller's technique.
        /// </summary>
        internal void DrawOverlayQuad( SpriteBatch spriteBatch, THCamera camera, Effect effect )
        {
            if( mBrightness < 1.0f )
            {
                EffectTechnique oldTechnique = effect.CurrentTechnique;
                effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

                RectangleF bounds = camera.GetPixelBounds();
                BlendState blendState = DalviLin.mGraphics.GetBlendState( THRenderType.UIAlpha );

                spriteBatch.Begin( SpriteSortMode.Immediate,
                    blendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect, null );

                // Lerp from black toward transparent: brightness 0.25 gives a mostly opaque black
                // layer, and 1.0 would give none.
                Color color = Color.Lerp( Color.Black, Color.Transparent, mBrightness );
                spriteBatch.Draw( DalviLin.mGraphics.GetBlankTexture(), (Rectangle)bounds, color );

                spriteBatch.End();

                effect.CurrentTechnique = oldTechnique;
            }
        }

        /// <summary>
        /// Doors draw only in normal play or in the foreground screenshot phase, only while
        /// mUdugDoorAlpha is above zero, and only when their bounds overlap the camera.
        /// </summary>
        internal void DrawUdugDoors(SpriteBatch spriteBatch, THCamera camera, Effect tileEffect)
        {
            THScreenshotMapPhase phase = DalviLin.GetGameplay().GetScreenshotMapPhase();
            bool showTilesAndObjects = phase == THScreenshotMapPhase.None || phase.HasFlag( THScreenshotMapPhase.Foreground );
            if (showTilesAndObjects)
            {
                if (mUdugDoorAlpha > 0.0f)
                {
                    RectangleF cameraBounds = camera.GetPixelBounds();

                    foreach (THUdugDoor door in mCurrentRoom.GetUdugDoorList())
                    {
                        if (cameraBounds.Intersects(door.GetWorldCollisionBounds().CreateBoundingRect()))
                        {
                            door.Draw(spriteBatch, camera, tileEffect, mUdugDoorAlpha);
                        }
                    }

                    //--- This is to ensure if we are transitioning to a different room then
                    //    any door close behavior is not interrupted.
                    THRoom previousRoom = DalviLin.GetGameplay().GetPreviousRoom();
                    // The previous room's doors are drawn whenever gameplay reports a previous
                    // room, not only during a transition.
                    if (previousRoom != null)
                    {
                        foreach (THUdugDoor door in previousRoom.GetUdugDoorList())
                        {
                            if (cameraBounds.Intersects(door.GetWorldCollisionBounds().CreateBoundingRect()))
                            {
                                door.Draw(spriteBatch, camera, tileEffect, mUdugDoorAlpha);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For BackParallax it draws the back set, or the previous back set under the same
        /// condition Update uses. For FIRST it draws the front set and any fading previous front
        /// set. Any other layer draws nothing.
        /// </summary>
        internal void DrawParallaxLayers( SpriteBatch spriteBatch, THCamera camera, THRenderLayer layer )
        {
            float parallaxBrightness = 0.0f;

            if( layer == THRenderLayer.BackParallax )
            {
                parallaxBrightness = GetBackgroundBrightness();

                if( mWorldType != THWorldLayerType.Outside )
                {
                    float dialPlatformContrast = DalviLin.mGame.GetSettingsData().mPlatformContrast;

                    if( dialPlatformContrast > 0.0f )
                    {
                        dialPlatformContrast *= 0.5f;
                        // Example: platform contrast 0.5 is halved to 0.25, and its square root
                        // 0.5 moves brightness halfway to 0, so a brightness of 1.0 becomes 0.5.
                        dialPlatformContrast = (float)Math.Sqrt( dialPlatformContrast );
                        parallaxBrightness = MathHelper.Lerp( parallaxBrightness, 0.0f, dialPlatformContrast );
                    }
                }

                if ((DalviLin.GetGameplay().GetIsInNormalRoomTransition() && mCurrentRoom.DeferParallaxDisplay()) || mParallaxSet == null)
                {
                    // Don't show any back-parallax while a door transition is happening in this world
                    if (mPreviousParallaxSet != null)
                    {
                      mPreviousParallaxSet.Draw( spriteBatch, camera, mPreviousParallaxBounds, parallaxBrightness );
                    }
                }
                else
                {
                    mParallaxSet.Draw( spriteBatch, camera, mParallaxBounds, parallaxBrightness );
                }
            }
            else if( layer == THRenderLayer.FIRST )
            {
                // Front sets are also dimmed by mBrightness, so a darkened overlay darkens them
                // too.
                parallaxBrightness = GetBackgroundBrightness() * GetBrightness();
                
                if( mFrontParallaxSet != null )
                {
                    mFrontParallaxSet.Draw( spriteBatch, camera, mFrontParallaxBounds, parallaxBrightness );
                }

                if (mPreviousFrontParallaxSet != null)
                {
                    mPreviousFrontParallaxSet.Draw( spriteBatch, camera, mFrontParallaxBounds, parallaxBrightness );
                }
            }
        }

        /// <summary>
        /// Everything here draws into the shadow render target, which is cleared to black first.
        /// The result is composited later by DrawLightingQuad. Night vision skips tile shadows and
        /// silhouettes but still draws lights.
        /// </summary>
        internal void DrawLighting( THShadowRenderer shadowRenderer, GraphicsDeviceManager deviceManager, SpriteBatch spriteBatch, THCamera camera, THRenderLayer renderLayer, Effect tileEffect )
        {
            DalviLin.mGraphics.SetRenderTarget( DalviLin.GetGameplay().GetShadowRenderer().GetRenderTarget() );
            deviceManager.GraphicsDevice.Clear( Color.Black );

            //--- Special case for room transitions
            bool isInTransition = DalviLin.GetGameplay().GetIsInNormalRoomTransition();
            THRoom prevRoom = DalviLin.GetGameplay().GetPreviousRoom();

            THHero hero = DalviLin.GetGameplay().GetHero();

            //--- Draw the lightradius for the flashlight
            bool hasNightVision = false;
            THClipOnFlashlight flashlight = hero.GetFlashlight();
            if( flashlight != null )
            {
                hasNightVision = flashlight.HasNightVision();
                flashlight.DrawLightRadius( spriteBatch, camera, tileEffect, hero );
            }

            DalviLin.mGame.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

            if( !hasNightVision )
            {
                Rectangle cameraBounds = camera.GetTileBounds();
                Rectangle bounds;
                // Clipping the camera's tile bounds to the map keeps shadow drawing within
                // existing tiles.
                Rectangle.Intersect( ref mBoundsTiles, ref cameraBounds, out bounds );

                EffectTechnique oldTechnique = tileEffect.CurrentTechnique;
                tileEffect.CurrentTechnique = tileEffect.Techniques["ShadowTechnique"];

                shadowRenderer.DrawTileShadows( mTileMapGroup, tileEffect, renderLayer, camera.GetPixelBounds(), ref bounds );
                shadowRenderer.DrawCrateShadows( mCurrentRoom, tileEffect, renderLayer, camera.GetPixelBounds(), ref bounds );

                tileEffect.CurrentTechnique = oldTechnique;

                Color tileColor = new Color( mTileBrightness, mTileBrightness, mTileBrightness );
                // shadingOnly true lets DrawTiles set the flashlight's FG shader parameters before
                // the FG tiles are drawn into the shadow target.
                DrawTiles( spriteBatch, camera, THRenderLayer.FG, tileEffect, tileColor, true );

                //--- Draw the silhouettes of each object
                if( mCurrentRoom.UsesLighting() || DalviLin.GetGameplay().UseEmergencyLighting() )
                {
                    mCurrentRoom.DrawDamageableTilesAndNPCs( spriteBatch, camera, true );
                }

                if( isInTransition && prevRoom != null )
                {
                    if( prevRoom.UsesLighting() || DalviLin.GetGameplay().UseEmergencyLighting() )
                    {
                        prevRoom.DrawDamageableTilesAndNPCs( spriteBatch, camera, true );
                    }
                }
            }

            //--- Draw the firelight radius
            mCurrentRoom.DrawLights( spriteBatch, camera );

            if( isInTransition && prevRoom != null )
            {
                prevRoom.DrawLights( spriteBatch, camera );
            }

            DalviLin.GetGameplay().GetEffectsManager().DrawLighting( spriteBatch, camera );

            if( !DalviLin.GetGameplay().UseEmergencyLighting() )
            {
                List<THDayLight> dayLightList = mCurrentRoom.GetDayLights();
                // The previous room's day lights are used only when the current room has none and
                // a normal transition is under way.
                if( dayLightList == null && isInTransition && prevRoom != null )
                {
                    dayLightList = prevRoom.GetDayLights();
                }

                if( dayLightList != null )
                {
                    foreach( THDayLight dayLight in dayLightList )
                    {
                        if( dayLight.GetVisualBounds().Intersects( camera.GetPixelBounds() ) == true )
                        {
                            dayLight.DrawDayLight( spriteBatch, camera, tileEffect );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The tile effect's technique is saved and restored, so changes made by the flashlight
        /// setup or the tile map draw do not carry over to later draws.
        /// </summary>
        internal void DrawTiles( SpriteBatch spriteBatch, THCamera camera, THRenderLayer renderLayer, Effect tileEffect, Color tileColor, bool shadingOnly = false )
        {
            DalviLin.mGame.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

            Rectangle cameraBounds = camera.GetTileBounds();
            Rectangle bounds;
            Rectangle.Intersect( ref mBoundsTiles, ref cameraBounds, out bounds );

            EffectTechnique oldTechnique = tileEffect.CurrentTechnique;

            THHero hero = DalviLin.GetGameplay().GetHero();
            if (shadingOnly)
            {
                THClipOnFlashlight flashlight = hero.GetFlashlight();
                if( flashlight != null )
                {
                    flashlight.SetUpFGTileShaderParams(mCurrentRoom, tileEffect);
                }
            }

            mTileMapGroup.Draw( spriteBatch, DalviLin.GetGameplay().GetTileSetRenderTarget(), tileEffect, renderLayer, ref bounds, ref tileColor );

            tileEffect.CurrentTechnique = oldTechnique;
        }

        /// <summary>
        /// Uses the same current-or-previous selection as Update and DrawParallaxLayers.
        /// </summary>
        internal void PreRenderParallaxLayers( SpriteBatch spriteBatch, THCamera camera )
        {
            if( (DalviLin.GetGameplay().GetIsInNormalRoomTransition() && mCurrentRoom.DeferParallaxDisplay()) || mParallaxSet == null )
            {
                if( mPreviousParallaxSet != null )
                {
                    mPreviousParallaxSet.PreRender( spriteBatch, camera, mPreviousParallaxBounds );
                }
            }
            else
            {
                mParallaxSet.PreRender( spriteBatch, camera, mParallaxBounds );
            }
        }

        /// <summary>
        /// Draws layers from back to front into drawBuffer. Lighting must come first because
        /// DrawLighting switches the render target to the shadow target; drawBuffer is set
        /// afterwards.
        /// </summary>
        internal void Draw(SpriteBatch spriteBatch, THCamera camera, GraphicsDeviceManager deviceManager, RenderTarget2D drawBuffer, RenderTarget2D parallaxBuffer)
        {
            THScreenshotMapPhase phase = DalviLin.GetGameplay().GetScreenshotMapPhase();

            Effect tileEffect = DalviLin.GetGameplay().GetTileEffect();
            tileEffect.CurrentTechnique = tileEffect.Techniques["DefaultTechnique"];

            bool isInTransition = DalviLin.GetGameplay().GetIsInNormalRoomTransition();
            THRoom prevRoom = DalviLin.GetGameplay().GetPreviousRoom();

            bool useLighting = mCurrentRoom.UsesLighting() || DalviLin.GetGameplay().UseEmergencyLighting();
            // During a normal transition, lighting is also used if the previous room needs it.
            if( isInTransition && prevRoom != null )
            {
                useLighting |= prevRoom.UsesLighting();
            }

            if( useLighting )
            {
                DrawLighting( DalviLin.GetGameplay().GetShadowRenderer(), deviceManager, spriteBatch, camera, THRenderLayer.FG, tileEffect );
            }

            Color tileColor = new Color( mTileBrightness, mTileBrightness, mTileBrightness );

            /////////////////////////////////////
            //--- Draw background pass
            /////////////////////////////////////
            THHero hero = DalviLin.GetGameplay().GetHero();

            // Outside layers put the back parallax into its own cleared parallaxBuffer and leave
            // drawBuffer transparent; other layers draw the parallax straight onto a black
            // drawBuffer. Screenshot phases without the Parallax flag get a transparent drawBuffer
            // only.
            if( phase == THScreenshotMapPhase.None || phase.HasFlag( THScreenshotMapPhase.Parallax ) )
            {
                if( mWorldType == THWorldLayerType.Outside )
                {
                    DalviLin.mGraphics.SetRenderTarget( parallaxBuffer );
                    deviceManager.GraphicsDevice.Clear( Color.Transparent );

                    //--- Draw any parallax layers
                    DrawParallaxLayers( spriteBatch, camera, THRenderLayer.BackParallax );

                    DalviLin.mGraphics.SetRenderTarget( drawBuffer );
                    deviceManager.GraphicsDevice.Clear( Color.Transparent );
                }
                else
                {
                    DalviLin.mGraphics.SetRenderTarget( drawBuffer );
                    deviceManager.GraphicsDevice.Clear( Color.Black );

                    //--- Draw any parallax layers
                    DrawParallaxLayers( spriteBatch, camera, THRenderLayer.BackParallax );
                }
            }
            else
            {
                DalviLin.mGraphics.SetRenderTarget( drawBuffer );
                deviceManager.GraphicsDevice.Clear( Color.Transparent );
            }
            
            //--- Draw all objects in the background
            if ( phase == THScreenshotMapPhase.None || phase.HasFlag( THScreenshotMapPhase.Foreground ) )
            {
                //--- Draw tiles
                DrawTiles( spriteBatch, camera, THRenderLayer.BGWater, tileEffect, tileColor );

                mCurrentRoom.DrawNPCs( spriteBatch, camera, THRenderLayer.BG );
                if( isInTransition && prevRoom != null )
                {
                    prevRoom.DrawNPCs( spriteBatch, camera, THRenderLayer.BG );
                }

                DrawTiles( spriteBatch, camera, THRenderLayer.BG, tileEffect, tileColor );
                DrawTiles(spriteBatch, camera, THRenderLayer.BGProps, tileEffect, tileColor);

                mCurrentRoom.DrawExteriorDoorsBG( spriteBatch, camera );
                if( isInTransition && prevRoom != null )
                {
                    prevRoom.DrawExteriorDoorsBG( spriteBatch, camera );
                }

                //--- Draw Character layer NPCs here
                mCurrentRoom.DrawNPCs( spriteBatch, camera, THRenderLayer.Character );
                mCurrentRoom.DrawNPCWeapons( spriteBatch, camera );

                mCurrentRoom.DrawItems( spriteBatch, camera );
                if( isInTransition && prevRoom != null )
                {
                    prevRoom.DrawNPCs( spriteBatch, camera, THRenderLayer.Character );
                    prevRoom.DrawNPCWeapons( spriteBatch, camera );
                    prevRoom.DrawItems( spriteBatch, camera );
                }

                // The sprite effect is set to the tinted additive technique before the effects
                // manager draws its BG layer, and again before its FG layer.
                DalviLin.mGame.GetSpriteEffect().CurrentTechnique = DalviLin.mGame.GetSpriteEffect().Techniques["TintedAdditiveTechnique"];
                DalviLin.GetGameplay().GetEffectsManager().Draw( spriteBatch, camera, THRenderLayer.BG );

                //--- Draw the save station behind stuff
                mCurrentRoom.DrawSaveStationsBG( spriteBatch, camera );

                mCurrentRoom.DrawHeroes( spriteBatch, camera );

                if( isInTransition && prevRoom != null )
                {
                    prevRoom.DrawHeroes( spriteBatch, camera );
                }

                mCurrentRoom.DrawExteriorDoorsPostFG( spriteBatch, camera );
                if( isInTransition && prevRoom != null )
                {
                    prevRoom.DrawExteriorDoorsPostFG( spriteBatch, camera );
                }

                mCurrentRoom.DrawNPCs( spriteBatch, camera, THRenderLayer.PostFG );
                if( isInTransition && prevRoom != null )
                {
                    prevRoom.DrawNPCs( spriteBatch, camera, THRenderLayer.PostFG );
                }

                DalviLin.GetGameplay().GetEffectsManager().Draw( spriteBatch, camera, THRenderLayer.PostFG );

                //--- Draw fg stuff
                mCurrentRoom.DrawSaveStations( spriteBatch, camera );
                DrawTiles( spriteBatch, camera, THRenderLayer.FG, tileEffect, tileColor );

                mCurrentRoom.DrawDamageableTilesAndNPCs( spriteBatch, camera, false );
                mCurrentRoom.DrawGlitchableTiles( spriteBatch, camera, "DefaultTechnique" );
                if( isInTransition && prevRoom != null )
                {
                    prevRoom.DrawDamageableTilesAndNPCs( spriteBatch, camera, false );
                    prevRoom.DrawGlitchableTiles( spriteBatch, camera, "DefaultTechnique" );
                }

                //--- Draw the hero items in the foreground
                for( int i = 0; i < 5; ++i )
                {
                    // Equipped item slots 0 to 4 are each checked, and empty slots are skipped.
                    if( hero.GetEquippedItem( i ) != null )
                    {
                        hero.GetEquippedItem( i ).DrawFG( spriteBatch, camera );
                    }
                }

                mCurrentRoom.DrawConsumables( spriteBatch, camera );
                if( isInTransition && prevRoom != null )
                {
                    prevRoom.DrawConsumables( spriteBatch, camera );
                }

                DalviLin.mGame.GetSpriteEffect().CurrentTechnique = DalviLin.mGame.GetSpriteEffect().Techniques["TintedAdditiveTechnique"];
                DalviLin.GetGameplay().GetEffectsManager().Draw( spriteBatch, camera, THRenderLayer.FG );

                if (phase == THScreenshotMapPhase.None)
                {
                    //--- Draw shadow lighting
                    if (useLighting)
                    {
                        // The shadow target is composited here, after the FG tiles and effects.
                        // The glows, water and pre-FG layers drawn later are not included in it.
                        DrawLightingQuad(spriteBatch, camera, tileEffect);
                    }

                    mCurrentRoom.DrawGlows(spriteBatch, camera);
                    if (isInTransition && prevRoom != null)
                    {
                        prevRoom.DrawGlows(spriteBatch, camera);
                    }
                }

                //--- Water sheets
                DalviLin.GetGameplay().GetEffectsManager().Draw(spriteBatch, camera, THRenderLayer.PreFGWater);

                if (phase == THScreenshotMapPhase.None)
                {
                    Color waterColor = tileColor;
                    // Water alpha is scaled to a byte, so 0.5 gives 127.
                    waterColor.A = (byte)(255.0f * mWaterAlpha);
                    DrawTiles(spriteBatch, camera, THRenderLayer.PreFGWater, tileEffect, waterColor );
                }

                //--- Shades NPC, foreground tiles
                DrawTiles( spriteBatch, camera, THRenderLayer.PreFG, tileEffect, tileColor );
                DrawTiles( spriteBatch, camera, THRenderLayer.PrePreFG, tileEffect, tileColor );

                mCurrentRoom.DrawNPCs( spriteBatch, camera, THRenderLayer.PreFG );
                if( isInTransition && prevRoom != null )
                {
                    prevRoom.DrawNPCs( spriteBatch, camera, THRenderLayer.PreFG );
                }

                //--- Draw the hero items on top of the foreground
                for( int i = 0; i < 5; ++i )
                {
                    if( hero.GetEquippedItem( i ) != null )
                    {
                        hero.GetEquippedItem( i ).DrawPreFG( spriteBatch, camera );
                    }
                }

                if (phase == THScreenshotMapPhase.None)
                {
                    DrawParallaxLayers(spriteBatch, camera, THRenderLayer.FIRST);
                }
            }

            // The hero state's debug draw runs last, in every screenshot phase.
            if( hero.GetCurrentState() != null )
            {
                hero.GetCurrentState().DebugDraw( spriteBatch, camera );
            }
        }

        /// <summary>
        /// Draws collision for the visible tiles only (camera tile bounds clipped to the map), with
        /// a white tint.
        /// </summary>
        internal void DrawCollision( SpriteBatch spriteBatch, THCamera camera, Effect effect )
        {
            Rectangle cameraBounds = camera.GetTileBounds();
            Rectangle bounds;
            Rectangle.Intersect( ref mBoundsTiles, ref cameraBounds, out bounds );

            Color tileColor = Color.White;

            mTileMapGroup.DrawCollision( spriteBatch, DalviLin.GetGameplay().GetTileSetRenderTarget(), effect, ref bounds, ref tileColor );
        }
    }
}
