/*
 * Drives a blade enemy that waits buried in the floor until the hero comes close. It then breaks
 * the surrounding tiles, rises a fixed height and chases the hero, aiming at a point just above
 * them on a wave path. UpdateInternal steps the IDLE, RISE and ATTRACT states each frame unless
 * stunned, when flying knockback runs instead. BeginAttack moves the razor out of IDLE. The chase
 * accelerates toward its target point, caps its speed and lets tile collision settle the final
 * move. A woosh sound repeats at a fixed interval while the razor rises or chases.
 */
using System;

using WelveRex;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THFloorRazor))]
    class THFloorRazor : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// States only move forward: IDLE to RISE in BeginAttack, then RISE to ATTRACT at the top
        /// of the rise. Nothing here returns to IDLE.
        /// </summary>
        enum THFloorRazorState
        {
            IDLE,
            RISE,
            ATTRACT,
        };

        #endregion

        #region Private Members

        private THFloorRazorState mState;
        /// <summary>
        /// Wave clock. It advances on every unstunned frame in every state.
        /// </summary>
        private float mElapsedFrames;
        /// <summary>
        /// Frames gathered since the last woosh sound.
        /// </summary>
        private float mWooshFrames;

        // Motion
        const float WAVE_PER_BEAT_X = 0.5f;
        const float WAVE_PER_BEAT_Y = 0.5f;
        const float WAVE_AMPLITUDE_X = 20f;
        const float WAVE_AMPLITUDE_Y = 10f;
        /// <summary>
        /// Top speed while chasing, in units per frame.
        /// </summary>
        const float MAX_SPEED = 3f;
        const float ACCELERATION = 0.075f;
        /// <summary>
        /// An idle razor attacks when the hero's position is closer than this to its own.
        /// </summary>
        const float AGGRO_RANGE = 32;
        /// <summary>
        /// How far above the hero's position the chase aims.
        /// </summary>
        const float MIN_HEIGHT = 16;
        /// <summary>
        /// At 0.5 units per frame, a 32-unit rise takes about 64 frames.
        /// </summary>
        const float RISE_SPEED = 0.5f;
        const float RISE_HEIGHT = 32;
        const float WOOSH_FRAMES = 12;

        /// <summary>
        /// Spawn point after the 8-unit raise. The rise height is measured from here.
        /// </summary>
        Vector2 mStartingPosition;

        THWeapon mWeapon;

        #endregion

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THFloorRazor", Create);
        }

        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV)
        {
            return new THFloorRazor(content, npcData, position);
        }

        #region THNPC Implementation

        public THFloorRazor(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            // Init sprite
            mSprite.PlayAnimation("Idle", true);

            // Init position
            position.Y -= 8.0f;
            mPosition = position;
            mSprite.SetPosition(position);

            mStartingPosition = position;

            mState = THFloorRazorState.IDLE;

            // This weapon is used only to damage tiles in BeginAttack.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("FloorRazorTileDestroyer");
        }

        /// <summary>
        /// Plays Emerge with Spin queued after it, switches to RISE and damages the tiles
        /// overlapping the current world collision box. The rise itself does no tile collision.
        /// </summary>
        internal void BeginAttack()
        {
            mSprite.PlayAnimation("Emerge", true);
            mSprite.QueueAnimation("Spin", 0);
            mState = THFloorRazorState.RISE;

            // Destroy some tiles
            THCollidable localCollidable = GetWorldCollisionBounds();
            mWeapon.DamageTilesInBounds(localCollidable);
        }

        /// <summary>
        /// Once out of IDLE the razor refuses DISABLE hacks. Other hack types, and any hack while
        /// idle, fall through to the base rule.
        /// </summary>
        internal override bool CanApplyHack(THHackEffectType type)
        {
            if ((mState != THFloorRazorState.IDLE) && (type == THHackEffectType.DISABLE))
            {
                return false;
            }
            return base.CanApplyHack(type);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // While stunned, the state machine is replaced by flying knockback.
                if (mDamageStunFrames > 0)
                {
                    UpdateFlyingKnockback(elapsedFrames);
                }
                else
                {
                    mElapsedFrames += elapsedFrames;
                    // The chase always targets the hero directly, not the result of
                    // GetTargetEnemy.
                    Vector2 targetPos = DalviLin.GetGameplay().GetHero().GetPosition();
                    Vector2 targetDir = targetPos - mPosition;
                    Vector2 wavePos = ComputeWaveMotion(mElapsedFrames, 0, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);

                    switch (mState)
                    {
                        case THFloorRazorState.IDLE:
                            // An active DISABLE hack keeps the razor buried even when the hero is
                            // in range.
                            if ((mDamageStunFrames == 0)&&(targetDir.Length() < AGGRO_RANGE) && !HasStatusHack(THHackEffectType.DISABLE))
                            {
                                BeginAttack();
                            }
                            break;

                        case THFloorRazorState.RISE:
                            // Move upwards until you're past the floor
                            {
                                // Y decreases upward. Starting at Y 200, the razor rises until Y
                                // drops below 168, then snaps to 168 and starts chasing.
                                float desiredHeight = (mStartingPosition.Y - RISE_HEIGHT);

                                if (mPosition.Y < desiredHeight)
                                {
                                    mPosition.Y = desiredHeight;
                                    mState = THFloorRazorState.ATTRACT;
                                }
                                else
                                {
                                    mVelocity = new Vector2(0.0f, -RISE_SPEED);
                                    mPosition += mVelocity * elapsedFrames;
                                }
                            }
                            break;

                        case THFloorRazorState.ATTRACT:
                            {
                                Vector2 dir = -targetDir;
                                dir.Normalize();
                                dir = THUtil.GetVectorFromAngle(THUtil.DegreesToRadians(MathHelper.Clamp(THUtil.RadiansToDegrees(THUtil.GetAngleFromVector(dir)), 225, 315)));
                                dir *= MIN_HEIGHT;
                                // The goal is MIN_HEIGHT above the hero plus the wave offset. A
                                // hero at (100, 200) with wave (5, -3) gives (105, 181).
                                Vector2 target = targetPos;
                                target.Y -= MIN_HEIGHT;
                                target += wavePos;
                                Vector2 move = target - mPosition;

                                if (move != Vector2.Zero)
                                {
                                    Vector2 constrained = move;
                                    // Constrain diagonal movement to 45 degres
                                    if (Math.Abs(constrained.Y) > Math.Abs(constrained.X))
                                    {
                                        // If the vertical part is larger, it is cut to the
                                        // horizontal size, so the push is never steeper than 45
                                        // degrees: (3, -10) becomes (3, -3).
                                        constrained.Y = Math.Abs(constrained.X) * Math.Sign(constrained.Y);
                                    }

                                    constrained.Normalize();
                                    // Velocity gains 0.075 per frame along the constrained
                                    // direction, so turning around takes several frames.
                                    Vector2 acceleration = constrained * ACCELERATION * elapsedFrames;
                                    this.mVelocity += acceleration;

                                    // Caps speed at MAX_SPEED and keeps the direction. The zero
                                    // check avoids normalizing a zero vector.
                                    float speed = MathHelper.Min(MAX_SPEED, mVelocity.Length());
                                    if(speed != 0)
                                    {
                                        Vector2 normalized = Vector2.Normalize(mVelocity);
                                        mVelocity = normalized * speed;
                                    }
                                }
                                else
                                {
                                    // Arriving exactly on the goal stops the razor dead.
                                    mVelocity = Vector2.Zero;
                                }
                                
                                THCollisionResults localCollisionResults;
                                THRectanglePhysics.ComputeCollision(
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                    mPosition,
                                    GetLocalCollisionBounds().CreateBoundingRect(),
                                    mVelocity,
                                    elapsedFrames,
                                    false,
                                    true,
                                    out localCollisionResults);

                                this.mPosition = localCollisionResults.mNewPosition;
                                this.mVelocity = localCollisionResults.mNewVelocity;

                                // Facing follows the sign of the post-collision horizontal
                                // velocity. Zero counts as facing right.
                                if (mVelocity.X < 0)
                                {
                                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                                }
                                else
                                {
                                    mSprite.SetFlip(SpriteEffects.None);
                                }
                            }
                            break;

                    }
                }

                // Runs while rising or chasing, stunned or not. Subtracting the interval keeps the
                // leftover: 13 gathered frames play one sound and leave 1.
                if ((mState == THFloorRazorState.RISE) || (mState == THFloorRazorState.ATTRACT))
                {
                    mWooshFrames += elapsedFrames;
                    if (mWooshFrames >= WOOSH_FRAMES)
                    {
                        mWooshFrames -= WOOSH_FRAMES;
                        this.PlayAdditionalSound("Woosh", mPosition, 1.2f);
                    }
                }
            }
            // The base update runs in every case, including when dead or paused.
            base.UpdateInternal(elapsedFrames);
        }

        #endregion
    };
}
