/*
 * Moves the hero and camera from one room into an adjacent one as a state stepped once per frame.
 * The constructor records whether the hero stands in one of the source room's black-fade
 * transition areas; Initialize pauses input and the hero, then either starts that fade or calls
 * TranslateToNewRoom directly, which loads the destination room, places the hero just inside its
 * entry edge and plans the camera slide as one or two legs. Update smooth-steps the camera, and
 * the hero on one of the legs, through those legs, optionally fades back in, and finally unpauses
 * everything and returns false.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THRoomTransition : DalviLinState
    {
        private enum THRoomSlideState
        {
            FADE_OUT,
            TRANSLATE_CAMERA_TO_NEW_ROOM_FIRST_AXIS,
            TRANSLATE_CAMERA_TO_NEW_ROOM_SECOND_AXIS,
            FADE_IN,
            RESUME_PLAY
        }

        /// <summary>
        /// Names the leg on which the hero moves: parallel is along the slide direction, and the
        /// hero moves in the first leg for PARALLEL_FIRST and in the second for PARALLEL_SECOND.
        /// </summary>
        private enum THSlideAxisOrder
        {
            PARALLEL_FIRST,
            PARALLEL_SECOND
        }

        /// <summary>
        /// Units per frame; a leg lasts its length divided by the chosen speed, so 240 units take
        /// 40 frames at 6 or 80 at 3.
        /// </summary>
        public const float
            PARALLEL_SCROLL_SPEED = 6.0f,
            PERPENDICULAR_SCROLL_SPEED = 3.0f;

        /// <summary>
        /// Distance inside the destination's entry edge at which the hero is placed; only downward
        /// entries use 32.
        /// </summary>
        public const float UP_LEFT_RIGHT_EXIT_MARGIN = 16.0f, DOWN_EXIT_MARGIN = 32.0f;

        /// <summary>
        /// Floor on a leg's frame count: a 30-unit leg at speed 6 lasts 15 frames, not 5.
        /// </summary>
        private const float MIN_SCROLL_TIME = 15.0f; 

        /// <summary>
        /// Fade out and fade in each last this many frames, so brightness changes by 1/15 per
        /// frame.
        /// </summary>
        public const float FADE_DURATION = 15.0f;

        private THRoom mSourceRoom, mDestRoom;
        private THHero mHero;
        private THRoomSlideDir mSlideDir;
        private THRoomSlideState mSlideState;
        private THSlideAxisOrder mSlideAxisOrder;
        private Vector2 mCameraStartPos, mCameraTargetPos;
        private Vector2 mSourceCharacterPos, mDestCharacterPos;
        private float mDistance, mFrameTotal, mFrameCount;

        /// <summary>
        /// Set when the hero's bounds touch a black-fade transition area of the source room as the
        /// transition is created; it adds the fades and keeps the normal-room-transition flag off.
        /// </summary>
        private bool mFadeToBlack;

        public THRoomTransition(THRoom sourceRoom,
            THRoom destRoom,
            THHero character,
            THRoomSlideDir slideDir)
        {
            mSourceRoom = sourceRoom;
            mDestRoom = destRoom;
            mHero = character;
            mSlideDir = slideDir;
            if (mHero.GetHeroType() == THHeroType.Drone)
            {
                ((THDrone)mHero).BreakZip();
            }

            // Taken before the room load and used as the start of the hero's smooth step.
            mSourceCharacterPos = character.GetPosition();

            if (sourceRoom.IntersectsBlackFadeTransition(
                character.GetWorldCollisionBounds().CreateBoundingRect()))
            {
                mFadeToBlack = true;
            }
        }

        public override void Initialize()
        {
            // Disable input since pausing is not quite enough for certain inputs.
            DalviLin.mGame.mInput.SetPaused(true);

            // The hero stays paused throughout and moves only through the SetPosition calls in
            // Update.
            mHero.SetPaused(true);

            // Without a fade the slide is planned now; with one, TranslateToNewRoom waits until
            // the screen is dark.
            if (mFadeToBlack)
            {
                mSlideState = THRoomSlideState.FADE_OUT;
                mFrameCount = 0.0f;
            }
            else
            {
                TranslateToNewRoom();
            }

            base.Initialize();
        }

        public override bool Update(float elapsedFrames,
            float elapsedMusicFrames)
        {
            switch (mSlideState)
            {
                case THRoomSlideState.FADE_OUT:
                    mFrameCount += elapsedFrames;

                    // When the fade ends brightness is pinned to 0 and the room is loaded while
                    // dark; TranslateToNewRoom then sets the slide state and resets mFrameCount.
                    // Before that brightness falls linearly, about 0.67 after 5 of 15 frames.
                    if (mFrameCount >= FADE_DURATION)
                    {
                        mSourceRoom.GetWorldLayer().SetPreDoorBrightness(0);
                        mFrameCount = FADE_DURATION;
                        TranslateToNewRoom();
                    }
                    else
                    {
                        float brightness = 1f - (mFrameCount / FADE_DURATION);
                        mSourceRoom.GetWorldLayer().SetPreDoorBrightness
                            (brightness);
                    }
                    break;
                case THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM_FIRST_AXIS:
                {
                    Vector2 oldPos =
                        DalviLin.GetGameplay().mCamera.GetPosition();

                    mFrameCount += elapsedFrames;

                    float percent = mFrameCount / mFrameTotal;

                    // The first leg is done: the camera snaps to its target, which becomes the
                    // second leg's start, and the new target is the full destination camera
                    // position clamped to the destination room, covering the axis the first leg
                    // held still.
                    if (percent >= 1.0f)
                    {
                        float speed;
                        // A hero moved on the first leg is snapped to its destination and the
                        // second leg runs at the perpendicular speed; otherwise the hero moves on
                        // the second leg at the parallel speed.
                        if (mSlideAxisOrder == THSlideAxisOrder.PARALLEL_FIRST)
                        {
                            // Set the player's destination
                            mHero.SetPosition(mDestCharacterPos);

                            // Set the speed at which we will scroll the camera on the second axis
                            speed = PERPENDICULAR_SCROLL_SPEED;
                        }
                        else
                        {
                            // Set the speed at which we will scroll the camera on the second axis
                            speed = PARALLEL_SCROLL_SPEED;
                        }

                        // Set the camera to its destination
                        DalviLin.GetGameplay().GetCamera().SetPosition(mCameraTargetPos);

                        // Set next starting point at target destination since this axis is complete.
                        mCameraStartPos = mCameraTargetPos;


                        Vector2 targetPos = mDestCharacterPos
                                     + mHero.GetSprite().GetCameraFollowOffset();


                        mCameraTargetPos =
                                DalviLin.GetGameplay().mCamera.ClampToRoomPixels(targetPos, mDestRoom);

                        // Move on to next phase of transition.
                        mSlideState = THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM_SECOND_AXIS;

                        mDistance = (mCameraTargetPos - mCameraStartPos).Length();
                        // Same floor as the first leg: a 30-unit second leg at speed 3 lasts 15
                        // frames rather than 10.
                        mFrameTotal = Math.Max(mDistance / speed, MIN_SCROLL_TIME);
                        mFrameCount = 0.0f;
                    }
                    else
                    {
                        Vector2 nextPosition;
                        // SmoothStep eases between fixed endpoints, so the speed sets only a leg's
                        // duration, not a constant pace.
                        Vector2.SmoothStep(ref mCameraStartPos,
                            ref mCameraTargetPos, percent, out nextPosition);
                        DalviLin.GetGameplay().mCamera.SetPosition(nextPosition);

                        if (mSlideAxisOrder == THSlideAxisOrder.PARALLEL_FIRST)
                        {
                            Vector2 heroPosition;
                            Vector2.SmoothStep(ref mSourceCharacterPos,
                                ref mDestCharacterPos, percent, out heroPosition);
                            mHero.SetPosition(heroPosition);
                        }
                    }
                }// end case.
                    break;
                case THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM_SECOND_AXIS:
                {
                    Vector2 oldPos =
                        DalviLin.GetGameplay().mCamera.GetPosition();

                    mFrameCount += elapsedFrames;

                    float percent = mFrameCount / mFrameTotal;

                    // The camera is handed back to following the hero, clamped to its current
                    // room, and updated once so it is in place before play resumes.
                    if (percent >= 1.0f)
                    {
                        if (mSlideAxisOrder == THSlideAxisOrder.PARALLEL_SECOND)
                        {
                            mHero.SetPosition(mDestCharacterPos);
                        }

                        // Set the camera to its destination
                        DalviLin.GetGameplay().mCamera.SetPosition(mCameraTargetPos);
                        DalviLin.GetGameplay().mCamera.Follow(mHero.GetSprite());
                        DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(true);
                        DalviLin.GetGameplay().mCamera.Update(elapsedFrames);

                        // RESUME_PLAY runs on the next Update, one frame after the slide or fade
                        // ends.
                        if (mFadeToBlack)
                        {
                            mFrameCount = 0.0f;
                            mSlideState = THRoomSlideState.FADE_IN;
                        }
                        else
                        {
                            mSlideState = THRoomSlideState.RESUME_PLAY;
                        }
                    }
                    else
                    {
                        Vector2 nextPosition;
                        Vector2.SmoothStep(ref mCameraStartPos,
                            ref mCameraTargetPos, percent, out nextPosition);
                        DalviLin.GetGameplay().mCamera.SetPosition(nextPosition);

                        if (mSlideAxisOrder == THSlideAxisOrder.PARALLEL_SECOND)
                        {
                            Vector2 heroPosition;
                            Vector2.SmoothStep(
                                ref mSourceCharacterPos,
                                ref mDestCharacterPos, percent, out heroPosition);
                            mHero.SetPosition(heroPosition);
                        }
                    }
                }// end case.
                break;
                case THRoomSlideState.FADE_IN:
                    mFrameCount += elapsedFrames;

                    if (mFrameCount >= FADE_DURATION)
                    {
                        mSourceRoom.GetWorldLayer().SetPreDoorBrightness(1.0f);
                        mFrameCount = FADE_DURATION;

                        mSlideState = THRoomSlideState.RESUME_PLAY;
                    }
                    else
                    {
                        // Brightness rises linearly from 0 to 1 on the same source-room world
                        // layer darkened in FADE_OUT.
                        float percent = mFrameCount / FADE_DURATION;
                        mSourceRoom.GetWorldLayer().SetPreDoorBrightness(percent);
                    }
                    break;
                case THRoomSlideState.RESUME_PLAY:
                    // The destination room is unpaused and marked fully entered; the source room
                    // stays fully paused as TranslateToNewRoom left it.
                    DalviLin.GetGameplay().SetIsInNormalRoomTransition(false);

                    // Re-enable input, and update now that we're in the new room.
                    DalviLin.mGame.mInput.SetPaused(false);
                    mDestRoom.SetFullyPaused(false);
                    mDestRoom.SetFullyInRoom(true);
                    mHero.SetPaused(false);

                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs from Initialize or when the fade out ends. It loads the destination room, fully
        /// pauses both rooms, frees the camera from following and room clamping, then sets the
        /// hero's destination, the camera's start and target, the leg order, the slide state and
        /// the first leg's duration.
        /// </summary>
        internal void TranslateToNewRoom()
        {
            DalviLin.GetGameplay().LoadRoom(mDestRoom.GetWorldLayer(), mHero,
                mDestRoom.GetName());

            mSourceRoom.SetFullyPaused(true);
            mDestRoom.SetFullyPaused(true);

            if (!mFadeToBlack)
            {
                DalviLin.GetGameplay().SetIsInNormalRoomTransition(true);
            }

            DalviLin.GetGameplay().mCamera.Detach();
            DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(false);

            // The position after LoadRoom is the base and only the coordinate across the entry
            // edge is replaced: sliding right into a room whose left edge is 640 gives X = 656
            // with Y kept.
            mDestCharacterPos = mHero.GetPosition();
            RectangleF destRoomBounds = mDestRoom.GetPixelBoundsF();

            switch (mSlideDir)
            {
                case THRoomSlideDir.RIGHT:
                    mDestCharacterPos.X = destRoomBounds.Left +
                        UP_LEFT_RIGHT_EXIT_MARGIN;
                    break;
                case THRoomSlideDir.LEFT:
                    mDestCharacterPos.X = destRoomBounds.Right -
                        UP_LEFT_RIGHT_EXIT_MARGIN;
                    break;
                case THRoomSlideDir.DOWN:
                    mDestCharacterPos.Y = destRoomBounds.Top +
                        DOWN_EXIT_MARGIN;
                    break;
                case THRoomSlideDir.UP:
                    mDestCharacterPos.Y = destRoomBounds.Bottom -
                        UP_LEFT_RIGHT_EXIT_MARGIN;
                    break;
            }

            // On stairs the hero is also moved along the other axis by the distance the entry step
            // moved it, keeping a one-to-one diagonal; only the sign of slope.Y is used. Moving
            // right 20 with slope.Y < 0 lowers Y by 20.
            if (mHero.IsOnStairs())
            {
                Vector2 diff = mDestCharacterPos - mHero.GetPosition();
                diff.X = (float)Math.Abs((double)diff.X);
                diff.Y = (float)Math.Abs((double)diff.Y);

                Vector2 slope = mHero.GetStairSlope();

                switch (mSlideDir)
                {
                    case THRoomSlideDir.RIGHT:
                        if (slope.Y < 0)
                        {
                            mDestCharacterPos.Y -= diff.X;
                        }
                        else
                        {
                            mDestCharacterPos.Y += diff.X;
                        }
                        break;
                    case THRoomSlideDir.LEFT:
                        if (slope.Y < 0)
                        {
                            mDestCharacterPos.Y += diff.X;
                        }
                        else
                        {
                            mDestCharacterPos.Y -= diff.X;
                        }
                        break;
                    case THRoomSlideDir.DOWN:
                        if (slope.Y < 0)
                        {
                            mDestCharacterPos.X -= diff.Y;
                        }
                        else
                        {
                            mDestCharacterPos.X += diff.Y;
                        }
                        break;
                    case THRoomSlideDir.UP:
                        if (slope.Y < 0)
                        {
                            mDestCharacterPos.X += diff.Y;
                        }
                        else
                        {
                            mDestCharacterPos.X -= diff.Y;
                        }
                        break;
                }
            }

            // hero was in room so start off clamped to existing camera
            Vector2 sourceCameraPos = mHero.GetPosition() +
                mHero.GetSprite().GetCameraFollowOffset();
            Vector2 destCameraPos = mDestCharacterPos +
                mHero.GetSprite().GetCameraFollowOffset();

            // The out flags say which sides of the room the clamp pushed against; together with
            // the destination's flags they decide the leg order below.
            mCameraStartPos =
                DalviLin.GetGameplay().mCamera.ClampToRoomPixels(
                    sourceCameraPos, mSourceRoom,
                    out THCollisionDirs outSourceSides);

            // If the hero's collision rectangle at its destination lies outside the destination
            // room's camera bounds, those bounds are disabled before the target is clamped.
            if (mDestRoom.GetUseCameraBounds())
            {
                RectangleF characterBounds =
                    mHero.GetLocalCollisionBounds().CreateBoundingRect();

                characterBounds.Offset(mDestCharacterPos);

                if (!characterBounds.Intersects((RectangleF)mDestRoom.GetCameraBounds()))
                {
                    mDestRoom.DisableCameraBounds();
                }
            }

            // hero has moved to new room so end clamped to new room's camera bounds
            mCameraTargetPos =
                DalviLin.GetGameplay().mCamera.ClampToRoomPixels(
                    destCameraPos, mDestRoom, out THCollisionDirs outDestSides);

            float speed = PARALLEL_SCROLL_SPEED;

            // For horizontal slides: a destination clamped at top or bottom gives a vertical first
            // leg at perpendicular speed with the hero moving on the second; a source clamped
            // there gives a horizontal first leg with the hero, then the vertical remainder;
            // otherwise one leg covers both axes with the hero. Vertical slides mirror this with
            // left and right.
            switch (mSlideDir)
            {
                case THRoomSlideDir.RIGHT:
                case THRoomSlideDir.LEFT:
                    // moving horizontally, attempt to scroll camera vertically first
                    if ((outDestSides & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
                    {
                        // hit top or bottom of room boundary before destination, so just
                        // go horizontal
                        mCameraTargetPos.X = mCameraStartPos.X;
                        mSlideAxisOrder = THSlideAxisOrder.PARALLEL_SECOND;
                        speed = PERPENDICULAR_SCROLL_SPEED;
                        mSlideState =
                            THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM_FIRST_AXIS;
                    }
                    else if ((outSourceSides & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
                    {
                        // already at top or bottom of room boundary, so just go horizontal
                        mCameraTargetPos.Y = mCameraStartPos.Y;
                        mSlideAxisOrder = THSlideAxisOrder.PARALLEL_FIRST;
                        speed = PARALLEL_SCROLL_SPEED;
                        mSlideState =
                            THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM_FIRST_AXIS;
                    }
                    else
                    {
                        // move camera along with player's horizontal movement
                        mSlideAxisOrder = THSlideAxisOrder.PARALLEL_SECOND;
                        speed = PARALLEL_SCROLL_SPEED;
                        mSlideState =
                            THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM_SECOND_AXIS;
                    }
                    break;
                case THRoomSlideDir.UP:
                case THRoomSlideDir.DOWN:
                    if ((outDestSides & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                    {
                        // hit left or right of room boundary before destination, so just
                        // go vertical
                        mCameraTargetPos.Y = mCameraStartPos.Y;
                        mSlideAxisOrder = THSlideAxisOrder.PARALLEL_SECOND;
                        speed = PERPENDICULAR_SCROLL_SPEED;
                        mSlideState =
                            THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM_FIRST_AXIS;
                    }
                    else if ((outSourceSides & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                    {
                        // already at left or right of room boundary, so just go vertical
                        mCameraTargetPos.X = mCameraStartPos.X;
                        mSlideAxisOrder = THSlideAxisOrder.PARALLEL_FIRST;
                        speed = PARALLEL_SCROLL_SPEED;
                        mSlideState =
                            THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM_FIRST_AXIS;
                    }
                    else
                    {
                        // move camera along with player's vertical movement
                        mSlideAxisOrder = THSlideAxisOrder.PARALLEL_SECOND;
                        speed = PARALLEL_SCROLL_SPEED;
                        mSlideState =
                            THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM_SECOND_AXIS;
                    }
                    break;
            }

            // First leg's duration: 200 units at speed 6 take about 33.3 frames, and any leg under
            // 90 units at 6 is raised to 15.
            Vector2 cameraDiff = mCameraTargetPos - mCameraStartPos;
            mDistance = cameraDiff.Length();
            mFrameTotal = Math.Max(mDistance / speed, MIN_SCROLL_TIME);
            mFrameCount = 0.0f;
        }
    }
}
