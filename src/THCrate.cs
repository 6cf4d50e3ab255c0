/*
 * Runs a tile-sized block that can stay put, wait, fall and land, or break apart. A falling-slab
 * crate stays fixed until damage shakes it loose, either at once or after a FallDelay countdown.
 * Once idle with nothing underneath, it drops under gravity, and on landing it either dies or
 * settles, restoring collision and saving its final position. Die reopens the tiles it covered,
 * plays the shatter and sound effects, and counts toward a trophy. Map properties set the
 * falling-slab, destruct-on-touch, destruct-on-land and delay behaviour in the constructor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THCrate))]
    class THCrate : THTileNPC
    {
        #region Type Declarations

        /// <summary>
        /// FALLINGSLAB holds position until damaged; FALL_DELAY counts down; IDLE checks the ground
        /// below each update; FALL applies gravity until it lands.
        /// </summary>
        internal enum THCrateState
        {
            FALLINGSLAB,
            IDLE,
            FALL_DELAY,
            FALL,
        }

        #endregion

        /// <summary>
        /// Returned by GetHardness only while the crate is still an unreleased falling slab.
        /// </summary>
        const int FALLINGSLAB_HARDNESS = 4; // low for rock
        THCrateState mSubState;
        bool mDestructsOnTouch = false;
        bool mDestructsOnLand = false;
        /// <summary>
        /// The delay is counted in elapsed frames, the same units UpdateInternal subtracts.
        /// </summary>
        float mFallDelayTicks = 0;

        static public void AddToFactory()
        {
            THNPCFactory.AddDelegate("THCrate", Create);
        }

        static public THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THCrate(content, npcData, mapObject, position, flipH, flipV);
        }

        /// <summary>
        /// Each property is tested only for presence, so any value, including an empty one, turns
        /// on FallingSlab, DestructsOnTouch or DestructsOnLand. FallDelay, in contrast, must parse
        /// as an integer, or int.Parse throws.
        /// </summary>
        public THCrate(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position, bool flipH, bool flipV)
            : base(content, npcData, position, flipH, flipV, mapObject)
        {
            mHandlesDamageAsNPC = true;

            if (mapObject.GetProperty("FallingSlab") != null)
            {
                // Restore existing state
                if (mNPCSaveData != null && mNPCSaveData.mStateValue == (int)THCrateState.IDLE)
                {
                    // A slab that already landed in an earlier visit comes back as IDLE at its
                    // saved whole-pixel position. Collision is cleared before the move and set
                    // again after, so the tile collision follows it.
                    mSubState = THCrateState.IDLE;
                    ClearCollision();
                    mPosition.X = mNPCSaveData.mX;
                    mPosition.Y = mNPCSaveData.mY;
                    UpdateBounds();
                    SetCollision();
                }
                else
                {
                    // With no save data or any other saved state, the slab starts unreleased.
                    mSubState = THCrateState.FALLINGSLAB;
                }

                mCastShadows = true;
            }
            else
            {
                mSubState = THCrateState.IDLE;
            }

            // Check for destroy ourselves when touched
            if (mapObject.GetProperty("DestructsOnTouch") != null) 
            {
                mDestructsOnTouch = true;
            }

            // Check if block will destroy itself after falling
            if (mapObject.GetProperty("DestructsOnLand") != null)
            {
                mDestructsOnLand = true;
            }

            // Check for a delay before falling
            String fallDelayStr = mapObject.GetProperty("FallDelay");
            if (fallDelayStr != null) 
            {
                mFallDelayTicks = int.Parse(fallDelayStr);
            }
        }

        /// <summary>
        /// A released crate uses the base hardness from its NPC data.
        /// </summary>
        public override int GetHardness()
        {
            if (mSubState == THCrateState.FALLINGSLAB)
            {
                return FALLINGSLAB_HARDNESS;
            }
            return base.GetHardness();
        }

        public override bool CanShakeLoose()
        {
            return mSubState == THCrateState.FALLINGSLAB;
        }

        internal THCrateState GetCrateState()
        {
            return mSubState;
        }

        /// <summary>
        /// Returning true reports that standing on the crate destroyed it; with DestructsOnTouch
        /// off, standing on it has no effect.
        /// </summary>
        internal override bool OnStoodUpon()
        {
            if (mDestructsOnTouch) {
                Die(true);
                return true;
            }
            return false;
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // Any hit on an unreleased slab releases it and reports WOUNDED, whatever the weapon;
            // it never takes hit-point damage in this state.
            if (mSubState == THCrateState.FALLINGSLAB)
            {
                if (mFallDelayTicks <= 0)
                {
                    mHurtSound.Play(mCurrentBounds.Center);
                    if (mDestructsOnTouch) {
                        Die(true);
                    }
                    else {
                        // Moving to IDLE does not start the fall directly; the next IDLE update
                        // drops it only if both points just below it are passable.
                        mSubState = THCrateState.IDLE;
                    }
                }
                else
                {
                    // With a delay set, the hurt sound and release to IDLE happen when
                    // UpdateInternal's countdown reaches zero. A second hit during the delay sets
                    // FALL_DELAY again without resetting the countdown.
                    mSubState = THCrateState.FALL_DELAY;
                }
                return THDamageResult.WOUNDED;
            }

            // Once released, a null weapon does nothing; only real weapons reach the base damage
            // handling.
            if (weapon != null)
            {
                return base.TakeDamage(weapon, attacker, ref collisionResults);
            }
            return THDamageResult.NONE;
        }

        public override void Die(bool enableItemDrop)
        {
            // The alive check makes repeat calls harmless, such as Die from OnStoodUpon followed
            // by Die from a landing in the same session.
            if (!mIsAlive)
            {
                return;
            }
            mHitPoints = 0;
            SetDead();

            // collision on the tilemap group
            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

            int leftEdgeTileHIndex;
            int rightEdgeTileHIndex;
            int topEdgeTileVIndex;
            int bottomEdgeTileVIndex;

            // The range covers the tiles under the crate's bounds, and the loops include both end
            // indices; each of those tiles is made passable so nothing solid is left behind.
            tileMapGroup.GetTileRangeExclusive(mCurrentBounds, out leftEdgeTileHIndex, out rightEdgeTileHIndex, out topEdgeTileVIndex, out bottomEdgeTileVIndex);
            for (int tileVIndex = topEdgeTileVIndex; tileVIndex <= bottomEdgeTileVIndex; tileVIndex++)
            {
                for (int tileHIndex = leftEdgeTileHIndex; tileHIndex <= rightEdgeTileHIndex; tileHIndex++)
                {
                    int tileIndex = tileMapGroup.GetTileIndex(tileHIndex, tileVIndex);
                    tileMapGroup.SetPassable(tileIndex, true);
                }
            }

            // The shatter uses the tile set render target, so the pieces show the crate's tile art
            // taken from mSourceBounds.
            if (!string.IsNullOrEmpty(mNPCData.mDeathShatter))
            {
                Texture2D texture = DalviLin.GetGameplay().GetTileSetRenderTarget();
                Effect effect = DalviLin.mGame.GetSpriteEffect();

                THSpriteShatterData shatterData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteShatterData(mNPCData.mDeathShatter);
                THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

                for (int i = 0; i < shatterData.GetNumIterations(); ++i)
                {
                    THSpriteShatter.DoSpriteShatter(particleManager, shatterData, texture, effect, mCurrentBounds.Location, mSourceBounds,
                        Vector2.Zero, 0.0f, Vector2.One, Color.White, false);
                }
            }

            if (enableItemDrop)
            {
                CreateItemDrop();
            }

            THSoundEffect deathSound = GetAdditionalSound("Death");
            if (deathSound != null)
            {
                deathSound.Play(mCurrentBounds.Center);
            }

            // The trophy is checked only on the death that crosses 500; for example, 499 to 500
            // unlocks it, but 500 to 501 does not try again.
            int oldBricksDestroyed = DalviLin.mGame.GetCurrentSave().mBricksDestroyed;
            DalviLin.mGame.GetCurrentSave().mBricksDestroyed++;
            if (DalviLin.mGame.GetCurrentSave().mBricksDestroyed >= 500 &&
               oldBricksDestroyed < 500)
            {
                if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Demolitionist))
                {
                    DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Demolitionist);
                }
            }

        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            switch (mSubState)
            {
                // Example: a FallDelay of 30 with 1 elapsed frame per update releases the crate on
                // the 30th update. The counter is clamped to 0 so a later hit releases it at once.
                case THCrateState.FALL_DELAY:
                    mFallDelayTicks -= elapsedFrames;
                    if (mFallDelayTicks <= 0)
                    {
                        mHurtSound.Play(mCurrentBounds.Center);
                        mFallDelayTicks = 0;
                        mSubState = THCrateState.IDLE;
                    }
                    break;

                case THCrateState.IDLE:
                    {
                        //Allow walking over it until it falls
                        Vector2 loc = mCurrentBounds.GetBottomLeft();
                        // Probes sit one pixel below the bottom edge, at the left corner and one
                        // pixel in from the right, so a crate resting on ground reads as not
                        // passable.
                        loc.Y += 1.0f;
                        Vector2 loc2 = mCurrentBounds.GetBottomRight();
                        loc2.X -= 1.0f;
                        loc2.Y += 1.0f;
                        if (DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassable(loc) &&
                            DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassable(loc2))
                        {
                            // A DestructsOnTouch crate breaks without an item drop instead of
                            // falling.
                            if (mDestructsOnTouch)
                            {
                                Die(false);
                            }
                            else {
                                UpdateBounds();
                                ClearCollision();
                                mSubState = THCrateState.FALL;
                                // Collision is cleared before switching so the crate does not
                                // stand on its own tiles. It then updates again in the same frame,
                                // so the fall starts without a frame of delay.
                                Update(elapsedFrames);
                            }
                        }
                        break;
                    }
                case THCrateState.FALL:
                    {
                        // Gravity adds 0.75 per frame, capped at 5; starting from rest at one
                        // frame per update, speed reaches 5 on the seventh update (5.25 clamped).
                        mVelocity.Y += 0.75f * elapsedFrames;
                        if (mVelocity.Y > 5.0f)
                        {
                            mVelocity.Y = 5.0f;
                        }
                        UpdateBounds();
                        THCollisionResults collisionResults;
                        // Collision is resolved against the tile map only, and both position and
                        // velocity take the resolved values.
                        THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                            mLocalBounds, mVelocity, elapsedFrames, false, out collisionResults);
                        mPosition = collisionResults.mNewPosition;
                        mVelocity = collisionResults.mNewVelocity;
                        UpdateBounds();

                        // if we are an explosive crate then we should check the melee weapon for 
                        // crate damage, but not the crate for damage so we don't destroy ourselves on the fall
                        if (mMeleeWeapon != null)
                        {
                            // The damage area reaches 5 pixels below the crate and is 1 pixel
                            // narrower on each side; for example, bounds (100, 50, 16, 16) become
                            // (101, 50, 14, 21). This hits what is beneath but not side
                            // neighbours.
                            RectangleF expandedBounds = mCurrentBounds;
                            expandedBounds.Height += 5.0f;
                            expandedBounds.Width -= 2.0f;
                            expandedBounds.X++;
                            THCollidable collidable = new THCollidable(expandedBounds);
                            mMeleeWeapon.ComputeAOECharacterCollisionAndDamage(this, GetAllegiance(), collidable);
                            mMeleeWeapon.DamageTilesInBounds(collidable);

                        }

                        // Landing is detected only from a bottom collision in this frame's
                        // resolution.
                        if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                        {
                            if (mIsAlive)
                            {
                                if (mDestructsOnLand) {
                                    Die();
                                } else {
                                    SetCollision();

                                    GetAdditionalSound("Land").Play(mPosition);

                                    // spawn dust particls
                                    if (mCurrentBounds.Width <= 16.0f)
                                    {
                                        // Narrow crates get a single dust poof at their position.
                                        DalviLin.GetGameplay().GetEffectsManager().StartExplosion("DustPoof", mPosition, null, null);
                                    }
                                    else
                                    {
                                        Vector2 explosionPosition = mPosition;

                                        // Wider crates get a poof every 16 pixels starting 8
                                        // pixels in; for example, X = 100 with width 48 gives
                                        // poofs at 108, 124 and 140.
                                        for (float x = mCurrentBounds.X + 8; x < mCurrentBounds.Right; x += 16)
                                        {
                                            explosionPosition.X = x;
                                            DalviLin.GetGameplay().GetEffectsManager().StartExplosion("DustPoof", explosionPosition, null, null);
                                        }
                                    }

                                    mSubState = THCrateState.IDLE;
                                    // Saving IDLE with the landed position lets the constructor
                                    // restore the slab where it came to rest.
                                    if (mNPCSaveData != null)
                                    {
                                        mNPCSaveData.mStateValue = (int)mSubState;
                                        mNPCSaveData.mX = (int)mPosition.X;
                                        mNPCSaveData.mY = (int)mPosition.Y;
                                        DalviLin.mGame.GetCurrentSave().UpdateNPCSaveData(mNPCSaveData);
                                    }
                                }
                            }
                            // invalidate collision data
                            if (mTotalChangeBounds != Rectangle.Empty)
                                DalviLin.GetGameplay().GetCurrentRoom().OnCollisionChanged(mTotalChangeBounds);
                        }
                    }
                    break;
            }

            // The base update runs after the state logic, including after the extra update a
            // falling transition triggers.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
