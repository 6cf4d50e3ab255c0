/*
 * A sea mine that sits still until its target enemy comes within AGGRO_RANGE, then accelerates
 * toward it, turns its speed along walls it hits, and explodes when it overlaps the target's hurt
 * bounds. Two status hacks override this each frame: FOLLOW makes it trail the target at
 * TETHER_RADIUS at a fixed speed without detonating, and PLANT holds it in place. Death starts an
 * explosion that uses a weapon fetched from the weapon factory, both at construction and on room
 * entry. All movement and state changes happen in UpdateInternal before the base update runs.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace WelveRex
{
    [THFactory(typeof(THNavalMine))]
    class THNavalMine : THNPC
    {
        /// <summary>
        /// IDLE waits for proximity, ATTRACT moves, PLANT holds still; the shown code moves IDLE to
        /// ATTRACT and the hacks force ATTRACT or PLANT, but nothing here sets IDLE again after
        /// construction.
        /// </summary>
        private enum THNavalMineState
        {
            IDLE,
            ATTRACT,
            PLANT,
        }

        /// <summary>
        /// Normal speed cap; a velocity already faster than this keeps its own length as the cap
        /// while chasing.
        /// </summary>
        private const float MAX_SPEED = 1.75f;
        /// <summary>
        /// Added per elapsed frame, so from rest in a straight line the mine reaches MAX_SPEED
        /// after about 1.75 / 0.075 ≈ 23 frames.
        /// </summary>
        private const float ACCELERATION = 0.075f;
        /// <summary>
        /// Compared against the distance from the mine's position to the target's position, in the
        /// same units as mPosition.
        /// </summary>
        private const float AGGRO_RANGE = 80.0f;
        private const float BOUNCE_SPEED = 3.0f;
        /// <summary>
        /// Distance from the target that FOLLOW keeps the mine at.
        /// </summary>
        private const float TETHER_RADIUS = 64.0f;

        /// <summary>
        /// Passed to StartExplosion as the damage source when the mine dies.
        /// </summary>
        THWeapon mDeathWeapon;
        THNavalMineState mState = THNavalMineState.IDLE;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THNavalMine", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THNavalMine(content, npcData, position);
        }

        public THNavalMine(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            mSprite.PlayAnimation("Idle");
            mPosition = position;
            mSprite.SetPosition(position);
            mState = THNavalMineState.IDLE;
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("NavalMineBomb");
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Fetched again here so the explosion uses the weapon from the gameplay's weapon
            // factory as it is when the room is entered.
            mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("NavalMineBomb");
        }

        public override void Die(bool enableItemDrop)
        {
            base.Die(enableItemDrop);
            // base.Die runs first; the explosion is centred on the mine's last position with NONE
            // allegiance, and damage is switched on only when StartExplosion returns an object.
            var thing = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("NavalMineExplosion", mPosition, mDeathWeapon, this, THAllegiance.NONE);
            if (thing != null)
                thing.SetCausesDamage(true);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                var target = GetTargetEnemy();
                // With no target the method returns early, so base.UpdateInternal is skipped for
                // this frame as well.
                if (target == null)
                    return;

                var targetCenter = target.GetPosition();

                bool following = false;
                // FOLLOW aims at the point TETHER_RADIUS from the target on the side the mine is
                // on. Example: target (0,0), mine (100,0) gives direction (1,0) and aim point
                // (64,0), so displacement is (-36,0). If the mine sits exactly on the target,
                // UnitX is used so Normalize never sees a zero vector.
                if (HasStatusHack(THHackEffectType.FOLLOW))
                {
                    following = true;
                    mState = THNavalMineState.ATTRACT;
                    var vector = mPosition - targetCenter;
                    if (!THUtil.IsEqualVector2(vector, Vector2.Zero))
                        vector.Normalize();
                    else
                        vector = Vector2.UnitX;
                    targetCenter = targetCenter + vector * TETHER_RADIUS;
                }
                else if (HasStatusHack(THHackEffectType.PLANT))
                {
                    // Aiming at its own position makes displacement zero; the state also stays
                    // PLANT after the hack ends, since only FOLLOW or proximity changes it.
                    mState = THNavalMineState.PLANT;
                    targetCenter = mPosition;
                }
    
                Vector2 displacement = targetCenter - mPosition;

                // While stunned, only knockback moves the mine and no state logic or detonation
                // check runs.
                if (mDamageStunFrames > 0)
                {
                    UpdateFlyingKnockback(elapsedFrames);
                }
                else
                {
                    if (mState == THNavalMineState.IDLE)
                    {
                        //Chase the enemy if they approach!
                        if (displacement.Length() < AGGRO_RANGE)
                        {
                            // Switching to ATTRACT does not move the mine this frame; motion
                            // starts on the next update.
                            mState = THNavalMineState.ATTRACT;
                            PlayAdditionalSound("Trigger", mPosition);
                        }
                    }
                    else if (mState == THNavalMineState.PLANT)
                    {
                        // Velocity is zeroed but mPosition is not touched in this branch.
                        mVelocity = Vector2.Zero;
                    }
                    else if (mState == THNavalMineState.ATTRACT)
                    {
                        if (displacement != Vector2.Zero)
                        {
                            // In FOLLOW the mine stops inside 3.5 units of the aim point; at
                            // MAX_SPEED one frame moves 1.75, so it settles instead of stepping
                            // past the point back and forth.
                            const float EPSILON = 3.5f;
                            float distance = displacement.Length();
                            // Safe division because displacement is non-zero in this branch.
                            var direction = displacement / distance;
                            if (following)
                            {
                                if (distance <= EPSILON)
                                    mVelocity = Vector2.Zero;
                                else
                                    mVelocity = direction * MAX_SPEED;
                            }
                            else
                            {
                                float maxSpeed;
                                // Example: after knockback the velocity has length 3, so the cap
                                // is 3 and steering turns the mine without slowing it down to
                                // 1.75.
                                if (mVelocity != Vector2.Zero)
                                    maxSpeed = Math.Max(MAX_SPEED, mVelocity.Length());
                                else
                                    maxSpeed = MAX_SPEED;

                                var accel = direction * ACCELERATION * elapsedFrames;

                                mVelocity += accel;

                                //clamp it
                                float speed = Math.Min(maxSpeed, mVelocity.Length());
                                // Skips Normalize on a zero vector, which would give NaN
                                // components.
                                if (speed != 0)
                                {
                                    Vector2 norm = Vector2.Normalize(mVelocity);
                                    mVelocity = norm * speed;
                                }
                            }

                        }
                        else
                            mVelocity = Vector2.Zero;

                        THCollisionResults results;
                        // The result's mNewPosition is used below whether or not a collision was
                        // reported.
                        if (THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                            mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames,
                            false, true,
                            out results))
                        {
                            //bounce off walls
                            if ((results.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                            {
                                float sp = mVelocity.Length();
                                mVelocity.X = 0;
                                mVelocity.Y = Math.Sign(mVelocity.Y) * sp;
                            }
                            //rebound from ceilings/floors
                            else if ((results.mCollisionDirs & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
                            {
                                float sp = mVelocity.Length();
                                mVelocity.Y = 0;
                                mVelocity.X = Math.Sign(mVelocity.X) * sp;
                            }
                        }
                        else
                        {
                            // Detonation is tested only on frames without a wall collision and
                            // never while following; Die(false) drops no items and the return
                            // skips the position update and base.UpdateInternal.
                            if (!following && target != null)
                            {
                                if (target.GetWorldHurtBounds().Intersects(GetWorldCollisionBounds()))
                                {
                                    Die(false);
                                    return;
                                }
                            }
                        }

                        // Position comes from the collision solver, which has already applied
                        // velocity and elapsedFrames.
                        mPosition = results.mNewPosition;
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
