/*
 * Turns glitchable map objects into per-tile THGlitchableTile objects, groups them by source
 * object, and owns the shared THGlitchVisual instances, which are created once per visual name and
 * looked up by name. AddTileGroup creates the visuals a group's data names before it creates that
 * group's tiles, because each tile resolves its visual by name as soon as it is built. Each frame,
 * Update advances all visuals and then all tiles, and sorts each group by visual. Draw then walks
 * each group and opens one sprite batch per run of tiles that share a visual. Room enter, exit and
 * shutdown calls are forwarded to every visual.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


namespace WelveRex
{
    /// <summary>
    /// Holds the tiles built from one map object. mBounds is the object's pixel rectangle, passed
    /// to the shader as GlitchBounds, and mFlickerOffset alternates 0 and 1 between groups.
    /// </summary>
    class THGlitchableTileGroup
    {
        public Rectangle mBounds;
        public List<THGlitchableTile> mTileList;
        public int mFlickerOffset;
        public THGlitchableTileGroup()
        {
            mTileList = new List<THGlitchableTile>();
        }
    }


    //-----------------------------------------------------------------------------
    //  THGlitchManager
    //-----------------------------------------------------------------------------
    class THGlitchManager
    {
		ContentManager mContent;

        //aggregate all the visuals in this parent director object,
        //manage them since they can be animated and shared
        THWorldLayer mAreaMap;
        THRoom mRoom;

        /// <summary>
        /// Fallback for unknown or empty visual names. It is never added to mGlitchVisuals, so the
        /// update, room and shutdown loops never touch it.
        /// </summary>
        THGlitchVisual mNullVisual;
        List<THGlitchVisual> mGlitchVisuals;
        Dictionary<string,THGlitchVisual> mGlitchVisualDictionary;
            
        /// <summary>
        /// Only groups with at least one tile are kept. Separately, mIsGlitchableTileDictionary
        /// maps a collision map index to its tile for GetGlitchableTile.
        /// </summary>
        List<THGlitchableTileGroup> mTileGroups;

        //fast lookup for THGlitchableTiles
        Dictionary<int, THGlitchableTile> mIsGlitchableTileDictionary;
        THParticleSpawner mTileExplosionSpawner;

        public THGlitchManager(ContentManager content,THWorldLayer areaMap,THRoom room)
		{
			mContent = content;
			mAreaMap = areaMap;
            mRoom = room;

            mGlitchVisuals = new List<THGlitchVisual>();
            mGlitchVisualDictionary = new Dictionary<string,THGlitchVisual>();
            mTileGroups = new List<THGlitchableTileGroup>();
            mIsGlitchableTileDictionary = new Dictionary<int, THGlitchableTile>();

            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            mTileExplosionSpawner=particleManager.AllocateSpawner(content,particleManager.GetSpawnerData("GlitchableTileExplosion"),DalviLin.GetGameplay().GetGridEffect());

            // Built from default THGlitchVisualData, so it has no plugins, sound, particle spawner
            // or custom tileset texture. Drawing with it zeroes the effect's plugin parameters and
            // samples the tileset render target.
            mNullVisual = new THGlitchVisual(this,new THGlitchVisualData(),content,null);
            
		}
        internal void OnRoomEnter()
        {
            foreach (THGlitchVisual visual in mGlitchVisuals)
            {
                visual.OnRoomEnter();
            }
        }
        internal void OnRoomExit()
        {
            foreach (THGlitchVisual visual in mGlitchVisuals)
            {
                visual.OnRoomExit();
            }
        }

        internal void Shutdown()
        {
            foreach(THGlitchVisual visual in mGlitchVisuals)
            {
                visual.Shutdown();
            }
        }

        internal void AddTileGroup(THMapObject glitchObject)
        {
            THGlitchableTileGroup groupTile = new THGlitchableTileGroup();
            // Parity of the group count, so the first group gets 0, the second 1, the third 0, and
            // so on.
            int flickOffset = mTileGroups.Count & 1;

            string glitchableType = glitchObject.GetProperty("GlitchableType");
            THGlitchGroupData glitchableData = DalviLin.GetGameplay().GetGlitchFactory().GetGlitchableTileData(glitchableType);

            string baseStateVisualType = glitchableData.mBaseState.mVisualType;
            // Visuals must exist before the tiles below are built: the tile constructor calls
            // Reset, which calls ApplyState, which calls GetGlitchVisual and gets mNullVisual for
            // any name not yet in the dictionary.
            CreateGlitchVisual(baseStateVisualType);
            if (glitchableData.mGlitchedState!=null)
            {
                string glitchedStateVisualType = glitchableData.mGlitchedState.mVisualType;
                CreateGlitchVisual(glitchedStateVisualType);
            }

            THTileMapGroup    tileMap = mAreaMap.GetTileMapGroup();
			THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();
            uint[] tileLayer = mAreaMap.GetTileMapGroup().GetTileLayer(THRenderLayer.FG).mTiles;
            
            int mapWidth=mAreaMap.GetTileMapGroup().mWidthTiles;
			Rectangle bounds   = (Rectangle)glitchObject.GetBounds();
			// Converts pixel bounds to tile units with integer division by 16. For example, bounds
			// (32,48,64,32) become tiles (2,3,4,2), so xt runs 2..5 and yt runs 3..4.
			Rectangle tile     = (Rectangle)new RectangleF(bounds.X / 16, bounds.Y / 16, bounds.Width / 16, bounds.Height / 16);

            //we need to get the world bounds portion of the tileset texture, to extract image from tile type,
            //and setup another texture to represent the tanks while glitched
            for (int yt = tile.Top; yt < tile.Bottom; yt++)
            {
                for (int xt = tile.Left; xt < tile.Right; xt++)
                {
                    // One row-major index addresses both the collision tiles and the FG tile
                    // layer. With mapWidth 40, tile (3,2) is index 83.
                    int collisionIndex    = yt * mapWidth + xt;
                    collisionTiles[collisionIndex].SetAlternateRender(true);
                    collisionTiles[collisionIndex].SetGlitchable(true);
                    // Keeps the low 30 bits of the layer entry as a tileset index and turns it
                    // into a 16x16 source rectangle. With a tileset 8 tiles wide, index 19 gives
                    // row 2, column 3 and source (48,32,16,16).
                    uint rawIndexTileSetTexture=tileLayer[collisionIndex]&0X3FFFFFFF;
                    int rawRow = (int)rawIndexTileSetTexture / tileMap.mTileSetWidthTiles;
                    int rawColumn=(int)rawIndexTileSetTexture % tileMap.mTileSetWidthTiles;
                    Rectangle swapSource = new Rectangle(rawColumn * 16, rawRow * 16, 16, 16);

                    THGlitchableTile glitchable=new THGlitchableTile(mContent,glitchObject,glitchableData,this,tileMap,collisionIndex,ref swapSource,mRoom);
                    // If two map objects cover the same cell, the later tile replaces the earlier
                    // one in this lookup, but both stay in their own groups.
                    mIsGlitchableTileDictionary[collisionIndex] = glitchable;
                    groupTile.mTileList.Add(glitchable);
                }
            }

            // Dropping empty groups means every stored group has a first tile, which BeginDrawTile
            // reads to pick its tint.
            if (groupTile.mTileList.Count>0)
            {
                groupTile.mFlickerOffset = flickOffset;
                groupTile.mBounds = bounds;
                mTileGroups.Add(groupTile);
            }
        }

        /// <summary>
        /// Returns the cached visual for a name, or builds and caches one from factory data. It
        /// returns null for an empty name or when the factory has no data, and nothing is cached in
        /// that case, so later calls query the factory again.
        /// </summary>
        public THGlitchVisual CreateGlitchVisual(string name)
        {
            if(!string.IsNullOrEmpty(name))
            {
                if (mGlitchVisualDictionary.ContainsKey(name))
                {
                    return mGlitchVisualDictionary[name];
                }
                THGlitchVisualData visualData = DalviLin.GetGameplay().GetGlitchFactory().GetGlitchVisualData(name);
                if(visualData!=null)
                {
                    THGlitchVisual visual = new THGlitchVisual(this,visualData, mContent,DalviLin.GetGameplay().GetCurrentArea().GetAreaData().mSpriteTileSheet);
                    mGlitchVisuals.Add(visual);
                    mGlitchVisualDictionary[name]=visual;
                    return visual;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike CreateGlitchVisual, this never creates anything and never returns null: unknown
        /// or empty names give mNullVisual.
        /// </summary>
        public THGlitchVisual GetGlitchVisual(string name)
        {
            if(string.IsNullOrEmpty(name))
            {
                return mNullVisual;
            }
            else if (mGlitchVisualDictionary.ContainsKey(name))
            {
                return mGlitchVisualDictionary[name];
            }
            
            return mNullVisual;
        }

        public THGlitchableTile GetGlitchableTile(int index)
        {
            if (mIsGlitchableTileDictionary.ContainsKey(index))
            {
                return mIsGlitchableTileDictionary[index];
            }
            return null;
        }
        
        internal void DoGlitchEffects(THGlitchableTile tile)
        {
        }

        public THWorldLayer GetAreaMap()
        {
            return mAreaMap;
        }
        public THRoom GetRoom()
        {
            return mRoom;
        }

        /// <summary>
        /// Visuals update before tiles. A visual applies the sound position that tiles reported
        /// during the previous frame, then clears its distance so tiles can report again.
        /// </summary>
        internal void Update(float elapsedFrames)
        {

            foreach (THGlitchVisual visual in mGlitchVisuals)
            {
                visual.Update(elapsedFrames);
            }

            foreach(THGlitchableTileGroup group in mTileGroups)
            {
                foreach (THGlitchableTile glitchTile in group.mTileList)
                {
                    glitchTile.Update(elapsedFrames);
                }
                // Sorting by visual (see THGlitchableTile.CompareTo) puts tiles that share a
                // visual next to each other, so Draw opens fewer sprite batches.
                group.mTileList.Sort();
            }
        }

        internal void Draw(SpriteBatch spriteBatch,THCamera camera,THTileMapGroup tileMap)
        {
            if(mTileGroups.Count==0)
            {
                return;
            }

            // Only tiles that are not hidden and that intersect the camera's pixel bounds are
            // drawn.
            RectangleF bounds = (RectangleF)camera.GetPixelBounds();
            Effect effect = DalviLin.GetGameplay().GetGlitchableTileEffect();
            DalviLin.mGraphics.SetEffectViewport(effect,camera);
            
            //iterate through a list of distinct tilesets that can be glitched in the room
            foreach(THGlitchableTileGroup tileGroup in mTileGroups)
            {
                THGlitchVisual currentVisual = null;

                foreach(THGlitchableTile tile in tileGroup.mTileList)
                {
                    int index = tile.mCollisionMapIndex;
                    if(!tileMap.GetHidden(index))
                    {
                        if(tileMap.GetBounds(index).Intersects(bounds))
                        {
                            THGlitchVisual visual = tile.GetVisual();
                            // A new batch starts only when the visual changes. The previous batch
                            // is ended first, because the visual's Begin sets effect parameters
                            // and starts spriteBatch.
                            if(visual!=currentVisual)
                            {
                                if(currentVisual!=null)
                                {
                                    currentVisual.EndDrawTile(spriteBatch);
                                }
                                visual.BeginDrawTile(tileGroup,spriteBatch, effect);
                                currentVisual = visual;
                            }
                            currentVisual.DrawTile(tile,spriteBatch);
                        }
                    }
                }
                // Each group closes its own batch, so the next group's BeginDrawTile can set its
                // own bounds, tint and flicker offset.
                if(currentVisual!=null)
                {
                    currentVisual.EndDrawTile(spriteBatch);
                }
            }
        }
    }
}
