/*
 * Drives a flying NPC that, once a target is within aggro range, hovers above it with a
 * side-to-side sway and fires its laser in timed bursts. Each frame UpdateInternal picks one
 * movement mode: steered by player input while the SYNCHRONIZE hack is active, knockback flight,
 * or the IDLE/ATTRACT state machine. BeginFire and EndFire share mFireTicks and mCooldownTicks. A
 * burst lasts FIRE_TICKS, its end starts a COOLDOWN_TICKS wait, and in ATTRACT the end of that
 * wait starts the next burst. The weapon is created in the constructor, then updated, drawn and
 * shut down together with the NPC.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
    // THTieFlighter //////////////////////////////////////////////////
    [THFactory(typeof(THTieFlighter))]
    class THTieFlighter : THNPC
    {
        /// <summary>
        /// IDLE waits for a target inside AGGRO_RANGE, and ATTRACT chases and fires; no code path
        /// sets the state back to IDLE.
        /// </summary>
        private enum THTieFlighterState
        {
            IDLE,
            ATTRACT
        };

        const float WAVE_PER_BEAT = 0.25f;
        /// <summary>
        /// Used as both wave amplitudes, but only the X part of the wave is read, so the hover goal
        /// sways horizontally by up to this much.
        /// </summary>
        const float RADIUS = 32;
        const float HEIGHT = 96;
        const float MAX_SPEED = 2;
        const float ACCELERATION = 0.075f;
        const float AGGRO_RANGE = 192;
        /// <summary>
        /// In ATTRACT the goal is a point ATTRACT_DISTANCE above the target. The NPC accelerates
        /// toward it when at least ATTRACT_DISTANCE away, backs off when within REPEL_DISTANCE, and
        /// coasts in between.
        /// </summary>
        const float ATTRACT_DISTANCE = 96;
        const float REPEL_DISTANCE = 64;
        /// <summary>
        /// Scales elapsedFrames for all movement and timers of this NPC, so it runs 1.25 times as
        /// fast; the base update still gets the raw step.
        /// </summary>
        const float MOVEMENT_SPEED_BOOST = 1.25f;

        /// <summary>
        /// Counted in boosted frames, so a 90-tick burst ends after 72 raw frames and a 60-tick
        /// cooldown after 48.
        /// </summary>
        const float FIRE_TICKS = 90;
        const float COOLDOWN_TICKS = 60;

        THNPCLaser mWeapon;
        THTieFlighterState mState;
        float mCooldownTicks;
        float mFireTicks;
        /// <summary>
        /// Boosted frames accumulated while alive and unpaused; this is the phase of the sway.
        /// </summary>
        float mTotalElapsedFrames;

        //'********
        //'Factory
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THTieFlighter", Create);
        }
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THTieFlighter(content, npcData, position, mapObject);
        }

        //'********
        //'Constructor
        public THTieFlighter(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {
            mSprite.PlayAnimation("Idle", true);
            mPosition = position;
            mSprite.SetPosition(position);
            mState = THTieFlighterState.IDLE;
            // The weapon is chosen by the map object's Weapon property. The lines below
            // dereference the result, so that property must name a weapon the factory builds as a
            // THNPCLaser.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().CreateWeapon(content,
                mapObject.GetProperty("Weapon")) as THNPCLaser;
            mWeapon.mLaser.SetColor(Color.Magenta);
            mWeapon.mLaser.SetImpactColor(Color.Magenta);
        }

        //'********
        public override void Shutdown()
        {
            // The NPC owns its weapon, so it releases the weapon before the base shutdown.
            mWeapon.Shutdown();
            base.Shutdown();
        }

        //'********

        void BeginFire()
        {
            // Clearing the cooldown stops the ATTRACT countdown from starting a second burst
            // during this one; the fire sound plays once per burst start.
            mCooldownTicks = 0.0f;
            mFireTicks = FIRE_TICKS;
            mWeapon.GetFireSoundEffect().Play();
        }

        void EndFire()
        {
            // Only ATTRACT counts this down, so while synchronized or knocked back the wait stays
            // frozen until the NPC is back in ATTRACT.
            mCooldownTicks = COOLDOWN_TICKS;
        }

        public override THAllegiance GetAllegiance()
        {
            // While the SYNCHRONIZE hack is active the NPC reports FRIEND, whatever its base
            // allegiance.
            if (HasStatusHack(THHackEffectType.SYNCHRONIZE))
            {
                return THAllegiance.FRIEND;
            }
            else
            {
                return base.GetAllegiance();
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Kept so that base.UpdateInternal gets the unboosted step.
            float rawElapsedFrames = elapsedFrames;
            if (mIsAlive && !mPaused)
            {
                // boost.
                elapsedFrames *= MOVEMENT_SPEED_BOOST;
                mTotalElapsedFrames += elapsedFrames;

                THCharacter targetChar = GetTargetEnemy();
                // Offset from this NPC to the target, or zero when there is no target.
                Vector2 dirVec = Vector2.Zero;
                if (targetChar != null)
                {
                    dirVec = targetChar.GetPosition() - mPosition;
                }

                // In synchronized mode velocity is rebuilt from the held directions each frame,
                // with each axis -1, 0 or 1. Up lowers Y, so Up+Right gives (1,-1).
                if (HasStatusHack(THHackEffectType.SYNCHRONIZE))
                {
                    THInput input = DalviLin.mGame.mInput;
                    mVelocity = Vector2.Zero;
                    if (input.ActionDown(THInputActions.Up))
                    {
                        mVelocity.Y--;
                    }
                    if (input.ActionDown(THInputActions.Down))
                    {
                        mVelocity.Y++;
                    }
                    if (input.ActionDown(THInputActions.Left))
                    {
                        mVelocity.X--;
                    }
                    if (input.ActionDown(THInputActions.Right))
                    {
                        mVelocity.X++;
                    }

                    THCollisionResults results;
                    THCollidable worldBounds = GetLocalCollisionBounds();
                    RectangleF boundingRect = worldBounds.CreateBoundingRect();
                    THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, boundingRect, mVelocity, elapsedFrames, false, out results);
                    // Only the resolved position is kept; velocity is rebuilt next frame anyway.
                    mPosition = results.mNewPosition;

                    // Item1 starts a burst only while no burst is running, and each press then
                    // gives a full FIRE_TICKS burst.
                    if (mFireTicks <= 0.0f && input.ActionDepressed(THInputActions.Item1))
                    {
                        BeginFire();
                    }
                }
                else if (mKnockback)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    // Aggro needs the IDLE state, no damage stun and the target within
                    // AGGRO_RANGE; the first burst starts the moment it aggroes.
                    if (mState == THTieFlighterState.IDLE && mDamageStunFrames == 0 && dirVec.Length() < AGGRO_RANGE)
                    {
                        mState = THTieFlighterState.ATTRACT;
                        BeginFire();
                    }

                    if (mState == THTieFlighterState.ATTRACT)
                    {
                        //Moving
                        if (dirVec != Vector2.Zero)
                        {
                            // Y lowered by ATTRACT_DISTANCE aims at a point above the target,
                            // since Up is negative Y in the input mapping above.
                            dirVec.Y -= ATTRACT_DISTANCE;
                            {
                                dirVec.X += ComputeWaveMotion(mTotalElapsedFrames, 0.0f, WAVE_PER_BEAT, WAVE_PER_BEAT, RADIUS, RADIUS).X;
                            }

                            Vector2 dirNormal = dirVec;
                            dirNormal.Normalize();
                            float maxSpeed;
                            // The cap is MAX_SPEED, but a higher current speed, for example after
                            // knockback, is kept as the cap rather than clipped: at speed 3 the
                            // limit is 3, not 2.
                            if (mVelocity != Vector2.Zero)
                            {
                                maxSpeed = Math.Max(MAX_SPEED, mVelocity.Length());
                            }
                            else
                            {
                                maxSpeed = MAX_SPEED;
                            }
                            Vector2 accel = dirNormal * ACCELERATION * elapsedFrames;
                            // Between REPEL_DISTANCE and ATTRACT_DISTANCE (64 to 96 from the goal)
                            // no acceleration is applied; at 80 the NPC keeps its velocity.
                            if (dirVec.Length() >= ATTRACT_DISTANCE)
                            {
                                mVelocity += accel;
                            }
                            else if (dirVec.Length() <= REPEL_DISTANCE)
                            {
                                mVelocity -= accel;
                            }
                            // Rescales velocity to at most maxSpeed; a zero velocity has no
                            // direction to keep, so it is skipped.
                            float newSpeed = Math.Min(maxSpeed, mVelocity.Length());
                            if (newSpeed != 0)
                            {
                                Vector2 vecNormal = Vector2.Normalize(mVelocity);
                                mVelocity = vecNormal * newSpeed;
                            }
                        }
                        else
                        {
                            mVelocity = Vector2.Zero;
                        }

                        THCollisionResults results;
                        THCollidable worldBounds = GetLocalCollisionBounds();
                        RectangleF boundingRect = worldBounds.CreateBoundingRect();

                        // On a wall hit the whole speed is redirected along the wall: a side hit
                        // makes it vertical with Y's sign, and a floor or ceiling hit makes it
                        // horizontal. If that component was zero, Math.Sign gives 0 and the NPC
                        // stops; for example (2,0) into a side wall becomes (0,0).
                        if (THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, boundingRect, mVelocity, elapsedFrames, false, out results))
                        {
                            if ((results.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                            {
                                float velLength = mVelocity.Length();
                                mVelocity.X = 0;
                                mVelocity.Y = Math.Sign(mVelocity.Y) * velLength;
                            }
                            else if ((results.mCollisionDirs & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
                            {
                                float velLength = mVelocity.Length();
                                mVelocity.Y = 0;
                                mVelocity.X = Math.Sign(mVelocity.X) * velLength;
                            }
                        }

                        mPosition = results.mNewPosition;
                        // Reaching zero on the cooldown starts the next burst, which loops fire
                        // and pause while in ATTRACT.
                        if (mCooldownTicks > 0.0f)
                        {
                            mCooldownTicks -= elapsedFrames;
                            if (mCooldownTicks <= 0.0f)
                            {
                                BeginFire();
                            }
                        }
                    }
                }

                // The burst timer runs in every mode, so a burst still ends and starts its
                // cooldown while synchronized or knocked back.
                if (mFireTicks > 0.0f)
                {
                    mFireTicks -= elapsedFrames;
                    if (mFireTicks <= 0.0f)
                    {
                        mFireTicks = 0.0f;
                        EndFire();
                    }
                }

                bool fire = mFireTicks > 0.0f;
                // The muzzle is sprite attachment 0 offset from the NPC position, and the same
                // point is passed as both fire origins.
                Vector2 fireDir = mSprite.GetAttachmentOffset(0);
                // The aim is fixed at the (0,1) direction, which the input mapping above makes
                // downward.
                float angle = THUtil.GetAngleFromVector(new Vector2(0, 1)); //magic
                fireDir = fireDir + mPosition;
                mWeapon.Update(elapsedFrames, fire, this, fireDir, fireDir, Vector2.Zero, angle, angle, SpriteEffects.None);

                // The animation follows horizontal velocity, with a dead zone of 0.5 so slow drift
                // shows Idle.
                if (mVelocity.X < -0.5f)
                {
                    mSprite.PlayAnimation("MoveLeft", false);
                }
                else if (mVelocity.X > 0.5f)
                {
                    mSprite.PlayAnimation("MoveRight", false);
                }
                else
                {
                    mSprite.PlayAnimation("Idle", false);
                }
            }

            base.UpdateInternal(rawElapsedFrames);
        }
        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            // Only the weapon's foreground layer is drawn here.
            mWeapon.DrawFG(spriteBatch, camera);
        }
    }
}
