/*
 * Drives a laser turret on a bull drone's skeleton through a timed attack cycle. A visible,
 * harmless targeting beam first tracks the hero, the turret then pauses briefly, and the damaging
 * weapon laser fires for a fixed time before control goes back to the parent drone. BeginTargeting
 * starts the cycle only from IDLE, and CancelFire and EndFire force IDLE from outside.
 * UpdateInternal advances the state timers and rotates the laser bone toward mTargetAngle at a
 * capped rate. It then passes the muzzle attachment position and turret angle to both lasers,
 * which DrawGlow renders in an additive pass. The parent must be a THBullDrone, because
 * UpdateInternal casts it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Spine;

namespace WelveRex
{
    [THFactory(typeof(THBullDroneLaser))]
    class THBullDroneLaser : THSpineSubNPC
    {
        #region Type Declarations

        /// <summary>
        /// Cycle order is IDLE, TARGETING, PAUSE, FIRING, then back to IDLE.
        /// </summary>
        enum THBullDroneLaserStates
        {
            IDLE,
            TARGETING,
            PAUSE,
            FIRING,
        }

        #endregion

        // States for Laser Turret behavior.
        private THBullDroneLaserStates mState = THBullDroneLaserStates.IDLE;

        // Turret rotation
        private const float DEGREES_PER_FRAME = 2.0f;
        /// <summary>
        /// Angle in degrees that the turret steps toward. It is refreshed only during TARGETING, by
        /// OnTurn and under SEIZE, so in PAUSE and FIRING the turret holds its last aim.
        /// </summary>
        private float mTargetAngle;
        private float mTurretAngleDegrees;

        // Attack vars
        private const float TARGETING_DURATION = 60.0f;
        /// <summary>
        /// Frame counts for each timed state: targeting for 60, pause for 10, firing for 90.
        /// </summary>
        private const float PAUSE_DURATION = 10.0f;
        /// <summary>
        /// The same value 90 is also assigned to mTargetAngle, as degrees, under SEIZE and in
        /// OnTurn.
        /// </summary>
        private const float ATTACK_FRAMES = 90;
        /// <summary>
        /// Countdown timers reduced by elapsedFrames each update and checked against zero.
        /// </summary>
        float mAttackTicks;
        float mTargetingTicks;
        float mPauseTicks;

        // Weapon
        THLaser mTargetingLaser;
        Texture2D mTargetingLaserTexture;
        THNPCLaser mWeaponLaser;
        /// <summary>
        /// Beam width and texture scroll rate for the targeting laser, applied at construction and
        /// on every update.
        /// </summary>
        private const float MAX_TARGETING_WIDTH = 3.0f;
        private const float TARGETING_SCROLL_RATE = 0.25f;

        // Helpers
        protected Bone mLaserBone;

        // ------------------------------------------------------------------
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THBullDroneLaser", Create);
        }

        // ------------------------------------------------------------------
        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject, THNPCData npcData, Vector2 position,
            bool flipH, bool flipV)
        {
            return new THBullDroneLaser(
                content,
                npcData,
                position);
        }

        // ------------------------------------------------------------------
        internal THBullDroneLaser(
            ContentManager content,
            THNPCData npcData,
            Vector2 position)
            : base(content, npcData, position)
        {
            // The factory must return a THNPCLaser for "BullDroneLaser", since its mLaser is used
            // on the next line.
            mWeaponLaser =
                DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("BullDroneLaser") as THNPCLaser;

            // Override this laser's properties
            THLaser laser = mWeaponLaser.mLaser;
            // Recolours and enlarges the impact effect on the laser held by this weapon.
            laser.SetImpactColor(new Color(0, 230, 255));
            laser.SetImpactScale(new Vector2(2.0f, 2.0f));

            // Since we have to load a targeting graphic we don't use WeaponFactory to init
            mTargetingLaserTexture = content.Load<Texture2D>("Art/Textures/Effects/SlugLaser1");
            // The targeting beam reuses the weapon's sprite data and spark effect but uses its own
            // texture and width.
            mTargetingLaser = new THLaser(
                mWeaponLaser,
                content,
                mTargetingLaserTexture,
                MAX_TARGETING_WIDTH,
                mWeaponLaser.mSpriteData,
                mWeaponLaser.mSpriteTexture,
                "IonBeamSparks");
            // It starts hidden, does no damage and shows no impact, so it only marks where the
            // turret is pointing.
            mTargetingLaser.SetColor(new Color(0, 230, 255));
            mTargetingLaser.SetVisible(false);
            mTargetingLaser.ToggleDamage(false);
            mTargetingLaser.ShowImpact(false);
        }

        // ------------------------------------------------------------------
        // Set up specific bones for each bit that can rotate so we can use
        // those bone rotations to aim.
        internal override void SetParent(THNPC parent, string boneName, string render_prefix, string collisionName)
        {
            // Defer to base for master parent setting.
            base.SetParent(parent, boneName, render_prefix, collisionName);

            mTurretAngleDegrees = 0.0f;

            // The bone name given to the base class also becomes the bone that is rotated to aim.
            mLaserBone = mMasterSprite.GetBone(boneName);
        }

        // ------------------------------------------------------------------
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
        }

        // ------------------------------------------------------------------
        internal bool CanFire()
        {
            // Firing is allowed only between cycles, never while targeting, pausing or firing.
            return mState == THBullDroneLaserStates.IDLE && !IsDyingOrDead();
        }

        // ------------------------------------------------------------------
        internal void BeginTargeting()
        {
            // Ignored when dead or mid-cycle, so repeated calls cannot restart the targeting
            // timer.
            if (!mIsAlive || mState != THBullDroneLaserStates.IDLE)
                return;

            mState = THBullDroneLaserStates.TARGETING;

            // Warm up effects
            DalviLin.mGame.mAudio.mLaserTargetSound.Play(new Vector2(mLaserBone.worldX, mLaserBone.worldY));

            // Show the designation laser
            mTargetingLaser.SetVisible(true);

            // Start the targeting timer
            mTargetingTicks = TARGETING_DURATION;
        }

        // ------------------------------------------------------------------
        internal float GetTurretAngle() { return THUtil.DegreesToRadians(mTurretAngleDegrees); }

        // ------------------------------------------------------------------
        internal void EndFire()
        {
            mState = THBullDroneLaserStates.IDLE;
        }

        // ------------------------------------------------------------------
        internal void CancelFire()
        {
            // Unlike EndFire, this also hides the targeting beam, for cancels that happen during
            // TARGETING.
            mState = THBullDroneLaserStates.IDLE;
            mTargetingLaser.SetVisible(false);
        }

        // ------------------------------------------------------------------
        public override void BeginDeath()
        {
            base.BeginDeath();
        }

        // ------------------------------------------------------------------
        internal void OnTurn()
        {
            // Picks a fresh target for the new facing: 0 for right, 180 otherwise, and 90 under
            // SEIZE.
            if (HasStatusHack(THHackEffectType.SEIZE))
            {
                mTargetAngle = ATTACK_FRAMES;
            }
            else if (mParent.GetFacing() == THFacingDirs.Right)
            {
                mTargetAngle = 0.0f;
            }
            else
            {
                mTargetAngle = 180.0f;
            }

            // Mirrors the current angle to match the new facing. For example, 30 becomes 150, and
            // 270 becomes -90 and then 270.
            mTurretAngleDegrees = 180.0f - mTurretAngleDegrees;

            if (mTurretAngleDegrees < 0.0f)
            {
                mTurretAngleDegrees += 360.0f;
            }
        }

        // ------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);

            // With the parent dying or dead, timers, aim and beams all stop updating.
            if (mParent.IsDyingOrDead())
            {
                return;
            }

            Vector2 heroCenter = DalviLin.GetGameplay().GetHero().GetWorldHurtBounds().mCenter;
            Vector2 weaponPos = new Vector2(mLaserBone.worldX, mLaserBone.worldY);

            // SEIZE overrides the target every frame in every state, including PAUSE and FIRING.
            if (HasStatusHack(THHackEffectType.SEIZE))
            {
                mTargetAngle = ATTACK_FRAMES;
            }
 
            // Determine desired aiming
            switch (mState)
            {
                case THBullDroneLaserStates.TARGETING:
                    {
                        // Aim and change to the next state if the timer is up.
                        Vector2 aim = heroCenter - weaponPos;
                        float d = aim.Length();
                        // Normalised hero direction from the laser bone; only its angle is used.
                        Vector2 aimNormal = aim / d;

                        if (HasStatusHack(THHackEffectType.SEIZE))
                        {
                            mTargetAngle = ATTACK_FRAMES;
                        }
                        else
                        {
                            mTargetAngle = MathHelper.ToDegrees(THUtil.GetAngleFromVector(aimNormal));
                        }

                        // Update Targeting FSM
                        mTargetingTicks -= elapsedFrames;
                        // When the timer runs out, the leftover is discarded and the 10-frame
                        // pause starts. For example, with 1 frame per update, PAUSE begins on the
                        // 60th update.
                        if (mTargetingTicks <= 0)
                        {
                            mTargetingTicks = 0.0f;
                            mPauseTicks = PAUSE_DURATION;
                            mState = THBullDroneLaserStates.PAUSE;
                        }
                    }
                    break;

                case THBullDroneLaserStates.PAUSE:
                    mPauseTicks -= elapsedFrames;
                    if (mPauseTicks <= 0)
                    {
                        // Time to attack!
                        mWeaponLaser.mLaser.ToggleDamage(true);
                        mState = THBullDroneLaserStates.FIRING;
                        mAttackTicks = ATTACK_FRAMES;

                        // Kill the targeting laser
                        mTargetingLaser.SetVisible(false);

                        // Crazy loud by THE DESIGN
                        if (mWeaponLaser.GetFireSoundEffect() != null)
                        {
                            // The fire sound plays once, at the bone position, when firing begins.
                            mWeaponLaser.GetFireSoundEffect().Play(weaponPos);
                        }
                    }
                    break;

                case THBullDroneLaserStates.FIRING:
                    {  
                        // Time out the attack.
                        mAttackTicks -= elapsedFrames;
                        if (mAttackTicks <= 0)
                        {
                            // After 90 frames the cycle ends and damage is switched off, while the
                            // beam visuals keep updating through the weapon's Update.
                            mState = THBullDroneLaserStates.IDLE;
                            mAttackTicks = 0;

                            // Turn off the damaging part of the laser (but keep visual).
                            mWeaponLaser.mLaser.ToggleDamage(false);

                            // All done. Tell parent it can come back now.
                            ((THBullDrone)mParent).EnterFromLaser();
                        }
                    }
                    break;
                // IDLE changes no state; the aim still eases toward mTargetAngle below.
                case THBullDroneLaserStates.IDLE:
                default:
                    break;
            }

            // A little gimpy. If the drone is turning, pause the laser aim
            if (((THBullDrone)mParent).GetState() != THBullDroneState.TURN)
            {
                // Handle angle deltas around the 360 deg transition.
                float deltaAngle = mTargetAngle - mTurretAngleDegrees;
                // Takes the short way round the 360 wrap. With the current angle at 350 and the
                // target at 10, the delta is -340, so the target becomes 370.
                if (deltaAngle > 180.0f)
                {
                    mTargetAngle -= 360.0f;
                }
                else if (deltaAngle < -180.0f)
                {
                    mTargetAngle += 360.0f;
                }

                // The turret moves 2 × elapsedFrames degrees toward the target per update. The
                // whole aim block is skipped while the parent is in its TURN state.
                if (mTargetAngle - mTurretAngleDegrees >= (DEGREES_PER_FRAME * elapsedFrames))
                {
                    mTurretAngleDegrees += DEGREES_PER_FRAME * elapsedFrames;
                }
                else if (mTargetAngle - mTurretAngleDegrees <= (-DEGREES_PER_FRAME * elapsedFrames))
                {
                    mTurretAngleDegrees -= DEGREES_PER_FRAME * elapsedFrames;
                }
                else
                {
                    // Within one step, the angle snaps exactly to the target. With a gap of 1.5
                    // and elapsedFrames of 1, it lands on the target.
                    mTurretAngleDegrees = mTargetAngle;
                }

                float actualAngleDegrees = mTurretAngleDegrees;
                float boneAngleDegrees;
                // An unflipped sprite needs 180 degrees added before the world-to-local
                // conversion.
                if (mMasterSprite.GetFlip() == SpriteEffects.FlipHorizontally)
                {
                    boneAngleDegrees = mLaserBone.WorldToLocalRotation(actualAngleDegrees);
                }
                else
                {
                    actualAngleDegrees = 180.0f + actualAngleDegrees;
                    boneAngleDegrees = mLaserBone.WorldToLocalRotation(actualAngleDegrees);
                }

                mLaserBone.Rotation = boneAngleDegrees;
                // Refreshes world transforms so the muzzle attachment read below reflects this
                // frame's rotation.
                mMasterSprite.UpdateSkeleton();
            }

            // Use the fired laser visual and the targeting laser at different times.
            Vector2 gunFireAttachmentPoint;
            float gunFireAttachmentAngle;
            // The muzzle position comes from the "LaserMuzzle" attachment after the skeleton
            // update.
            mMasterSprite.GetAttachmentPointAndAngle("LaserMuzzle", out gunFireAttachmentPoint, out gunFireAttachmentAngle);
            // The beam angle uses the stored turret angle without the 180 flip offset. The weapon
            // is told it is firing only in FIRING and is given the muzzle as both start points.
            float angle = THUtil.DegreesToRadians(mTurretAngleDegrees);

            // Handle shot effects visuals.
            mWeaponLaser.Update(
                elapsedFrames,
                mState == THBullDroneLaserStates.FIRING,
                this,
                gunFireAttachmentPoint,
                gunFireAttachmentPoint,
                Vector2.Zero,
                angle,
                angle,
                SpriteEffects.None);

            // Update the targeting laser
            if (mTargetingLaser.GetVisible())
            {
                // The targeting beam runs 960 units from the muzzle along the turret angle. At
                // angle 0 the end point is the muzzle plus (960, 0).
                Matrix rotMatrix = Matrix.CreateRotationZ(angle);
                float laserLength = 960.0f;
                Vector2 hackywackychunksEndPos = Vector2.Zero;
                hackywackychunksEndPos.X += laserLength;
                mTargetingLaser.SetStartPos(gunFireAttachmentPoint);
                mTargetingLaser.SetEndPos(gunFireAttachmentPoint + Vector2.Transform(hackywackychunksEndPos, rotMatrix));
                mTargetingLaser.SetScrollRate(TARGETING_SCROLL_RATE);
                mTargetingLaser.Update(elapsedFrames, this);
            }
        }

        // ------------------------------------------------------------------
        public override void DrawGlow(
            SpriteBatch spriteBatch,
            THCamera camera,
            Effect effect)
        {
            // Ends the caller's batch so the lasers can draw with their own render state.
            spriteBatch.End();

            // Neither beam is drawn while IDLE.
            if (mState != THBullDroneLaserStates.IDLE)
            {
                mWeaponLaser.DrawFG(spriteBatch, camera);

                if (mTargetingLaser.GetVisible())
                {
                    mTargetingLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
                }
            }
                

            // Restarts the batch in additive mode with the default technique, because the caller
            // expects an open batch after this returns.
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

            BlendState blendMode = BlendState.Additive;
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                blendMode,
                SamplerState.PointClamp,
                DepthStencilState.None,
                RasterizerState.CullNone,
                effect);
        }
    }
}
