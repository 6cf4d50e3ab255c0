/*
 * A gatling turret child of the hunter drone that turns toward the hero and cycles through IDLE,
 * POWER_UP, FIRING and COOLDOWN. PowerUp starts the cycle. Powering up takes 120 frames of
 * quickening clack sounds, and firing spends the action's shots per volley across six muzzles. The
 * action is then finished and the weapon cooldown runs down before returning to IDLE. CanFire is
 * true only when idle with no cooldown left, and SetParent must run before updates because it
 * supplies the action and barrel bone.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THHunterDroneGatling))]
    class THHunterDroneGatling : THSpineSubNPC
    {
        /// <summary>
        /// Looked up in SetParent; its world position is the aiming origin and its rotation is
        /// rewritten every update.
        /// </summary>
        private Spine.Bone mBarrelBone;

        private const float POWER_UP_FRAMES = 120.0f;          
        private const float DEGREES_PER_FRAME = 1.0f;          

        /// <summary>
        /// Current aim in degrees; it starts at the action's minimum turret angle and moves at most
        /// DEGREES_PER_FRAME per frame toward the target.
        /// </summary>
        private float mTurretAngle;

        private const int NUM_MUZZLES = 6;
        private const float START_FRAMES_PER_CLACK = 30.0f;
        private const float END_FRAMES_PER_CLACK   = 8.0f;

        private int mShotsRemaining;
        private int mCurrentMuzzle;
        private float mFramesToNextShot;
        private float mFramesToNextClack;
        private float mPowerUpFrames;
        /// <summary>
        /// Frames until the gatling may power up again; set to the full weapon cooldown on each
        /// shot and counted down only in COOLDOWN.
        /// </summary>
        private float mCoolDown;

        private THAIAction                 mAction;
        private THHunterDroneGatlingState  mState;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THHunterDroneGatling", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject,
            THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THHunterDroneGatling(content, npcData, position);
        }

        internal THHunterDroneGatling(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
        }

        internal void SetParent(THNPC parent, THAIAction action, string boneName, 
                string render_prefix, string collisionName)
        {
            base.SetParent(parent, boneName, render_prefix, collisionName);

            mAction = action;
            mTurretAngle = mAction.GetActionData().mMinTurretAngle;

            mBarrelBone = mMasterSprite.GetBone("gatlingbarrelbone");
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
        }

        internal bool CanFire()
        {
            return mCoolDown <= 0.0f && mState == THHunterDroneGatlingState.IDLE;
        }

        /// <summary>
        /// Starts only from IDLE while alive; zeroing the clack timer makes the first clack sound
        /// on the next update.
        /// </summary>
        internal void PowerUp()
        {
            if (mIsAlive && mState == THHunterDroneGatlingState.IDLE)
            {
                mState              = THHunterDroneGatlingState.POWER_UP;
                mFramesToNextClack = 0.0f;
                mPowerUpFrames      = 0.0f;
            }
        }

        internal THHunterDroneGatlingState GetState()
        {
            return mState;
        }

        /// <summary>
        /// Forcing IDLE on death stops any power-up, volley or cooldown in progress.
        /// </summary>
        public override void BeginDeath()
        {
            base.BeginDeath();

            mState = THHunterDroneGatlingState.IDLE;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
           base.UpdateInternal(elapsedFrames);

           THCharacter character = DalviLin.GetGameplay().GetHero();

            Vector2 targetPos = character != null ? character.GetWorldHurtBounds().mCenter : Vector2.Zero;
            Vector2 myAimingPos = new Vector2(mBarrelBone.worldX, mBarrelBone.worldY);

            // Update turret angle.
            if (HasStatusHack(THHackEffectType.SEIZE))
            {
                // A SEIZE hack pins the turret at 90 degrees regardless of where the hero is.
                mTurretAngle = 90.0f;
            }
            else if (character != null)
            {
                // The direction to the hero is clamped between the action's min and max turret
                // angles relative to the parent's facing, and the turret turns by a fixed step.
                // Example: with elapsedFrames 2 the step is 2 degrees, so a 10-degree gap closes
                // by 2 this frame, while a 1.5-degree gap is left unchanged.
                Vector2 newVector = targetPos - myAimingPos;
                float dist = newVector.Length();
                Vector2 newUnitVector = newVector / dist;
                float minAngleRad = MathHelper.ToRadians(mAction.GetActionData().mMinTurretAngle);
                float maxAngleRad = MathHelper.ToRadians(mAction.GetActionData().mMaxTurretAngle);
                Vector2 clampVector;
                THUtil.ClampAimingVector(newUnitVector, minAngleRad, maxAngleRad, mParent.GetFacing(), out clampVector);
                float shouldBeAngle = MathHelper.ToDegrees(THUtil.GetAngleFromVector(clampVector));
                if (shouldBeAngle - mTurretAngle >= DEGREES_PER_FRAME * elapsedFrames)
                {
                   mTurretAngle += DEGREES_PER_FRAME * elapsedFrames;
                }
                else if (shouldBeAngle - mTurretAngle <= -DEGREES_PER_FRAME * elapsedFrames)
                {
                   mTurretAngle -= DEGREES_PER_FRAME * elapsedFrames;
                }
            }

            float TurretAngle = mTurretAngle;
            // Unflipped, the angle is turned by 180 degrees before conversion to the bone's local
            // rotation; the skeleton is then updated so the muzzle attachments follow the new
            // rotation.
            if (mMasterSprite.GetFlip() == SpriteEffects.FlipHorizontally)
            {
                mBarrelBone.Rotation = mBarrelBone.WorldToLocalRotation(TurretAngle);
            }
            else
            {
                TurretAngle = 180.0f + TurretAngle;
                mBarrelBone.Rotation = mBarrelBone.WorldToLocalRotation(TurretAngle);
            }
            mMasterSprite.UpdateSkeleton();

            THHunterDroneGatlingState state = mState;
 
            switch (state)
            {
                case THHunterDroneGatlingState.POWER_UP:
                {
                    // percent rises from 0 to 1 over the power-up, so the clack gap shrinks from
                    // 30 to 8 frames; at 60 frames (0.5) it is 19.
                    float percent = mPowerUpFrames / POWER_UP_FRAMES;

                    mFramesToNextClack -= elapsedFrames;
                    if (mFramesToNextClack <= 0.0f)
                    {
                        THSoundEffect sfx = GetAdditionalSound("GatlingClack");
                        sfx.Play(myAimingPos);

                        float framesToNextClack = MathHelper.Lerp(START_FRAMES_PER_CLACK, END_FRAMES_PER_CLACK, percent);
                        // Added rather than assigned so time that overshot zero carries into the
                        // next gap.
                        mFramesToNextClack += framesToNextClack;

                    }

                    mPowerUpFrames += elapsedFrames;
                    // After 120 frames the volley starts at muzzle 0 with its first shot due at
                    // once.
                    if (mPowerUpFrames >= POWER_UP_FRAMES)
                    {
                        mCurrentMuzzle = 0;
                        mShotsRemaining = mAction.GetActionData().mShotsPerVolley;
                        mFramesToNextShot = 0.0f;
                        mState = THHunterDroneGatlingState.FIRING;
                    }
                }
                break;

                case THHunterDroneGatlingState.FIRING:
                {
                    if (mShotsRemaining > 0)
                    {
                        mFramesToNextShot -= elapsedFrames;
                        if (mFramesToNextShot <= 0.0f)
                        {
                            // No need to shoot, no target this frame.
                            if (character == null)
                            {
                                mShotsRemaining = 0;
                            }

                            // Muzzle points are "gatlingmuzzle1" to "gatlingmuzzle6" and cycle in
                            // order, e.g. the seventh shot uses muzzle 1 again.
                            string attachmentPointName = "gatlingmuzzle" + (mCurrentMuzzle + 1);
                            Vector2 position;
                            float angle;
                            mMasterSprite.GetPointAttachmentPosAndAngle(attachmentPointName, out position, out angle);

                            mAction.GetWeapon().Fire(mParent, attachmentPointName,
                                       GetAllegiance(), angle);

                            mFramesToNextShot += mAction.GetActionData().mFramesPerShot;
                            mShotsRemaining--;
                            mCurrentMuzzle = (mCurrentMuzzle + 1) % NUM_MUZZLES;
                            // The cooldown is reset to the weapon's full value on every shot, so
                            // it effectively counts from the last shot.
                            mCoolDown = mAction.GetWeapon().GetCoolDown();
                        }
                    }
                    else
                    {
                        // The action ends once the volley's shots run out, then the cooldown phase
                        // begins.
                        mAction.Finish();
                        mState = THHunterDroneGatlingState.COOLDOWN;
                    }
                }
                break;

                case THHunterDroneGatlingState.COOLDOWN:
                {
                    // Here percent is the share of cooldown still left, falling from 1 toward 0,
                    // so clacks begin 8 frames apart and slow toward 30 as the cooldown ends.
                    float percent = mCoolDown / mAction.GetWeapon().GetCoolDown();

                    mFramesToNextClack -= elapsedFrames;
                    if (mFramesToNextClack <= 0.0f)
                    {
                        THSoundEffect sfx = GetAdditionalSound("GatlingClack");
                        sfx.Play();

                        float framesToNextClack = 
                            MathHelper.Lerp(START_FRAMES_PER_CLACK, END_FRAMES_PER_CLACK, percent);
                        mFramesToNextClack += framesToNextClack;
                    }

                    mCoolDown -= elapsedFrames;
                    // Clamping to zero on the way back to IDLE lets CanFire become true.
                    if (mCoolDown < 0.0f)
                    {
                        mCoolDown = 0.0f;
                        mState = THHunterDroneGatlingState.IDLE;
                    }
                }
                break;

                default:
            break;
            }
        }
    }
}
