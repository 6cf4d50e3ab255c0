/*
 * Moves the hero from one room to another through a linked pair of doors, as a frame-driven state
 * machine run by Update until it returns false. Initialize pauses input and the hero, picks a
 * slide direction from which side of the source door the hero stands on, and chooses fade length
 * and exit margin from the room type, music and trap-door property. Update then carries out the
 * stages in order: it pulls the hero into the door, optionally zooms, and fades out.
 * TranslateToNewRoom loads the destination, places the hero at the far door and starts a camera
 * glide. After that the destination fades in, the hero is pushed out, and boss rooms with an
 * unbeaten boss go through pauses, roars and fades. RESUME_PLAY unpauses everything and may queue
 * the boss's meeting cutscene.
 */
using System;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THUdugDoorRoomTransition : DalviLinState
    {
        /// <summary>
        /// Speeds are in pixels per frame: the camera glides at 8, and the hero is pulled in and
        /// pushed out at 1.5.
        /// </summary>
        public static float SCROLL_SPEED = 8.0f;
        public static float SUCK_SPEED = 1.5f;
        /// <summary>
        /// Exit margins are the extra pixels the hero must travel past the far edge of the
        /// destination door before being released.
        /// </summary>
        public static float BOSS_DOOR_EXIT_MARGIN = 16.0f;
        public static float TRAP_DOOR_EXIT_MARGIN = 16.0f;
        /// <summary>
        /// Durations of the boss-room pause and of the boss's own brightness fade, in frames.
        /// </summary>
        public static float BOSS_ROOM_DRAMATIC_PAUSE_DURATION = 60.0f;
        public static float BOSS_FADE_DURATION = 90.0f;

        /// <summary>
        /// Initialize overwrites this: 16 for boss or trap doors, 8 for downward exits, 4
        /// otherwise.
        /// </summary>
        public float mExitMargin = UP_LEFT_RIGHT_EXIT_MARGIN;
        public const float UP_LEFT_RIGHT_EXIT_MARGIN = 4.0f;
        public const float DOWN_EXIT_MARGIN = 8.0f;
        private const float ZOOM_DURATION = 60.0f;

        /// <summary>
        /// Fade lengths in frames: 15 for an ordinary door, 30 into a boss room, and 60 when the
        /// two rooms play different music tracks.
        /// </summary>
        public const float NORMAL_FADE_DURATION = 15.0f;
        public const float BOSS_ROOM_FADE_DURATION = 30.0f;
        public const float MUSIC_CHANGE_FADE_DURATION = 60.0f;
        public float mFadeDuration = NORMAL_FADE_DURATION;

        private THUdugDoor mSourceDoor;
        private THUdugDoor mDestDoor;

        private THRoom mSourceRoom;
        private THRoom mDestRoom;

        private THHero mCharacter;

        private THRoomSlideDir mSlideDir;
        private THRoomSlideState mSlideState;

        /// <summary>
        /// Screen scale goes from mStartScreenScale to mEndScreenScale across the trip. The
        /// render-target scale is applied in TranslateToNewRoom.
        /// </summary>
        private float mStartScreenScale = 1.0f;
        private float mEndScreenScale = 1.0f;
        private float mEndRenderTargetScale = 1.0f;

        private Vector2 mCameraStartPos;
        private Vector2 mCameraTargetPos;

        /// <summary>
        /// Camera glide data: mFrameTotal is reused as the length of whichever timed stage is
        /// running, and mFrameCount counts up toward it.
        /// </summary>
        private float mDistance;
        private float mFrameTotal;
        private float mFrameCount;
        private bool mTrapDoor;

        private enum THRoomSlideState
        {
            SUCK_CHARACTER_INTO_DOOR,
            ZOOM_IN,
            FADE_OUT,
            TRANSLATE_CAMERA_TO_NEW_ROOM,
            FADE_IN,
            SPIT_CHARACTER_OUT_OF_DOOR,
            BOSS_ROOM_DRAMATIC_PAUSE,
            BOSS_ROOM_FADE_IN,
            BOSS_ROOM_DRAMATIC_PAUSE_2,
            BOSS_FADE_IN,
            RESUME_PLAY,
        }

        /// <summary>
        /// When false, all brightness and door-alpha changes are skipped, but each stage still
        /// takes its full time.
        /// </summary>
        private bool mDoFade;

        public THUdugDoorRoomTransition(THUdugDoor sourceDoor, string destDoor, string destRoom, THHero character, bool fade)
            : base()
        {
            mSourceDoor = sourceDoor;
            mSourceRoom = DalviLin.GetGameplay().GetCurrentRoom();

            // The destination room is looked up by name in the current room's world layer, and the
            // door by name within that room.
            mDestRoom = DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().GetRoom(destRoom);
            mDestDoor = mDestRoom.GetUdugDoor(destDoor);

            mCharacter = character;

            // Probably leaving drone-chain-mode, so let's just do this.
            if (mCharacter.GetHeroType() == THHeroType.Drone)
            {
                ((THDrone)mCharacter).BreakZip();
            }

            mDoFade = fade;
        }

        public override void Initialize()
        {
            // Input and the hero stay paused until SPIT_CHARACTER_OUT_OF_DOOR or RESUME_PLAY
            // releases them.
            DalviLin.mGame.mInput.SetPaused(true);
            mCharacter.SetPaused(true);

            RectangleF charBounds = mCharacter.GetWorldCollisionBounds().CreateBoundingRect();

            mSlideState = THRoomSlideState.SUCK_CHARACTER_INTO_DOOR;

            // On a vertical door, a hero left of the door's X slides RIGHT, otherwise LEFT. On a
            // horizontal door, a hero above the door's Y slides DOWN, otherwise UP.
            if( mSourceDoor.GetOrientation() == THDoorOrientation.VERTICAL )
            {
                if( charBounds.X < mSourceDoor.GetPosition().X )
                {
                    mSlideDir = THRoomSlideDir.RIGHT;
                }
                else
                {
                    mSlideDir = THRoomSlideDir.LEFT;
                }
            }
            else
            {
                if( charBounds.Y < mSourceDoor.GetPosition().Y )
                {
                    mSlideDir = THRoomSlideDir.DOWN;
                }
                else
                {
                    mSlideDir = THRoomSlideDir.UP;
                }
            }

            // Boss rooms take precedence over the direction and music checks, so a boss room
            // always uses the 30-frame fade even if its music differs.
            if( mDestRoom.GetRoomType() == THRoomType.Boss )
            {
                mExitMargin = BOSS_DOOR_EXIT_MARGIN;
                mFadeDuration = BOSS_ROOM_FADE_DURATION;
            }
            else
            {
                if( mSlideDir == THRoomSlideDir.DOWN )
                {
                    mExitMargin = DOWN_EXIT_MARGIN;
                }
                else
                {
                    mExitMargin = UP_LEFT_RIGHT_EXIT_MARGIN;
                }

                if( mDestRoom.GetMusicTrack() != mSourceRoom.GetMusicTrack() )
                {
                    mFadeDuration = MUSIC_CHANGE_FADE_DURATION;
                }
                else
                {
                    mFadeDuration = NORMAL_FADE_DURATION;
                }
            }

            // A trap door is marked on the destination door's map object. Boolean.Parse throws if
            // the value is anything other than true or false.
            string trapDoorProp = mDestDoor.GetMapObject().GetProperty("TrapDoor");
            if( !String.IsNullOrEmpty(trapDoorProp) )
            {
                mTrapDoor = Boolean.Parse(trapDoorProp);

                // The trap-door margin overrides whichever margin was chosen above.
                if(mTrapDoor)
                {
                    mExitMargin = TRAP_DOOR_EXIT_MARGIN;
                }
            }

            DalviLin.mGame.mAudio.mEnterUdugDoorSound.Play();
            // The gameplay flag stays set until RESUME_PLAY clears it.
            DalviLin.GetGameplay().SetIsInUdugRoomTransition(true);

            base.Initialize();
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            bool result = true;

            switch(mSlideState)
            {
                case THRoomSlideState.SUCK_CHARACTER_INTO_DOOR:
                    {
                        // The hero moves each frame along the slide direction, at 1.5 px per
                        // elapsed frame.
                        Vector2 charPos = mCharacter.GetPosition();
                        switch(mSlideDir)
                        {
                            case THRoomSlideDir.RIGHT:
                                charPos.X += (SUCK_SPEED * elapsedFrames);
                                break;

                            case THRoomSlideDir.LEFT:
                                charPos.X -= (SUCK_SPEED * elapsedFrames);
                                break;

                            case THRoomSlideDir.DOWN:
                                charPos.Y += (SUCK_SPEED * elapsedFrames);
                                break;

                            case THRoomSlideDir.UP:
                                charPos.Y -= (SUCK_SPEED * elapsedFrames);
                                break;
                        }

                        mCharacter.SetPosition(charPos);

                        RectangleF charBounds = mCharacter.GetWorldCollisionBounds().CreateBoundingRect();
                        RectangleF charVisualBounds = mCharacter.GetVisualBounds();

                        // The union of the collision and visual bounds is used, so the test covers
                        // whichever part of the hero reaches furthest.
                        RectangleF charTest = RectangleF.Union(charBounds, charVisualBounds);

                        bool doSwap = false;
                        // The swap triggers when the hero's leading edge has moved past the near
                        // edge of the destination door's bounds. For RIGHT, the hero's left edge
                        // must pass the door's left edge.
                        RectangleF destBounds = mDestDoor.GetWorldCollisionBounds().CreateBoundingRect();
                        switch (mSlideDir)
                        {
                            case THRoomSlideDir.RIGHT:
                                if (charTest.Left > destBounds.Left)
                                {
                                    doSwap = true;
                                }
                                break;

                            case THRoomSlideDir.LEFT:
                                if (charTest.Right < destBounds.Right)
                                {
                                    doSwap = true;
                                }
                                break;

                            case THRoomSlideDir.DOWN:
                                if (charTest.Top > destBounds.Top)
                                {
                                    doSwap = true;
                                }
                                break;

                            case THRoomSlideDir.UP:
                                if (charTest.Bottom < destBounds.Bottom)
                                {
                                    doSwap = true;
                                }
                                break;
                        }

                        if (doSwap)
                        {
                            // First set up the screen scale stuff.
                            string destScreenScale = mDestRoom.GetProperty("ScreenScale");
                            // When the destination sets ScreenScale, its value becomes the end
                            // scale; it is parsed with the invariant culture, so a decimal point
                            // is always a dot.
                            if (!String.IsNullOrEmpty(destScreenScale))
                            {
                                mStartScreenScale = 1.0f;
                                mEndScreenScale = Single.Parse(destScreenScale, CultureInfo.InvariantCulture);
                            }
                            else if (!String.IsNullOrEmpty(mSourceRoom.GetProperty("ScreenScale")))
                            {
                                // Screen zoom back to 1.0f.
                                mStartScreenScale = DalviLin.GetGameplay().mCamera.GetScreenScale();
                                mEndScreenScale = 1.0f;

                                mFrameCount = 0.0f;
                                mSlideState = THRoomSlideState.ZOOM_IN;
                                break;
                            }

                            // The render-target scale follows the screen scale unless the
                            // destination sets RenderTargetScale.
                            mEndRenderTargetScale = mEndScreenScale;
                            string destRenderTargetScale = mDestRoom.GetProperty("RenderTargetScale");
                            if (!String.IsNullOrEmpty(destRenderTargetScale))
                            {
                                mEndRenderTargetScale = Single.Parse(destRenderTargetScale, CultureInfo.InvariantCulture);
                            }

                            mFrameCount = 0.0f;
                            // FADE_OUT runs for the duration chosen in Initialize.
                            mFrameTotal = mFadeDuration;
                            mSlideState = THRoomSlideState.FADE_OUT;
                        }
                    }
                    break;

                case THRoomSlideState.ZOOM_IN:
                    {
                        mFrameCount += elapsedFrames;

                        // Over 60 frames, the screen scale eases from start to end. At frame 30,
                        // SmoothStep between 2.0 and 1.0 gives 1.5.
                        if (mFrameCount < ZOOM_DURATION)
                        {
                            float progress = mFrameCount / ZOOM_DURATION;

                            float screenScale = MathHelper.SmoothStep(mStartScreenScale, mEndScreenScale, progress);

                            DalviLin.GetGameplay().mCamera.SetScreenScale(screenScale);

                            if (mDoFade)
                            {
                                // The source room darkens here because it is still the room on
                                // screen while zooming.
                                mSourceRoom.GetWorldLayer().SetPreDoorBrightness(1.0f - progress);
                            }

                            if (mDestRoom.GetMusicTrack() != mSourceRoom.GetMusicTrack())
                            {
                                float brightness = 1.0f - progress;
                                DalviLin.mGame.mAudio.SetMusicVolume(brightness);
                            }
                        }
                        else
                        {
                            // Setting the start scale equal to the end scale keeps later stages
                            // from queuing a second zoom.
                            mStartScreenScale = mEndScreenScale;
                            DalviLin.mGraphics.SetRenderTargetScale(mEndRenderTargetScale);
                            DalviLin.GetGameplay().mCamera.SetScreenScale(mEndScreenScale);

                            TranslateToNewRoom();
                        }
                    }
                    break;

                case THRoomSlideState.FADE_OUT:
                    {
                        THWorldLayer destWorldLayer = mDestRoom.GetWorldLayer();

                        mFrameCount += elapsedFrames;

                        // The destination layer darkens while its door overlay fades in. Music
                        // volume falls by the same progress when the rooms' tracks differ.
                        if (mFrameCount < mFrameTotal)
                        {
                            float progress = mFrameCount / mFrameTotal;

                            if (mDoFade)
                            {
                                destWorldLayer.SetPreDoorBrightness(1.0f - progress);
                                destWorldLayer.SetUdugDoorAlpha(progress);
                            }

                            if( mDestRoom.GetMusicTrack() != mSourceRoom.GetMusicTrack() )
                            {
                                float brightness = 1.0f - progress;
                                DalviLin.mGame.mAudio.SetMusicVolume(brightness);
                            }
                        }
                        else
                        {
                            if (mDoFade)
                            {
                                // Final values are snapped in place, since the last frame's
                                // progress can stop short of 1.
                                destWorldLayer.SetPreDoorBrightness(0.0f);
                                destWorldLayer.SetUdugDoorAlpha(1.0f);
                            }

                            TranslateToNewRoom();
                        }

                    }
                    break;

                case THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM:
                    {
                        Vector2 cameraPos = DalviLin.GetGameplay().mCamera.GetPosition();

                        mFrameCount += elapsedFrames;
                        // With a zero glide distance, mFrameTotal is 0, so any positive elapsed
                        // time makes progress infinite and the glide finishes on the first update.
                        float progress = mFrameCount / mFrameTotal;

                        if(progress >= 1.0f)
                        {
                            // The camera snaps to the exact target, then returns to following the
                            // hero and clamping to the room. An immediate update keeps it from
                            // jumping on the next frame.
                            DalviLin.GetGameplay().mCamera.SetPosition(mCameraTargetPos);
                            DalviLin.GetGameplay().mCamera.Follow(mCharacter.GetSprite()); 
                            DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(true);
                            DalviLin.GetGameplay().mCamera.Update(elapsedFrames);

                            // Force fields are turned off during entry through a trap door;
                            // SPIT_CHARACTER_OUT_OF_DOOR later calls EnableForceFields(false) on
                            // that room.
                            if (mTrapDoor)
                            {
                                mDestRoom.DisableForceFields(true);
                            }

                            // Check if this is a boss room.
                            string npcName = mDestRoom.GetProperty("BossName");
                            THBoss boss = null;
                            // A boss room counts only when the save has not marked its boss name
                            // as completed. A beaten boss's room goes through the normal fade.
                            if (mDestRoom.GetRoomType() == THRoomType.Boss && !DalviLin.mGame.GetCurrentSave().IsCompleted(npcName))
                            {
                                mDestRoom.DisableForceFields(true);
                                boss = mDestRoom.GetNPC(npcName) as THBoss;
                            }
                            
                            if (boss != null)
                            {
                                // When a boss is present, tiles, background and NPCs start dark,
                                // and the fade-in is skipped: the hero is pushed out straight away
                                // and the boss stages brighten the room later.
                                if (mDoFade)
                                {
                                    mDestRoom.GetWorldLayer().SetPreDoorBrightness(1.0f);
                                    mDestRoom.GetWorldLayer().SetTileBrightnesss(0.0f);
                                    mDestRoom.GetWorldLayer().SetBackgroundBrightness(0.0f);
                                }

                                mDestRoom.SetNPCBrightness(0.0f);

                                DalviLin.GetGameplay().SetSpriteTilesEnabled(false);

                                DalviLin.mGame.mAudio.mEnterUdugDoorSound.Play();
                                mSlideState = THRoomSlideState.SPIT_CHARACTER_OUT_OF_DOOR;
                            }
                            else
                            {
                                mFrameCount = 0.0f;
                                mFrameTotal = mFadeDuration;
                                mSlideState = THRoomSlideState.FADE_IN;

                                // The zoom into a scaled room plays as a separate UI state over 60
                                // frames, after the camera has arrived.
                                if (mStartScreenScale != mEndScreenScale)
                                {
                                    THZoomState zoom = new THZoomState(mStartScreenScale, mEndScreenScale, ZOOM_DURATION);
                                    DalviLin.mGame.AddUIState(zoom);
                                }
                            }
                        }
                        else
                        {
                            Vector2 newPos;
                            // The glide eases in and out between the start and target positions.
                            // Its length was set in TranslateToNewRoom from the distance at 8 px
                            // per frame.
                            Vector2.SmoothStep(ref mCameraStartPos, ref mCameraTargetPos, progress, out newPos);

                            DalviLin.GetGameplay().mCamera.SetPosition(newPos);
                        }
                    }
                    break;

                case THRoomSlideState.FADE_IN:
                    {
                        THWorldLayer destWorldLayer = mDestRoom.GetWorldLayer();

                        mFrameCount += elapsedFrames;
                        if (mFrameCount < mFrameTotal)
                        {
                            float progress = mFrameCount / mFrameTotal;

                            if (mDoFade)
                            {
                                // Reverses FADE_OUT: the destination brightens while the door
                                // overlay fades away.
                                destWorldLayer.SetPreDoorBrightness(progress);
                                destWorldLayer.SetUdugDoorAlpha(1.0f - progress);
                            }
                        }
                        else
                        {
                            if (mDoFade)
                            {
                                destWorldLayer.SetPreDoorBrightness(1.0f);
                                destWorldLayer.SetUdugDoorAlpha(0.0f);
                            }

                            DalviLin.mGame.mAudio.mEnterUdugDoorSound.Play();
                            mSlideState = THRoomSlideState.SPIT_CHARACTER_OUT_OF_DOOR;
                        }

                    }
                    break;

                case THRoomSlideState.SPIT_CHARACTER_OUT_OF_DOOR:
                    {
                        Vector2 charPos = mCharacter.GetPosition();
                        // The hero keeps moving in the same direction used to enter, out through
                        // the destination door.
                        switch (mSlideDir)
                        {
                            case THRoomSlideDir.RIGHT:
                                charPos.X += (SUCK_SPEED * elapsedFrames);
                                break;

                            case THRoomSlideDir.LEFT:
                                charPos.X -= (SUCK_SPEED * elapsedFrames);
                                break;

                            case THRoomSlideDir.DOWN:
                                charPos.Y += (SUCK_SPEED * elapsedFrames);
                                break;

                            case THRoomSlideDir.UP:
                                charPos.Y -= (SUCK_SPEED * elapsedFrames);
                                break;
                        }

                        mCharacter.SetPosition(charPos);
                        RectangleF charBounds = mCharacter.GetWorldCollisionBounds().CreateBoundingRect();
                        RectangleF charVisualBounds = mCharacter.GetVisualBounds();
                        RectangleF charTest = RectangleF.Union(charBounds, charVisualBounds);

                        bool doneExit = false;
                        // Exit is complete once the hero's trailing edge clears the door's far
                        // edge plus the margin. For RIGHT with a door right edge of 200 and a
                        // margin of 4, the hero's left edge must pass 204.
                        RectangleF destBounds = mDestDoor.GetWorldCollisionBounds().CreateBoundingRect();
                        switch (mSlideDir)
                        {
                            case THRoomSlideDir.RIGHT:
                                if (charTest.Left > destBounds.Right + mExitMargin)
                                {
                                    doneExit = true;
                                }
                                break;

                            case THRoomSlideDir.LEFT:
                                if (charTest.Right < destBounds.Left - mExitMargin)
                                {
                                    doneExit = true;
                                }
                                break;

                            case THRoomSlideDir.DOWN:
                                if (charTest.Top > destBounds.Bottom + mExitMargin)
                                {
                                    doneExit = true;
                                }
                                break;

                            case THRoomSlideDir.UP:
                                if (charTest.Bottom < destBounds.Top - mExitMargin)
                                {
                                    doneExit = true;
                                }
                                break;
                        }

                        if (doneExit)
                        {
                            // Only non-trap doors can start the boss sequence. A trap door
                            // re-enables its room's force fields through EnableForceFields(false)
                            // and ends.
                            if (!mTrapDoor)
                            {
                                string npcName = mDestRoom.GetProperty("BossName");

                                if (mDestRoom.GetRoomType() == THRoomType.Boss && !DalviLin.mGame.GetCurrentSave().IsCompleted(npcName))
                                {
                                    THBoss boss = mDestRoom.GetNPC(npcName) as THBoss;
                                    if (boss != null)
                                    {
                                        mFrameCount = 0.0f;
                                        mFrameTotal = BOSS_ROOM_DRAMATIC_PAUSE_DURATION;
                                        // The boss sequence starts with a 60-frame pause. The hero
                                        // is unpaused, while input stays paused and is cleared, so
                                        // the player cannot act yet.
                                        mSlideState = THRoomSlideState.BOSS_ROOM_DRAMATIC_PAUSE;

                                        // Unpause the character now.  Nothing else unpaused yet.
                                        mCharacter.SetPaused(false);

                                        DalviLin.mGame.mInput.SetPaused(true);
                                        DalviLin.mGame.mInput.Clear();

                                        // The sound is optional. A boss without "Roar1" simply
                                        // stays silent.
                                        if (boss.GetAdditionalSound("Roar1") != null)
                                        {
                                            boss.GetAdditionalSound("Roar1").Play();
                                        }
                                    }
                                    else
                                    {
                                        mSlideState = THRoomSlideState.RESUME_PLAY;
                                    }

                                    // The room's force fields come back on for any unbeaten boss
                                    // room, whether or not the boss NPC was found.
                                    mDestRoom.EnableForceFields(true);
                                }
                                else
                                {
                                    mSlideState = THRoomSlideState.RESUME_PLAY;
                                }
                            }
                            else
                            {
                                mDestRoom.EnableForceFields(false);
                                mSlideState = THRoomSlideState.RESUME_PLAY;

                            }
                        }

                    }
                    break;

                case THRoomSlideState.BOSS_ROOM_DRAMATIC_PAUSE:
                    {
                        mFrameCount += elapsedFrames;

                        if (mFrameCount >= mFrameTotal)
                        {
                            mFrameCount = 0.0f;
                            // mFadeDuration is 30 here, since Initialize always picks the
                            // boss-room fade for boss rooms.
                            mFrameTotal = mFadeDuration;
                            mSlideState = THRoomSlideState.BOSS_ROOM_FADE_IN;

                            if (mStartScreenScale != mEndScreenScale)
                            {
                                THZoomState zoom = new THZoomState(mStartScreenScale, mEndScreenScale, ZOOM_DURATION);
                                DalviLin.mGame.AddUIState(zoom);
                            }

                        }
                    }
                    break;

                case THRoomSlideState.BOSS_ROOM_FADE_IN:
                    {
                        // The tiles and background brighten from 0 to 1 over the fade, matching
                        // the darkening applied in TRANSLATE_CAMERA_TO_NEW_ROOM.
                        mFrameCount += elapsedFrames;
                        if (mFrameCount < mFrameTotal)
                        {
                            float progress = mFrameCount / mFrameTotal;

                            if (mDoFade)
                            {
                                mDestRoom.GetWorldLayer().SetTileBrightnesss(progress);
                                mDestRoom.GetWorldLayer().SetBackgroundBrightness(progress);
                            }
                        }
                        else
                        {
                            if (mDoFade)
                            {
                                mDestRoom.GetWorldLayer().SetPreDoorBrightness(1.0f);
                                mDestRoom.GetWorldLayer().SetTileBrightnesss(1.0f);
                                mDestRoom.GetWorldLayer().SetBackgroundBrightness(1.0f);
                            }

                            mFrameCount = 0.0f;
                            mFrameTotal = BOSS_ROOM_DRAMATIC_PAUSE_DURATION;
                            mSlideState = THRoomSlideState.BOSS_ROOM_DRAMATIC_PAUSE_2;
                        }
                    }
                    break;

                case THRoomSlideState.BOSS_ROOM_DRAMATIC_PAUSE_2:
                    {
                        mFrameCount += elapsedFrames;

                        if (mFrameCount >= mFrameTotal)
                        {
                            // After a second 60-frame pause, the boss itself fades in over 90
                            // frames, with "Roar2" played if the boss has it.
                            mFrameCount = 0.0f;
                            mFrameTotal = BOSS_FADE_DURATION;
                            mSlideState = THRoomSlideState.BOSS_FADE_IN;

                            string npcName = mDestRoom.GetProperty("BossName");
                            THBoss boss = mDestRoom.GetNPC(npcName) as THBoss;
                            if (boss != null)
                            {
                                if (boss.GetAdditionalSound("Roar2") != null)
                                {
                                    boss.GetAdditionalSound("Roar2").Play();
                                }
                            }
                        }
                    }
                    break;

                case THRoomSlideState.BOSS_FADE_IN:
                    {
                        mFrameCount += elapsedFrames;
                        if (mFrameCount < mFrameTotal)
                        {
                            float progress = mFrameCount / mFrameTotal;

                            mDestRoom.SetNPCBrightness(progress);
                        }
                        else
                        {
                            // The boss room's track starts only after the boss is fully visible;
                            // sprite tiles, disabled when the boss was found, are turned back on
                            // here.
                            DalviLin.mGame.mAudio.PlaySong(mDestRoom.GetMusicTrack(), true);

                            THDebug.PrintVerbose(THLogPriority.DEBUG, "BOSSDEBUG:  Done playing boss track");

                            DalviLin.GetGameplay().SetSpriteTilesEnabled(true);
                            mDestRoom.SetNPCBrightness(1.0f);

                            mSlideState = THRoomSlideState.RESUME_PLAY;
                        }

                    }
                    break;

                case THRoomSlideState.RESUME_PLAY:
                    {
                        // The final step releases input, the destination room and the hero, then
                        // returns false to end this state.
                        DalviLin.GetGameplay().SetIsInUdugRoomTransition(false);

                        DalviLin.mGame.mInput.SetPaused(false);
                        mDestRoom.SetFullyPaused(false);
                        mDestRoom.SetFullyInRoom(true);
                        mCharacter.SetPaused(false);

                        string npcName = mDestRoom.GetProperty("BossName");
                        // Any boss NPC in the room triggers this, even a beaten one. Only the
                        // save's record of "DIALOGUE_<name>Meet" decides whether the meeting
                        // cutscene is queued.
                        THBoss boss = mDestRoom.GetNPC(npcName) as THBoss;
                        if (boss != null)
                        {
                            THDebug.PrintVerbose(THLogPriority.DEBUG, "BOSSDEBUG:  Loading cutscene");
                            string cutsceneName = "DIALOGUE_" + npcName + "Meet";
                            if (!DalviLin.mGame.GetCurrentSave().IsCompleted(cutsceneName))
                            {
                                THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(cutsceneName, DalviLin.GetGameplay().GetContent());
                                if (cutscene != null)
                                {
                                    DalviLin.mGame.AddUIState(cutscene);
                                }
                            }
                        }
                        result = false;
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Called from ZOOM_IN or FADE_OUT once the screen is dark. It loads the destination room,
        /// places the hero at the destination door and sets up the camera glide. Both rooms stay
        /// fully paused until RESUME_PLAY.
        /// </summary>
        internal void TranslateToNewRoom()
        {
            // Music is silenced before the room load whenever the tracks differ. BOSS_FADE_IN only
            // plays the boss room's track after the boss has faded in.
            if(mDestRoom.GetMusicTrack() != mSourceRoom.GetMusicTrack())
            {
                DalviLin.mGame.mAudio.SetMusicVolume(0.0f);
            }

            if(mDoFade)
            {
                mSourceRoom.GetWorldLayer().SetPreDoorBrightness(0.0f);
                mDestRoom.GetWorldLayer().SetPreDoorBrightness(0.0f);
            }

            DalviLin.GetGameplay().LoadRoom(mDestRoom.GetWorldLayer(), mCharacter, mDestRoom.GetName());

            mSourceRoom.SetFullyPaused(true);
            mDestRoom.SetFullyPaused(true);

            // Check to see if we need to disable camera bounds.
            if (mDestRoom.GetUseCameraBounds())
            {
                RectangleF udugDoorBounds = mDestDoor.GetWorldCollisionBounds().CreateBoundingRect();
                // Camera bounds are dropped when the destination door lies outside them, so the
                // camera can reach the door.
                if (!udugDoorBounds.Intersects(mDestRoom.GetCameraBounds()))
                {
                    mDestRoom.DisableCameraBounds();
                }
            }

            DalviLin.mGraphics.SetRenderTargetScale(mEndRenderTargetScale);

            // The camera is detached and unclamped, so it can glide freely from its old position
            // in the source room.
            DalviLin.GetGameplay().mCamera.Detach();
            DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(false);

            Vector2 charPos = mCharacter.GetPosition();
            RectangleF charSpriteBounds = mCharacter.mSprite.GetVisualBounds();
            Vector2 charSpriteOrigin = mCharacter.mSprite.GetOrigin();

            switch (mSlideDir)
            {
                case THRoomSlideDir.RIGHT:
                    // For RIGHT, the hero's sprite ends flush with the door's right edge, and
                    // adding the origin converts that edge into the hero's position. The spit
                    // stage then pushes the hero further right.
                    charPos.X = mDestDoor.GetWorldCollisionBounds().GetRight() - charSpriteBounds.Width;
                    charPos.X += charSpriteOrigin.X;
                    break;

                case THRoomSlideDir.LEFT:
                    // For LEFT, the sprite's left edge is placed at the door's left edge, from
                    // which the hero moves left and out.
                    charPos.X = mDestDoor.GetWorldCollisionBounds().GetLeft();
                    charPos.X += charSpriteOrigin.X;
                    break;

                case THRoomSlideDir.DOWN:
                    charPos.Y = mDestDoor.GetWorldCollisionBounds().GetBottom() - charSpriteBounds.Height;
                    charPos.Y += charSpriteOrigin.Y;
                    break;

                case THRoomSlideDir.UP:
                    charPos.Y = mDestDoor.GetWorldCollisionBounds().GetTop();
                    charPos.Y += charSpriteOrigin.Y;
                    break;
            }

            mCharacter.SetPosition(charPos);

            // The follow offset is added, so the glide target matches where the following camera
            // would settle.
            charPos += mCharacter.GetSprite().GetCameraFollowOffset();

            mCharacter.mSprite.SetPosition(charPos);

            mCameraStartPos = DalviLin.GetGameplay().mCamera.GetPosition();
            mCameraTargetPos = DalviLin.GetGameplay().mCamera.ClampToRoomPixels(charPos, mDestRoom);

            Vector2 deltaPos = mCameraTargetPos - mCameraStartPos;

            mDistance = deltaPos.Length();
            // The glide lasts distance divided by 8 frames. For example, a 320 px move takes 40
            // frames.
            mFrameTotal = mDistance / SCROLL_SPEED;
            mFrameCount = 0.0f;
            mSlideState = THRoomSlideState.TRANSLATE_CAMERA_TO_NEW_ROOM;
        }
    }
}
