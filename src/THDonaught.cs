/*
 * Controls a flying enemy created by THDonaughtFactory, which calls SetFactory to pick its weapon
 * from the attack phase and then Reposition to choose a spot near the target. It waits through a
 * construction animation, then opens and moves toward that spot, slowing with drag once within 16
 * units. Arriving, marked by mRepositioning changing from true to false, starts an attack. The
 * attack is either a laser burst on a cooldown cycle or bullets or grenades at a fixed rate, fired
 * horizontally in the facing direction. It turns to face the target through turn animations and
 * tells its factory when it begins dying.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

using log4net;

namespace WelveRex
{
    [THFactory(typeof(THDonaught))]
    class THDonaught : THNPC
    {
        /// <summary>
        /// CONSTRUCT holds until the construction animation finishes; ATTRACT covers moving,
        /// turning and attacking.
        /// </summary>
        private enum THDonaughtState
        {
            CONSTRUCT,
            ATTRACT
        }

        private enum THDonaughtAttackType
        {
            LASER,
            BULLET,
            GRENADE
        }

        private const float WAVE_PER_BEAT = 0.25f;
        private const float RADIUS = 16.0f;
        private const float MOVEMENT_SPEED_BOOST = 1.0f;
        private const float Y_DISTANCE = 20.0f;      // Y Distance above Indra a Donaught tries to set itself above.

        private const float TARGET_GRID_Y = 96.0f;   // Y distance between computed grid spots.
        private const float TARGET_GRID_X = 96.0f;   // X Distance between computed grid spots.

        /// <summary>
        /// MAX_SPEED caps the speed reached through ACCELERATION. DRAG is the fraction of velocity
        /// removed per unscaled frame once within TARGET_RANGE.
        /// </summary>
        private const float MAX_SPEED = 3.0f;
        private const float ACCELERATION = 0.2f;
        // how far a donaught will get or try to adjust to a target grid position
        private const float TARGET_RANGE = 16.0f;
        private const float DRAG = 0.1f;

        /// <summary>
        /// For bullets and grenades these are frames between shots. LASER_ROF is instead how long
        /// each laser burst lasts, and LASER_COOLDOWN is the gap after it.
        /// </summary>
        private const float BULLET_ROF = 40.0f;      // RoF for bullets, 
        private const float GRENADE_ROF = 50.0f;     // RoF for grenades.
        private const float LASER_ROF = 20.0f;       // RoF for lasers.
        private const float LASER_COOLDOWN = 60.0f;  // Cooldown time for lasers

        /// <summary>
        /// mGun holds whichever weapon SetFactory chose. mLaser is the same object cast to
        /// THNPCLaser and is non-null only in the laser phase.
        /// </summary>
        private THWeapon mGun;
        private THNPCLaser mLaser;
        private THDonaughtState mState;
        /// <summary>
        /// mROFTicks counts down to the next shot, or for the laser the remaining burst time.
        /// mLaserCoolDown counts down the pause between bursts.
        /// </summary>
        private float mROFTicks;
        private float mLaserCoolDown;
        private float mTotalElapsedFrames;
        private bool mTurning;
        private THDonaughtFactory mFactory;
        private THBreachAttractor mBreachAttractor;
        private THDonaughtAttackType mAttackType;

        /// <summary>
        /// Target spots are clamped into this rectangle: X from 1872 to 2240 and Y from 864 to
        /// 1024.
        /// </summary>
        private static Rectangle MOVEMENT_BOUNDS = new Rectangle(1872, 864, 368, 160);

        // Target offsets, -1 = left/up, 1 = right/down, 0 = center
        private Vector2[] TARGET_POSITIONS = new Vector2[]
        {
            new Vector2(-1, -1),
            new Vector2(1, -1),
            new Vector2(1, 0),
            new Vector2(0, -1),
            new Vector2(1, -1),
            new Vector2(-1, 0),
            new Vector2(-1, -1),
            new Vector2(0, -1),
            new Vector2(1, 0),
            new Vector2(-1, 0),
        };




        /// <summary>
        /// The spot chosen by Reposition, which the ATTRACT state steers toward.
        /// </summary>
        private Vector2 mTargetPosition;
        /// <summary>
        /// True while more than TARGET_RANGE from the spot. Its change to false is what triggers
        /// BeginFire.
        /// </summary>
        private bool mRepositioning;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("Donaught", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THDonaught(content, npcData, position);
        }

        

        public THDonaught(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("DonaughtConstruction1", true);

            mPosition = position;
            mSprite.SetPosition(position);
            mState = THDonaughtState.CONSTRUCT;
            mFacing = THFacingDirs.Right;
        }

        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);
        }

        public override void Shutdown()
        {
            // Only the laser is shut down here; the bullet and grenade weapons obtained through
            // GetWeapon are left untouched.
            if (mLaser != null)
            {
                mLaser.Shutdown();
            }
            base.Shutdown();
        }

        private void BeginFire()
        {
            // Laser: plays the fire sound and opens a 20-frame burst with no cooldown; this does
            // nothing while mLaser is null. Bullets and grenades: zeroing the counter makes the
            // first shot happen on the next attack update, since the counter is decremented and
            // then compared with zero.
            switch (mAttackType)
            {
                case THDonaughtAttackType.LASER:
                    {
                        if (mLaser != null)
                        {
                            mLaser.GetFireSoundEffect().Play();
                            mROFTicks = LASER_ROF;
                            mLaserCoolDown = 0.0f;
                        }
                    }
                    break;

                case THDonaughtAttackType.BULLET:
                    {
                        mROFTicks = 0;
                    }
                    break;

                case THDonaughtAttackType.GRENADE:
                    {
                        mROFTicks = 0;
                    }
                    break;
            }
        }

        public override float GetSpeedFactor()
        {
            // Returns 1, 1.125 or 1.25 for laser, bullet and grenade Donaughts, and 1 for any
            // other value.
            switch (mAttackType)
            {
                case THDonaughtAttackType.LASER:
                    return 1.0f;

                case THDonaughtAttackType.BULLET:
                    return 1.125f;

                case THDonaughtAttackType.GRENADE:
                    return 1.25f;
            }
            return 1.0f;
        }

        internal void SetFactory(THDonaughtFactory fact, THBreachAttractor breachAttractor, int attackPhase)
        {
            // This must run before Reposition, which reads the attractor stored here.
            mFactory = fact;
            mBreachAttractor = breachAttractor;

            // Phase 0 gives lasers, 1 gives bullets, and 2 or any other value gives grenades, so
            // phases past 2 stay on grenades.
            switch (attackPhase)
            {
                case 0:
                    mAttackType = THDonaughtAttackType.LASER;
                    break;

                case 1:
                    mAttackType = THDonaughtAttackType.BULLET;
                    break;

                case 2:
                default:
                    mAttackType = THDonaughtAttackType.GRENADE;
                    break;
            }

            switch (mAttackType)
            {
                case THDonaughtAttackType.LASER:
                    {
                        // The laser comes from CreateWeapon, and its beam is switched to alpha
                        // rendering with beam and impact colour (255, 7, 160). Bullets and
                        // grenades come from GetWeapon and are not altered.
                        mGun = DalviLin.GetGameplay().GetWeaponFactory().CreateWeapon(DalviLin.GetGameplay().GetContent(), "DonaughtLaser");
                        mLaser = mGun as THNPCLaser;
                        THLaser beam = mLaser.mLaser;

                        beam.SetRenderType(THRenderType.Alpha);
                        beam.SetColor(new Color(255, 7, 160));
                        beam.SetImpactColor(new Color(255, 7, 160));
                    }
                    break;

                case THDonaughtAttackType.BULLET:
                    {
                        mGun = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("DonaughtBullet");
                    }
                    break;

                case THDonaughtAttackType.GRENADE:
                    {
                        mGun = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("DonaughtGrenade");
                    }
                    break;
            }
        }

        internal void Reposition()
        {
            // The attractor's pattern number is wrapped onto the ten-entry table. Example: pattern
            // 12 picks entry 2, (1, 0), so before clamping the spot is 96 units right of the
            // target and 20 above it.
            int pattern = mBreachAttractor.NextDonaughtPattern();

            Vector2 indraPos = GetTargetEnemy().GetPosition();
            mTargetPosition = indraPos;

            Vector2 gridPos = TARGET_POSITIONS[pattern % TARGET_POSITIONS.Length];

            mTargetPosition.Y -= Y_DISTANCE;
            mTargetPosition.X += gridPos.X * TARGET_GRID_X;
            mTargetPosition.Y += gridPos.Y * TARGET_GRID_Y;

            // Clamping keeps the spot inside MOVEMENT_BOUNDS even when the grid offset would leave
            // it. A target at X 2200 with offset +1 gives 2296, which is clamped to 2240.
            mTargetPosition.X = MathHelper.Clamp(mTargetPosition.X, MOVEMENT_BOUNDS.Left, MOVEMENT_BOUNDS.Right);
            mTargetPosition.Y = MathHelper.Clamp(mTargetPosition.Y, MOVEMENT_BOUNDS.Top, MOVEMENT_BOUNDS.Bottom);
        }

        public override void BeginDeath()
        {
            // Base death runs first, then the factory is told so it can clear its current Donaught
            // and rearm its spawn countdown.
            base.BeginDeath();
            if (mFactory != null)
            {
                mFactory.OnDonaughtDeath(this);
            }

        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            float originalElapsedFrames = elapsedFrames;
            if (mIsAlive && !mPaused)
            {
                // MOVEMENT_SPEED_BOOST is 1, so elapsedFrames and originalElapsedFrames are equal
                // here. The code below mixes the two, and they would diverge if the constant
                // changed.
                elapsedFrames *= MOVEMENT_SPEED_BOOST;

                mTotalElapsedFrames += elapsedFrames;
                THCharacter target = GetTargetEnemy();
                Vector2 targetPosition = Vector2.Zero;
                Vector2 movementTarget = mTargetPosition;
                if (target != null)
                {
                    targetPosition = target.GetPosition();
                }

                if (mState == THDonaughtState.CONSTRUCT)
                {
                    // Construction phase, just wait until we're done
                    if (mSprite.IsFinished())
                    {
                        // The open animation plays and DonaughtIdle is queued to follow it.
                        mState = THDonaughtState.ATTRACT;
                        mSprite.PlayAnimation("DonaughtOpen", true);
                        mSprite.QueueAnimation("DonaughtIdle", 0);
                    }
                }
                else if (mState == THDonaughtState.ATTRACT)
                {
                    THSprite firstDownCast = mSprite as THSprite;

                    float waveFactor = mNPCIndex;
                    Vector2 waveMotion = ComputeWaveMotion(mTotalElapsedFrames, waveFactor, WAVE_PER_BEAT, WAVE_PER_BEAT, RADIUS, RADIUS);

                    // mFacing is set when a turn starts, but the matching flip is applied only
                    // after the turn animation ends.
                    if (mTurning && firstDownCast.IsFinished())
                    {
                        if (mFacing == THFacingDirs.Right)
                        {
                            firstDownCast.SetFlip(SpriteEffects.None);
                        }
                        else
                        {
                            firstDownCast.SetFlip(SpriteEffects.FlipHorizontally);
                        }
                        firstDownCast.PlayAnimation("DonaughtIdle", true);
                        mTurning = false;
                    }
                    // Steering uses mTargetPosition from Reposition, not the live target position.
                    // The Donaught therefore holds its spot while the target moves until
                    // Reposition runs again.
                    Vector2 targetVector = movementTarget - mPosition;
                    // The value from before this frame's steering is kept so arrival can be
                    // detected below.
                    bool wasRepositioning = mRepositioning;


                    if (targetVector != Vector2.Zero)
                    {
                        Vector2 targetNormal = targetVector;
                        targetNormal.Normalize();

                        float maxSpeed;
                        if (mVelocity != Vector2.Zero)
                        {
                            // The cap is the larger of MAX_SPEED and the prior speed, so
                            // acceleration cannot push speed past 3 unless it was already faster.
                            maxSpeed = MathHelper.Max(MAX_SPEED, mVelocity.Length());
                        }
                        else
                        {
                            maxSpeed = MAX_SPEED;
                        }

                        Vector2 accel = targetNormal * ACCELERATION * elapsedFrames;
                        // if we need to move, always do so
                        if (targetVector.Length() >= TARGET_RANGE)
                        {
                            mRepositioning = true;
                            mVelocity += accel;
                        }
                        // if we're where we want to be, just slow down
                        else if (targetVector.Length() < TARGET_RANGE)
                        {
                            // Drag scales velocity by 1 - 0.1 × frames, so at one frame per update
                            // speed falls to 90% each frame.
                            mVelocity *= (1 - DRAG*originalElapsedFrames);
                            mRepositioning = false;
                        }

                        float speed = MathHelper.Min(maxSpeed, mVelocity.Length());
                        if (speed != 0f)
                        {
                            Vector2 newDir = Vector2.Normalize(mVelocity);
                            mVelocity = newDir * speed;
                        }
                    }
                    else
                    {
                        mVelocity = Vector2.Zero;
                        mRepositioning = false;
                    }

                    THCollisionResults results;
                    // Position is advanced here, and the moved position goes into the collision
                    // query. The resolved mNewPosition then replaces it.
                    mPosition += mVelocity * elapsedFrames;

                    THCollidable collidable = GetLocalCollisionBounds();
                    RectangleF rect = collidable.CreateBoundingRect();

                    if (THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                        mPosition, rect, mVelocity, elapsedFrames, false, out results))
                    {


                        // A side contact moves the full speed into Y, and a top or bottom contact
                        // moves it into X. A zero component on the remaining axis stops the
                        // Donaught.
                        if ((results.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                        {
                            float len = mVelocity.Length();
                            mVelocity.X = 0f;
                            mVelocity.Y = Math.Sign(mVelocity.Y) * len;
                        }
                        else if ((results.mCollisionDirs & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
                        {
                            float len = mVelocity.Length();
                            mVelocity.Y = 0f;
                            mVelocity.X = Math.Sign(mVelocity.X) * len;
                        }
                    }
                    mPosition = results.mNewPosition;

                    // Arrival at the spot starts an attack, and each later arrival after a
                    // Reposition starts another.
                    if (wasRepositioning && !mRepositioning)
                    {
                        BeginFire();
                    }

                    // now deal with attacking/firing

                    bool active = !mRepositioning;
                    // Shots leave from attachment point 0 and aim straight left or right by
                    // facing; the target's height plays no part in the angle.
                    Vector2 attachOffset = mSprite.GetAttachmentOffset(0);
                    Vector2 distVector;
                    if (mFacing == THFacingDirs.Left)
                    {
                        distVector = new Vector2(-1f, 0);
                    }
                    else
                    {
                        distVector = new Vector2(1f, 0);
                    }

                    float weaponAngle = THUtil.GetAngleFromVector(distVector);
                    attachOffset += mPosition;
                    // fire starts as active and is changed only in the laser branch. For bullets
                    // and grenades, it only affects turning and the laser update.
                    bool fire = active;
                    if (active)
                    {
                        switch (mAttackType)
                        {
                            case THDonaughtAttackType.LASER:
                                {
                                    // Laser cycle while stationary: a 20-frame burst from
                                    // LASER_ROF, then a 60-frame cooldown, after which BeginFire
                                    // starts the next burst, about 80 frames per cycle.
                                    if (mLaserCoolDown > 0f)
                                    {
                                        fire = false;
                                        mLaserCoolDown -= elapsedFrames;
                                        if (mLaserCoolDown <= 0)
                                        {
                                            BeginFire();
                                        }
                                    }
                                    else if (mROFTicks > 0f)
                                    {
                                        fire = true;
                                        mROFTicks -= originalElapsedFrames;
                                        if (mROFTicks <= 0f)
                                        {
                                            mROFTicks = 0f;
                                            mLaserCoolDown = LASER_COOLDOWN;
                                        }
                                    }
                                }
                                break;
                            case THDonaughtAttackType.BULLET:
                                {
                                    // Bullets fire every 40 frames and grenades every 50. The
                                    // first shot comes right after arrival because BeginFire
                                    // zeroed the counter.
                                    mROFTicks -= originalElapsedFrames;
                                    if (mROFTicks <= 0f)
                                    {
                                        mGun.Fire(this, weaponAngle);
                                        mROFTicks = BULLET_ROF;
                                    }
                                }
                                break;
                            case THDonaughtAttackType.GRENADE:
                                {
                                    mROFTicks -= originalElapsedFrames;
                                    if (mROFTicks <= 0f)
                                    {
                                        mGun.Fire(this, weaponAngle);
                                        mROFTicks = GRENADE_ROF;
                                    }
                                }
                                break;
                        }
                    }

                    // if indra's waay to the left, and we aren't facing left, turn left
                    if (targetPosition.X < mPosition.X)
                    {
                        // A turn starts only when none is running, the current animation is on key
                        // frame 0, and a laser Donaught is not firing. A target level with it in X
                        // counts as being to the right.
                        if (mFacing != THFacingDirs.Left && !mTurning && ((mAttackType != THDonaughtAttackType.LASER) || (!fire)))
                        {
                            if (firstDownCast.GetKeyFrameIndex() == 0)
                            {
                                firstDownCast.PlayAnimation("DonaughtTurnLeft", true);
                                mTurning = true;
                                mFacing = THFacingDirs.Left;
                            }
                        }
                    }
                    // if indra's to the right and we're facing left, turn right
                    else
                    {
                        if (mFacing != THFacingDirs.Right && !mTurning)
                        {
                            if ((mAttackType != THDonaughtAttackType.LASER) || (!fire))
                            {
                                if (firstDownCast.GetKeyFrameIndex() == 0)
                                {
                                    firstDownCast.PlayAnimation("DonaughtTurnRight", true);
                                    mTurning = true;
                                    mFacing = THFacingDirs.Right;
                                }
                            }
                        }
                    }
                    if (mLaser != null)
                    {
                        // The laser is updated on every ATTRACT frame with the current fire flag,
                        // at attachment point 0 and the horizontal angle.
                        mLaser.Update(elapsedFrames, fire, this, attachOffset, attachOffset, Vector2.Zero, weaponAngle, weaponAngle, SpriteEffects.None);
                    }
                }
            }
            base.UpdateInternal(originalElapsedFrames);
        }

        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            // Only the laser has foreground drawing here; bullet and grenade Donaughts draw
            // nothing in this method.
            if (mLaser != null)
            {
                mLaser.DrawFG(spriteBatch, camera);
            }
        }
    }
}
