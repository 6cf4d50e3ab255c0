/*
 * Runs a flying spotter that sweeps a lens and, on seeing a living enemy in range and field of
 * view, hands that enemy to every THArtilleryDrone in the room through SpotEnemy. UpdateInternal
 * sights first, then runs two states: IDLE steps the eye through 0, FOV and 180 degrees, and
 * ATTRACT flies toward a point above the enemy through tile collision while the eye tracks it.
 * AimEyeAtTarget turns mEyeAngle by a capped amount and reports arrival. Update and Draw both
 * place the lens at an offset along the eye direction. A blind hack stops all sighting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THArtillerySpotter))]
    class THArtillerySpotter : THNPC
    {
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THArtillerySpotter", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THArtillerySpotter(content, npcData, position);
        }

        private enum THArtillerySpotterState
        {
            IDLE,
            ATTRACT
        }

        /// <summary>
        /// In ATTRACT, speed grows by ACCELERATION per frame toward the goal and is capped at
        /// MAX_SPEED; from rest, reaching 1.5 takes 30 frames.
        /// </summary>
        private const float MAX_SPEED = 1.5f;
        private const float ACCELERATION = 0.05f;
        /// <summary>
        /// Distance from the body point to the lens along the eye direction.
        /// </summary>
        private const float LENS_OFFSET = 3;
        /// <summary>
        /// A gap larger than this between eye and target angle makes AimEyeAtTarget add 360 degrees
        /// to unwrap.
        /// </summary>
        private const float LENS_ARC = 180.0f;
        private const float LENS_PERIOD = 180.0f;
        private const float LENS_DEGREES_PER_FRAME = 1.0f;
        /// <summary>
        /// The flight goal sits this far above (lower Y than) the enemy's hurt-bounds centre.
        /// </summary>
        private const float MIN_HEIGHT = 80.0f;
        private const float MIN_DISTANCE = 16.0f;
        private const float LENS_SPEED = 1.0f;
        /// <summary>
        /// Sight distance and cone (degrees), checked from the body point around the current eye
        /// angle.
        /// </summary>
        private const float VISION_RANGE = 256.0f;
        private const float FOV = 90.0f;

        private THArtillerySpotterState mState;
        private THSprite mLensSprite;
        /// <summary>
        /// Eye angle in degrees; mEyeDir is the matching vector that AimEyeAtTarget rebuilds.
        /// </summary>
        private float mEyeAngle;
        private Vector2 mEyeDir;
        private Vector2 mEyePos;
        private float mTargetAngle;
        /// <summary>
        /// Only ever set to true, in ApplyStatusHack, so once blinded the spotter never sights
        /// again.
        /// </summary>
        private bool mBlind;

        public THArtillerySpotter(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("Idle", true);
            mPosition = position;
            mSprite.SetPosition(position);
            mState = THArtillerySpotterState.IDLE;
            mLensSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mLensSprite.PlayAnimation("Lens", true);
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // Damage switches to ATTRACT, but unless the enemy is in view on the next update,
            // ATTRACT drops straight back to IDLE.
            mState = THArtillerySpotterState.ATTRACT;
            return base.TakeDamage(weapon, attacker, ref collisionResults);
        }

        private void EnterIdle()
        {
            mState = THArtillerySpotterState.IDLE;
        }

        protected override void ApplyStatusHack(THHackEffect hack)
        {
            // A BLIND hack also tints the lens; other hack types get only the base handling.
            base.ApplyStatusHack(hack);
            if (hack.mData.mType == THHackEffectType.BLIND)
            {
                mBlind = true;
                mLensSprite.SetTint(new Color(127, 64, 64));
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Sighting uses mPosition as it was before this update's move.
            Vector2 aggroPoint = mPosition;

            if (mIsAlive && !mPaused)
            {
                THCharacter enemy = GetTargetEnemy();

                if (mKnockback)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    Vector2 enemyTarget = Vector2.Zero;
                    Vector2 targetDir = Vector2.UnitY;

                    bool aimAtEnemy = false;

                    float myAngle = MathHelper.ToRadians(mEyeAngle);

                    if (mBlind == false && enemy != null && enemy.IsAlive() == true)
                    {
                        THCollidable enemyHurtBounds = enemy.GetWorldHurtBounds();
                        enemyTarget = enemyHurtBounds.mCenter;

                        // targetDir is only normalized when the distance is non-zero, so an enemy
                        // centred exactly on the body leaves a zero vector.
                        targetDir = enemyHurtBounds.mCenter - aggroPoint;
                        float targetDist = targetDir.Length();
                        if (targetDist > 0)
                        {
                            targetDir /= targetDist;
                        }

                        float degreesFromTarget;
                        // A sighting needs the enemy within VISION_RANGE and inside the cone
                        // around the current eye angle, so the IDLE sweep decides when the spotter
                        // notices.
                        if (THAIComponent.IsEnemyInRangeAndFOV(enemyHurtBounds, aggroPoint, myAngle, VISION_RANGE, MathHelper.ToRadians(FOV), out degreesFromTarget))
                        {
                            aimAtEnemy = true;

                            // Every artillery drone in the current room gets the enemy, whatever
                            // its distance. The drones clear it after each update, so this repeats
                            // every frame the sighting lasts.
                            List<DalviLinObject> npcs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();

                            foreach (DalviLinObject npc in npcs)
                            {
                                THArtilleryDrone drone = npc as THArtilleryDrone;
                                if (drone != null)
                                {
                                    drone.SpotEnemy(enemy);
                                }
                            }
                        }
                    }

                    switch (mState)
                    {
                        case THArtillerySpotterState.IDLE:
                            {
                                // On arriving at 0 the target becomes FOV, at FOV it becomes 180,
                                // and at any other angle (such as one left from ATTRACT) it
                                // becomes 0. From 180 the eye turns straight back to 0. The exact
                                // float compares work because these targets are assigned as
                                // literals.
                                if (AimEyeAtTarget(mTargetAngle, elapsedFrames))
                                {
                                    if (mTargetAngle == 0.0f)
                                    {
                                        mTargetAngle = FOV;
                                    }
                                    else if (mTargetAngle == FOV)
                                    {
                                        mTargetAngle = 180.0f;
                                    }
                                    else
                                    {
                                        mTargetAngle = 0.0f;
                                    }
                                }

                                if (aimAtEnemy)
                                {
                                    mState = THArtillerySpotterState.ATTRACT;
                                }
                            }
                            break;

                        case THArtillerySpotterState.ATTRACT:
                            {
                                // Losing sight for a single update ends ATTRACT.
                                if (enemy == null || aimAtEnemy == false)
                                {
                                    EnterIdle();
                                }
                                else
                                {
                                    Vector2 target = enemyTarget;
                                    target.Y -= MIN_HEIGHT;
                                    Vector2 desiredDir = target - mPosition;

                                    // Adds ACCELERATION per frame along the goal direction, then
                                    // rescales the sum to at most MAX_SPEED while keeping its
                                    // direction.
                                    if (desiredDir != Vector2.Zero)
                                    {
                                        float dist = desiredDir.Length();
                                        Vector2 accelDir = (desiredDir / dist) * ACCELERATION * elapsedFrames;

                                        mVelocity += accelDir;

                                        float speed = MathHelper.Min(MAX_SPEED, mVelocity.Length());
                                        if (speed != 0.0f)
                                        {
                                            Vector2 normalized = Vector2.Normalize(mVelocity);
                                            mVelocity = normalized * speed;
                                        }
                                    }
                                    else
                                    {
                                        mVelocity = Vector2.Zero;
                                    }

                                    THCollisionResults results;
                                    // Tile collision gives the final position and velocity, and
                                    // the velocity carries into the next update.
                                    THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, true, out results);
                                    mPosition = results.mNewPosition;
                                    mVelocity = results.mNewVelocity;

                                    mSprite.SetPosition(mPosition);

                                    // The eye tracks the direction to the enemy itself, not to the
                                    // flight goal.
                                    mTargetAngle = THUtil.RadiansToDegrees(THUtil.GetAngleFromVector(targetDir));

                                    AimEyeAtTarget(mTargetAngle, elapsedFrames);
                                }
                            }
                            break;
                    }
                }
            }
            // The eye and lens use the post-move position plus half a unit; Draw recomputes them
            // the same way.
            aggroPoint = mPosition;
            aggroPoint.X += 0.5f;
            aggroPoint.Y += 0.5f;
            mEyePos = aggroPoint + mEyeDir * LENS_OFFSET;

            mLensSprite.SetPosition(mEyePos);
            mLensSprite.Update(elapsedFrames);
            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Turns mEyeAngle toward targetAngle by at most LENS_SPEED degrees per frame and rebuilds
        /// mEyeDir. It returns true only on the call where it snaps onto the target. A 360 shift of
        /// the target stays local, while a shift of the eye is kept in mEyeAngle.
        /// </summary>
        internal bool AimEyeAtTarget(float targetAngle, float elapsedFrames)
        {
            bool wasAtTarget = false;
            // Example: eye 350 and target 0 differ by 350, which exceeds LENS_ARC, so the target
            // becomes 360 and the eye turns 10 degrees up rather than 350 down.
            if (mEyeAngle - targetAngle > LENS_ARC)
            {
                targetAngle += 360.0f;
            }
            else if (mEyeAngle - targetAngle < -LENS_ARC)
            {
                mEyeAngle += 360.0f;
            }

            if (targetAngle - mEyeAngle >= LENS_SPEED * elapsedFrames)
            {
                mEyeAngle += LENS_SPEED * elapsedFrames;
            }
            else if (targetAngle - mEyeAngle <= -LENS_SPEED * elapsedFrames)
            {
                mEyeAngle -= LENS_SPEED * elapsedFrames;
            }
            else
            {
                mEyeAngle = targetAngle;
                wasAtTarget = true;
            }

            float radians = MathHelper.ToRadians(mEyeAngle);
            mEyeDir = THUtil.GetVectorFromAngle(radians);
            return wasAtTarget;
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // The lens is drawn after the body in its own immediate batch, once per pass of the
            // effect's current technique.
            base.Draw(spriteBatch, camera, effect);

            Vector2 aggroPoint = mPosition;
            aggroPoint.X += 0.5f;
            aggroPoint.Y += 0.5f;
            mEyePos = aggroPoint + (mEyeDir * LENS_OFFSET);

            mLensSprite.SetPosition(mEyePos);
            
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                mLensSprite.Draw(spriteBatch);
                pass.Apply();
            }

            spriteBatch.End();
        }

    }
}
