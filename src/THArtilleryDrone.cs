/*
 * Drives an artillery NPC that patrols a ledge, stops at walls and drops, and lobs arcing shells
 * at an enemy. The enemy is one it sees itself or one handed to it through SpotEnemy. Each
 * UpdateInternal first picks the enemy and, outside COOLDOWN, solves a launch speed, angle and
 * gravity for a sighted one. A four-state machine then runs: IDLE and PATROL alternate with a turn
 * between them, AIM rotates the turret and fires, and COOLDOWN waits. The turret is a second
 * sprite kept on the body's Turret attachment, and a looping sound follows the drone.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THArtilleryDrone))]
    class THArtilleryDrone : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// IDLE waits mIdleFrames, PATROL drives for mPatrolFrames, AIM turns the turret to
        /// mTargetAngle and then fires, and COOLDOWN waits mCooldownFrames after a shot.
        /// </summary>
        enum THArtilleryDroneState
        {
            IDLE,
            PATROL,
            COOLDOWN,
            AIM,
        }

        #endregion

        /// <summary>
        /// Registers Create with THNPCFactory under the key "THArtilleryDrone".
        /// </summary>
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THArtilleryDrone", new THNPCCreationDelegate(Create));
        }

        /// <summary>
        /// The starting facing comes from mapObject alone; the flipH and flipV arguments are not
        /// passed on.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THArtilleryDrone(content, npcData, position, mapObject);
        }

        /// <summary>
        /// Own sight distance, used with FOV (degrees, converted to radians at the check) whenever
        /// no enemy has been handed over.
        /// </summary>
        private const float VISION_RANGE = 216.0f;
        private const float FOV = 120.0f;
        private const float DRIVE_SPEED = 1.0f;
        private const float IDLE_FRAMES = 128.0f;
        /// <summary>
        /// A patrol leg lasts 80 frames at DRIVE_SPEED 1, so it covers about 80 units before the
        /// drone idles for IDLE_FRAMES.
        /// </summary>
        private const float PATROL_TICKS = 80.0f;
        /// <summary>
        /// Reset on each sighting and counted down per frame; while it is above zero the drone
        /// cannot be backstabbed.
        /// </summary>
        private const float AGGRO_TICKS = 120.0f;
        private const float VOLUME = 0.4f;
        private const float COOLDOWN_TICKS = 120;
        /// <summary>
        /// Vertical gap between the shot's apex and the higher of muzzle and target.
        /// </summary>
        private const float ARC_HEIGHT = 48.0f;

        /// <summary>
        /// Turret turn rate in AIM, converted to radians each update.
        /// </summary>
        private const float DEGREES_PER_FRAME = 1.0f;
        /// <summary>
        /// A solved speed above this is clamped, and gravity is then recomputed so the shell still
        /// reaches the target.
        /// </summary>
        private const float MAX_PROJECTILE_LAUNCH_SPEED = 6.0f;

        private THArtilleryDroneState mState = THArtilleryDroneState.PATROL;
        private float mSpeed = DRIVE_SPEED;
        private float mPatrolFrames = 0;
        private float mIdleFrames = 0;
        private float mCooldownFrames = 0;
        private float mAggroTicks = 0;
        /// <summary>
        /// Enemy position at the last sighting; EnterAim turns the drone toward it.
        /// </summary>
        private Vector2 mTargetPosition;

        private THSoundEffect mSoundLoop = null;

        private THWeapon mWeapon = null;
        private THSprite mTurret = null;
        private int mTurretIndex = 0;

        /// <summary>
        /// Radians; mirrored as PI minus the angle whenever the drone turns.
        /// </summary>
        private float mTurretAngle = 0;
        /// <summary>
        /// Solved launch angle in radians. It is only updated while an enemy is sighted outside
        /// COOLDOWN, so otherwise AIM keeps turning toward the last solution.
        /// </summary>
        private float mTargetAngle = 0;
        /// <summary>
        /// Per-shot speed and gravity, solved in UpdateInternal and pushed into mWeapon by Fire;
        /// they start out as the weapon's own data.
        /// </summary>
        private float mProjectileLaunchSpeed = 0;
        private float mProjectileGravity = 0;
        /// <summary>
        /// Set by SpotEnemy, read by the next UpdateInternal and cleared at its end, so it must be
        /// set again for every update that should keep the aim.
        /// </summary>
        private THCharacter mSpottedEnemy = null;

        public THArtilleryDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            // Starts IDLE with mIdleFrames at 0, so the first update without a sighting ends
            // idling at once, turns around and starts patrolling.
            mState = THArtilleryDroneState.IDLE;
            mSprite.PlayAnimation("Drive", true);
            if (mapObject != null && mapObject.mFlipH)
            {
                mFacing = THFacingDirs.Left;
                // Written in degrees here and converted to radians below; facing left points the
                // barrel at 180 degrees.
                mTurretAngle = 180.0f;
            }
            else
            {
                mFacing = THFacingDirs.Right;
                mTurretAngle = 0.0f;
            }

            mTurretAngle = THUtil.DegreesToRadians(mTurretAngle);

            // Looping drive sound: it plays on room entry, is paused by EnterIdle and EnterAim,
            // and is resumed by EnterPatrol.
            mSoundLoop = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("BayDoorOpenLoop", 1);
            mSoundLoop.SetPitch(1.5f);
            mSoundLoop.SetVolume(VOLUME);

            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("ArtilleryDroneProj");
            mProjectileGravity = mWeapon.mWeaponData.mGravity;
            mProjectileLaunchSpeed = mWeapon.mWeaponData.mProjectileSpeed;

            mSprite.SetPosition(mPosition);
            // The turret is its own sprite built from the body's sprite data and texture. It is
            // placed at the body's Turret attachment on every update and draw.
            mTurretIndex = mSprite.GetAttachmentIndex("Turret");
            mTurret = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mTurret.PlayAnimation("BarrelIdle", true);
            mTurret.SetAngle(mTurretAngle);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mSoundLoop.Play(mPosition);
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("ArtilleryDroneProj");
        }

        public override void OnRoomExit(THRoom room)
        {
            base.OnRoomExit(room);
            mSoundLoop.Pause();
        }

        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
            mSoundLoop.Dispose();
        }

        public override void BeginDeath()
        {
            base.BeginDeath();
            mSoundLoop.Stop();
            mSoundLoop.Dispose();
        }

        /// <summary>
        /// THArtillerySpotter calls this on each drone in the room when it sees an enemy. The drone
        /// then aims without its own range or FOV check.
        /// </summary>
        internal void SpotEnemy(THCharacter enemy)
        {
            mSpottedEnemy = enemy;
        }

        /// <summary>
        /// Backstabs only work once the aggro timer has run out, that is at least AGGRO_TICKS
        /// frames after the last sighting.
        /// </summary>
        internal override bool CanBeBackStabbedBy(THCharacter attacker)
        {
            return mAggroTicks <= 0.0f;
        }

        /// <summary>
        /// The caller passes how many frames to stand before the next patrol leg.
        /// </summary>
        private void EnterIdle(float frames)
        {
            mSprite.PlayAnimation("Idle", true);
            mState = THArtilleryDroneState.IDLE;
            mIdleFrames = frames;
            mSoundLoop.Pause();
        }

        private void EnterPatrol()
        {
            mSprite.PlayAnimation("Drive", false);
            mPatrolFrames = PATROL_TICKS;
            mState = THArtilleryDroneState.PATROL;
            mSoundLoop.Resume();
        }

        /// <summary>
        /// Plays the fire animations with their idle loops queued, switches to COOLDOWN, fires from
        /// the turret's Muzzle0 at the current turret angle and stops the drone's movement.
        /// </summary>
        private void Fire()
        {
            mSprite.PlayAnimation("Fire", true);
            mSprite.QueueAnimation("Idle", 0);
            mTurret.PlayAnimation("BarreFire", true);
            mTurret.QueueAnimation("BarrelIdle", 0);

            mState = THArtilleryDroneState.COOLDOWN;
            mCooldownFrames = COOLDOWN_TICKS;
            mTurret.SetAngle(mTurretAngle);
            // Speed and gravity are set right before firing because a clamped solution changes
            // gravity from shot to shot.
            mWeapon.SetProjectileSpeed(mProjectileLaunchSpeed);
            mWeapon.SetGravity(mProjectileGravity);
            mWeapon.Fire(this, mTurret, "Muzzle0", GetAllegiance(), mTurretAngle);
            
            mVelocity = Vector2.Zero;
        }

        /// <summary>
        /// Flips the facing and mirrors the turret across the vertical: 0 becomes PI, and an aim up
        /// and to the right becomes the same aim up and to the left.
        /// </summary>
        private void TurnAround()
        {
            if (mFacing == THFacingDirs.Right)
            {
                mFacing = THFacingDirs.Left;
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }

            mTurretAngle = (float)Math.PI - mTurretAngle;
            mTurret.SetAngle(mTurretAngle);
        }

        /// <summary>
        /// Turns the drone if mTargetPosition lies behind it; an equal X keeps the facing.
        /// </summary>
        private void EnterAim()
        {
            mSprite.PlayAnimation("Idle", true);
            mSoundLoop.Pause();
            mState = THArtilleryDroneState.AIM;

            if ((mTargetPosition.X < mPosition.X && mFacing == THFacingDirs.Right))
            {
                TurnAround();
            }
            else if ((mTargetPosition.X > mPosition.X && mFacing == THFacingDirs.Left))
            {
                TurnAround();
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Dead or paused drones skip all AI, but the lines after this block still place the
            // turret and sound and clear the handed-over enemy.
            if (mIsAlive && !mPaused)
            {
                // Knockback replaces all AI for that update, including the aggro countdown.
                if (mKnockback)
                {
                    UpdateWalkingKnockback(elapsedFrames, false);
                }
                else
                {
                    mAggroTicks -= elapsedFrames;
                    if (mAggroTicks <= 0.0f)
                    {
                        mAggroTicks = 0.0f;
                    }

                    THCharacter enemy = null;
                    bool enemySpottedByOther = false;
                    // A handed-over enemy wins over the drone's own target. enemySpottedByOther
                    // also serves as the flag that makes IDLE and PATROL switch to AIM.
                    if (mSpottedEnemy != null)
                    {
                        enemy = mSpottedEnemy;
                        enemySpottedByOther = true;
                    }
                    else
                    {
                        enemy = GetTargetEnemy();
                        enemySpottedByOther = false;
                    }

                    Vector2 muzzlePoint;
                    muzzlePoint = mTurret.GetAttachmentPoint("Muzzle0");
                    if (enemy != null && enemy.IsAlive() == true)
                    {
                        THCollidable myWorldHurt = new THCollidable();

                        Vector2 eyePos;
                        float eyeAngle;
                        float degreesFromTarget;
                        mSprite.GetAttachmentPointAndAngle("EyePos", out eyePos, out eyeAngle);
                        myWorldHurt = enemy.GetWorldHurtBounds();

                        // No solution is computed during COOLDOWN. Otherwise a handed-over enemy,
                        // or one within VISION_RANGE and the FOV cone from the EyePos attachment,
                        // counts as a sighting.
                        if (mState != THArtilleryDroneState.COOLDOWN && (enemySpottedByOther || THAIComponent.IsEnemyInRangeAndFOV(myWorldHurt, eyePos, eyeAngle, VISION_RANGE, MathHelper.ToRadians(FOV), out degreesFromTarget)))
                        {
                            enemySpottedByOther = true;
                            mAggroTicks = AGGRO_TICKS;
                            mTargetPosition = enemy.GetPosition();
                            float fireAngle;

                            // fireAngle holds the apex Y: ARC_HEIGHT above whichever of target and
                            // muzzle is higher (smaller Y). As a result, hi and lo below are each
                            // at least ARC_HEIGHT.
                            if (mTargetPosition.Y < muzzlePoint.Y)
                            {
                                fireAngle = (mTargetPosition.Y - ARC_HEIGHT);
                            }
                            else
                            {
                                fireAngle = (muzzlePoint.Y - ARC_HEIGHT);
                            }

                            #region COMPUTEFIRING ANGLE

                            // hi is the drop from the apex to the target, and lo is the rise from
                            // the muzzle to the apex.
                            float hi = (mTargetPosition.Y - fireAngle);
                            float lo = (muzzlePoint.Y - fireAngle);

                            // Reloaded from weapon data on each solve so that a gravity changed by
                            // an earlier clamp does not carry over.
                            mProjectileGravity = mWeapon.mWeaponData.mGravity;

                            // Fall times follow t = sqrt(2h/g): time1 from apex to target and
                            // time2 from muzzle to apex. Launching with vertical speed -g*time2
                            // reaches the apex after time2.
                            float time1 = (float)Math.Sqrt(2 * hi / (mProjectileGravity));
                            float time2 = (float)Math.Sqrt(2 * lo / (mProjectileGravity));

                            float velocityY = -time2 * (mWeapon.mWeaponData.mGravity);
                            // Example with gravity 0.25, muzzle and target at the same Y and 196
                            // apart: hi = lo = 48, both times about 19.6, velocityY about -4.9,
                            // duration about 39.2, velocityX about 5.0 and speed about 7.0.
                            float duration = (time2) + time1;

                            if (duration > 0)
                            {
                                float deltaWidth = mTargetPosition.X - muzzlePoint.X;
                                float velocityX = deltaWidth / duration;


                                mProjectileLaunchSpeed = (float)Math.Sqrt(velocityX * velocityX + velocityY * velocityY);
                                mTargetAngle = (float)Math.Atan2(velocityY, velocityX);

                                #region USING MAX LAUNCH SPEED

                                // Continuing the example, speed 7.0 is clamped to 6 at the same
                                // angle (about -44 degrees). That gives velocityX about 4.29,
                                // duration about 45.7 and gravity 2*4.2*45.7/45.7² about 0.18, so
                                // the slower shell still lands on the target.
                                if (mProjectileLaunchSpeed > MAX_PROJECTILE_LAUNCH_SPEED)
                                {
                                    mProjectileLaunchSpeed = MAX_PROJECTILE_LAUNCH_SPEED;

                                    //realign gravity and angle
                                    velocityX = (float)Math.Cos(mTargetAngle) * MAX_PROJECTILE_LAUNCH_SPEED;
                                    velocityY = (float)Math.Sin(mTargetAngle) * MAX_PROJECTILE_LAUNCH_SPEED;

                                    duration = deltaWidth / velocityX;
                                    float deltaHeight = mTargetPosition.Y - muzzlePoint.Y;

                                    // Solves deltaHeight = velocityY*t + g*t²/2 for g, with t =
                                    // duration.
                                    mProjectileGravity = ((2 * deltaHeight) - (2 * velocityY * duration)) / (duration * duration);
                                }
                                #endregion

                                mTargetAngle = (float)Math.Atan2(velocityY, velocityX);
                            }
                            #endregion
                        }
                    }

                    // The state machine runs after the solve, so an AIM entered in this update
                    // already has a fresh mTargetAngle.
                    switch (mState)
                    {
                        case THArtilleryDroneState.IDLE:
                            {
                                if (enemySpottedByOther)
                                {
                                    EnterAim();
                                }
                                else
                                {
                                    mIdleFrames -= elapsedFrames;
                                    if (mIdleFrames <= 0.0f)
                                    {
                                        mIdleFrames = 0.0f;
                                        mPatrolFrames = PATROL_TICKS;
                                        // Every idle spell ends with a turn, so patrol legs
                                        // alternate direction.
                                        TurnAround();
                                        EnterPatrol();
                                    }
                                }
                            }
                            break;

                        case THArtilleryDroneState.PATROL:
                            {
                                if (enemySpottedByOther)
                                {
                                    EnterAim();
                                }
                                else
                                {
                                    if (mFacing == THFacingDirs.Right)
                                    {
                                        mVelocity.X = mSpeed;
                                    }
                                    else
                                    {
                                        mVelocity.X = -mSpeed;
                                    }

                                    // The move is tentative: the sprite is placed there, but
                                    // mPosition only takes it if no wall or drop lies ahead.
                                    Vector2 newPosition = mPosition + (mVelocity * elapsedFrames);

                                    mSprite.SetPosition(newPosition);

                                    RectangleF boundingRect;
                                    bool hasChasm = false;
                                    boundingRect = GetWorldCollisionBounds().CreateBoundingRect();

                                    if (mFacing == THFacingDirs.Right)
                                    {
                                        // Probes one velocity step past the leading edge. A
                                        // blocked point one unit above the feet (a wall) or a
                                        // passable point one unit below (no floor) both count as
                                        // hasChasm.
                                        if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(boundingRect.Right + mVelocity.X, mPosition.Y - 1) ||
                                            DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(boundingRect.Right + mVelocity.X, mPosition.Y + 1))
                                        {
                                            hasChasm = true;
                                        }
                                    }
                                    else if (mFacing == THFacingDirs.Left)
                                    {
                                        if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(boundingRect.Left + mVelocity.X, mPosition.Y - 1) ||
                                               DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(boundingRect.Left + mVelocity.X, mPosition.Y + 1))
                                        {
                                            hasChasm = true;
                                        }
                                    }

                                    if (hasChasm == false)
                                    {
                                        mPosition = newPosition;
                                    }
                                    else
                                    {
                                        // Idles at the edge; break skips the leg timer for this
                                        // update.
                                        EnterIdle(IDLE_FRAMES);
                                        break;
                                    }

                                    mPatrolFrames -= elapsedFrames;

                                    if (mPatrolFrames <= 0.0f)
                                    {
                                        mPatrolFrames = 0.0f;
                                        EnterIdle(IDLE_FRAMES);
                                    }
                                }
                            }
                            break;

                        case THArtilleryDroneState.AIM:
                            {
                                // Unwraps the angles so the turret turns the short way. Example:
                                // turret at 170 degrees and target at -170 degrees differ by 340,
                                // so the target becomes 190 and the turret turns 20 degrees
                                // instead of 340.
                                if (mTurretAngle - mTargetAngle > (float)Math.PI)
                                {
                                    mTargetAngle += (float)Math.PI * 2.0f;
                                }

                                else if (mTurretAngle - mTargetAngle < -(float)Math.PI)
                                {
                                    mTurretAngle += (float)Math.PI * 2.0f;
                                }

                                float rotation = MathHelper.ToRadians(DEGREES_PER_FRAME);

                                // Turns at most DEGREES_PER_FRAME per elapsed frame. Once within
                                // one step, it snaps to the target and fires in the same update.
                                if (mTargetAngle - mTurretAngle >= rotation * elapsedFrames)
                                {
                                    mTurretAngle += rotation * elapsedFrames;
                                }
                                else if (mTargetAngle - mTurretAngle <= -rotation * elapsedFrames)
                                {
                                    mTurretAngle -= rotation * elapsedFrames;
                                }
                                else
                                {
                                    mTurretAngle = mTargetAngle;
                                    Fire();
                                }

                                mTurret.SetAngle(mTurretAngle);
                            }
                            break;

                        case THArtilleryDroneState.COOLDOWN:
                            {
                                // Sightings are ignored until this runs out; from IDLE, the next
                                // sighting goes straight to AIM.
                                mCooldownFrames -= elapsedFrames;

                                if (mCooldownFrames <= 0.0f)
                                {
                                    mCooldownFrames = 0.0f;
                                    EnterIdle(IDLE_FRAMES);
                                }
                            }
                            break;

                        default:
                            {
                                System.Diagnostics.Debug.Assert(false);
                            }
                            break;
                    }

                    // The flip is applied after the state machine so that a turn made in this
                    // update shows at once.
                    if (mFacing == THFacingDirs.Left)
                    {
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        mSprite.SetFlip(SpriteEffects.None);
                    }
                }
            }
            // Runs even when dead or paused, so the turret stays on its attachment and the sound
            // follows the drone.
            Vector2 attachmentPoint = mSprite.GetAttachmentPoint(mTurretIndex);
            mTurret.SetPosition(attachmentPoint);
            mSoundLoop.SetPosition(mPosition);
            // Clears the handed-over enemy, so a spotter must report it again for the next update.
            mSpottedEnemy = null;
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // The turret is repositioned and drawn in its own immediate batch with the given
            // effect, once per pass of its current technique, before base.Draw.
            Vector2 attachmentPoint = mSprite.GetAttachmentPoint(mTurretIndex);
            mTurret.SetPosition(attachmentPoint);

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                mTurret.Draw(spriteBatch);
                pass.Apply();
            }

            spriteBatch.End();

            base.Draw(spriteBatch, camera, effect);
        }
    }
}
