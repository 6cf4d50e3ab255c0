/*
 * A fish with a long tail that waits at one end of a 144-unit span and, after a cooldown, leaps in
 * an arc to the other end when the hero's collision centre is near either end. It rotates along
 * the arc, then sinks out of sight for 15 frames and toggles mFlipH so the next leap goes back the
 * other way between the same two points. The tail is a chain of sprites hung from attachment point
 * 0 and straightened along the body's axis at construction and after each leap. flipV mirrors the
 * arc and the angles vertically for the whole life of the fish. mFrameCount is the single timer
 * that all three states share, and it is reset on every transition.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    [THFactory(typeof(THProngFish))]
    class THProngFish : THNPC
    {
        private enum THProngFishStates
        {
            IDLE,
            ATTACK,
            ENTER_TUBE,
        }

        const float SPEED = 5.0f;
        const float X_ATTACK_RANGE = 64.0f;
        const float Y_ATTACK_RANGE = 144.0f;
        /// <summary>
        /// Horizontal span between mStartPosition and mEndPosition, fixed at construction.
        /// </summary>
        const float JUMP_DISTANCE = 144.0f;
        /// <summary>
        /// Peak height of the leap, reached at t = 0.5, where sqrt(sin(π/2)) = 1.
        /// </summary>
        const float JUMP_HEIGHT = 112.0f;
        /// <summary>
        /// Length of one leap in frames.
        /// </summary>
        const float FLIGH_DURATION = 45.0f;
        const float COOLDOWN = 20.0f;
        /// <summary>
        /// Body segments; the end piece is added after them at index NUM_TAIL_SEGS.
        /// </summary>
        const int NUM_TAIL_SEGS = 15;
        const float ENTER_TUBE_SPEED = 8.0f;
        /// <summary>
        /// Sinking lasts 15 frames at 8 units per frame, which is 120 units.
        /// </summary>
        const float ENTER_TUBE_FRAMES = 15.0f;

        THSpriteChain mTail;
        THProngFishStates mState = THProngFishStates.IDLE;
        /// <summary>
        /// Toggled after each leap, so it alternates the leap direction; mFlipV never changes after
        /// construction.
        /// </summary>
        bool mFlipH;
        bool mFlipV;
        float mFrameCount = 0.0f;
        Vector2 mStartPosition;
        Vector2 mEndPosition;
        /// <summary>
        /// Written by each state and applied to the sprite at the end of each non-stunned update
        /// that does not return early.
        /// </summary>
        float mAngle;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THProngFish", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THProngFish(content, npcData, position, flipH, flipV);
        }

        public THProngFish(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
            : base(content, npcData, position)
        {
            string idleAnim = "Idle";
            string tailAnim = "TailSeg";
            string tailEndAnim = "TailEnd";
            mSprite.PlayAnimation(idleAnim);
            mStartPosition = position;
            mEndPosition = position;
            // Example: spawn X 500 gives start 356 and end 500 when flipped, or start 500 and end
            // 644 when not; the fish always spawns at one of the two ends.
            if (flipH) mStartPosition.X -= JUMP_DISTANCE;
            else mEndPosition.X += JUMP_DISTANCE;

            mPosition = position;
            mFlipH = flipH;
            mFlipV = flipV;
            mSprite.SetPosition(mPosition);

            mState = THProngFishStates.IDLE;
            // Upside-down fish are rotated by π so the body and tail point the other way.
            if (mFlipV) mAngle = (float)Math.PI;
            else mAngle = 0.0f;
            mSprite.SetAngle(mAngle);

            var tailStart = mSprite.GetAttachmentPoint(0);

            //setup the links
            mTail = new THSpriteChain(tailStart, THSpriteChainType.UNIDIRECTIONAL, 0x10);
            mTail.SetGravity(0);
            mTail.SetInertialMultiplier(0);

            int keyIndex = 0;
            for (int i = 0; i < NUM_TAIL_SEGS; i++)
            {
                var tail = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
                // Alternates TailSeg1 and TailSeg2, since keyIndex cycles 0, 1, 0, 1.
                tail.PlayAnimation(tailAnim + (keyIndex + 1), true);

                float connectorHeight = tail.GetVisualBounds().Height;
                // Only the first segment uses half its height as the connector length.
                if (i == 0) {
                    connectorHeight *= 0.5f;
                }

                keyIndex = (keyIndex + 1) % 2;

                mTail.SetSprite(tail, new Vector2(0, connectorHeight), i);
            }

            var tail2 = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            tail2.PlayAnimation(tailEndAnim, true);

            // The end piece's connector is half the height of the last body segment, and it turns
            // to follow its velocity.
            float connectorHeight2 = mTail.GetSprite(NUM_TAIL_SEGS - 1).GetVisualBounds().Height * 0.5f;
            mTail.SetSprite(tail2, new Vector2(0, connectorHeight2), NUM_TAIL_SEGS).SetVelocityAligned(true);

            // Straightened along the same vertical axis the body faces, downward normally or
            // upward when flipped.
            if (mFlipV)
                mTail.Straighten(-Vector2.UnitY, 1.0f);
            else
                mTail.Straighten(Vector2.UnitY, 1.0f);

            mSprite.AttachSprite(mTail, 0);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // Stun freezes the state machine and the angle.
                if (mDamageStunFrames == 0)
                {
                    var state = mState;
                    switch (state)
                    {
                        case THProngFishStates.IDLE:
                            {
                                mFrameCount += elapsedFrames;
                                if (mFrameCount >= COOLDOWN)
                                {
                                    // Clamping keeps the timer at COOLDOWN, so the range check
                                    // repeats every frame until the hero is in range.
                                    mFrameCount = COOLDOWN;

                                    //check if in range
                                    var rightDiff = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() - mStartPosition;
                                    var leftDiff = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() - mEndPosition;
                                    if (Math.Abs(rightDiff.X) <= X_ATTACK_RANGE || Math.Abs(leftDiff.X) <= X_ATTACK_RANGE)
                                    {
                                        if (Math.Abs(rightDiff.Y) <= Y_ATTACK_RANGE || Math.Abs(leftDiff.Y) <= Y_ATTACK_RANGE)
                                        {
                                            //go on the attack!
                                            mState = THProngFishStates.ATTACK;
                                            mFrameCount = 0.0f;
                                            PlayAdditionalSound("Roar1", mPosition);
                                        }
                                    }
                                }
                            }
                            break;
                        case THProngFishStates.ATTACK:
                            {
                                mFrameCount += elapsedFrames;

                                //if we're done, then disappear and re-emerge on the other side
                                if (mFrameCount >= FLIGH_DURATION)
                                {
                                    mFrameCount = 0.0f;
                                    mState = THProngFishStates.ENTER_TUBE;
                                    return;
                                }

                                // t runs from 0 to just under 1 and is reversed when flipped, so
                                // Lerp goes from end to start.
                                float t = mFrameCount / FLIGH_DURATION;

                                if (mFlipH)
                                    t = 1.0f - t;

                                float rads = t * (float)Math.PI;

                                // sin is non-negative on 0..π, so the square root is defined.
                                // Example: t = 0.5 gives -112, which is 112 units up; t = 0.1
                                // gives sqrt(0.309) ≈ 0.556, about 62 units up, so the arc climbs
                                // faster than a plain sine.
                                float valY = (-(float)Math.Sqrt((float)Math.Sin((double)rads))) * JUMP_HEIGHT;

                                if (mFlipV)
                                    valY = -valY;

                                mPosition = Vector2.Lerp(mStartPosition, mEndPosition, t);
                                mPosition.Y = mStartPosition.Y + valY;

                                // The angle sweeps π over the leap to follow the arc; flipped
                                // leaps add π so the fish faces its direction of travel.
                                if (mFlipH)
                                    mAngle = rads + (float)Math.PI;
                                else
                                    mAngle = rads;

                                // Vertical mirror of the angle to match the inverted arc.
                                if (mFlipV)
                                    mAngle = (float)Math.PI - mAngle;
                            }
                            break;
                        case THProngFishStates.ENTER_TUBE:
                            {
                                mFrameCount += elapsedFrames;

                                // Sinks away from the surface side: downward normally, upward when
                                // flipV is set.
                                if (mFlipV)
                                    mPosition.Y -= ENTER_TUBE_SPEED * elapsedFrames;
                                else
                                    mPosition.Y += ENTER_TUBE_SPEED * elapsedFrames;

                                if (mFrameCount >= ENTER_TUBE_FRAMES)
                                {
                                    //flip horizontally
                                    mFlipH = !mFlipH;

                                    if (mFlipV)
                                    {
                                        mAngle = (float)Math.PI;
                                        mTail.Straighten(-Vector2.UnitY, 1.0f);
                                    }
                                    else
                                    {
                                        mAngle = 0.0f;
                                        mTail.Straighten(Vector2.UnitY, 1.0f);
                                    }

                                    // Returns before SetAngle, so the reset angle is applied on
                                    // the next update.
                                    mFrameCount = 0.0f;
                                    mState = THProngFishStates.IDLE;
                                    return;
                                }
                            }
                            break;

                    }

                    mSprite.SetAngle(mAngle);
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);
        }
    }
}
