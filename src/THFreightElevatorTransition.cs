/*
 * Runs the freight elevator ride between rooms as a sequence of sub-states. The constructor
 * records the current room and the hero's start point. Initialize freezes input, hero and room and
 * configures the breach effect. Each Update then advances one step: slide the hero to the door's
 * center, close the door, pause, glitch out with shake, load the destination room and place the
 * hero at its elevator, glitch back in, pause, open the exit door and restore play. Returning
 * false from the last step lets the state manager shut the state down.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THFreightElevatorTransition : DalviLinState
    {
        
        /// <summary>
        /// Frame counts for the waits before the glitch and before the exit door opens.
        /// </summary>
        const float PAUSE1_FRAMES = 120.0f;
        const float PAUSE2_FRAMES = 60.0f;

        const float GLITCH_START = 120.0f;
        const float GLITCH_END = 240.0f;
        const float GLITCH_DURATION = 120.0f;
        const float RUMBLE_DURATION = 240.0f; 
        
       
        const float BREACH_TRANSITION_STRENGTH = 1.0f;
        /// <summary>
        /// These static fields are read when Initialize passes them to
        /// SetBreachTransitionEffectParams, so changing them only affects transitions initialized
        /// afterwards.
        /// </summary>
        internal static float PIXELIZATION_AMOUNT = 2.0f;
        internal static float PIXELIZATION_THRESHOLD = 0.5f;
        internal const float SNOW_THRESHOLD = 0.5f;
        internal const float SCANLINE_THRESHOLD = 0.75f;
        internal const float HSYNCTHRESHOLD = 0.9f;
        internal const float VSYNCTHRESHOLD = 0.6f;
        internal static float HSYNC_INCREMENTS = 100f;
        internal static float UVCORRUPTIONMIN = 0f;
        internal static float UVCORRUPTIONMAX = 0.15f;
        internal static float MIN_TILE_OFFSET = 32.0f;
        internal static float MAX_TILE_OFFSET = 40.0f;

        enum THFreightElevatorTransitionState
        {
            SLIDE_CHARACTER,
            CLOSE_ENTRANCE_DOOR,
            PAUSE1,
            GLITCH_IN,
            GLITCH_OUT,
            PAUSE2,
            OPEN_EXIT_DOOR,
            RESUME_PLAY
        };

        /// <summary>
        /// Elevator entered in the source room; this state updates it every frame.
        /// </summary>
        THFreightElevator mSourceDoor;
        /// <summary>
        /// Matching elevator in the destination room, found once that room loads at the end of
        /// GLITCH_OUT.
        /// </summary>
        THFreightElevator mDestDoor;
        THRoom mSourceRoom;
        THRoom mDestRoom;
        THHero mHero;

        float mMaxSlideFrames;
        float mSlideFrames;
        Vector2 mHeroStartPos;
        
        /// <summary>
        /// Reused by GLITCH_OUT and GLITCH_IN and reset between them.
        /// </summary>
        float mGlitchFrameCount;
        /// <summary>
        /// Shared by PAUSE1 and PAUSE2; reset to zero before PAUSE2.
        /// </summary>
        float mPauseFrameCount;

        THFreightElevatorTransitionState mSubState;

        THSoundEffect mRumbleSound;
		THSoundEffect mGlitchSound;
		THSoundEffect mBeepSound;

        public THFreightElevatorTransition(THFreightElevator sourceDoor, THHero hero)
        {
            // The room is read at construction, so the transition must be created while the hero
            // is still in the source room.
            mSourceRoom = DalviLin.GetGameplay().GetCurrentRoom();
            mSourceDoor = sourceDoor;
            mHero = hero;

            mSubState = THFreightElevatorTransitionState.SLIDE_CHARACTER;

            hero.SetPaused(true);

            mHeroStartPos = hero.GetPosition();
            // One frame per pixel of horizontal distance: a hero at X 100 with the door center at
            // 160 slides for 60 frames. A distance of zero makes the first Update snap the hero
            // into place.
            mMaxSlideFrames = Math.Abs(mHeroStartPos.X - mSourceDoor.GetBoundingRect().Center.X);
            mSlideFrames = 0.0f;

        }

        public override void Initialize()
        {
            DalviLin.mGame.mInput.SetPaused(true);
            mHero.SetPaused(true);
            mSourceRoom.SetFullyPaused(true);

            DalviLin.GetGameplay().GetButtonPrompt().SetVisible(false);

            DalviLin.mGraphics.SetBreachTransitionEffectParams(PIXELIZATION_AMOUNT, PIXELIZATION_THRESHOLD,
                SNOW_THRESHOLD, SCANLINE_THRESHOLD, HSYNCTHRESHOLD, HSYNC_INCREMENTS, VSYNCTHRESHOLD, UVCORRUPTIONMIN, UVCORRUPTIONMAX, MIN_TILE_OFFSET, MAX_TILE_OFFSET);

            base.Initialize();
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // Called before the switch so the source door's animation advances in every sub-state.
            mSourceDoor.Update(elapsedFrames);

            switch (mSubState)
            {
                case THFreightElevatorTransitionState.SLIDE_CHARACTER:
                    {
                        mSlideFrames += elapsedFrames;
                        RectangleF doorBounds = mSourceDoor.GetBoundingRect();
                        Vector2 finalPos = new Vector2(doorBounds.Center.X, mHeroStartPos.Y);

                        if (mSlideFrames >= mMaxSlideFrames)
                        {
                            mHero.SetPosition(finalPos);
                            mSourceDoor.SetDrawInFront(true);
                            mSourceDoor.Close();
                            mSubState = THFreightElevatorTransitionState.CLOSE_ENTRANCE_DOOR;
                        }
                        else
                        {
                            float factor = mSlideFrames / mMaxSlideFrames;
                            // SmoothStep eases the hero in and out between the start point and the
                            // door center, keeping the starting Y.
                            finalPos = Vector2.SmoothStep(mHeroStartPos, finalPos, factor);
                            mHero.SetPosition(finalPos);
                        }
                        break;
                    }
                    
                case THFreightElevatorTransitionState.CLOSE_ENTRANCE_DOOR:
                    {
                        // Sounds are created here, after the door shuts, and PAUSE1, GLITCH_OUT
                        // and GLITCH_IN rely on them existing.
                        if (mSourceDoor.FinishedClosing())
                        {
                            mSubState = THFreightElevatorTransitionState.PAUSE1;
							mGlitchSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransition", (int)THSoundCategory.MenuGameplayFX);
							mRumbleSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransitionRumble", (int)THSoundCategory.MenuGameplayFX);
							mBeepSound = DalviLin.mGame.mAudio.CreateSoundEffect("ElevatorBeep", (int)THSoundCategory.MenuGameplayFX);
                        }
                        break;
                    }

                case THFreightElevatorTransitionState.PAUSE1:
                    {
                        mPauseFrameCount += elapsedFrames;
                        // The pause is skipped on the first PAUSE1 update when the current save
                        // reports that item acquired.
                        if (mPauseFrameCount >= THFreightElevatorTransition.PAUSE1_FRAMES ||
                            DalviLin.mGame.GetCurrentSave().IsItemAcquired("ArmAmashilama"))
                        {
                            mSubState = THFreightElevatorTransitionState.GLITCH_OUT;
                            DalviLin.GetGameplay().GetCamera().StartShake(3, 0, -1);
                            mRumbleSound.Play();
                        }
                        break;
                    }

                case THFreightElevatorTransitionState.GLITCH_OUT:
                    float lastFrameCount = mGlitchFrameCount;

                    mGlitchFrameCount += elapsedFrames;

                    // Same timing as the debug transition, but the rumble ramp peaks at 3. From
                    // frame 120 the glitch block overrides it with 4 times its own factor.
                    if(mGlitchFrameCount < RUMBLE_DURATION)
                    {
                        float factor = mGlitchFrameCount / RUMBLE_DURATION;
                        DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(3.0f * factor);
                    }

                    if (mGlitchFrameCount >= GLITCH_START && mGlitchFrameCount < GLITCH_END)
                    {
                        // Plays only on the step that crosses frame 120.
                        if (lastFrameCount < GLITCH_START) mGlitchSound.Play();
                        float factor = (mGlitchFrameCount - GLITCH_START) / (GLITCH_DURATION);
                        float power = 0.0f;

                        power = MathHelper.Lerp(0.0f, BREACH_TRANSITION_STRENGTH, factor);
                        DalviLin.mGraphics.SetBreachTransitionEffectAmount(power);

                        DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(4.0f * factor);
                    }
                    else if (mGlitchFrameCount >= GLITCH_END)
                    {
                        mGlitchFrameCount = 0.0f;

                        // Destination names come from the source elevator's DestRoom and DestDoor
                        // map properties.
                        THWorldLayer worldLayer = DalviLin.GetGameplay().GetCurrentWorldLayer();

                        String destRoom = mSourceDoor.GetMapObject().GetProperty("DestRoom");
                        String destDoorName = mSourceDoor.GetMapObject().GetProperty("DestDoor");

                        mDestRoom = DalviLin.GetGameplay().LoadRoom(worldLayer, mHero, destRoom);
                        mDestRoom.SetFullyPaused(true);
                        worldLayer.SetPreDoorBrightness(1.0f);

                        // The named exterior door must be a THFreightElevator, since the as cast
                        // yields null for any other type.
                        mDestDoor = mDestRoom.GetExteriorDoor(destDoorName) as THFreightElevator;
                        mDestDoor.SetDrawInFront(true);
                        // The exit door starts shut so that PAUSE2 can open it.
                        mDestDoor.SetClosed();

                        THMapObject mapObject = mDestDoor.GetMapObject();
                        String saveStation = mapObject.GetProperty("SaveStation");

                        // Only a destination elevator with a non-empty SaveStation property
                        // rewrites the save location fields. The world and area names are fixed
                        // strings, and SaveX and SaveY are read as ints and stored as floats.
                        if(!String.IsNullOrEmpty(saveStation))
                        {
                            String saveRoom = mapObject.GetProperty("SaveRoom");

                            THSaveData save = DalviLin.mGame.GetCurrentSave();

                            save.mSaveRoom = saveRoom;
                            save.mSavePoint = saveStation;
                            save.mSaveWorld = "Outside";
                            save.mSaveArea = "Portarctica";

                            save.mDroneSaveWorld = "Outside";

                            float saveX = mapObject.GetPropertyAsInt("SaveX");
                            float saveY = mapObject.GetPropertyAsInt("SaveY");
                            save.mSaveRoomPos = new Vector2( saveX, saveY);
                        }

                        // One update of the destination door before the hero is placed at the
                        // bottom center of its bounds.
                        mDestDoor.Update(elapsedFrames);

                        mHero.SetPosition(mDestDoor.GetBoundingRect().GetBottomCenter());

                        // Shake and rumble end here, so GLITCH_IN fades the effect with the camera
                        // still.
                        mSubState = THFreightElevatorTransitionState.GLITCH_IN;
                        DalviLin.GetGameplay().GetCamera().EndShake();
                        mRumbleSound.Stop();
                    }
                    break;

                case THFreightElevatorTransitionState.GLITCH_IN:                
                    mGlitchFrameCount += elapsedFrames;
                    if(mGlitchFrameCount < GLITCH_DURATION)
                    {
                        float factor = 1.0f - (mGlitchFrameCount / GLITCH_DURATION);
                        float power = 0.0f;

                        // Interpolates from the current CRT amount toward 1 as factor falls from 1
                        // to 0, so the effect starts at 1 and approaches the CRT amount. With a
                        // CRT amount of 0.2, frame 60 gives factor 0.5 and a power of 0.6.
                        power = MathHelper.Lerp(DalviLin.mGraphics.GetCRTEffectAmount(), BREACH_TRANSITION_STRENGTH, factor);
                        DalviLin.mGraphics.SetBreachTransitionEffectAmount(power);
                    }
                    else
                    {
                        DalviLin.mGraphics.SetBreachTransitionEffectAmount(0.0f);
                        // Without this reset PAUSE2 would start from PAUSE1's count, which is 120
                        // or more unless PAUSE1 was skipped, and would end at once.
                        mPauseFrameCount = 0.0f;
						mBeepSound.Play();
                        mSubState = THFreightElevatorTransitionState.PAUSE2;
                    }
                    break;

                case THFreightElevatorTransitionState.PAUSE2:
                    {
                        mPauseFrameCount += elapsedFrames;
                        if (mPauseFrameCount >= THFreightElevatorTransition.PAUSE2_FRAMES)
                        {
                            mDestDoor.Open();
                            mSubState = THFreightElevatorTransitionState.OPEN_EXIT_DOOR;
                        }
                        break;
                    }

                case THFreightElevatorTransitionState.OPEN_EXIT_DOOR:
                    // The exit door is updated only in this sub-state; during PAUSE2 this state
                    // does not call its Update.
                    mDestDoor.Update(elapsedFrames);
                    if (mDestDoor.FinishedOpening())
                    {
                        mDestDoor.SetDrawInFront(false);
                        mSubState = THFreightElevatorTransitionState.RESUME_PLAY;
                    }
                    break;

                // Unpauses input, the destination room and the hero, which Initialize and
                // GLITCH_OUT paused, and leaves the source room fully paused. Returning false lets
                // the state manager shut this state down.
                case THFreightElevatorTransitionState.RESUME_PLAY:
                    DalviLin.mGame.mInput.SetPaused(false);
                    mDestRoom.SetFullyPaused(false);
                    mDestRoom.SetFullyInRoom(true);
                    mHero.SetPaused(false);

                    DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);
                    return false;
            }

            return true;
        }
    }
}
