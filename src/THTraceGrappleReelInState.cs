/*
 * Hero state while hanging straight below a grapple latch and reeling the rope in. Init takes the
 * swing geometry from THTraceGrappleSwingState.ComputeSwingRadius and places the hero below the
 * latch, or makes the hero fall off if that fails. Each Update moves the radius toward
 * mReelInRadius at REEL_SPEED, and once it gets there Up and Down change it by one unit per frame.
 * The hero is then swept to the new spot against room collision. A collision, a Jump press, or
 * sideways movement without LockPosition leaves the state, and weapons cannot fire meanwhile.
 */
using Microsoft.Xna.Framework;
using System;
namespace WelveRex
{
    internal class THTraceGrappleReelInState : THTraceState
    {
        internal THTraceGrappleReelInState() : base(THHeroStates.GRAPPLE_REEL_IN)
        {
            mGrounded = false;
        }
        public override bool CanFire(THWeapon weapon)
        {
            return false;
        }
        public override THCharacterState Init(THCharacter character)
        {
            // The plain entry does not start a retract.
            return Init(character, false);
        }
        public THCharacterState Init(THCharacter character, bool retract)
        {
            base.Init(character);
            mTrace.SetGroundNPC(null);
            THSprite sprite = (THSprite)mTrace.GetSprite();
            mRetract = retract;
            Vector2 result;

            if (!THTraceGrappleSwingState.ComputeSwingRadius(mTrace, out mLatchPosition, out mMuzzleToFeetDistance, out mRadius, out mReelInRadius, out mMaxRadius, out result))
            {
                mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                return THTraceGrappleSwingState.ExitSwing(mTrace, THJumpSubState.FALL, 0f);
            }
            mTrace.mSprite.PlayAnimation("GrappleReelIn", true);
            Vector2 attachmentOffset = sprite.GetAttachmentOffset(0);
            // Overwrites the muzzle-to-feet distance from ComputeSwingRadius with the height of
            // attachment 0.
            mMuzzleToFeetDistance = Math.Abs(attachmentOffset.Y);
            if (mRetract)
            {
                // A retract reels all the way down to the 12-unit minimum radius.
                mReelInRadius = 12f;
            }
            DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(30f);
            Vector2 vector = -Vector2.UnitY * mRadius;
            // This equals latch + (0, radius) - offset, so attachment 0 sits radius units from the
            // latch along +Y.
            Vector2 position = mLatchPosition - vector - attachmentOffset;
            mTrace.SetPosition(position);
            mTrace.mGrapple.EnterSwing();
            return this;
        }
        public override THCharacterState Update(float elapsedFrames)
        {
            if (!mRetract)
            {
                // Pressing Item3 during the state starts a full retract.
                if (mTrace.mInput.ActionDepressed(THInputActions.Item3))
                {
                    mRetract = true;
                }
            }
            if (mRetract)
            {
                // A retract lowers the target by REEL_SPEED per frame until it would drop under
                // 12, where it clamps and the retract ends.
                mReelInRadius -= elapsedFrames * REEL_SPEED;
                if (mReelInRadius < 12f)
                {
                    mReelInRadius = 12f;
                    mRetract = false;
                }
            }
            if (mRadius > mReelInRadius)
            {
                // Closes the gap at REEL_SPEED per frame without overshooting; for example, radius
                // 50 and target 12 take 19 one-frame updates.
                mRadius -= elapsedFrames * REEL_SPEED;
                if (mRadius < mReelInRadius)
                {
                    mRadius = mReelInRadius;
                    mRetract = false;
                }
            }
            else if (mTrace.mInput.ActionDown(THInputActions.Down))
            {
                // Down lengthens the rope up to mMaxRadius, and the target follows so the reel
                // does not pull it back.
                mRadius += elapsedFrames * 1f;
                if (mRadius > mMaxRadius)
                {
                    mRadius = mMaxRadius;
                }
                mReelInRadius = mRadius;
            }
            else if (mTrace.mInput.ActionDown(THInputActions.Up))
            {
                mRadius -= elapsedFrames * 1f;
                if (mRadius < 12f)
                {
                    mRadius = 12f;
                }
                mReelInRadius = mRadius;
            }
            Vector2 position = mTrace.GetPosition();
            Vector2 a = mLatchPosition + Vector2.UnitY * mRadius;
            Vector2 attachmentOffset = mTrace.mSprite.GetAttachmentOffset(0);
            Vector2 newPosition = a - attachmentOffset;
            Vector2 zero = Vector2.Zero;
            if (elapsedFrames > 0f)
            {
                // The move is expressed as a velocity over elapsedFrames, so the collision test
                // sweeps exactly this step; with zero frames the velocity stays zero.
                zero = (newPosition - position) / elapsedFrames;
            }

            THCollisionResults result;
            THRectanglePhysics.ComputeCharacterVersusRoomCollision(mTrace, DalviLin.GetGameplay().GetCurrentRoom(), position, mTrace.GetLocalCollisionBounds(), zero, elapsedFrames, false, out result);

            // Any collision ends the hang. Only a pure Bottom hit that ElevateToTerrain can settle
            // on lands the hero into IDLE; every other case falls.
            if ((int)result.mCollisionDirs != 0)
            {
                mTrace.SetPosition(result.mNewPosition);
                mTrace.SetVelocity(Vector2.Zero);
                mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                if (result.mCollisionDirs == THCollisionDirs.Bottom)
                {
                    Vector2 point = mTrace.GetPosition();
                    int surfaceType;
                    if (THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref point, mTrace.GetLocalCollisionBounds().CreateBoundingRect(), false, false, out surfaceType, (THHero)mTrace))
                    {
                        mTrace.SetPosition(point);
                        mHero.GetCurrentSurfaceEffect().PlayLanding(mTrace.GetPosition());
                        mTrace.PlayIdleAnim(true);
                        THTraceGrappleSwingState.Cleanup(mTrace);
                        return mTrace.SetState(THHeroStates.IDLE);
                    }
                }
                mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                return THTraceGrappleSwingState.ExitSwing(mTrace, THJumpSubState.FALL, elapsedFrames);
            }
            // Without a collision, the hero snaps to the computed spot.
            mTrace.SetPosition(newPosition);
            if (mTrace.mInput.ActionDepressed(THInputActions.Jump))
            {
                return THTraceGrappleSwingState.ExitSwing(mTrace, THJumpSubState.FALL, elapsedFrames);
            }
            // Sideways movement without LockPosition hands over to the swing state.
            if (!mTrace.GetInput().ActionDown(THInputActions.LockPosition) && mTrace.mMovingDir != THFacingDirs.None)
            {
                return ((THTraceGrappleSwingState)mTrace.SetState(THHeroStates.GRAPPLE_SWING)).Init(mTrace, false);
            }
            return this;
        }

        private Vector2 mLatchPosition;
        private float mRadius;
        private float mReelInRadius;
        private float mMaxRadius;
        private float mMuzzleToFeetDistance;
        private bool mRetract;
        private const float REEL_SPEED = 2f;
    }
}
