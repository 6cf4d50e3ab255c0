/*
 * Turns a building placed on the map into an NPC that collapses one tile row at a time after it is
 * first hit. The constructor converts the map object's pixel bounds to tile bounds. It reads which
 * tile layers hold the building and where its rubble tiles are, and parks a silent dust spawner at
 * the base. The first TakeDamage switches to DEMOLISHING, strips collision from the building's
 * tiles and calls Die on exterior doors inside it. UpdateInternal then drags the listed tile
 * layers down one row every FRAMES_PER_ROW frames, shattering the bottom row and filling the top
 * from rubble, until no rows remain. Nothing is drawn directly; what the player sees comes from
 * the shared tile arrays being rewritten.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    #region Demolishable Class

    /// <summary>
    /// The demolishable building NPC implementation.
    /// </summary>
    [THFactory(typeof(THDemolishable))]
    class THDemolishable : THNPC
    {
        /// <summary>
        /// Demolishable states.
        /// </summary>
        private enum THDemolishableState
        {
            IDLE,
            DEMOLISHING,
            DEMOLISHED,
        };

        /// <summary>
        /// Building area in tiles as placed; used to clear collision and to size the rubble strip.
        /// </summary>
        protected Rectangle mStartingBounds;
        /// <summary>
        /// Area still standing, in tiles. Each dropped row adds one to Y and removes one from
        /// Height, so Height reaches zero when the building is gone.
        /// </summary>
        protected Rectangle mCurrentBounds;
        protected THCollidable mWorldCollisionBounds;
        protected THMapObject mMapObject;
        THTileMapGroup mTileMapGroup;

        const float FRAMES_PER_ROW = 16.0f;
        /// <summary>
        /// Countdown to the next row drop. It starts at zero, so the first row falls on the first
        /// update after the hit, and then one falls every FRAMES_PER_ROW frames.
        /// </summary>
        float mFrameCount;
        const int DUST_SPAWNER_HEIGHT = 16;

        THDemolishableState mState;
        /// <summary>
        /// Tile layers that get dragged down. FG counts as above ground in TakeDamage, and any
        /// other layer counts as underground.
        /// </summary>
        List<THRenderLayer> mRenderLayers;
        THRenderLayer mRubbleLayer;
        /// <summary>
        /// Source region in mRubbleLayer whose rows are copied into the emptied top row once the
        /// building is no taller than the rubble.
        /// </summary>
        Rectangle mRubbleBounds;
        THParticleSpawner mDustSpawner;


        #region Constructor
        public THDemolishable(ContentManager content, THNPCData npcData, THMapObject mapObject)
            : base(content, npcData, mapObject.GetBounds().Center, mapObject)
        {
            mMapObject = mapObject;
            mTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            RectangleF bounds = mapObject.GetBounds();
            // Collision uses the full pixel bounds and does not shrink while the rows drop.
            mWorldCollisionBounds = new THCollidable(bounds);
            // The map object is in pixels; the tile bounds use 16-pixel tiles.
            mStartingBounds = new Rectangle((int)bounds.X / 16, (int)bounds.Y / 16, (int)bounds.Width / 16, (int)bounds.Height / 16);
            mCurrentBounds = mStartingBounds;

            // "RenderLayer" names the tile layers the building is drawn on, comma-separated
            // (for example "FG,BG").
            mRenderLayers = new List<THRenderLayer>();
            // GetProperty is split without a null check, so the property has to exist. Enum.Parse
            // ignores case and throws on a name that is not a THRenderLayer.
            foreach (string layerName in mapObject.GetProperty("RenderLayer").Split(','))
            {
                mRenderLayers.Add((THRenderLayer)System.Enum.Parse(typeof(THRenderLayer), layerName.Trim(), true));
            }

            // The rubble is a tile region of the rubble layer, as wide as the building, with its
            // top-left tile at (RubbleX, RubbleY) and RubbleHeight rows tall.
            mRubbleLayer = (THRenderLayer)System.Enum.Parse(typeof(THRenderLayer), mapObject.GetProperty("RubbleLayer"), true);
            mRubbleBounds = new Rectangle(mapObject.GetPropertyAsInt("RubbleX"), mapObject.GetPropertyAsInt("RubbleY"),
                mStartingBounds.Width, mapObject.GetPropertyAsInt("RubbleHeight"));

            // Dust rises along the bottom of the building; it is silent until the first hit.
            THParticleManager pm = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            // The spawner sits at the building's bottom-left corner. Its bounds rise
            // DUST_SPAWNER_HEIGHT pixels above that point and span the building's width, so dust
            // appears in a 16-pixel strip along the base.
            mDustSpawner = pm.AllocateSpawner(content, pm.GetSpawnerData("DemolishableDust"), DalviLin.mGame.GetSpriteEffect());
            mDustSpawner.SetPosition(new Vector2(bounds.X, bounds.Bottom));
            mDustSpawner.SetBounds(new Rectangle(0, -DUST_SPAWNER_HEIGHT, (int)bounds.Width, DUST_SPAWNER_HEIGHT));
            mDustSpawner.SetEmissionScale(0.0f);

            mState = THDemolishableState.IDLE;
        }
        #endregion


        #region Public Methods
        /// <summary>
        /// Adds this NPC type to the NPC Factory.
        /// </summary>
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("DemolishableBuilding", Create);
        }

        /// <summary>
        /// Creates an instance of this NPC type.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            // Position and flip arguments are ignored; the constructor centres the NPC on its map
            // object's bounds.
            THDemolishable npc = new THDemolishable(content, npcData, mapObject);

            return npc;
        }

        public override THCollidable GetWorldCollisionBounds()
        {
            return mWorldCollisionBounds;
        }

        /// <summary>
        /// Only the first hit does anything, because it moves the state out of IDLE. Later hits,
        /// and hits during the collapse, just return WOUNDED. The weapon and attacker are not used.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            if(mState == THDemolishableState.IDLE)
            {
                mState = THDemolishableState.DEMOLISHING;

                mDustSpawner.SetEmissionScale(1.0f);

                // An FG layer clears the building's solid tiles. Any other layer removes stairs
                // and platforms. Both happen when the list holds FG and another layer.
                bool doOverGround = false;
                bool doUnderGround = false;
                foreach(THRenderLayer layer in mRenderLayers)
                {
                    if(layer == THRenderLayer.FG)
                    {
                        doOverGround = true;
                    }
                    else
                    {
                        doUnderGround = true;
                    }
                }

                if(doOverGround)
                {
                    // Ground
                    mTileMapGroup.ClearSolidTiles(mStartingBounds);
                }
                if(doUnderGround)
                {
                    // Under grond, un-flag stair and platforms
                    mTileMapGroup.UnSetFlags(mStartingBounds, THTileFlags.FLAG_STAIR);
                    {
                        // mCurrentBounds still equals mStartingBounds here, because rows only drop
                        // in DEMOLISHING. Rectangle's Right and Bottom are exclusive, hence the
                        // minus one that makes the loops inclusive.
                        int left = mCurrentBounds.Left;
                        int right = mCurrentBounds.Right - 1;
                        int bottom = mCurrentBounds.Bottom - 1;
                        int top = mCurrentBounds.Top;
                        THCollisionTile[] bgCollisionTiles = mTileMapGroup.GetCollisionTiles();
                        for(int j = top; j <= bottom; ++j)
                        {
                            for(int i = left; i <= right; ++i)
                            {
                                // Collision tiles are stored row-major with mWidthTiles per row;
                                // for example, with 100 tiles per row, tile (5, 3) is index 305.
                                int index = (j * mTileMapGroup.mWidthTiles) + i;
                                if(bgCollisionTiles[index].CollisionShape == THTileCollisionShape.PLATFORM)
                                {
                                    // Platform tiles become non-collidable squares, so nothing can
                                    // stand on the floors that are gone.
                                    bgCollisionTiles[index].CollisionShape = THTileCollisionShape.SQUARE;
                                    bgCollisionTiles[index].SetCollidable(false);
                                }
                            }
                        }
                    }
                }

                // Doors inside the building's pixel bounds die with it; a null list means there
                // are none.
                List<THExteriorDoor> things = DalviLin.GetGameplay().GetCurrentRoom().GetExteriorDoorsContainedBy(mMapObject.GetBounds());
                if (things != null)
                {
                    foreach (var doorThing in things)
                    {
                        doorThing.Die();
                    }
                }
            }
            return THDamageResult.WOUNDED;
        }

        public override void OnRoomDeactivate()
        {
            // Hands the dust spawner and its buffer back to the shared particle manager before the
            // base deactivation runs.
            DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveBuffer(mDustSpawner.GetBuffer());
            DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mDustSpawner);
            base.OnRoomDeactivate();
        }
        #endregion


        #region Protected Methods
        /// <summary>
        /// Draws nothing; the building is seen through the tile layers that UpdateInternal
        /// rewrites.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            switch(mState)
            {
            case THDemolishableState.DEMOLISHING:
                {
                    // At most one row drops per update. Any overshoot below zero carries into the
                    // next countdown through the += below.
                    mFrameCount -= elapsedFrames;
                    if(mFrameCount <= 0.0f)
                    {
                        // Demolish!
                        int left = mCurrentBounds.Left;
                        int right = mCurrentBounds.Right - 1;
                        int bottom = mCurrentBounds.Bottom - 1;
                        int top = mCurrentBounds.Top;
                        // Height zero means every row has dropped. The next expiry, one
                        // FRAMES_PER_ROW interval after the last row, switches to DEMOLISHED.
                        if(mCurrentBounds.Height > 0)
                        {
                            mFrameCount += FRAMES_PER_ROW;
                            // Get spriteshatter
                            THSpriteShatterData spriteShatterData = null;
                            // Optional property; without DestructSpriteShatter, rows simply slide
                            // down with no shatter effect.
                            string spriteShatter = mMapObject.GetProperty("DestructSpriteShatter");
                            if (spriteShatter != null)
                            {
                                spriteShatterData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteShatterData(spriteShatter);
                            }
                            THParticleManager pm = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
                            RenderTarget2D thisTarget = DalviLin.GetGameplay().GetTileSetRenderTarget();
                            Effect effect = DalviLin.mGame.GetSpriteEffect();

                            THTileLayer rubbleLayer = mTileMapGroup.GetTileLayer(mRubbleLayer);
                            uint[] rubbleTiles = rubbleLayer.mTiles;
                            // Delete!
                            foreach(THRenderLayer layerType in mRenderLayers)
                            {
                                THTileLayer layer = mTileMapGroup.GetTileLayer(layerType);
                                uint[] tiles = layer.mTiles;

                                // Spriteshatter bottom-most row
                                if(spriteShatterData != null)
                                {
                                    for(int i = left; i <= right; ++i)
                                    {
                                        int index = (bottom * layer.mWidthTiles) + i;
                                        uint tile = tiles[index];

                                        // Tiles equal to uint.MaxValue are skipped. Other values
                                        // are masked to their low 30 bits to look up the atlas
                                        // source rectangle.
                                        if(tile != uint.MaxValue)
                                        {
                                            uint actualTileIndex = tile & 0x3FFFFFFFu;
                                            RectangleF destRect = mTileMapGroup.GetBounds(index);
                                            RectangleF sourceRect = mTileMapGroup.ComputeSourceRect(actualTileIndex);
                                            Vector2 origin = new Vector2(sourceRect.Width * 0.5f, sourceRect.Height * 0.5f);
                                            // Each tile spawns the shatter effect GetNumIterations
                                            // times, centred on the tile.
                                            for(int numIterations = 0; numIterations < spriteShatterData.GetNumIterations(); ++numIterations)
                                            {
                                                THSpriteShatter.DoSpriteShatter(pm, spriteShatterData, thisTarget, effect, destRect.Center,
                                                   sourceRect, origin, 0.0f, Vector2.One, Color.White, false);
                                            }
                                        }
                                    }
                                }

                                // Drag everything down a row
                                for(int j = bottom; j >= top; --j)
                                {
                                    for(int i = left; i <= right; ++i)
                                    {
                                        int index = (j * layer.mWidthTiles) + i;
                                        int indexAbove = index - layer.mWidthTiles;
                                        // Going from bottom to top copies each row from the one
                                        // above before that row is itself overwritten; going
                                        // top-down would smear one row through the whole area. The
                                        // top row takes the row just above the building, unless
                                        // the rubble step below replaces it.
                                        tiles[index] = tiles[indexAbove];
                                    }
                                }

                                // Fill in the top-most row
                                if(mCurrentBounds.Height <= mRubbleBounds.Height)
                                {
                                    // Rubble fills only the last RubbleHeight drops, and Height is
                                    // read before the decrement. With RubbleHeight 3 and a 10-row
                                    // building, the drops at heights 10 to 4 pull in the row
                                    // above. Height 3 copies rubble row RubbleY, 2 copies
                                    // RubbleY+1 and 1 copies RubbleY+2.
                                    int rubbleOffset = mRubbleBounds.Height - mCurrentBounds.Height;
                                    int rubbleY = mRubbleBounds.Y + rubbleOffset;
                                    int rubbleX = mRubbleBounds.X;
                                    for(int i = left; i <= right; ++i)
                                    {
                                        int index = (top * layer.mWidthTiles) + i;
                                        // Rubble is read left to right from RubbleX across the
                                        // building's width, which matches mRubbleBounds.Width.
                                        int rubbleIndex = (rubbleY * rubbleLayer.mWidthTiles) + rubbleX;

                                        tiles[index] = rubbleTiles[rubbleIndex];
                                        rubbleX++;
                                    }
                                }
                            }

                            // Y++ paired with Height-- keeps the bottom edge fixed while the top
                            // moves down one tile.
                            mCurrentBounds.Y++;
                            mCurrentBounds.Height--;
                            mHurtSound.Play(mPosition);

                            // Hard shake
                            DalviLin.GetGameplay().GetCamera().StartShake(3.0f, 6.0f, 32.0f);
                        }
                        else
                        {
                            mState = THDemolishableState.DEMOLISHED;
                        }
                    }
                }
                break;

            case THDemolishableState.DEMOLISHED:
                // Set on every update while demolished, which keeps the dust spawner silent.
                mDustSpawner.SetEmissionScale(0.0f);
                break;

            case THDemolishableState.IDLE:
                break;
            }

            base.UpdateInternal(elapsedFrames);
        }
        #endregion
    }
    #endregion
}
