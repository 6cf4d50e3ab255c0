/*
 * Drives a walking enemy built from a body sprite plus separate leg and knee sprites, all placed
 * from one ground reference point, mBasePosition. In ROLL it moves sideways and bobs with the
 * music beat. When a wall or a missing floor is found at the leading leg, it switches to PAUSE for
 * a fixed time and then reverses. A single 0–1 value, mHeightlerp, drives UpdatePose: it sets how
 * high the body sits and how far apart the legs stand. An ADDRESS glitch lifts the body further
 * and swaps the leg flips, and Draw adds the knees and legs after the base draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using WelveRex;

namespace WelveRex
{
    [THFactory(typeof(THAnnihiwaiter))]
    class THAnnihiwaiter : THNPC
    {
         /// <summary>
         /// Registers Create with the NPC factory under the key "Annihiwaiter".
         /// </summary>
         public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("Annihiwaiter", new THNPCCreationDelegate(Create));
        }

        /// <summary>
        /// The map object and vertical flip are ignored; only flipH reaches the constructor, where
        /// it picks the starting direction.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THAnnihiwaiter(content, npcData, position, flipH);
        }

        //State and State dependent vars!
        private const float BOBS_PER_BEAT = 1f;
        /// <summary>
        /// Pose parameter: 0 is the lowest body with the widest legs, 1 is the highest body with
        /// the narrowest legs. The beat bob alone keeps it in 0–0.25, and the glitch raise can add
        /// up to 0.75 more.
        /// </summary>
        float mHeightlerp = 1f;

        private const float SPEED = 1;
        private const float PAUSE_TICKS = 60;

        private const float LOWERED_LEG_X = 22;
        private const float RAISED_LEG_X = 4;
        private const float LOWERED_BODY_Y = 8;
        private const float RAISED_BODY_Y = 24;

        /// <summary>
        /// Number of frames the ADDRESS glitch takes to ramp the extra raise from 0 to its full
        /// 0.75.
        /// </summary>
        private const float RAISE_TICKS = 10;

        private const string LEFT_HIP_NAME = "LeftHip";
        private const string RIGHT_HIP_NAME = "RightHip";

        private AnnihiwaiterState mState = AnnihiwaiterState.ROLL;
        private THSprite mLeftLeg, mRightLeg;
        private THSprite mLeftKnee, mRightKnee;
        /// <summary>
        /// Ground reference point for the whole figure. Only its X follows the movement; mPosition
        /// is rebuilt from it on every UpdatePose.
        /// </summary>
        private Vector2 mBasePosition;
        /// <summary>
        /// Frames left in PAUSE; it is set to PAUSE_TICKS on entry and counts down each update.
        /// </summary>
        private float mPauseTicks = 0;
        private float mRaiseTicks = 0;
        private float mBobAmount = 0;
        /// <summary>
        /// Running frame count used only for the beat bob; it advances only in ROLL, so the bob
        /// phase holds still during a pause.
        /// </summary>
        private float mTotalElapsedFrames = 0;

        private enum AnnihiwaiterState
        {
            ROLL,
            PAUSE
        }

        /// <summary>
        /// Attachment indices on the body sprite, looked up once in the constructor and used to
        /// place the knees.
        /// </summary>
        private int mLeftHipIndex;
        private int mRightHipIndex;

        private THFacingDirs mMovingDir;

        public THAnnihiwaiter(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position, null)
        {
            mBasePosition = position;

            // flip the movement direction if specified
            if (flipH)
            {
                mMovingDir = THFacingDirs.Left;
            }
            else
            {
                mMovingDir = THFacingDirs.Right;
            }

            // the body sprite shouldn't bob like this, so there's an idle animation for the body sprite
            mSprite.PlayAnimation("Idle", true);

            // The legs and knees share the body's sprite data and texture and differ only in the
            // animation they play.
            mLeftLeg = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mLeftLeg.PlayAnimation("Leg", true);

            mRightLeg = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mRightLeg.PlayAnimation("Leg", true);
            // The right leg is the left leg's art mirrored.
            mRightLeg.SetFlip(SpriteEffects.FlipHorizontally);

            mLeftKnee = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mLeftKnee.PlayAnimation("Knee", true);

            mRightKnee = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mRightKnee.PlayAnimation("Knee", true);

            mLeftHipIndex = mSprite.GetAttachmentIndex(LEFT_HIP_NAME);
            mRightHipIndex = mSprite.GetAttachmentIndex(RIGHT_HIP_NAME);

            // EnterRoll unpauses the legs. UpdatePose then places every sprite, so the figure is
            // posed before the first update; it needs the leg sprites and hip indices created
            // above.
            EnterRoll();

            UpdatePose();
        }

        /// <summary>
        /// Worked example: with mHeightlerp 0.25, the body sits 8 + (24−8)·0.25 = 12 px above the
        /// base. The legs sit 22 + (4−22)·0.25 = 17.5 px to each side, so a higher body pulls the
        /// legs inward.
        /// </summary>
        internal void UpdatePose()
        {
            // 0 to RAISED
            float bodyRaise = MathHelper.Lerp(LOWERED_BODY_Y, RAISED_BODY_Y, mHeightlerp);

            //RAISED to LOWERED
            float legRaise = MathHelper.Lerp(LOWERED_LEG_X, RAISED_LEG_X, mHeightlerp);

            // 0 to RAISED
            mPosition = mBasePosition;
            // Subtracting moves the body up, since screen Y grows downward.
            mPosition.Y -= bodyRaise;
            mSprite.SetPosition(mPosition);

            //RAISED to LOWERED
            Vector2 hipLeftPosition = mBasePosition;
            hipLeftPosition.X -= legRaise;
            mLeftLeg.SetPosition(hipLeftPosition);

            //RAISED to LOWERED
            Vector2 hipRightPosition = mBasePosition;
            hipRightPosition.X += legRaise;
            mRightLeg.SetPosition(hipRightPosition);

            //Position Knees

            Vector2 kneePosition;

            // left knee
            kneePosition = (mSprite.GetAttachmentPoint(mLeftHipIndex) + mLeftLeg.GetAttachmentPoint(0)) * 0.5f;
            mLeftKnee.SetPosition(kneePosition);

            // right knee
            kneePosition = (mSprite.GetAttachmentPoint(mRightHipIndex) + mRightLeg.GetAttachmentPoint(0)) * 0.5f;
            mRightKnee.SetPosition(kneePosition);
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult ret = base.TakeDamage(weapon, attacker, ref collisionResults);
            return ret;
        }

        /// <summary>
        /// The ADDRESS glitch swaps which leg is mirrored: the left leg becomes flipped and the
        /// right leg unflipped.
        /// </summary>
        public override void Glitch(THGlitchType glitchType)
        {
            if (glitchType == THGlitchType.ADDRESS)
            {
                mLeftLeg.SetFlip(SpriteEffects.FlipHorizontally);
                mRightLeg.SetFlip(SpriteEffects.None);
            }
            base.Glitch(glitchType);
        }

        internal void EnterRoll()
        {
            mRightLeg.SetPaused(false);
            mLeftLeg.SetPaused(false);
            mState = AnnihiwaiterState.ROLL;
        }

        /// <summary>
        /// Freezes both leg animations for PAUSE_TICKS, 60 frames, before the direction is reversed
        /// in UpdateInternal.
        /// </summary>
        internal void EnterPause()
        {
            mPauseTicks = PAUSE_TICKS;
            mRightLeg.SetPaused(true);
            mLeftLeg.SetPaused(true);
            mState = AnnihiwaiterState.PAUSE;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                float extraRaise = 0;
                // the annihiwaiter "raises" himself above the walls if he's hacked
                if (IsGlitched(THGlitchType.ADDRESS))
                {
                    // The raise ramps linearly and is clamped at RAISE_TICKS. For example, 5
                    // frames into the glitch it gives 0.75 · 5/10 = 0.375.
                    mRaiseTicks += elapsedFrames;
                    if (mRaiseTicks > RAISE_TICKS)
                    {
                        mRaiseTicks = RAISE_TICKS;
                    }
                    extraRaise = (0.75f) * (mRaiseTicks / RAISE_TICKS);
                }

                switch (mState)
                {
                    case AnnihiwaiterState.ROLL:

                        // Bob trace: with 30 frames per beat, frame 0 gives cos(0) = 1, so a bob
                        // of 0.25. Frame 30 gives one beat, cos(π) = −1, so a bob of 0. One full
                        // bob cycle therefore spans two beats.
                        mTotalElapsedFrames += elapsedFrames;
                        float framesPerBeat = DalviLin.mGame.mAudio.GetFramesPerBeat();
                        float beats = mTotalElapsedFrames / framesPerBeat;
                        beats *= MathHelper.Pi;
                        // scale by the bob rate
                        beats *= BOBS_PER_BEAT;
                        // the result of Math.Cos() lies between -1 and 1
                        mBobAmount = (float)Math.Cos(beats);
                        // now it lies between 0 and 1
                        mBobAmount = (mBobAmount + 1) * 0.5f;
                        // now it lies between 0 and 0.25
                        mBobAmount = (mBobAmount * 0.25f);
                        // The glitch raise is added on top of the bob, so a fully raised and
                        // bobbing figure reaches 0.75 + 0.25 = 1.
                        mHeightlerp = extraRaise + mBobAmount;

                        if (mMovingDir == THFacingDirs.Right)
                        {
                            mVelocity.X = SPEED;
                        }
                        else
                        {
                            mVelocity.X = -SPEED;
                        }

                        THCollidable localBounds = GetLocalCollisionBounds();
                        THCollisionResults results;
                        // Only the X results are taken below; the vertical position stays pinned
                        // to mBasePosition, and the base X follows the resolved position.
                        THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), mPosition, localBounds, mVelocity, elapsedFrames, false, out results);

                        // Move
                        mPosition.X = results.mNewPosition.X;
                        mVelocity.X = results.mNewVelocity.X;
                        mBasePosition.X = mPosition.X;

                        // The pose must be updated before the edge check, because the check reads
                        // the leg's current visual bounds.
                        UpdatePose();

                        if (mMovingDir == THFacingDirs.Right)
                        {
                            RectangleF rightLegBounds = mRightLeg.GetVisualBounds();
                            // wall to the right or no floor below? pause and turn around
                            if ((!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rightLegBounds.Right, mBasePosition.Y - 1) ||
                                 DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rightLegBounds.Right, mBasePosition.Y + 1)))
                            {
                                EnterPause();
                            }
                        }
                        else if (mMovingDir == THFacingDirs.Left)
                        {
                            RectangleF leftLegBounds = mLeftLeg.GetVisualBounds();
                            // wall to the left or no floor below? pause and turn around
                            if ((!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(leftLegBounds.Left, mBasePosition.Y - 1) ||
                                 DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(leftLegBounds.Left, mBasePosition.Y + 1)))
                            {
                                EnterPause();
                            }
                        }

                        break;

                    case AnnihiwaiterState.PAUSE:
                        // During a pause the bob keeps its last value, but the glitch raise can
                        // still change the height.
                        mHeightlerp = extraRaise + mBobAmount;
                        mPauseTicks -= elapsedFrames;
                        // When the timer expires the direction reverses and ROLL resumes. The pose
                        // is refreshed on every pause frame.
                        if (mPauseTicks <= 0)
                        {
                            if (mMovingDir == THFacingDirs.Left)
                            {
                                mMovingDir = THFacingDirs.Right;
                            }
                            else
                            {
                                mMovingDir = THFacingDirs.Left;
                            }
                            EnterRoll();
                        }
                        UpdatePose();
                        break;
                }

                // Update Legs

                mRightLeg.Update(elapsedFrames);
                mLeftLeg.Update(elapsedFrames);

                // Update Knees

                mLeftKnee.Update(elapsedFrames);
                mRightKnee.Update(elapsedFrames);
            }

            // The base update runs every frame, even when dead or paused.
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);

            // Immediate sort mode draws in call order, so the knees go down first and the legs are
            // drawn over them.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);

            // knees get drawn behind the legs
            mLeftKnee.Draw(spriteBatch);
            mRightKnee.Draw(spriteBatch);

            // legs get drawn behind the body
            mLeftLeg.Draw(spriteBatch);
            mRightLeg.Draw(spriteBatch);

            spriteBatch.End();
        }
    }
}
