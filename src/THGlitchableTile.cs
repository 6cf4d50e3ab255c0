/*
 * Models one glitchable map cell. It tracks hack points, cooldown and which of its group's two
 * states (base or glitched) is active. When a matching weapon's hits drain its points, Glitch
 * switches the state, writes the new passability, damage, field, surface, glitchable and hidden
 * flags into the tile map, and triggers sound and explosion effects. Each frame, Update counts
 * down timers, spawns particles from the current visual's spawner, and reports its distance for
 * the visual's sound. Draw writes per-tile values into the sprite colour for the glitch shader.
 * CompareTo orders tiles by visual so the manager can batch them.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    //-----------------------------------------------------------------------------
    //  THGlitchableTile
    //-----------------------------------------------------------------------------
    class THGlitchableTile : IComparable
    {
        /// <summary>
        /// Both values are in frames and are compared against the elapsedFrames passed to Update.
        /// </summary>
        public static float DAMAGE_FLASH_FRAMES = 20;
        public static float COOLDOWN_FRAMES = 300;

        THMapObject mMapObject;
        THGlitchGroupData mIsGlitchableTileData;
        THGlitchManager mGlitchManager;
        THTileMapGroup mTileMap;
        public int mCollisionMapIndex;
        THRoom mRoom;
        /// <summary>
        /// The 16x16 source rectangle of this cell's tile in the tileset, built by
        /// THGlitchManager.AddTileGroup.
        /// </summary>
        Rectangle mTileSetTileBounds;   //primary set of tiles for glitch data

        THTileGlitchStateData mCurrentState;
        THGlitchVisual mCurrentVisual;
        string mHUDText;

        public int mGlitchPoints;
        public int mMaxGlitchPoints;
        float mDamageFlashFrames;
        float mCoolDownFrames;
        float mSpawnAccumulator;
        
        /// <summary>
        /// Reset at the end applies the base state, so the tile-map flags and the current visual
        /// are set from the start.
        /// </summary>
        public THGlitchableTile(ContentManager content,THMapObject mapObject,THGlitchGroupData data,THGlitchManager glitchManager,THTileMapGroup tileMap,int tileMapIndex,ref Rectangle sourceBounds,THRoom room)
        {
            mRoom = room;
            mMapObject = mapObject;
            mIsGlitchableTileData = data;
            mGlitchManager = glitchManager;
            mTileMap = tileMap;
            mCollisionMapIndex = tileMapIndex;
            mTileSetTileBounds = sourceBounds;
            mMaxGlitchPoints = data.mGlitchPoints;
            mGlitchPoints = data.mGlitchPoints;
            mCurrentState = data.mBaseState;
            mHUDText = mapObject.GetProperty("GlitchHUDText");
            Reset();
        }

        /// <summary>
        /// Equal visuals (including both null) compare as 0, and null sorts first. Otherwise the
        /// visuals' hash codes decide the order, which keeps tiles with the same visual next to
        /// each other after sorting.
        /// </summary>
        public int CompareTo(object other)
        {
            THGlitchableTile isOther = (THGlitchableTile)other;
            if(mCurrentVisual==isOther.mCurrentVisual)
            {
                return 0;
            }
            else if(mCurrentVisual==null)
            {
                return -1;
            }
            else if(isOther.mCurrentVisual==null)
            {
                return 1;
            }

            return mCurrentVisual.GetHashCode().CompareTo(isOther.mCurrentVisual.GetHashCode());
        }

        public THTileGlitchStateData GetState()
        {
            return mCurrentState;
        }

        /// <summary>
        /// Refills the points, clears the cooldown and reapplies the base state. mCurrentState is
        /// set to the base state even if ApplyState refused the switch.
        /// </summary>
        internal void Reset()
        {
            mGlitchPoints = mIsGlitchableTileData.mGlitchPoints;
            mCoolDownFrames = 0;
            ApplyState(mIsGlitchableTileData.mBaseState);
            mCurrentState = mIsGlitchableTileData.mBaseState;
            if(mCurrentVisual!=null)
            {
                THParticleSpawner particleSpawner = mCurrentVisual.GetParticleSpawner();
                if(particleSpawner!=null&&particleSpawner.GetBuffer().GetAliveCount()==0)
                {
                    // When the spawner's buffer is empty, this pre-fills it with 120 frames' worth
                    // of particles. With mPPS 30 that is 0.5 per frame × 120 = 60 particles.
                    SpawnParticles(mCurrentVisual.GetParticleSpawner(),120);
                }
            }
        }

        /// <summary>
        /// Writes a state's property flags into the tile map in list order, so a later entry
        /// overrides an earlier one for the same flag. It returns false, changing nothing, when the
        /// state removes passability while a living hero overlaps the cell. On success it records
        /// the state.
        /// </summary>
        public bool ApplyState(THTileGlitchStateData state)
        {
            //don't switch anything if passability would be removed while a hero is contained
            foreach (THTileGlitchProperties prop in state.mProperties)
            {
                if (prop == THTileGlitchProperties.RemovePassability && IsHeroContained())
                {
                    return false;
                }
            }

            mCurrentVisual = mGlitchManager.GetGlitchVisual(state.mVisualType);
            foreach (THTileGlitchProperties prop in state.mProperties)
            {
                switch(prop)
                {
                    case THTileGlitchProperties.RemovePassability:

                        //if passability is removed from the tile bounds, let's check if some tile ontop of this one will immediately fall through
                        //this can happen when the player is airbourne, standing on top of the tile, then shoots to glitch = it gets passable then next frame the player falls through it 
                        RectangleF tileBounds = GetCollisionBounds();

                        bool bIsContained = false;
                        
                        foreach(THHero hero in DalviLin.GetGameplay().GetCurrentRoom().GetHeroes())
                        {
                            if (!hero.IsDyingOrDead())
                            {
                                bIsContained |= tileBounds.Intersects(hero.GetWorldCollisionBounds().CreateBoundingRect());
                                if(bIsContained)
                                {
                                    break;
                                }
                            }
                        }

                        //don't switch the tile properties if we are contained
                        if(bIsContained)
                        {
                            return false;
                        }

                        mTileMap.SetPassable(mCollisionMapIndex,false);
                        break;
                    case THTileGlitchProperties.ApplyPassability:
                        mTileMap.SetPassable(mCollisionMapIndex, true);
                        break;

                    // Making a cell damageable also clears its glitchable flag, so Draw stops
                    // drawing it through the glitch path.
                    case THTileGlitchProperties.ApplyDamageable:
                        mTileMap.SetDamageable(mCollisionMapIndex, true);
                        mTileMap.SetGlitchable(mCollisionMapIndex, false);
                        break;
                    case THTileGlitchProperties.RemoveDamageable:
                        mTileMap.SetDamageable(mCollisionMapIndex, false);
                        break;

                    case THTileGlitchProperties.ApplyField:
                        mTileMap.SetIsField(mCollisionMapIndex,true);
                        break;
                    case THTileGlitchProperties.RemoveField:
                        mTileMap.SetIsField(mCollisionMapIndex, false);
                        break;

                    case THTileGlitchProperties.ApplySurface:
                        mTileMap.SetIsSurface(mCollisionMapIndex, true);
                        break;
                    case THTileGlitchProperties.RemoveSurface:
                        mTileMap.SetIsSurface(mCollisionMapIndex, false);
                        break;

                    // The glitchable and alternate-render flags are always set together here,
                    // matching how AddTileGroup marks cells.
                    case THTileGlitchProperties.ApplyGlitchable:
                        mTileMap.SetGlitchable(mCollisionMapIndex,true);
                        mTileMap.SetUseAlternateRender(mCollisionMapIndex,true);
                        break;
                    case THTileGlitchProperties.RemoveGlitchable:
                        mTileMap.SetGlitchable(mCollisionMapIndex, false);
                        mTileMap.SetUseAlternateRender(mCollisionMapIndex, false);
                        break;

                    case THTileGlitchProperties.Show:
                        mTileMap.SetHidden(mCollisionMapIndex, false);
                        break;
                    case THTileGlitchProperties.Hide:
                        mTileMap.SetHidden(mCollisionMapIndex, true);
                        break;
                }
            }

            mCurrentState = state;
            return true;
        }

        /// <summary>
        /// True when any hero that is not dying or dead intersects this cell's bounds.
        /// </summary>
        private bool IsHeroContained()
        {
            RectangleF tileBounds = GetCollisionBounds();
            foreach (THHero hero in DalviLin.GetGameplay().GetCurrentRoom().GetHeroes())
            {
                if (!hero.IsDyingOrDead() && tileBounds.Intersects(hero.GetWorldCollisionBounds().CreateBoundingRect()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A hit counts only when the weapon's glitch type matches and its hack level is at least
        /// the tile's level. For example, a level-2 tile repels a level-1 weapon and returns false.
        /// During cooldown a matching hit still returns true but deals no damage.
        /// </summary>
        public virtual bool TakeDamage(THWeapon weapon)
        {
            if (weapon.mWeaponData.mGlitchType == mIsGlitchableTileData.mGlitchType &&
                weapon.mWeaponData.mHackLevel >= mIsGlitchableTileData.mGlitchLevel)
            {
                if (mCoolDownFrames == 0.0f)
                {
                    mGlitchPoints -= weapon.GetHackingDamage();
                    mDamageFlashFrames = DAMAGE_FLASH_FRAMES;

                    if (mHUDText != null)
                    {
                        DalviLin.GetGameplay().GetHUD().GetHackingRayUI().SetHiddenText(mHUDText);
                    }
                    

                    bool bDidGlitch = false;
                    // Points are clamped to 0 before glitching, so GetGlitchAmount stays at most
                    // 1.
                    if (mGlitchPoints <= 0)
                    {
                        mGlitchPoints = 0;
                        bDidGlitch=Glitch(weapon.mWeaponData.mGlitchType, weapon.mWeaponData.mHackLevel);
                    }

                    if (!bDidGlitch)
                    {
                        THSoundEffect hackDamageSound = DalviLin.mGame.mAudio.mHackDamageSound;
                        if (hackDamageSound!=null)
                        {
                            // NextDouble is in [0,1), so the value passed to Play is in [-1,1).
                            hackDamageSound.Play((float)DalviLin.mGame.GetDateTimeRandom().NextDouble()*2.0f-1.0f);
                        }
                    }
                }

                //tell the caller the tile got hit
                return true;
            }

            THSoundEffect glitchRepel = DalviLin.mGame.mAudio.mGlitchRepelSound;
            if (glitchRepel!=null)
            {
                glitchRepel.Play((float)DalviLin.mGame.GetDateTimeRandom().NextDouble() * 2.0f - 1.0f);
            }
            return false;
        }

        /// <summary>
        /// Clears nearby particles and saves the cell's current properties into the room. It then
        /// toggles between the base and glitched states, returning false without cooldown or
        /// effects if ApplyState refuses. On success it starts a cooldown and plays the destruct
        /// sound and explosions.
        /// </summary>
        public bool Glitch(THGlitchType glitchType,int glitchLevel)
        {
            if(mCurrentVisual!=null && mCurrentVisual.GetParticleSpawner()!=null)
            {
                RectangleF bounds = GetCollisionBounds();
                bounds.Inflate(48.0f, 48.0f);
                mCurrentVisual.GetParticleSpawner().GetBuffer().KillParticlesInBounds(bounds);
            }
            
            mRoom.StoreOriginalTileState(mCollisionMapIndex, mTileMap.GetProperties(mCollisionMapIndex));
            
            bool bDidSwitch = false;
            // The state is compared by reference against the group data's base state.
            if (mCurrentState==mIsGlitchableTileData.mBaseState)
            {
                bDidSwitch = ApplyState(mIsGlitchableTileData.mGlitchedState);
            }
            else
            {
                bDidSwitch=ApplyState(mIsGlitchableTileData.mBaseState);
            }
            
            //we couldn't apply the state, we contain CharacterBodies
            if(!bDidSwitch)
            {
                return false;
            }

            if(mIsGlitchableTileData.mUnidirectional)
            {
                // Subtracting frame counts from float.MaxValue rounds back to float.MaxValue, so
                // the cooldown never ends. Points never refill, and TakeDamage never deals damage
                // again.
                mCoolDownFrames = float.MaxValue;
            }
            else
            {
                // Update refills the points once these 300 frames have elapsed.
                mCoolDownFrames = COOLDOWN_FRAMES;
            }
            
            THSoundEffect glitchDestruct = DalviLin.mGame.mAudio.mGlitchDestructSound;
            if (glitchDestruct!=null)
            {
                glitchDestruct.Play(GetCollisionBounds().Center);
            }
            mGlitchManager.DoGlitchEffects(this);

            RectangleF tileBounds = mTileMap.GetBounds(mCollisionMapIndex);
            // Only ADDRESS glitches explode; level 1 or lower uses the smaller explosion.
            if(glitchType==THGlitchType.ADDRESS)
            {
                //EXPLOSION
                if (glitchLevel <= 1)
                {
                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchTileExplosion", tileBounds.Center,null,null, THAllegiance.NONE);
                }
                else
                {
                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("AddressDisruptorTileExplosion", tileBounds.Center, null, null, THAllegiance.NONE);
                }
            }
            
            // The distortion effect is skipped when the graphics detail setting is 0.
            if(DalviLin.mGame.GetSettingsData().mGraphicsDetail>0)
            {
                DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchTileDistortion", tileBounds.Center,null,null, THAllegiance.NONE);
            }
            return true;
        }

        public RectangleF GetCollisionBounds()
        {
            return mTileMap.GetBounds(mCollisionMapIndex);
        }

        public THGlitchType GetGlitchType()
        {
            return mIsGlitchableTileData.mGlitchType;
        }

        public int GetGlitchLevel()
        {
            return mIsGlitchableTileData.mGlitchLevel;
        }

        /// <summary>
        /// Fraction of points lost. With 10 max and 4 left, this gives 1 - 0.4 = 0.6.
        /// </summary>
        public float GetGlitchAmount()
        {
            return 1.0f - ((float)mGlitchPoints / (float)mMaxGlitchPoints);
        }

        public THGlitchVisual GetVisual()
        {
            return mCurrentVisual;
        }


        public virtual void Update(float elapsedFrames)
        {
            //damage flash counter
            if (mDamageFlashFrames > 0.0f)
            {
                mDamageFlashFrames -= elapsedFrames;
                mDamageFlashFrames = Math.Max(0.0f, mDamageFlashFrames);
            }

            //cooldown
            if(mCoolDownFrames>0)
            {
                // When the cooldown reaches zero, points are refilled and the cooldown is set to
                // exactly 0, which TakeDamage and Draw test for.
                mCoolDownFrames -= elapsedFrames;
                if(mCoolDownFrames<=0)
                {
                    mGlitchPoints = mIsGlitchableTileData.mGlitchPoints;
                    mCoolDownFrames = 0.0f;
                }
            }

            if(mCurrentVisual!=null)
            {
                THParticleSpawner mSpawner = mCurrentVisual.GetParticleSpawner();
                if(mSpawner!=null)
                {
                    SpawnParticles(mSpawner, elapsedFrames);
                }

                // Reports this tile's distance to the hero only if it is closer than what other
                // tiles reported this frame, so the visual's sound follows the nearest tile.
                if(mCurrentVisual.GetSoundEffect()!=null)
                {
                    Vector2 pos=GetCollisionBounds().Center;
                    Vector2 toHero=DalviLin.GetGameplay().GetHero().GetPosition()-pos;
                    float distance=toHero.Length();
                    if(distance<mCurrentVisual.GetSoundDistance())
                    {
                        mCurrentVisual.SetSoundPos(pos,distance);
                    }
                }
            }
        }

        /// <summary>
        /// Spawns at the spawner's rate of mPPS/60 particles per frame, keeping the fractional
        /// remainder across frames. spawnOffset spreads the leftover fraction into a time offset.
        /// For example, mPPS 90 gives 1.5 per frame; an accumulator of 0.2 plus 1.5 reaches 1.7, so
        /// 1 particle is spawned, 0.7 is kept, and the offset is 0.7 × (1/1.5) ≈ 0.47. The shared
        /// spawner is moved to this cell's centre before each spawn.
        /// </summary>
        internal void SpawnParticles(THParticleSpawner spawner, float elapsedFrames)
        {
            float secondsPerEmit = spawner.GetSpawnerData().mPPS * (1.0f / 60.0f);

            mSpawnAccumulator += elapsedFrames * secondsPerEmit;
            float spawnCount = (float)Math.Floor(mSpawnAccumulator);
            if (spawnCount > 0)
            {
                float frameOffset = 0.0f;
                if (secondsPerEmit > 0)
                {
                    frameOffset = 1.0f / secondsPerEmit;
                }
                float leftoverFrames = mSpawnAccumulator - spawnCount;
                float spawnOffset = leftoverFrames * frameOffset;
                spawner.SetPosition(GetCollisionBounds().Center);
                spawner.Spawn((int)spawnCount, 0.0f, spawnOffset);
                mSpawnAccumulator = leftoverFrames;
            }
        }

        /// <summary>
        /// Draws only cells that are visible and still flagged glitchable, flipped to match the map
        /// cell.
        /// </summary>
        internal void Draw(SpriteBatch spriteBatch,Texture2D tileSetRenderTarget)
        {
            if(!mTileMap.GetHidden(mCollisionMapIndex)&&mTileMap.GetGlitchable(mCollisionMapIndex))
            {
                Rectangle sourceBounds = mTileSetTileBounds;
                Rectangle destBounds = (Rectangle)mTileMap.GetBounds(mCollisionMapIndex);
                SpriteEffects flags = 0;

                if (mTileMap.GetFlipH(mCollisionMapIndex))
                {
                    flags |= SpriteEffects.FlipHorizontally;
                }
                if (mTileMap.GetFlipV(mCollisionMapIndex))
                {
                    flags |= SpriteEffects.FlipVertically;
                }

                // The colour encodes per-tile values instead of a plain tint: R is the glitch
                // amount × 255 only while not cooling down (0.6 gives 153), G is 255 for an
                // inverted flicker, B is 0 and A stays 255.
                Color cellColor = Color.Black;
                if (mCoolDownFrames == 0)
                {
                    float glitchAmount = GetGlitchAmount();
                    cellColor.R = (byte)(glitchAmount * 255.0f);
                }
                cellColor.G = 0;
                THFlickerPluginData flickerData = mCurrentVisual.GetVisualData().mFlickerData;
                if (flickerData != null && flickerData.mInvert)
                {
                    cellColor.G = 255;
                }
                spriteBatch.Draw(tileSetRenderTarget, destBounds, sourceBounds, cellColor, 0.0f, Vector2.Zero, flags, 0.0f);
            }
        }

    }
}
