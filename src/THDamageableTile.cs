/*
 * Tracks one breakable foreground tile in a room: its hit points, whether it is destroyed, and a
 * countdown to rebuilding it. TakeDamage lowers hit points and calls Destruct at zero. Destruct
 * changes the tile's passable, damageable, hidden, field and surface flags on the shared
 * THTileMapGroup, and records the loss in the save for persistent tiles or in the room's
 * original-tile store for others. It also plays effects, destroys marked neighbours in a chain and
 * may spawn drops. Update counts mReconstructFrames down and calls Reconstruct once no living hero
 * overlaps, which restores those flags and shows the tile again, at once or through a
 * THDamageableRebirthExplosion; BuildQuad emits four vertices with a crack amount while the tile
 * is not hidden.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THDamageableTile
    {
        private THDamageableTileData mDamageableTileData;
        private THTileMapGroup mTileMapGroup;
        /// <summary>
        /// Row-major index into the tile map, so x = index % mWidthTiles and y = index /
        /// mWidthTiles.
        /// </summary>
        public int mTileMapIndex;
        /// <summary>
        /// Tileset rectangle of this tile's image. It supplies the quad's texture coordinates and
        /// the shatter source.
        /// </summary>
        private RectangleF mSourceBounds;
        /// <summary>
        /// Area the crack effect centres on and spans. It starts as the tile's own bounds and
        /// SetCrackBounds can replace it.
        /// </summary>
        private RectangleF mCrackBounds;
        private THRoom mRoom;
        private bool mDestructed = false;
        /// <summary>
        /// Frames left before Update tries to rebuild the tile. Destruct arms it and Update counts
        /// it down.
        /// </summary>
        private float mReconstructFrames = 0.0f;
        public int mHitPoints;
        public int mMaxHitPoints;
        /// <summary>
        /// Passability when the tile was built intact. Reconstruct uses it to make the tile solid
        /// again.
        /// </summary>
        private bool mPassable;

        /// <summary>
        /// Per-tile generator for the single roll in CreateItemDrop.
        /// </summary>
        protected THFastRandom mDropRandom;

        public THDamageableTile(ContentManager content, THDamageableTileData data, THTileMapGroup tileMap, int tileMapIndex, THRoom room)
        {
            THTileLayer terrainLayer = tileMap.GetTileLayer(THRenderLayer.FG);
            uint terrainTile = terrainLayer.mTiles[tileMapIndex];
            // An empty foreground slot returns before any field is set, so the object keeps
            // default values.
            if (terrainTile == uint.MaxValue)
            {
                return;
            }

            // Keeps the low 30 bits as the tileset index and drops the top two before the source
            // rectangle lookup.
            uint sourceTileIndex = terrainTile & 0x3FFFFFFFu;
            RectangleF sourceBounds = tileMap.ComputeSourceRect(sourceTileIndex);

            mRoom = room;
            mDamageableTileData = data;
            mTileMapGroup = tileMap;
            mTileMapIndex = tileMapIndex;
            mSourceBounds = sourceBounds;
            mCrackBounds = tileMap.GetBounds(tileMapIndex);
            mReconstructFrames = 0.0f;
            // In gameplay the seed comes from the current room's spawn generator; otherwise every
            // tile seeds with 0.
            int randomSeed = 0;
            if (DalviLin.IsGameplay())
            {
                randomSeed = DalviLin.GetGameplay().GetCurrentRoom().GetSpawnRandom().Next();
            }
            mDropRandom = new THFastRandom(randomSeed);

            // A persistent tile already broken in the save comes out destructed here, and the
            // set-up below is skipped.
            if (mDamageableTileData.mPersistent)
            {
                LoadSaveData();
            }

            if (!mDestructed)
            {
                mMaxHitPoints = data.mMaxHitPoints;
                mHitPoints = mDamageableTileData.mHitPoints;
                mPassable = mTileMapGroup.GetPassable(tileMapIndex);

                // Caches both explosions up front, so Destruct and Reconstruct can start them
                // later.
                DalviLin.GetGameplay().GetEffectsManager().CacheExplosion(data.mDestructSpriteExplosion);
                DalviLin.GetGameplay().GetEffectsManager().CacheExplosion(data.mRebirthExplosion);

                Reset();
            }
        }

        /// <summary>
        /// Applies the same tile-map flag changes as Destruct when the save lists this index as
        /// broken for the group's world type. No effects, counters or reconstruct timer are
        /// involved.
        /// </summary>
        private void LoadSaveData()
        {
            if (DalviLin.mGame.GetCurrentSave().GetDamagedTile(mTileMapGroup.GetWorldType(), mTileMapIndex))
            {
                mDestructed = true;

                // With mPreserveCollision the tile stays solid even though it is hidden.
                if (!mDamageableTileData.mPreserveCollision)
                {
                    mTileMapGroup.SetPassable(mTileMapIndex, true);
                }

                mTileMapGroup.SetDamageable(mTileMapIndex, false);
                mTileMapGroup.SetHidden(mTileMapIndex, true);
                mTileMapGroup.SetIsField(mTileMapIndex, false);
                mTileMapGroup.SetIsSurface(mTileMapIndex, false);
            }
        }

        public THDamageableTileData GetDamageableTileData()
        {
            return mDamageableTileData;
        }

        /// <summary>
        /// Replaces the crack area that BuildQuad sends to the shader.
        /// </summary>
        internal void SetCrackBounds(Rectangle crackBounds)
        {
            mCrackBounds = (RectangleF)crackBounds;
        }

        /// <summary>
        /// Brings non-persistent tiles back to intact at full data hit points; for persistent tiles
        /// it does nothing.
        /// </summary>
        internal void Reset()
        {
            if (!mDamageableTileData.mPersistent)
            {
                mDestructed = false;
                mHitPoints = mDamageableTileData.mHitPoints;
            }
        }

        /// <summary>
        /// Trans-world tiles are saved under both Breach and Outside when broken, so entering a
        /// room checks the save again and picks up a break made in the other layer.
        /// </summary>
        internal void OnRoomEnter()
        {
            if (mDamageableTileData.mPersistent && mDamageableTileData.mTransWorld)
            {
                LoadSaveData();
            }
        }

        public bool IsDestructed()
        {
            return mDestructed;
        }

        /// <summary>
        /// Only weapons at least as hard as the tile deal damage; softer ones give REPELLED. A hit
        /// that changes the health fraction gives WOUNDED, and reaching zero gives DIED instead.
        /// </summary>
        public virtual THDamageResult TakeDamage(THWeapon weapon)
        {
            THDamageResult result = THDamageResult.NONE;

            if (weapon.mWeaponData.mHardness >= mDamageableTileData.mHardness)
            {
                // E.g. 10 of 10 HP hit for 4 goes from 1.0 to 0.6 and counts as wounded. A
                // zero-damage hit leaves the fraction unchanged and gives NONE.
                float percentBeforeHit = (float)mHitPoints / (float)mMaxHitPoints;
                mHitPoints -= weapon.GetDamage();
                float percentAfterHit = (float)mHitPoints / (float)mMaxHitPoints;

                if (percentBeforeHit != percentAfterHit)
                {
                    result = THDamageResult.WOUNDED;
                }

                // Hit points are clamped at 0 so BuildQuad's crack fraction never goes above 1.
                if (mHitPoints <= 0)
                {
                    mHitPoints = 0;
                    Destruct();
                    result = THDamageResult.DIED;
                }
                else
                {
                    if (mDamageableTileData.GetDamageSound() != null)
                    {
                        mDamageableTileData.GetDamageSound().Play(GetCollisionBounds().Center);
                    }
                }
            }
            else
            {
                // ORed into NONE, so the result is just REPELLED.
                result |= THDamageResult.REPELLED;
            }

            return result;
        }

        /// <summary>
        /// The normal break with sound, effects, trophy counters, chain and drops.
        /// </summary>
        internal void Destruct()
        {
            Destruct(false);
        }

        /// <summary>
        /// immediate skips trophy counting, sound, shatter, explosion, chain destruction and drops,
        /// but still applies the save or room record, the tile flags and the reconstruct timer.
        /// </summary>
        internal void Destruct(bool immediate)
        {
            // The flag is set first, so a neighbour destroyed in the chain that reaches back to
            // this tile stops at this check.
            if (!mDestructed)
            {
                mDestructed = true;
                // Read before any flag changes, so the room stores the tile's original state for
                // Reconstruct.
                THProperties oldProperties = mTileMapGroup.GetProperties(mTileMapIndex);
                mTileMapGroup.GetCollisionTiles();

                if (mDamageableTileData.mPersistent)
                {
                    // A trans-world tile is saved as broken in both Breach and Outside, whatever
                    // layer it was broken in.
                    if (mDamageableTileData.mTransWorld)
                    {
                        DalviLin.mGame.GetCurrentSave().AddDamagedTile(THWorldLayerType.Breach, mTileMapIndex);
                        DalviLin.mGame.GetCurrentSave().AddDamagedTile(THWorldLayerType.Outside, mTileMapIndex);
                    }
                    else
                    {
                        DalviLin.mGame.GetCurrentSave().AddDamagedTile(mTileMapGroup.GetWorldType(), mTileMapIndex);
                    }
                }
                else
                {
                    // Non-persistent tiles are not saved; the room keeps their original properties
                    // so Reconstruct can restore field and surface flags.
                    mRoom.StoreOriginalTileState(mTileMapIndex, oldProperties);
                }

                // Force-field tiles never add to trophy counters.
                if (!immediate && oldProperties.mType != THMapObjectType.ForceField)
                {
                    THTrophies trophy = mDamageableTileData.mTrophyType;
                    switch (trophy)
                    {
                        case THTrophies.BubbleBreaker:
                        {
                            // The count before the increment makes the unlock fire only on the
                            // break that crosses 1000, e.g. 999 to 1000.
                            int oldCount = DalviLin.mGame.GetCurrentSave().mRedGooDestroyed;
                            DalviLin.mGame.GetCurrentSave().mRedGooDestroyed++;
                            if (DalviLin.mGame.GetCurrentSave().mRedGooDestroyed >= 1000 &&
                                oldCount < 1000 &&
                                !DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.BubbleBreaker))
                            {
                                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.BubbleBreaker);
                            }
                        }
                            break;
                        case THTrophies.Demolitionist:
                        {
                            int oldCount = DalviLin.mGame.GetCurrentSave().mBricksDestroyed;
                            DalviLin.mGame.GetCurrentSave().mBricksDestroyed++;
                            if (DalviLin.mGame.GetCurrentSave().mBricksDestroyed >= 500 &&
                                oldCount < 500 &&
                                !DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Demolitionist))
                            {
                                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Demolitionist);
                            }
                        }
                            break;
                        case THTrophies.WeedWhacker:
                        {
                            int oldCount = DalviLin.mGame.GetCurrentSave().mWeedsWhacked;
                            DalviLin.mGame.GetCurrentSave().mWeedsWhacked++;
                            if (DalviLin.mGame.GetCurrentSave().mWeedsWhacked >= 1000 &&
                                oldCount < 1000 &&
                                !DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.WeedWhacker))
                            {
                                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.WeedWhacker);
                            }
                        }
                            break;
                    }
                }

                // The tile disappears and stops taking damage or acting as a field or surface. It
                // becomes passable unless mPreserveCollision is set.
                if (!mDamageableTileData.mPreserveCollision)
                {
                    mTileMapGroup.SetPassable(mTileMapIndex, true);
                }
                mTileMapGroup.SetDamageable(mTileMapIndex, false);
                mTileMapGroup.SetHidden(mTileMapIndex, true);
                mTileMapGroup.SetIsField(mTileMapIndex, false);
                mTileMapGroup.SetIsSurface(mTileMapIndex, false);

                // explosionBounds grows below to cover every neighbour destroyed in the chain, and
                // the drop is spawned over that area.
                RectangleF bounds = mTileMapGroup.GetBounds(mTileMapIndex);
                RectangleF explosionBounds = bounds;

                if (!immediate)
                {
                    THSoundEffect destructSound = mDamageableTileData.GetDestructSound();
                    if (destructSound != null)
                    {
                        destructSound.Play(GetCollisionBounds().Center);
                    }

                    // Shatters the tile's image from the tileset render target at the tile centre,
                    // repeated for as many iterations as the shatter data gives.
                    if (!String.IsNullOrEmpty(mDamageableTileData.mDestructSpriteShatter))
                    {
                        RectangleF sourceBounds = mSourceBounds;
                        Vector2 origin = new Vector2(mSourceBounds.Width * 0.5f, mSourceBounds.Height * 0.5f);
                        THSpriteShatterData shatterData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteShatterData(mDamageableTileData.mDestructSpriteShatter);
                        THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

                        for (int i = 0; i < shatterData.GetNumIterations(); i++)
                        {
                            THSpriteShatter.DoSpriteShatter(
                                particleManager,
                                shatterData,
                                DalviLin.GetGameplay().GetTileSetRenderTarget(),
                                DalviLin.mGame.GetSpriteEffect(),
                                bounds.Center,
                                sourceBounds,
                                origin,
                                0.0f,
                                Vector2.One,
                                Color.White,
                                false);
                        }
                    }

                    if (!String.IsNullOrEmpty(mDamageableTileData.mDestructSpriteExplosion))
                    {
                        DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mDamageableTileData.mDestructSpriteExplosion, bounds.Center);
                    }

                    // Damageable fringe tiles neither chain to neighbours nor drop items.
                    bool damageableFringe = mTileMapGroup.GetDamageableFringe(mTileMapIndex);
                    if (!damageableFringe)
                    {
                        // Neighbour indices, e.g. width 100 and index 250 give x 50, y 2, above
                        // 150, below 350, left 249 and right 251.
                        int mapWidth = mTileMapGroup.mWidthTiles;
                        int x = mTileMapIndex % mapWidth;
                        int y = mTileMapIndex / mapWidth;
                        int aboveIndex = (y - 1) * mapWidth + x;
                        int belowIndex = (y + 1) * mapWidth + x;
                        int rightIndex = mTileMapIndex + 1;
                        int leftIndex = mTileMapIndex - 1;
                        if (mTileMapGroup.GetChainDestructs(aboveIndex))
                        {
                            THDamageableTile tile = mRoom.GetDamageableTile(aboveIndex);
                            if (tile != null && !tile.IsDestructed())
                            {
                                // Each neighbour is destroyed through the full non-immediate path,
                                // so it plays its own effects and runs its own chain and drop
                                // roll.
                                explosionBounds = RectangleF.Union(explosionBounds, mTileMapGroup.GetBounds(aboveIndex));
                                tile.Destruct();
                            }
                        }
                        if (mTileMapGroup.GetChainDestructs(belowIndex))
                        {
                            THDamageableTile tile = mRoom.GetDamageableTile(belowIndex);
                            if (tile != null && !tile.IsDestructed())
                            {
                                explosionBounds = RectangleF.Union(explosionBounds, mTileMapGroup.GetBounds(belowIndex));
                                tile.Destruct();
                            }
                        }
                        if (mTileMapGroup.GetChainDestructs(leftIndex))
                        {
                            THDamageableTile tile = mRoom.GetDamageableTile(leftIndex);
                            if (tile != null && !tile.IsDestructed())
                            {
                                explosionBounds = RectangleF.Union(explosionBounds, mTileMapGroup.GetBounds(leftIndex));
                                tile.Destruct();
                            }
                        }
                        if (mTileMapGroup.GetChainDestructs(rightIndex))
                        {
                            THDamageableTile tile = mRoom.GetDamageableTile(rightIndex);
                            if (tile != null && !tile.IsDestructed())
                            {
                                explosionBounds = RectangleF.Union(explosionBounds, mTileMapGroup.GetBounds(rightIndex));
                                tile.Destruct();
                            }
                        }

                        // One drop roll for this tile, over the area of it and the neighbours it
                        // destroyed directly.
                        if (mDamageableTileData.mItemDrop)
                        {
                            CreateItemDrop(explosionBounds);
                        }
                    }

                }
                // Armed even for immediate breaks. Values of zero or less leave the tile broken
                // until something else restores it.
                if (mDamageableTileData.mTimeUntilReconstruct > 0)
                {
                    mReconstructFrames = mDamageableTileData.mTimeUntilReconstruct;
                }
            }
        }

        /// <summary>
        /// Restores a destroyed tile. It becomes solid if it was built solid and damageable again,
        /// field and surface flags come back from the room's stored state, and hit points return to
        /// the maximum.
        /// </summary>
        internal void Reconstruct()
        {
            if (mDestructed)
            {
                mDestructed = false;

                if (!mPassable)
                {
                    mTileMapGroup.SetPassable(mTileMapIndex, false);
                }

                mTileMapGroup.SetDamageable(mTileMapIndex, true);
                // Only non-persistent tiles stored a state in Destruct; when none is found the
                // field and surface flags stay cleared.
                THTileState originalTileState = mRoom.GetOriginalTileState(mTileMapIndex);
                if (originalTileState != null)
                {
                    mTileMapGroup.SetIsField(mTileMapIndex, (originalTileState.mCollisionTile.GetIsField()));
                    mTileMapGroup.SetIsSurface(mTileMapIndex, (originalTileState.mCollisionTile.GetIsSurface()));
                }
                mHitPoints = mMaxHitPoints;

                THSoundEffect rebirthSound = mDamageableTileData.GetRebirthSound();
                if(rebirthSound != null)
                {
                    rebirthSound.Play(GetCollisionBounds().Center);
                }

                // The rebirth sprite copies the collision tile's flips so it matches the tile it
                // reveals.
                SpriteEffects collisionTileFlip = SpriteEffects.None;
                if (mTileMapGroup.GetCollisionTiles()[mTileMapIndex].GetFlipH())
                {
                    collisionTileFlip |= SpriteEffects.FlipHorizontally;
                }
                if (mTileMapGroup.GetCollisionTiles()[mTileMapIndex].GetFlipV())
                {
                    collisionTileFlip |= SpriteEffects.FlipVertically;
                }

                if (!String.IsNullOrEmpty(mDamageableTileData.mRebirthExplosion))
                {
                    THSpriteExplosionData data = DalviLin.GetGameplay().GetEffectsManager().GetSpriteExplosionData(mDamageableTileData.mRebirthExplosion);

                    THDamageableRebirthExplosion explosionInstance = null;
                    THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mDamageableTileData.mRebirthExplosion, mTileMapGroup.GetBounds(mTileMapIndex).Center);
                    if (explosion != null)
                    {
                        explosionInstance = explosion as THDamageableRebirthExplosion;

                        if (explosionInstance != null)
                        {
                            explosionInstance.SetTileInfo(this, mTileMapGroup, mTileMapIndex);
                            explosionInstance.GetSprite().SetFlip(collisionTileFlip);
                        }
                    }

                    // Only a THDamageableRebirthExplosion shows the tile when it ends. If the
                    // explosion is of another type or did not start, the tile is shown at once.
                    if (explosionInstance == null)
                    {
                        mTileMapGroup.SetHidden(mTileMapIndex, false);
                    }
                }
                else
                {
                    mTileMapGroup.SetHidden(mTileMapIndex, false);
                }
            }
        }

        /// <summary>
        /// Makes at most one drop, health or nano, decided by one roll against two stacked chance
        /// bands. Saves without the Amashilama never drop anything.
        /// </summary>
        internal void CreateItemDrop(RectangleF bounds)
        {
            if (!DalviLin.mGame.GetCurrentSave().GetHasAmashilama())
            {
                return; // can't pick up drops without the Amashilama
            }

            float healthDropChance = mDamageableTileData.mHealthDropChance;
            float healthPercent = (float)DalviLin.GetGameplay().GetHero().GetHitPoints() / (float)DalviLin.GetGameplay().GetHero().GetMaxHitPoints();
            // quadruple health chance if on last quarter health
            if (healthPercent <= 0.25f)
            {
                healthDropChance *= 4.0f;
            }
            // The difficulty multiplier applies to health chance only, after any low-health boost.
            healthDropChance *= DalviLin.mGame.GetCurrentSave().GetHealthDropPercentDifficultyMultiplier();

            float nanoDropChance = mDamageableTileData.mNanoDropChance;
            // With no nano capacity the nano band is empty, so only health can drop.
            if (DalviLin.mGame.GetCurrentSave().GetMaxNanoPoints() == 0.0f)
            {
                nanoDropChance = 0.0f;
            }
            else
            {
                float nanoPercent = (float)DalviLin.mGame.GetCurrentSave().GetNanoPoints() / (float)DalviLin.mGame.GetCurrentSave().GetMaxNanoPoints();
                // double nano chance if on last quarter nano
                if (nanoPercent <= 0.25f)
                {
                    nanoDropChance *= 2.0f;
                }
            }

            // E.g. health 0.3 and nano 0.3: a roll below 0.3 gives health, 0.3 to 0.6 gives nano,
            // and anything higher gives nothing.
            float dropChance = mDropRandom.NextFloat();
            if (dropChance < healthDropChance)
            {
                // A configured value of 0 means the tile never drops health, even when the roll
                // selects it.
                if (mDamageableTileData.mHealthDropPoints == 0)
                {
                    return;
                }

                int healthPointDrops;
                if (mDamageableTileData.mHealthDropPoints > 0)
                {
                    healthPointDrops = mDamageableTileData.mHealthDropPoints;
                }
                else
                {
                    // Negative values take half the data's starting hit points, e.g. 40 gives 20.
                    healthPointDrops = mDamageableTileData.mHitPoints / 2;
                }

                DalviLin.mGame.GetItemFactory().CreateDrops(healthPointDrops, bounds, "HealthDrop");
            }
            else if (dropChance < healthDropChance + nanoDropChance)
            {
                if (mDamageableTileData.mNanoDropPoints == 0)
                {
                    return;
                }

                int nanoPointDrops;
                if (mDamageableTileData.mNanoDropPoints > 0)
                {
                    nanoPointDrops = mDamageableTileData.mNanoDropPoints;
                }
                else
                {
                    // Negative values take a third of the data's starting hit points, e.g. 40
                    // gives 13.
                    nanoPointDrops = mDamageableTileData.mHitPoints / 3;
                }

                DalviLin.mGame.GetItemFactory().CreateDrops(nanoPointDrops, bounds, "NanoDrop");
            }
        }

        public RectangleF GetCollisionBounds()
        {
            return mTileMapGroup.GetBounds(mTileMapIndex);
        }

        public int GetHardness()
        {
            return mDamageableTileData.mHardness;
        }

        /// <summary>
        /// Zeroes the countdown so the next Update tries to rebuild. It has effect only while
        /// destroyed and with mTimeUntilReconstruct above 0.
        /// </summary>
        internal void RequestReconstruction()
        {
            mReconstructFrames = 0.0f;
        }

        /// <summary>
        /// Tiles that reconstruct wait out the countdown, then rebuild only once no living hero
        /// overlaps them.
        /// </summary>
        public virtual void Update(float elapsedFrames)
        {
            if (mDestructed && mDamageableTileData.mTimeUntilReconstruct > 0)
            {
                mReconstructFrames -= elapsedFrames;
                // The counter stays at or below zero while a hero blocks the tile, so the overlap
                // check runs again every frame until it is clear.
                if (mReconstructFrames <= 0.0f)
                {
                    RectangleF bounds = GetCollisionBounds();
                    bool occupied = false;
                    foreach (THHero hero in DalviLin.GetGameplay().GetCurrentRoom().GetHeroes())
                    {
                        if (!hero.IsDyingOrDead())
                        {
                            occupied |= bounds.Intersects(hero.GetWorldCollisionBounds().CreateBoundingRect());
                            if (occupied)
                            {
                                break;
                            }
                        }
                    }

                    if (!occupied)
                    {
                        Reconstruct();
                    }
                }
            }
        }

        /// <summary>
        /// Writes four vertices at vertIndex and returns the index after them. A hidden tile writes
        /// nothing and returns vertIndex unchanged.
        /// </summary>
        internal int BuildQuad(THDamageableTileVertex[] vertices, int vertIndex, THCamera camera, Texture2D tileSetTexture)
        {
            if (mTileMapGroup.GetHidden(mTileMapIndex))
            {
                return vertIndex;
            }

            Rectangle sourceBounds = (Rectangle)mSourceBounds;
            RectangleF bounds = mTileMapGroup.GetBounds(mTileMapIndex);
            bool flipX = mTileMapGroup.GetFlipH(mTileMapIndex);
            bool flipY = mTileMapGroup.GetFlipV(mTileMapIndex);

            THDamageableTileVertex vert = new THDamageableTileVertex();

            float textureWidth = tileSetTexture.Width;
            float textureHeight = tileSetTexture.Height;
            // Crack is the lost fraction of health; visible-crack tiles start at 0.33, and the
            // square root makes early damage show more. E.g. 5 of 10 HP gives 0.5, which becomes
            // 0.665 and then about 0.815 with visible cracks, or about 0.707 without.
            float crackAmount = 1.0f - ((float)mHitPoints / (float)mMaxHitPoints);
            if (mDamageableTileData.mCrackVisible)
            {
                crackAmount = MathHelper.Lerp(0.33f, 1.0f, crackAmount);
            }
            if (crackAmount > 0.0f)
            {
                crackAmount = (float)Math.Pow(crackAmount, 0.5f);
            }

            // Vertex order is top-left, top-right, bottom-left, bottom-right; the flip swaps below
            // depend on this order.
            vert.Position.X = bounds.X;
            vert.Position.Y = bounds.Y;
            vert.TextureCoordinate.X = sourceBounds.X / textureWidth;
            vert.TextureCoordinate.Y = sourceBounds.Y / textureHeight;
            vert.Color = Color.White;
            vert.DamageWidthHeightUnused.X = crackAmount;
            vert.DamageWidthHeightUnused.Y = mCrackBounds.Width;
            vert.DamageWidthHeightUnused.Z = mCrackBounds.Height;
            vert.CenterXCenterY = mCrackBounds.Center;

            vertices[vertIndex] = vert;
            vertIndex++;

            vert.Position.X = bounds.Right;
            vert.Position.Y = bounds.Y;
            vert.TextureCoordinate.X = sourceBounds.Right / textureWidth;
            vert.TextureCoordinate.Y = sourceBounds.Y / textureHeight;
            vert.Color = Color.White;
            vert.DamageWidthHeightUnused.X = crackAmount;
            vert.DamageWidthHeightUnused.Y = mCrackBounds.Width;
            vert.DamageWidthHeightUnused.Z = mCrackBounds.Height;
            vert.CenterXCenterY = mCrackBounds.Center;


            vertices[vertIndex] = vert;
            vertIndex++;

            vert.Position.X = bounds.X;
            vert.Position.Y = bounds.Bottom;
            vert.TextureCoordinate.X = sourceBounds.X / textureWidth;
            vert.TextureCoordinate.Y = sourceBounds.Bottom / textureHeight;
            vert.Color = Color.White;
            vert.DamageWidthHeightUnused.X = crackAmount;
            vert.DamageWidthHeightUnused.Y = mCrackBounds.Width;
            vert.DamageWidthHeightUnused.Z = mCrackBounds.Height;
            vert.CenterXCenterY = mCrackBounds.Center;

            vertices[vertIndex] = vert;
            vertIndex++;

            vert.Position.X = bounds.Right;
            vert.Position.Y = bounds.Bottom;
            vert.TextureCoordinate.X = sourceBounds.Right / textureWidth;
            vert.TextureCoordinate.Y = sourceBounds.Bottom / textureHeight;
            vert.Color = Color.White;
            vert.DamageWidthHeightUnused.X = crackAmount;
            vert.DamageWidthHeightUnused.Y = mCrackBounds.Width;
            vert.DamageWidthHeightUnused.Z = mCrackBounds.Height;
            vert.CenterXCenterY = mCrackBounds.Center;

            vertices[vertIndex] = vert;
            vertIndex++;

            // A horizontal flip swaps U between the left and right vertex of each row.
            if (flipX)
            {
                float tempX = vertices[vertIndex - 4].TextureCoordinate.X;
                vertices[vertIndex - 4].TextureCoordinate.X = vertices[vertIndex - 3].TextureCoordinate.X;
                vertices[vertIndex - 3].TextureCoordinate.X = tempX;

                tempX = vertices[vertIndex - 2].TextureCoordinate.X;
                vertices[vertIndex - 2].TextureCoordinate.X = vertices[vertIndex - 1].TextureCoordinate.X;
                vertices[vertIndex - 1].TextureCoordinate.X = tempX;
            }
            // A vertical flip swaps V between the top and bottom vertex of each column.
            if (flipY)
            {
                float tempY = vertices[vertIndex - 4].TextureCoordinate.Y;
                vertices[vertIndex - 4].TextureCoordinate.Y = vertices[vertIndex - 2].TextureCoordinate.Y;
                vertices[vertIndex - 2].TextureCoordinate.Y = tempY;

                tempY = vertices[vertIndex - 3].TextureCoordinate.Y;
                vertices[vertIndex - 3].TextureCoordinate.Y = vertices[vertIndex - 1].TextureCoordinate.Y;
                vertices[vertIndex - 1].TextureCoordinate.Y = tempY;
            }

            return vertIndex;
        }
    }
}
