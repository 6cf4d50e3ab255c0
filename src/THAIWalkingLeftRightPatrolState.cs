/*
 * Drives a walking NPC back and forth between two patrol endpoints on roughly the same floor. The
 * endpoints are set from the NPC's starting position and can be rebuilt around the spot where the
 * NPC gets stuck. While the NPC is idle, an idle countdown runs down and then a locomote request
 * is sent toward one endpoint, chosen from where the NPC's X lies relative to both ends. The base
 * patrol state's update runs afterwards on every frame.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THAIWalkingLeftRightPatrolState : THAIPatrolState
    {
        /// <summary>
        /// Left and right endpoints in pixels. When the NPC is sent toward one at an endpoint or
        /// between the ends, it is overwritten with the closest reachable position.
        /// </summary>
        protected Vector2 mLeftPatrolPosition;
        protected Vector2 mRightPatrolPosition;

        internal THAIWalkingLeftRightPatrolState(THAIComponent aiComponent, THAINPC character)
            : base(aiComponent, character)
        {
            // The spawn position becomes the middle of the patrol, so both endpoints exist before
            // the first update.
            ComputePatrolEndpointsFromCenter(mNPC.GetPosition());
        }

        /// <summary>
        /// Places each endpoint 64 pixels to either side of the centre, then moves it up or down by
        /// at most 4 tiles to find ground. X is kept, so for centre X 200 the ends sit at X 136 and
        /// 264.
        /// </summary>
        internal void ComputePatrolEndpointsFromCenter(Vector2 centerPos)
        {
            mLeftPatrolPosition = new Vector2(centerPos.X - 64, centerPos.Y);
            mLeftPatrolPosition = mNPC.GetLocomotorComponent().FindFirstStandablePositionAboveOrBelow(mLeftPatrolPosition, 4);
            mRightPatrolPosition = new Vector2(centerPos.X + 64, centerPos.Y);
            mRightPatrolPosition = mNPC.GetLocomotorComponent().FindFirstStandablePositionAboveOrBelow(mRightPatrolPosition, 4);
        }

        /// <summary>
        /// Keeps the given point exactly as the left end and puts the right end 128 pixels further
        /// right, snapped to ground within 4 tiles.
        /// </summary>
        internal void ComputePatrolEndpointsFromLeft(Vector2 pos)
        {
            mLeftPatrolPosition = pos;
            mRightPatrolPosition = new Vector2(pos.X + 128, pos.Y);
            mRightPatrolPosition = mNPC.GetLocomotorComponent().FindFirstStandablePositionAboveOrBelow(mRightPatrolPosition, 4);
        }

        /// <summary>
        /// Mirror of ComputePatrolEndpointsFromLeft: the given point is kept as the right end, and
        /// the left end is placed 128 pixels to its left and snapped to ground.
        /// </summary>
        internal void ComputePatrolEndpointsFromRight(Vector2 pos)
        {
            mLeftPatrolPosition = new Vector2(pos.X - 128, pos.Y);
            mLeftPatrolPosition = mNPC.GetLocomotorComponent().FindFirstStandablePositionAboveOrBelow(mLeftPatrolPosition, 4);
            mRightPatrolPosition = pos;
        }

        internal override void Update(float elapsedFrames)
        {
			THAINPCState npcState = mNPC.GetState();
			switch(npcState)
			{
				case THAINPCState.IDLE:
				{
                    // mIdleFrames belongs to the base patrol state. The next leg starts only once
                    // it has run out, and it is then clamped to zero.
                    mIdleFrames -= elapsedFrames;
                    if (mIdleFrames <= 0)
                    {
                        mIdleFrames = 0;
                        Vector2 curPos = mNPC.GetPosition();
                        // One frame of travel at the current speed is the tolerance for being "at"
                        // an endpoint on the X axis.
                        float toleranceAmt = mNPC.GetLocomotorComponent().GetSpeed();
                        if (THUtil.IsEqualFloat(curPos.X, mRightPatrolPosition.X, toleranceAmt))
                        {
                            mNPC.SetFacing(THFacingDirs.Left);
                            // The out argument replaces the endpoint with the closest position the
                            // locomotor can reach, so later legs aim at that reachable point.
                            mNPC.RequestLocomote(mLeftPatrolPosition, out mLeftPatrolPosition);
                            mNextPatrolPosition = mLeftPatrolPosition;
                        }
                        else if (THUtil.IsEqualFloat(curPos.X, mLeftPatrolPosition.X, toleranceAmt))
                        {
                            mNPC.SetFacing(THFacingDirs.Right);
                            mNPC.RequestLocomote(mRightPatrolPosition, out mRightPatrolPosition);
                            mNextPatrolPosition = mRightPatrolPosition;
                        }
                        else if (curPos.X < mLeftPatrolPosition.X - toleranceAmt)
                        {
                            mNPC.RequestLocomote(mRightPatrolPosition, out mNextPatrolPosition);

                            // If the closest reachable point is where the NPC already stands, it
                            // can't get back. The request is dropped, and a new 128-pixel patrol
                            // is laid out with the current spot as its right end.
                            if(THUtil.IsEqualVector2(mNextPatrolPosition, curPos, toleranceAmt))
                            {
                                mNPC.CancelLocomote();
                                THDebug.Print("Tried to leash to right patrol position and failed.  Setting up new patrol here.");
                                ComputePatrolEndpointsFromRight(curPos);
                            }
                        }
                        else if (curPos.X > mRightPatrolPosition.X + toleranceAmt )
                        {
                            mNPC.RequestLocomote(mLeftPatrolPosition, out mNextPatrolPosition);
                            
                            if( THUtil.IsEqualVector2(mNextPatrolPosition, curPos, toleranceAmt) )
                            {
                                mNPC.CancelLocomote();
                                THDebug.Print("Tried to leash to left patrol position and failed.  Setting up new patrol here.");
                                ComputePatrolEndpointsFromLeft(curPos);                                
                            }
                        }
                        else if (curPos.X > mLeftPatrolPosition.X)
                        {
                            mNPC.SetFacing(THFacingDirs.Left);
                            mNPC.RequestLocomote(mLeftPatrolPosition, out mLeftPatrolPosition);
                            mNextPatrolPosition = mLeftPatrolPosition;
                        }
                        else if (curPos.X < mRightPatrolPosition.X)
                        {
                            mNPC.SetFacing(THFacingDirs.Right);
                            mNPC.RequestLocomote(mRightPatrolPosition, out mRightPatrolPosition);
                            mNextPatrolPosition = mRightPatrolPosition;
                        }
                        else
                        {
                            // Reached only when X is neither right of the left end nor left of the
                            // right end, which requires the two ends to coincide or cross.
                            THDebug.Print("THAIPatrolState.Update() - Are left and right patrol positions the same?");
                        }
                    }
				}break;
                default:
                break;
            } 
            
            // Runs for every NPC state, after any new leg has been requested.
            base.Update(elapsedFrames);
        }
    }
}
