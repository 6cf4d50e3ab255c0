using Microsoft.Xna.Framework;

namespace WelveRex
{
    internal class THAIFlyingLeftRightPatrolState : THAIPatrolState
    {
        protected Vector2 mLeftPatrolPosition;
        protected Vector2 mRightPatrolPosition;

        internal THAIFlyingLeftRightPatrolState(THAIComponent aiComponent, THAINPC character)
            : base(aiComponent, character)
        {
            // The patrol line is centered on the spawn position, so it runs from X − 64 to X + 64
            // at the spawn height.
            ComputePatrolEndpointsFromCenter(mNPC.GetPosition());
		}
		internal void ComputePatrolEndpointsFromCenter(Vector2 centerPos)
		{
			mLeftPatrolPosition = new Vector2(centerPos.X - 64, centerPos.Y);
			mRightPatrolPosition = new Vector2(centerPos.X + 64, centerPos.Y);
		}
		/// <summary>
		/// Builds the line rightward from the given point; ComputePatrolEndpointsFromRight mirrors
		/// this leftward. Both keep the 128-unit span.
		/// </summary>
		internal void ComputePatrolEndpointsFromLeft(Vector2 pos)
		{
			mLeftPatrolPosition = pos;
			mRightPatrolPosition = new Vector2(pos.X + (64 * 2), pos.Y);
		}

		internal void ComputePatrolEndpointsFromRight(Vector2 pos)
		{
			mLeftPatrolPosition = new Vector2(pos.X - (64 * 2), pos.Y);
			mRightPatrolPosition = pos;
		}


		internal override void Update(float elapsedFrames)
        {
            THAINPCState npcState = mNPC.GetState();

            switch (npcState)
            {
                case THAINPCState.IDLE:
                    {
						mIdleFrames -= elapsedFrames;
                        // Endpoint matching uses the locomote speed as the tolerance, so landing
                        // within one step of an endpoint counts as arriving there.
                        if (mIdleFrames <= 0.0f)
                        {
                            mIdleFrames = 0.0f;

                            Vector2 npcPosition = mNPC.GetPosition();
                            float npcLocomoteSpeed = mNPC.GetLocomotorComponent().GetSpeed();

                            if (THUtil.IsEqualVector2(npcPosition, mRightPatrolPosition, npcLocomoteSpeed))
                            {
                                mNPC.SetFacing(THFacingDirs.Left);
                                mNPC.RequestLocomote(mLeftPatrolPosition, out mNextPatrolPosition);
                            }
                            else if (THUtil.IsEqualVector2(npcPosition, mLeftPatrolPosition, npcLocomoteSpeed))
                            {
                                mNPC.SetFacing(THFacingDirs.Right);
                                mNPC.RequestLocomote(mRightPatrolPosition, out mNextPatrolPosition);
                            }
							else  if (npcPosition.X < (mLeftPatrolPosition.X - npcLocomoteSpeed))
							{
								mNPC.RequestLocomote(mRightPatrolPosition, out mNextPatrolPosition);
							}
							else if (npcPosition.X > (mRightPatrolPosition.X + npcLocomoteSpeed))
							{
								mNPC.RequestLocomote(mLeftPatrolPosition, out mNextPatrolPosition);
							}
							else  if (npcPosition.X > mLeftPatrolPosition.X)
							{
								mNPC.SetFacing(THFacingDirs.Left);
								mNPC.RequestLocomote(mLeftPatrolPosition, out mNextPatrolPosition);
							}
							else if (npcPosition.X < mRightPatrolPosition.X)
							{
								mNPC.SetFacing(THFacingDirs.Right);
								mNPC.RequestLocomote(mRightPatrolPosition, out mNextPatrolPosition);
							}
							else
							{
                                THDebug.Print("THAIPatrolState.Update() - Are left and right patrol positions the same?");
                            }
                        }
                    }
                    break;

                case THAINPCState.EMOTING:
                case THAINPCState.LOCOMOTION:
                    break;
            }

            base.Update(elapsedFrames);
        }
    }
}
