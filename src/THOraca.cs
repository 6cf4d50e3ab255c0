/*
 * Drives a rideable mount that carries Indra back and forth between numbered station regions along
 * a room's X axis. On room activation it gathers the room's OracaStation regions into an array
 * ordered by their StationNum property. It then stands at the station closest to Indra, facing
 * toward the room's center. When Indra mounts, the camera scale goes to 2 and GoToNextStation
 * turns the fractional position from GetCurrentStation into a neighbouring target index. It then
 * either starts a turn or starts walking. Each update walks toward mTargetStation, snaps onto it
 * and idles on arrival, or finishes a turn and asks GoToNextStation for the next target again.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THOraca : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// In WALK the mount moves toward mTargetStation. In TURN it waits for the turn animation
        /// to finish before flipping facing. In IDLE it does not move.
        /// </summary>
        enum THOracaState
        {
            WALK,
            TURN,
            IDLE,
        }

        #endregion

        /// <summary>
        /// Per-frame horizontal speed. It is also the tolerance used to decide that a position has
        /// reached a station.
        /// </summary>
        private const float RUN_SPEED = 6;
        private const float ATTACK_PERIOD = 24;
        private THOracaState mState = THOracaState.WALK;
        private THSoundEffect mGallopSound;

        /// <summary>
        /// Indexed by each region's StationNum. GetCurrentStation expects station X positions to
        /// increase with the index.
        /// </summary>
        private THGenericRegion[] mStations;
        private int mCurrentStationIndex;
        private int mTargetStationIndex;
        private THGenericRegion mCurrentStation;
        private THGenericRegion mTargetStation;
        private Vector2 mBasePosition;

        public THOraca(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject) :
            base(content, npcData, position, null)
	    {
            // Replaces the WALK field initializer, so the mount stands still until someone rides
            // it.
            mState = THOracaState.IDLE;
            mSprite.PlayAnimation("Oraca", true);
            mGallopSound = GetAdditionalSound("Gallop");
	    }

        /// <summary>
        /// Returns a float station coordinate. An integer i means the mount is within RUN_SPEED of
        /// station i. A value between i and i + 1 means it is strictly between those stations, with
        /// the fraction of the way covered. Example: station 1 at X=100, station 2 at X=300 and the
        /// mount at X=150 give 1 + 50/200 = 1.25. The last station is never tested for closeness
        /// inside the loop. Because arrival snaps X exactly onto a station, a mount standing on the
        /// last station fails the strict between test and falls through to Length - 1.
        /// </summary>
        private float GetCurrentStation()
        {
            for (int i = 0; i < mStations.Length - 1; i++)
            {
                THGenericRegion currentStation = mStations[i];
                Vector2 currentPos = GetTargetPosition(currentStation);

                // The match returns the loop index as an exact float, which lets GoToNextStation
                // compare the result with == against 0 and Length - 1.
                if (THUtil.IsEqualFloat(currentPos.X, mPosition.X, RUN_SPEED))
                {
                    return i;
                }

                THGenericRegion nextStation = mStations[i + 1];
                Vector2 nextPos = GetTargetPosition(nextStation);

                if (mPosition.X > currentPos.X && mPosition.X < nextPos.X)
                {
                    float segmentLength = nextPos.X - currentPos.X;
                    float progress = (mPosition.X - currentPos.X) / segmentLength;

                   return i + progress;
                }
            }

            return mStations.Length- 1;
        }

        /// <summary>
        /// A station's target point is the bottom center of its bounding rectangle. A null station
        /// falls back to the entry at mTargetStationIndex. With no stations, an out-of-range index
        /// or a null entry, the result is Vector2.Zero.
        /// </summary>
        private Vector2 GetTargetPosition(THGenericRegion station)
        {           
            if (station != null)
            {
                RectangleF rect = station.GetBounds().CreateBoundingRect();
                return rect.GetBottomCenter();
            }
            else if (mStations != null && mStations.Length > mTargetStationIndex)
            {
                if (mStations[mTargetStationIndex] != null)
                {
                    return mStations[mTargetStationIndex].GetBounds().CreateBoundingRect().GetBottomCenter();
                }
                else
                {
                    return Vector2.Zero;
                }
            }
            else
            {
                return Vector2.Zero;
            }            
        }

        public override void OnRoomActivate()
        {
            base.OnRoomActivate();

            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();

            // The room must contain at least one OracaStation region, because regions[0] is read
            // as the starting choice before the loop runs.
            List<THGenericRegion> regions = room.GetGenericRegionsMatching("OracaStation");
            mStations = new THGenericRegion[regions.Count];
            mCurrentStationIndex = 0;
            mCurrentStation = regions[0];
            float bestDist = Single.MaxValue;

            for (int i = 0; i < regions.Count; i++)
            {
                THGenericRegion region = regions[i];
                int stationNum = 0;
                // A missing or unparsable StationNum counts as 0. The values must be distinct and
                // lie within 0 to Count - 1, since each one is used directly as the array index.
                int.TryParse(region.GetMapObject().GetProperty("StationNum"), out stationNum);
                mStations[stationNum] = region;
                // The station whose center is nearest Indra becomes the starting station. Ties
                // keep the earlier region.
                Vector2 diff = region.GetBounds().GetCenter() - DalviLin.GetGameplay().GetIndra().GetPosition();

                if (diff.Length() < bestDist)
                {
                    bestDist = diff.Length();
                    mCurrentStationIndex = stationNum;
                    mCurrentStation = region;
                }
            }

            // The mount faces toward the room's center: it faces right when the station lies left
            // of the room's midpoint.
            if (room.GetPixelBounds().Center.X > mCurrentStation.GetBounds().GetCenter().X)
            {
                mFacing = THFacingDirs.Right;
            }
            else
            {
                mFacing = THFacingDirs.Left;
            }

            // A right-facing mount uses FlipHorizontally, so the unflipped art faces left.
            // UpdateInternal reapplies the same mapping every frame.
            if (mFacing == THFacingDirs.Right)
            {
                mSprite.SetFlip(SpriteEffects.FlipHorizontally);
            }
            else
            {
                mSprite.SetFlip(SpriteEffects.None);
            }

            // The mount is snapped to the station's bottom-center point, so a later
            // GetCurrentStation call lands exactly on this index.
            mPosition = GetTargetPosition(mCurrentStation);
            mBasePosition = mPosition;
            mSprite.SetPosition(mPosition);
            mSprite.SetCameraFollowOffset(new Vector2(0, -160));
        }

        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
        }

        /// <summary>
        /// Only Indra can ride. Other heroes are ignored and the base mount logic is not run for
        /// them.
        /// </summary>
        public override void OnHeroMount(THHero hero)
        {
            if (hero == DalviLin.GetGameplay().GetIndra())
            {
                base.OnHeroMount(hero);
                THCamera camera = DalviLin.GetGameplay().GetCamera();

                // The render target scale is raised to 2 before the camera zoom. OnHeroDismount
                // returns the camera scale to 1 but leaves the render target scale as it is.
                if (DalviLin.mGraphics.GetRenderTargetScale() != 2.0f)
                {
                    DalviLin.mGraphics.SetRenderTargetScale(2.0f);
                }

                camera.SetScreenScale(2.0f, 30);

                GoToNextStation();
            }
        }

        /// <summary>
        /// Only Indra's dismount is handled. A mount that is mid-walk stops where it stands. A
        /// mount that is mid-turn finishes turning, then goes idle because no rider remains.
        /// </summary>
        public override void OnHeroDismount(THHero hero)
        {
            if (hero == DalviLin.GetGameplay().GetIndra())
            {
                base.OnHeroDismount(hero);
                THCamera camera = DalviLin.GetGameplay().GetCamera();
                camera.SetScreenScale(1.0f, 30);

                if (mState == THOracaState.WALK)
                {
                    EnterIdle();
                }
            }
        }

        /// <summary>
        /// At either end station the target is the single neighbour. If the mount faces away from
        /// it, it turns and returns early; the TURN case calls back here after the flip while a
        /// rider remains. Between the ends, a rider facing the other way triggers a turn first.
        /// After that, facing right targets floor + 1. Facing left targets the floor station when
        /// the position is fractional, otherwise floor - 1. Examples: 1.25 facing left gives 1, 2.0
        /// facing left gives 1, and 1.25 facing right gives 2.
        /// </summary>
        internal void GoToNextStation()
        {
            float currentStation = GetCurrentStation();
            
            if (currentStation == mStations.Length - 1)
            {
                mTargetStationIndex = mStations.Length - 2;

                if (mFacing != THFacingDirs.Left)
                {
                    EnterTurn();
                    return;
                }
                else
                {
                    EnterWalk();
                }
            }
            else if (currentStation == 0)
            {
                mTargetStationIndex = 1;

                if (mFacing != THFacingDirs.Right)
                {
                    EnterTurn();
                    return;
                }
                else
                {
                    EnterWalk();
                }
            }
            else
            {
                if (mMountedHeroes != null && mMountedHeroes.Count > 0)
                {
                    // The mState check keeps a call made while the turn is still in progress from
                    // restarting the turn.
                    if (mMountedHeroes[0].GetFacing() != mFacing && mState != THOracaState.TURN)
                    {
                        EnterTurn();
                        return;
                    }
                }

                if (mFacing == THFacingDirs.Right)
                {
                    mTargetStationIndex = (int)currentStation + 1;
                }
                else
                {
                    // The remainder of a division by 1 is the fractional part, so a value above
                    // zero means the mount sits between two stations.
                    if (currentStation % 1 > 0)
                    {
                        mTargetStationIndex = (int)currentStation;
                    }
                    else
                    {
                        mTargetStationIndex = (int)currentStation - 1;
                    }
                }
                
                EnterWalk();
            }

            // Only the walking paths reach this line. Turning paths return early, so
            // mTargetStation keeps its old value until the turn finishes and this method runs
            // again.
            mTargetStation = mStations[mTargetStationIndex];
        }

        private void EnterIdle()
        {
            mSprite.PlayAnimation("Oraca", true);
            mState = THOracaState.IDLE;
        }

        private void EnterTurn()
        {
            // Facing is not flipped here; it flips in UpdateInternal once this non-looping-checked
            // animation reports finished.
            mSprite.PlayAnimation("OracaTurn", true);
            mState = THOracaState.TURN;
        }

        private void EnterWalk()
        {
            mState = THOracaState.WALK;
            mSprite.PlayAnimation("OracaWalk", true);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // Any rider that is not the current hero is dismounted every frame, so control
                // switching away from Indra ends the ride.
                if (mMountedHeroes != null && mMountedHeroes.Count > 0)
                {
                    for (int i = 0; i < mMountedHeroes.Count; i++)
                    {
                        THHero hero = mMountedHeroes[i];

                        if (hero != DalviLin.GetGameplay().GetHero())
                        {
                            OnHeroDismount(hero);
                        }
                    }
                }

                // While damage-stunned the mount neither moves, turns nor updates its flip.
                if (mDamageStunFrames == 0)
                {
                    switch (mState)
                    {
                        case THOracaState.WALK:
                            if (mFacing == THFacingDirs.Right)
                            {
                                mVelocity.X = RUN_SPEED;
                            }
                            else
                            {
                                mVelocity.X = -RUN_SPEED;
                            }

                            // Movement is checked against the projected position, so arrival is
                            // detected a frame early rather than overshooting the station.
                            Vector2 newPos = mPosition + mVelocity * elapsedFrames;
                            Vector2 destPos = GetTargetPosition(mTargetStation);

                            // Within RUN_SPEED of the target, X snaps exactly onto it. This exact
                            // value lets GetCurrentStation return a whole station index for the
                            // next leg.
                            if (THUtil.IsEqualFloat(newPos.X, destPos.X, RUN_SPEED))
                            {
                                newPos.X = destPos.X;
                                mCurrentStationIndex = mTargetStationIndex;
                                mCurrentStation = mTargetStation;
                                EnterIdle();
                            }

                            SetPosition(newPos);

                            // play step sounds
                            if (mSprite.GetKeyFrameIndex() != mSprite.GetPreviousFrameIndex())
                            {
                                // The gallop sound plays once, on the frame where the walk
                                // animation moves onto key frame 1.
                                if (mSprite.GetKeyFrameIndex() == 1)
                                {
                                    mGallopSound.Play();
                                }
                            }
                            break;
                        case THOracaState.TURN:
                            // Facing flips only when the turn animation completes. With a rider
                            // the trip continues through GoToNextStation; otherwise the mount
                            // idles.
                            if (mSprite.IsFinished())
                            {
                                if (mFacing == THFacingDirs.Right)
                                {
                                    mFacing = THFacingDirs.Left;
                                }
                                else
                                {
                                    mFacing = THFacingDirs.Right;
                                }

                                if (mMountedHeroes != null && mMountedHeroes.Count >= 1)
                                {
                                    GoToNextStation();
                                }
                                else
                                {
                                    EnterIdle();
                                }                                
                            }
                            break;
                        case THOracaState.IDLE:
                            break;
                    }
                    if (mFacing == THFacingDirs.Right)
                    {
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        mSprite.SetFlip(SpriteEffects.None);
                    }
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }    
}
