/*
 * Drives a swimming enemy that bobs around its spawn point. Gravity pulls it down, upward strokes
 * push it back up with a random sideways drift, and it is kept inside a box around its starting
 * position. While swimming it counts down a fire timer. When the hero is above it and close
 * enough, it starts an attack animation, and the key frame at index FIRE_FRAME releases a spread
 * of three shots. UpdateInternal is the per-frame driver; Stroke and Fire are called from it and
 * reset the shared velocity, state and timers. The weapon is looked up by name in OnRoomEnter, so
 * Fire depends on that call having run first.
 */
#region USINGS
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion

namespace WelveRex
{
    [THFactory(typeof(THFungine))]
    class THFungine : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// SWIMMING runs the movement and firing checks. FIRE waits for the attack animation to
        /// reach FIRE_FRAME.
        /// </summary>
        enum THFungineState
        {
            SWIMMING,
            FIRE,
        }

        /// <summary>
        /// Stroke casts a random value from 0 to 2 to this enum, so the order of these three
        /// members decides which drift each value picks.
        /// </summary>
        enum THFungineMovinDir
        {
            STRAIGHT,
            RIGHT,
            LEFT,
        }

        #endregion

        #region FACTORY
        public static void AddToFactory()
        {
            // Registers Create under the class name so the NPC factory can build this enemy.
            THNPCFactory.AddDelegate("THFungine", Create);
        }

        /// <summary>
        /// The flipH and flipV flags are ignored; the constructor always sets the facing to right.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THFungine(content, npcData, position, mapObject);
        }
        #endregion

        #region CONST
        /// <summary>
        /// Speeds are in world units per frame and times are in frames; smaller Y is higher. A
        /// stroke sets the Y velocity to MIN_Y_VEL, and GRAVITY brings it back to zero in 0.4 /
        /// 0.0075 ≈ 53 frames. The clamp keeps sinking speed at MAX_Y_VEL or less.
        /// </summary>
        private const float STROKE_SPEED            =  0.4f;
        private const float MAX_Y_VEL               =  0.4f;
        private const float MIN_Y_VEL               = -0.4f;
        private const float HORIZONTAL_SPEED        =  0.125f;
        private const float GRAVITY                 =  0.0075f;
        private const float FIRING_RANGE            = 128;
        private const int   FIRE_FRAME              = 4;
        private const float FIRING_RATE             = 60;
        private const int   STROKE_FRAME            = 0;
        /// <summary>
        /// These are the half-sizes of the box around mStartingPosition. More than 48 below the
        /// start forces a stroke, more than 48 above blocks random strokes, and beyond 32 to either
        /// side the enemy is steered back toward the start.
        /// </summary>
        private const float BOUNDS_EXTENTS_Y        = 48;
        private const float BOUNDS_EXTENTS_X        = 32;
        private const float STROKE_CHANCE           = 0.5f;
        private const float DIRECTION_CHANGE_INTERVAL = 45f;
        #endregion

        #region INIT
        public THFungine(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("Idle", true);
            // Only the weapon name is read here; the weapon object itself is fetched in
            // OnRoomEnter.
            mWeaponName = mapObject.GetProperty("WeaponName");
            mPosition = position;

            // This is the anchor for the box; it is not changed after construction.
            mStartingPosition = position;
            mSprite.SetPosition(position);
            mVelocity = Vector2.Zero;

            mMovingDir = THFungineMovinDir.STRAIGHT;

            mFacing = THFacingDirs.Right;
        }

        override public void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Fire uses mWeapon, which stays unset until the enemy has entered a room.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponName);
        }
        #endregion

        #region ACTIONS
        override public void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);
            // An ADDRESS glitch cancels a pending attack. While that glitch lasts, UpdateInternal
            // keeps running the swim logic but skips the fire timer.
            if (glitchType == THGlitchType.ADDRESS)
            {
                mState = THFungineState.SWIMMING;
            }
        }

        /// <summary>
        /// Kicks the enemy upward at full swim speed, returns it to SWIMMING and picks a new
        /// horizontal drift at random. The callers reset mDirChangeFrames themselves.
        /// </summary>
        internal void Stroke()
        {
            mSprite.PlayAnimation("Idle", true);
            mSprite.RestartAnimation();
            mVelocity.Y = MIN_Y_VEL;
            mState = THFungineState.SWIMMING;

            // The upper bound of Random.Next is exclusive, so this gives 0, 1 or 2: STRAIGHT,
            // RIGHT or LEFT with equal odds.
            mMovingDir = (THFungineMovinDir)mRandom.Next(0, 3);
            switch (mMovingDir)
            {
                case THFungineMovinDir.LEFT:
                    mVelocity.X = -HORIZONTAL_SPEED;
                    break;
                case THFungineMovinDir.RIGHT:
                    mVelocity.X = HORIZONTAL_SPEED;
                    break;
                case THFungineMovinDir.STRAIGHT:
                    mVelocity.X = 0;
                    break;
            }
        }

        /// <summary>
        /// Fires three shots from one muzzle at 225, 270 and 315 degrees, 45 degrees apart, and
        /// applies the same upward kick as a stroke. It then restores both timers, so the next shot
        /// check waits more than 60 frames.
        /// </summary>
        internal void Fire()
        {
            mVelocity.Y = MIN_Y_VEL;
            mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(225));
            mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(270));
            mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(315));

            // The attack animation is not cut short; Idle is queued to play after it.
            mSprite.QueueAnimation("Idle", 2);
            mState = THFungineState.SWIMMING;
            mROFCounter = FIRING_RATE;
            mDirChangeFrames = DIRECTION_CHANGE_INTERVAL;
        }
        #endregion

        #region FRAME
        override protected void UpdateInternal(float elapsedFrames)
        {
            // Dead or paused enemies skip all AI and physics, but the base update at the end still
            // runs.
            if (mIsAlive && !mPaused)
            {
                if (mKnockback)
                {
                    // While knocked back, this physics replaces gravity, steering and firing.
                    UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    mVelocity.Y += GRAVITY * elapsedFrames;
                    mVelocity.Y = MathHelper.Clamp(mVelocity.Y, MIN_Y_VEL, MAX_Y_VEL);

                    // This branch runs only while no damage stun is active.
                    if ((mState == THFungineState.SWIMMING || IsGlitched(THGlitchType.ADDRESS)) && mDamageStunFrames == .0f)
                    {
                        // change direction if it's time
                        mDirChangeFrames -= elapsedFrames;
                        // mDirChangeFrames starts at 0, so this check fires on the first swimming
                        // frame. It passes the 50% roll, and the enemy is no more than 48 units
                        // above its start, it strokes. Either way the timer restarts at 45 frames.
                        if (mDirChangeFrames <= 0)
                        {
                            if (mRandom.NextDouble() < STROKE_CHANCE && mPosition.Y > mStartingPosition.Y - BOUNDS_EXTENTS_Y)
                            {
                                Stroke();
                            }
                            mDirChangeFrames = DIRECTION_CHANGE_INTERVAL;
                        }
                        if (!IsGlitched(THGlitchType.ADDRESS))
                        {
                            mROFCounter -= elapsedFrames;
                            // The counter is pinned at zero instead of being reset, so the hero
                            // check below repeats every frame until it succeeds. Only Fire sets it
                            // back to FIRING_RATE.
                            if (mROFCounter < .0f)
                            {
                                mROFCounter = .0f;
                                Vector2 toHero = DalviLin.GetGameplay().GetHero().GetPosition();
                                // The hero must be higher on screen, meaning a smaller Y.
                                if (toHero.Y < mPosition.Y)
                                {
                                    toHero = Vector2.Normalize(toHero - mPosition);
                                    Vector2 up = new Vector2(0, -1);
                                    // A dot product of at least 0.5 with straight up means the
                                    // hero is within 60 degrees of vertical. The distance is
                                    // compared squared against 128² = 16384, which avoids a square
                                    // root.
                                    if (Vector2.Dot(toHero, up) >= 0.5f && (DalviLin.GetGameplay().GetHero().GetPosition() - mPosition).LengthSquared() <= FIRING_RANGE * FIRING_RANGE)
                                    {
                                        // This only starts the attack animation and stops the
                                        // sideways drift; the shots come later, when the animation
                                        // reaches FIRE_FRAME.
                                        mSprite.PlayAnimation("Attack", true);
                                        mState = THFungineState.FIRE;
                                        mMovingDir = THFungineMovinDir.STRAIGHT;
                                        mVelocity.X = .0f;
                                    }
                                }
                            }
                        }
                    }
                    else if (mState == THFungineState.FIRE && mSprite.GetKeyFrameIndex() == FIRE_FRAME && mSprite.GetPreviousFrameIndex() != FIRE_FRAME)
                    {
                        // Checking both the current and the previous key frame makes Fire run
                        // once, on the frame the animation enters FIRE_FRAME, and not on every
                        // frame it stays there.
                        Fire();
                    }

                    // perform movement
                    THCollidable localBounds = GetLocalCollisionBounds();
                    // Heroes riding on the enemy are folded into its collision box. Each hero's
                    // world bounds are moved into local space by subtracting mPosition and then
                    // unioned in, so the room collision below treats the enemy and its riders as
                    // one box.
                    if (mMountedHeroes != null && mMountedHeroes.Count >= 1)
                    {
                        RectangleF boundingRect = mMountedHeroes[0].GetWorldCollisionBounds().CreateBoundingRect();
                        boundingRect.Location -= mPosition;
                        RectangleF bounds = localBounds.CreateBoundingRect();
                        bounds = RectangleF.Union(boundingRect, bounds);

                        // The loop starts at 1 because the first hero already seeded the union
                        // above.
                        for (int i = 1; i < mMountedHeroes.Count; i++)
                        {
                            boundingRect = mMountedHeroes[i].GetWorldCollisionBounds().CreateBoundingRect();
                            boundingRect.Location -= mPosition;
                            bounds = RectangleF.Union(boundingRect, bounds);
                        }
                        localBounds.InitFromRectangle(bounds);
                    }

                    THCollisionResults results;
                    bool ignoreFallThroughPlatform = false;
                    bool updatedVelocity = THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, 
                                                                                                DalviLin.GetGameplay().GetCurrentRoom(), 
                                                                                                mPosition,
                                                                                                localBounds, 
                                                                                                mVelocity, 
                                                                                                elapsedFrames, 
                                                                                                ignoreFallThroughPlatform, 
                                                                                                out results);
                    // The physics routine returns the resolved position and velocity. Both replace
                    // the current values before the contact reactions below adjust the velocity
                    // again.
                    mPosition = results.mNewPosition;
                    mVelocity = results.mNewVelocity;

                    
                    if (updatedVelocity)
                    {
                        // Side, top and bottom contacts form an else-if chain, so a side hit in
                        // the same frame hides a floor or ceiling hit. A side hit turns a straight
                        // mover to the right and a right mover to the left.
                        if (((results.mCollisionDirs & THCollisionDirs.Left) | (results.mCollisionDirs & THCollisionDirs.Right)) != 0)
                        {
                            if (mMovingDir == THFungineMovinDir.STRAIGHT)
                            {
                                mMovingDir = THFungineMovinDir.RIGHT;
                                mVelocity.X = HORIZONTAL_SPEED;
                            }
                            else if (mMovingDir == THFungineMovinDir.RIGHT)
                            {
                                mMovingDir = THFungineMovinDir.LEFT;
                                mVelocity.X = -HORIZONTAL_SPEED;
                            }
                        }
                        else if ((results.mCollisionDirs & THCollisionDirs.Top) != 0)
                        {
                            // Hitting the ceiling removes any upward speed.
                            mVelocity.Y = 0;
                        }
                        else if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                        {
                            // Touching the floor forces a stroke, or fires at once if an attack
                            // was pending.
                            if (mState == THFungineState.SWIMMING)
                            {
                                Stroke();
                                mDirChangeFrames = DIRECTION_CHANGE_INTERVAL;
                            }
                            else if (mState == THFungineState.FIRE)
                            {
                                Fire();
                            }
                        }
                    }
                    else
                    {
                        // if too far below action pos, stroke
                        if (mPosition.Y > mStartingPosition.Y + BOUNDS_EXTENTS_Y)
                        {
                            // This matches the floor response: once the enemy sinks more than 48
                            // units below its start, it pushes back up or releases a pending
                            // attack.
                            if (mState == THFungineState.SWIMMING)
                            {
                                Stroke();
                                mDirChangeFrames = DIRECTION_CHANGE_INTERVAL;
                            }
                            else if (mState == THFungineState.FIRE)
                            {
                                Fire();
                            }
                        }

                        // if too far off to the right, go left, etc.
                        if (mPosition.X < mStartingPosition.X - BOUNDS_EXTENTS_X)
                        {
                            // Past 32 units on either side of the start, the drift is forced back
                            // toward it. This overrides the direction Stroke picked at random.
                            mMovingDir = THFungineMovinDir.RIGHT;
                            mVelocity.X = HORIZONTAL_SPEED;
                        }
                        else if (mPosition.X > mStartingPosition.X + BOUNDS_EXTENTS_X)
                        {
                            mMovingDir = THFungineMovinDir.LEFT;
                            mVelocity.X = -HORIZONTAL_SPEED;
                        }
                    }
                }
            }

            // This runs every frame, including while the enemy is dead or paused.
            base.UpdateInternal(elapsedFrames);
        }
        #endregion

        #region MEMBERS
        THFungineState mState = THFungineState.SWIMMING;
        THFungineMovinDir mMovingDir = THFungineMovinDir.STRAIGHT;
        /// <summary>
        /// Counts the frames until the next stroke roll. It starts at 0, so the first roll happens
        /// on the first swimming frame.
        /// </summary>
        float mDirChangeFrames = 0;
        string mWeaponName;
        THWeapon mWeapon;
        /// <summary>
        /// Starting at FIRING_RATE means the enemy cannot shoot during its first 60 unstunned
        /// frames.
        /// </summary>
        float mROFCounter = FIRING_RATE;
        Vector2 mStartingPosition;
        #endregion
    }
}
