/*
 * Two explosive enemies share the same death handling: Die starts an explosion that carries a
 * named bomb weapon with no allegiance and marks it as dealing damage. The rolling mine sits idle,
 * beeping slowly, until the hero is close on X, near its height and in line of sight. It then
 * plays an emerge animation and rolls toward the hero under gravity and tile collision, exploding
 * on contact with the hero or after a countdown with fast beeps. The roving mine patrols left and
 * right from the start, turning at blocked or open tiles ahead, and begins a short beeping
 * countdown once its target comes within a fixed radius. Both skip their AI while damage-stunned
 * and call the base update last.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    #region ROLLING MINE

    [THFactory(typeof(THRollingMine))]
    class THRollingMine : THNPC
    {
        private enum THRollingMineState
        {
            IDLE,
            EMERGE,
            COUNTDOWN
        };

        /// <summary>
        /// Horizontal aggro half-width of six tiles. The hero must be strictly inside it and also
        /// strictly within 32 units vertically.
        /// </summary>
        private const float AGGRO_RANGE_X = 6 * THConstants.TILE_SIZE;
        private const float AGGRO_RANGE_Y = 32f;
        private const float DETONATE_RANGE = 16f;
        /// <summary>
        /// Added to vertical speed per frame while airborne in COUNTDOWN, with the result capped at
        /// TERMINAL_VELOCITY.
        /// </summary>
        private const float GRAVITY = .5f;
        private const float SPEED = 2f;

        private const float NORMAL_BEEP_PEDIOD = 120f;
        private const float COUNTDOWN_BEEP_PERIOD = 8f;
        /// <summary>
        /// Frames accumulated toward the next beep. IDLE (120-frame period) and COUNTDOWN (8-frame
        /// period) share this counter, and it is not reset when the state changes.
        /// </summary>
        private float mBeepFrames = 0f;

        /// <summary>
        /// Frames of rolling before the mine detonates on its own.
        /// </summary>
        private const float COUNTDOWN_FRAMES = 96f;
        private float mCountDownFrames = 0f;

        THWeapon mDeathWeapon;

        THRollingMineState mState;
        /// <summary>
        /// Starts true so that the first COUNTDOWN update tries to snap to terrain before any
        /// gravity applies.
        /// </summary>
        bool mGrounded = true;

        THSoundEffect mMineBeep;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THRollingMine", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
            Vector2 position, bool flipH, bool flipV)
        {
            return new THRollingMine(content, npcData, position);
        }

        public THRollingMine(ContentManager content, THNPCData npcData, Vector2 position) :
            base(content, npcData, position)
        {
            mSprite.PlayAnimation("Idle", true);
            mPosition = position;
            mSprite.SetPosition(position);

            // Scales a random float by the idle period to offset this mine's first beep within its
            // 120-frame cycle.
            mBeepFrames = DalviLin.mGame.GetDateTimeRandom().NextFloat() * NORMAL_BEEP_PEDIOD;
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("RollingMineBomb");
            mMineBeep = DalviLin.mGame.mAudio.CreateSoundEffect("MineBeep");
        }


        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // The bomb weapon is looked up again from the weapon factory on every room entry.
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("RollingMineBomb");
        }

        internal override bool CanBeBackStabbedBy(THCharacter attacker)
        {
            // The mine can be backstabbed only while still in IDLE; once it starts emerging or
            // rolling, it cannot.
            return mState == THRollingMineState.IDLE;
        }

        public override void Die(bool enableItemDrop)
        {
            base.Die(enableItemDrop);
            // The explosion spawns at the mine's position after the base death handling. Both mine
            // types use the "RovingMineExplosion" effect name.
            THSpriteExplosion explosion = DalviLin.GetGameplay()
                .GetEffectsManager()
                .StartExplosion("RovingMineExplosion", mPosition, mDeathWeapon, this, THAllegiance.NONE);
            // StartExplosion can return null, in which case no damage flag is set.
            if (explosion != null)
            {
                explosion.SetCausesDamage(true);
            }
        }


        protected override void UpdateInternal(float elapsedFrames)
        {
            
            if (mIsAlive && !mPaused)
            {
                // While damage-stunned, only knockback runs, so beeping, aggro checks and the
                // countdown all pause.
                if (mDamageStunFrames > 0f)
                {
                    UpdateWalkingKnockback(elapsedFrames);
                }

                else
                {
                    // Stays zero when there is no target, which makes EMERGE choose to roll right.
                    Vector2 dirToHero = new Vector2();

                    THCharacter hero = GetTargetEnemy();
                    if ( hero != null)
                    {
                        dirToHero = hero.GetPosition() - mPosition;
                    }

                    switch (mState)
                    {
                        case THRollingMineState.IDLE:
                            mBeepFrames += elapsedFrames;
                            if (mBeepFrames >= NORMAL_BEEP_PEDIOD)
                            {
                                // Subtracting the period keeps the remainder. For example, 119.5
                                // plus 1.5 frames gives 121, which beeps and carries 1 into the
                                // next cycle.
                                mBeepFrames -= NORMAL_BEEP_PEDIOD;
                                mMineBeep.Play(mPosition);
                            }

                            if (hero != null)
                            {
                                if (Math.Abs(dirToHero.X) < AGGRO_RANGE_X && Math.Abs(dirToHero.Y) < AGGRO_RANGE_Y)
                                {
                                    // Third gate after the box test: line of sight from the mine's
                                    // centre to the hero's collision bounds, limited to the same
                                    // six-tile range.
                                    if (THAIComponent.HasLineOfSight(GetWorldCollisionBounds().mCenter, AGGRO_RANGE_X,
                                        DalviLin.GetGameplay().GetCurrentTileMapGroup(), hero.GetWorldCollisionBounds()).HasValue)
                                    {
                                        mSprite.PlayAnimation("Emerge", true);
                                        PlayAdditionalSound("Trigger", mPosition, 1f);
                                        // Once EMERGE starts, the mine is committed even if the
                                        // hero leaves the range.
                                        mState = THRollingMineState.EMERGE;
                                    }
                                }
                            }
                            break;
                        case THRollingMineState.EMERGE:
                            // The direction is chosen once, when the emerge animation ends, from
                            // the hero's position on that update, and it is never re-aimed
                            // afterward. A hero at exactly the same X (dx 0) sends it right.
                            if (mSprite.IsFinished())
                            {
                                {
                                    mSprite.PlayAnimation("Roll", true);
                                    if (dirToHero.X >= 0f)
                                    {
                                        mVelocity = new Vector2(SPEED, 0f);
                                    }
                                    else
                                    {
                                        mVelocity = new Vector2(-SPEED, 0f);
                                        // Leftward rolling plays the Roll animation in reverse
                                        // rather than flipping the sprite.
                                        mSprite.SetReverse(true);
                                    }
                                    mState = THRollingMineState.COUNTDOWN;
                                }
                            }
                            break;
                        case THRollingMineState.COUNTDOWN:

                            // Gravity applies only when airborne. While grounded, the vertical
                            // velocity is whatever the last collision result left.
                            if (mGrounded == false)
                            {
                                mVelocity.Y += GRAVITY * elapsedFrames;
                                if (mVelocity.Y > THConstants.TERMINAL_VELOCITY)
                                {
                                    mVelocity.Y = THConstants.TERMINAL_VELOCITY;
                                }
                            }

                            Vector2 newPos = mPosition + mVelocity * elapsedFrames;
                            // The sprite moves to the tentative position before the local bounds
                            // are read, and is set again to the resolved position further down.
                            mSprite.SetPosition(newPos);

                            THCollidable localCollidable;
                            RectangleF localBounds;

                            localCollidable = GetLocalCollisionBounds();
                            int snappedHeight = 0;
                            localBounds = localCollidable.CreateBoundingRect();

                            // Terrain snapping runs only while grounded. If it fails, the mine
                            // becomes airborne, and gravity applies from the next update.
                            if (mGrounded == true &&
                                THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(),
                                    ref mPosition,
                                    localBounds, mGrounded,
                                    true, out snappedHeight, null) == false)
                            {
                                mGrounded = false;
                            }
                            THCollisionResults results;
                            THRectanglePhysics.ComputeCollision(
                                DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                localBounds, mVelocity, elapsedFrames, mGrounded, ignorePlatforms: false,
                                out results);
                            // Position and velocity come entirely from the collision result. The
                            // grounded flag is restored only by a bottom contact.
                            mPosition = results.mNewPosition;
                            mVelocity = results.mNewVelocity;

                            if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                mGrounded = true;
                            }

                            mSprite.SetPosition(mPosition);

                            if (hero != null)
                            {
                                THCollidable heroBounds = hero.GetWorldHurtBounds();
                                // Touching the hero's hurt bounds detonates the mine at once. The
                                // return skips the countdown and base.UpdateInternal for this
                                // update.
                                if (heroBounds.Intersects(GetWorldCollisionBounds()))
                                {
                                    Die(false);
                                    return;
                                }
                            }

                            mCountDownFrames += elapsedFrames;
                            // At one frame per update, the mine detonates on its 96th rolling
                            // update if it has not touched the hero first.
                            if (mCountDownFrames >= COUNTDOWN_FRAMES)
                            {
                                Die(false);
                            }
                            else
                            {
                                // Any remainder carried over from IDLE counts toward the 8-frame
                                // period, so a leftover above 8 makes beeps sound on consecutive
                                // updates until it falls below 8.
                                mBeepFrames += elapsedFrames;
                                if (mBeepFrames >= COUNTDOWN_BEEP_PERIOD)
                                {
                                    mBeepFrames -= COUNTDOWN_BEEP_PERIOD;
                                    mMineBeep.Play(mPosition);
                                }
                            }

                            break;
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }

    #endregion


    #region ROVING MINE

    [THFactory(typeof(THRovingMine))]
    class THRovingMine : THNPC
    {

        private enum THRovingMineState
        {
            PATROL,
            COUNTDOWN
        };

        /// <summary>
        /// Straight-line radius to the target's position that starts the countdown.
        /// </summary>
        private const float AGGRO_RANGE = 64f;
        private const float SPEED = 2f;
        /// <summary>
        /// Beep interval used only during the countdown; the patrol is silent.
        /// </summary>
        private const float BEEP_PERIOD = 8;
        private float mBeepFrames = 0f;

        /// <summary>
        /// A 30-frame fuse from trigger to explosion.
        /// </summary>
        private const float COUNTDOWN_FRAMES = 30f;
        private float mCountDownFrames = 0f;

        THWeapon mDeathWeapon;

        THRovingMineState mState;

        THSoundEffect mMineBeep;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THRovingMine", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
            Vector2 position, bool flipH, bool flipV)
        {
            return new THRovingMine(content, npcData, position);
        }

        public THRovingMine(ContentManager content, THNPCData npcData, Vector2 position) :
            base(content, npcData, position)
        {
            mSprite.PlayAnimation("Idle", true);
            mPosition = position;
            mSprite.SetPosition(position);

            // Next(0, 2) returns 0 or 1, choosing one of the two starting directions at 2 units
            // per frame.
            switch (mRandom.Next(0, 2))
            {
                case 0:
                    mVelocity = new Vector2(SPEED, 0f);
                    break;
                case 1:
                    mVelocity = new Vector2(-SPEED, 0f);
                    break;
            }

            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("RovingMineBomb");

            mMineBeep = DalviLin.mGame.mAudio.CreateSoundEffect("MineBeep");
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("RovingMineBomb");
        }

        internal override bool CanBeBackStabbedBy(THCharacter attacker)
        {
            // The mine can be backstabbed while patrolling, but not once its countdown has
            // started.
            return mState != THRovingMineState.COUNTDOWN;
        }

        public override void Die(bool enableItemDrop)
        {
            base.Die(enableItemDrop);
            THSpriteExplosion explosion = DalviLin.GetGameplay()
                .GetEffectsManager()
                .StartExplosion("RovingMineExplosion", mPosition, mDeathWeapon, this, THAllegiance.NONE);
            if (explosion != null)
            {
                explosion.SetCausesDamage(true);
            }
        }


        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mDamageStunFrames > 0f)
                {
                    UpdateWalkingKnockback(elapsedFrames);
                }

                else
                {
                    bool shouldTurnAround = false;

                    // The sprite is moved to the tentative position before the world collision
                    // border below is read.
                    Vector2 newPos = mPosition + mVelocity * elapsedFrames;
                    mSprite.SetPosition(newPos);

                    RectangleF border = GetWorldCollisionBounds().CreateBoundingRect();

                    // Zero horizontal velocity counts as moving right.
                    if (mVelocity.X >= 0f)
                    {
                        // Looks one further step ahead (border edge plus velocity). A blocked
                        // point just above mPosition.Y, or a passable point just below it,
                        // triggers a turn.
                        if (
                            !DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                .GetPointPassableOrPlatform(border.Right + mVelocity.X, mPosition.Y - 1f) ||
                              DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                  .GetPointPassableOrPlatform(border.Right + mVelocity.X, mPosition.Y + 1f))
                        {
                            shouldTurnAround = true;
                        }
                    }
                    else if (mVelocity.X < 0f)
                    {
                        if (
                            !DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                .GetPointPassableOrPlatform(border.Left + mVelocity.X, mPosition.Y - 1f) ||
                              DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                  .GetPointPassableOrPlatform(border.Left + mVelocity.X, mPosition.Y + 1f))
                        {
                            shouldTurnAround = true;
                        }
                    }


                    // On a turn the mine stays in place for this update and moves the other way on
                    // the next.
                    if (shouldTurnAround)
                    {
                        mVelocity.X = -mVelocity.X;
                    }
                    else
                    {
                        mPosition = newPos;
                    }
                    mSprite.SetPosition(mPosition);

                    // Patrol movement above runs in both states, so the mine keeps moving during
                    // its countdown.
                    THCharacter hero = GetTargetEnemy();

                    Vector2 dirToHero = new Vector2();
                    if (hero != null)
                    {
                        dirToHero = hero.GetPosition();
                    }

                    Vector2 rangeToHero = dirToHero - mPosition;

                    switch (mState)
                    {
                        case THRovingMineState.PATROL:

                            // Compares the vector's length. For example, a target 30 units to the
                            // side and 40 units up is 50 away, which is below 64 and triggers the
                            // countdown.
                            if (rangeToHero.Length() < AGGRO_RANGE)
                            {
                                mSprite.PlayAnimation("CountDown");
                                // The trigger beep plays without a position, while countdown beeps
                                // pass the mine's position.
                                mMineBeep.Play();
                                mState = THRovingMineState.COUNTDOWN;
                            }
                            
                            break;
                        case THRovingMineState.COUNTDOWN:

                            mCountDownFrames += elapsedFrames;
                            if (mCountDownFrames >= COUNTDOWN_FRAMES)
                            {
                                // Passing false disables item drops. The explosion comes from the
                                // Die override.
                                Die(false);
                            }
                            else
                            {
                                mBeepFrames += elapsedFrames;
                                if (mBeepFrames >= BEEP_PERIOD)
                                {
                                    mBeepFrames -= BEEP_PERIOD;
                                    mMineBeep.Play(mPosition);
                                }
                            }
                            break;
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
    #endregion
}
