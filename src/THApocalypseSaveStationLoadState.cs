/*
 * Plays the respawn of a hero at a named apocalypse save station. The hero is placed at the
 * station, a hatch state is set on the gameplay hero, and a swarm is raised that coalesces into
 * the character. Arriving from another room adds a brightness fade-in, a 180-frame intro pause and
 * a 240-frame camera pan down; arriving from the same room starts the swarm on the first update.
 * After a death, except in the Indra apocalypse room, the final battle or an escape sequence, the
 * HUD save icon slides in, animates, the game is saved, and the icon slides out. The HATCH sub
 * state records the respawn position and hands control back, ending the state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    // state that allows hero to load into a dormant apocalypse save station - coalesce and stand up.
    internal class THApocalypseSaveStationLoadState : DalviLinState
    {
        // save state sub states.
        private enum THApocalypseSaveStationLoadSubState
        {
            /// <summary>
            /// The order of the members matches the usual progression. BEGIN and MESSAGE_BOX are
            /// never assigned by this class.
            /// </summary>
            BEGIN = 0,
            INTRO_PAUSE,
            ICON_SLIDE_IN,
            SHOW_SAVE_ICON,
            SAVE_GAME,
            MESSAGE_BOX,
            ICON_SLIDE_OUT,
            WAIT_FOR_SWARM,
            HATCH,
        }

        // save icon timing constants.
        private const float FADE_IN_DURATION = 90.0f;
        /// <summary>
        /// Frames for the camera pan. Initialize sets it to 240 only for arrivals from another
        /// room; same-room arrivals never run UpdateCamera.
        /// </summary>
        private float mCameraPanDuration = 240.0f;
        private const float PAN_DOWN_DURATION = 240.0f;
        private const float INTRO_PAUSE_DURATION = 180.0f;
        private const float PAUSE_DURATION = 30.0f;
        private const float RISE_DURATION = 120.0f;
        private const float SPIN_DURATION = 120.0f;
        private const float COALESCE_DURATION = 120.0f;
        /// <summary>
        /// The icon slides between y = 432 and the HUD save icon position over 12 frames in each
        /// direction.
        /// </summary>
        private float mSaveIconStartY = 432.0f;
        private float mSaveIconEndY = THHUD.SAVE_ICON_POS.Y;
        private float mRiseDuration = 120.0f;
        private float mSpinDuration = 120.0f;
        private float mCoalesceDuration = 120.0f;
        private const float SPAWN_WIDTH = 1f;
        private const float SPAWN_HEIGHT = 1f;
        private const float SWARM_WIDTH = 64f;
        private const float SWARM_HEIGHT = 48f;
        private const float SWARM_TOP = 64f;
        private const float SWARM_BOTTOM = 16f;
        private const float SWARM_WIDTH_DRONE = 48f;
        private const float SWARM_HEIGHT_DRONE = 32f;
        private const float SWARM_TOP_DRONE = 48f;
        private const float SWARM_BOTTOM_DRONE = 16f;
        /// <summary>
        /// Chosen in the constructor: 64 wide and 64 tall for Indra, 48 and 48 for any other hero
        /// type.
        /// </summary>
        private float mSwarmWidth;
        private float mSwarmTop;

        // state.
        private THApocalypseSaveStationLoadSubState mSubState;
        private float mFrameTotal;
        private float mFrameCount;
        /// <summary>
        /// Starts at 0 and grows until it reaches mCameraPanDuration; after that UpdateCamera does
        /// nothing.
        /// </summary>
        private float mCameraPanFrames;
        private Vector2 mCameraStartPos;
        private Vector2 mCameraTargetPos;
        private RectangleF mSwarmSpawnBounds;
        private Vector2 mSpinTopPoint;
        private Vector2 mSpinBottomPoint;
        private float mSpinTopRadius;
        private float mSpinBottomRadius;
        private THHero mCharacter;

        private bool mCameFromDeathState;
        private bool mCameFromSameRoom;

        // intn'l access.
        private THMessageBox mMessageBox;
        private THUISprite mSaveIcon;
        private THSprite mSaveSprite;
        private THSwarmCoalesceState mSwarmCoalesceState;
        private THApocalypseSaveStation mSaveStation;
        private string mSavePoint = null;

        
        // constructor.
        public THApocalypseSaveStationLoadState(THHero character, string savePoint, DalviLinState nextState, bool cameFromDeath = false, bool cameFromSameRoom = false)
        {
            mCharacter = character;
            // The character stays hidden until the swarm finishes coalescing. BeginSwarmRise hides
            // it again.
            character.SetVisible(false);
            mSavePoint = savePoint;
            mNextState = nextState;

            mCameFromDeathState = cameFromDeath;
            mCameFromSameRoom = cameFromSameRoom;

            mSaveIcon = DalviLin.GetGameplay().GetHUD().GetSaveIcon();
            mSaveSprite = mSaveIcon.GetSprite();

            if (character.GetHeroType() == THHeroType.Indra)
            {
                mSwarmWidth = SWARM_WIDTH;
                mSwarmTop = SWARM_TOP;
            }
            else
            {
                mSwarmWidth = SWARM_WIDTH_DRONE;
                mSwarmTop = SWARM_TOP_DRONE;
            }
        }
 
        // initialize.
        public override void Initialize()
        {
            // get world.
            THRoom curRoom = DalviLin.GetGameplay().GetCurrentRoom();
            RectangleF bounds = curRoom.GetCameraBounds();
            THCamera camera = DalviLin.GetGameplay().mCamera;

            // screen brightness.
            DalviLin.mGraphics.SetScreenBrightness(1.0f);
            curRoom.GetWorldLayer().SetPreDoorBrightness(1.0f);

            // get approriate save station.
            mSaveStation = curRoom.GetSaveStation(mSavePoint) as THApocalypseSaveStation;
            // Resets the station's duration scale to 1, where the save state sets 0.4.
            mSaveStation.SetDurationScale(1.0f);

            // position character at the save station.
            Vector2 pos = mSaveStation.GetBoundingRect().GetBottomCenter();
            // The character stands on the bottom centre of the station's bounding rect and is
            // added to the room before the camera target is computed from it.
            mCharacter.SetPosition(pos);            
            curRoom.AddHero(mCharacter);

            // clamp camera.
            Vector2 camPos = pos + mCharacter.GetSprite().GetCameraFollowOffset();
            // The pan ends on the same clamped point the camera would reach by following the
            // character.
            mCameraTargetPos = camera.ClampToRoomPixels(camPos, curRoom);

            // set up save/hatching timing and location depending on where we came from.
            mFrameCount = 0.0f;

            if (!mCameFromSameRoom)
            {
                // intro delay and incoming pan only hapen the first time.
                mFrameTotal = INTRO_PAUSE_DURATION;
                mCameraPanDuration = PAN_DOWN_DURATION;
                mRiseDuration = 120;
                mSpinDuration = 120;
                mCoalesceDuration = 120;

                // position camera.
                mCameraStartPos = new Vector2(camPos.X, camPos.Y - PAN_DOWN_DURATION);
                mCameraStartPos = camera.ClampToRoomPixels(mCameraStartPos, curRoom);
                DalviLin.GetGameplay().mCamera.Detach();
                curRoom.GetWorldLayer().SetPreDoorBrightness(0.0f);
            }
            else
            {
                mFrameTotal = 0f;
                mRiseDuration = 120;
                // Same-room arrivals shorten the spin to 30 frames instead of 120.
                mSpinDuration = PAUSE_DURATION;
                mCoalesceDuration = 120;
                // The camera follows right away, since UpdateCamera is skipped for this case.
                camera.SetGradualDisablePositionSmooth(true);
                DalviLin.GetGameplay().mCamera.Follow(mCharacter.GetSprite());
            }

            // intial swarm height must be below the screen.
            Vector2 hatchLocation = new Vector2(pos.X, pos.Y + -20f - SPAWN_HEIGHT);
            // The hatch point is 21 pixels above the station's bottom centre. Example for Indra at
            // (200,500): hatch (200,479), spawn rect (199.5,478,1,1), spin top (200,415), top
            // radius 32, bottom radius 0.5.
            mSwarmSpawnBounds = new RectangleF(hatchLocation.X - SPAWN_WIDTH * 0.5f, hatchLocation.Y - SPAWN_HEIGHT, SPAWN_WIDTH, SPAWN_HEIGHT);
            mSpinTopPoint = new Vector2(hatchLocation.X, hatchLocation.Y - mSwarmTop);
            mSpinBottomPoint = new Vector2(hatchLocation.X, hatchLocation.Y);
            mSpinTopRadius = mSwarmWidth * 0.5f;
            mSpinBottomRadius = SPAWN_WIDTH * 0.5f;
            
            // start hatch state.
            if (mCharacter == DalviLin.GetGameplay().GetIndra())
            {
                // The state is set on the gameplay hero, not on mCharacter directly. For a
                // non-Indra character, the returned state is cast to THDroneHatchState and told
                // which drone is hatching and why.
                DalviLin.GetGameplay().GetHero().SetState(THHeroStates.HATCH);    
            }
            else
            {
                ((THDroneHatchState)DalviLin.GetGameplay().GetHero().SetState(THHeroStates.HATCH)).Init(mCharacter,THDroneHatchConditions.LOADED_FROM_SAVE);
            }

            // rebuild inventory incase inputs changed.
            mCharacter.RebuildInventory();

            // Flags the station as just used before the hero is frozen for the sequence.
            mSaveStation.SetJustSavedOrLoaded(true);

            // pause hero.
            mCharacter.SetPaused(true);
            // Both movement and input stay paused until the HATCH sub state releases them.
            mCharacter.SetInputPaused(true);
            DalviLin.GetGameplay().GetButtonPrompt().SetVisible(false);

            // initialize sub states.
            mSubState = THApocalypseSaveStationLoadSubState.INTRO_PAUSE;

            base.Initialize();
        }

        private void OnIntroEnd()
        {
            // Forces full brightness in case the 90-frame fade did not reach 1, for example on a
            // same-room arrival where the fade is skipped.
            DalviLin.GetGameplay().GetCurrentWorldLayer().SetPreDoorBrightness(1.0f);
            BeginSwarmRise();
            mSubState = THApocalypseSaveStationLoadSubState.WAIT_FOR_SWARM;

        }

        private void BeginSwarmRise()
        {
            // White colours, zero intensities and no whiteout sound give a plain swarm, unlike the
            // item-pickup swarm. mFrameCount is reset so later timed phases start from zero.
            mSwarmCoalesceState = new THSwarmCoalesceState(mCharacter, mCharacter.GetSpawnSwarm(), false, mSwarmSpawnBounds, mSpinTopPoint, mSpinBottomPoint, mSpinTopRadius, mSpinBottomRadius, 
                mRiseDuration, mSpinDuration, mCoalesceDuration, Color.White, 0, Color.White, 0, 0, null);
            mSwarmCoalesceState.SetBuzzSound(DalviLin.mGame.mAudio.mInsectBuzzSound);
            DalviLin.mGame.AddUIState(mSwarmCoalesceState);
            mFrameCount = 0.0f;
            mCharacter.SetVisible(false);
        }

        // update camera.
        private void UpdateCamera(float elapsedFrames, float elapsedMusicFrames)
        {
            // pan camera down.
            if (mCameraPanFrames < mCameraPanDuration)
            {
                // Progress is measured in frames. Reaching the duration snaps the camera to the
                // target, hands it to follow mode and clamps it to the room; this happens once,
                // because the outer check then fails.
                mCameraPanFrames += elapsedFrames;

                // end pan.
                if (mCameraPanFrames >= mCameraPanDuration)
                {
                    DalviLin.GetGameplay().mCamera.SetPosition(mCameraTargetPos);
                    DalviLin.GetGameplay().mCamera.Follow(mCharacter.GetSprite());
                    DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(true);
                }
                else
                {
                    Vector2 curPos = DalviLin.GetGameplay().mCamera.GetPosition();
                    float t = mCameraPanFrames / mCameraPanDuration;
                    Vector2 finalPos;
                    // Smooth step eases the start and end of the pan. Example: 120 of 240 frames
                    // gives t = 0.5, the halfway point.
                    Vector2.SmoothStep(ref mCameraStartPos, ref mCameraTargetPos, t, out finalPos);
                    DalviLin.GetGameplay().mCamera.SetPosition(finalPos);
                }
            }
        }

        // update game state.
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // update camera.
            if (!mCameFromSameRoom)
            {
                // The pan runs alongside the sub states, so it can continue while the swarm is
                // rising.
                UpdateCamera(elapsedFrames, elapsedMusicFrames);
            }

            // update save state sub state.
            switch (mSubState)
            {
                case THApocalypseSaveStationLoadSubState.INTRO_PAUSE:
                {
                    if (!mCameFromSameRoom)
                    {
                        // Brightness reaches 1 after 90 frames, while the pause itself lasts 180.
                        // The count is read before it is incremented, so the first frame shows 0.
                        float t = MathHelper.Clamp(mFrameCount / FADE_IN_DURATION, 0f, 1f);
                        DalviLin.GetGameplay().GetCurrentWorldLayer().SetPreDoorBrightness(t);
                    }

                    // wait for intro pause to end.
                    mFrameCount += elapsedFrames;
                    if (mFrameCount >= mFrameTotal)
                    {
                        OnIntroEnd();
                    }
                    break;
                }

                case THApocalypseSaveStationLoadSubState.WAIT_FOR_SWARM:
                {
                    // The icon sequence runs only after a death and outside the Indra apocalypse
                    // room, the final battle and escape sequences. Otherwise it goes straight to
                    // HATCH.
                    if (mSwarmCoalesceState.IsFinished())
                    {
                        // if fading in after a death, do save icon to celebrate.
                        if (mCameFromDeathState && !DalviLin.GetGameplay().GetCurrentRoom().IsIndraApocalypse() 
                            && !DalviLin.GetGameplay().GetIsFinalBattle() && !DalviLin.GetGameplay().IsEscapeSequence())
                        {
                            // slide in icon.
                            DalviLin.mGame.mAudio.mWindowSlideSound.Play();
                            mSaveSprite.PlayAnimation("SaveAnimation", true);
                            mSaveIcon.SetVisible(true);
                            mSubState = THApocalypseSaveStationLoadSubState.ICON_SLIDE_IN;
                        }
                        else
                        {
                            mSubState = THApocalypseSaveStationLoadSubState.HATCH;
                        }
                    }
                    break;
                }

                case THApocalypseSaveStationLoadSubState.ICON_SLIDE_IN:
                {
                    // wait for a suitable amount of time, as determined above, before saving.
                    mFrameCount += elapsedFrames;
                    // The count is clamped to 12 so t never goes past 1. Example: after 6 frames,
                    // t = 0.5 and the icon is halfway up.
                    if (mFrameCount >= 12.0f)
                    {
                        mFrameCount = 12.0f;
                        mSubState = THApocalypseSaveStationLoadSubState.SHOW_SAVE_ICON;
                    }

                    // interpolate position of icon.
                    float t = mFrameCount / 12.0f;
                    Vector2 curPos = mSaveIcon.GetPosition();
                    curPos.Y = MathHelper.SmoothStep(mSaveIconStartY, mSaveIconEndY, t);
                    mSaveIcon.SetPosition(curPos);
                    break;
                }

                case THApocalypseSaveStationLoadSubState.SHOW_SAVE_ICON:
                {
                    // wait for animation to end.
                    if (mSaveSprite.IsFinished())
                    {
                        // The save waits for the icon animation started in WAIT_FOR_SWARM to
                        // finish.
                        mSubState = THApocalypseSaveStationLoadSubState.SAVE_GAME;
                    }
                    break;
                }

                case THApocalypseSaveStationLoadSubState.SAVE_GAME:
                {
                    // save the game.
                    DalviLin.GetGameplay().SaveGame(mSaveStation.GetName(), mSaveStation.GetIntakePos());
                    mFrameCount = 0;
                    mSubState = THApocalypseSaveStationLoadSubState.ICON_SLIDE_OUT;
                    DalviLin.mGame.mAudio.mWindowSlideSound.Play();
                    break;
                }

                case THApocalypseSaveStationLoadSubState.MESSAGE_BOX:
                {
                    if (mMessageBox.UpdateLoop(elapsedFrames) != THMessageboxResult.CONTINUE)
                    {
                        mMessageBox = null;
                        mFrameCount = 0;
                        mSubState = THApocalypseSaveStationLoadSubState.ICON_SLIDE_OUT;
                        DalviLin.mGame.mAudio.mWindowSlideSound.Play();
                    }
                    break;
                }

                case THApocalypseSaveStationLoadSubState.ICON_SLIDE_OUT:
                {
                    // wait for a suitable amount of time, as determined above, before saving.
                    mFrameCount += elapsedFrames;
                    // This mirrors the slide in, easing from the HUD position back to y = 432.
                    if (mFrameCount >= 12.0f)
                    {
                        mFrameCount = 12.0f;

                        // turn off icon.
                        mSaveIcon.SetVisible(false);
                        mSubState = THApocalypseSaveStationLoadSubState.HATCH;
                    }

                    // interpolate position of icon.
                    float t = mFrameCount / 12.0f;
                    Vector2 curPos = mSaveIcon.GetPosition();
                    curPos.Y = MathHelper.SmoothStep(mSaveIconEndY, mSaveIconStartY, t);
                    mSaveIcon.SetPosition(curPos);
                    break;
                }

                case THApocalypseSaveStationLoadSubState.HATCH:
                {
                    // determine apocalypse respawn location so it cycles properly over end of world transition, big display or apocalypse.
                    THRoom curRoom = DalviLin.GetGameplay().GetCurrentRoom();

                    // In the final battle or an escape sequence, no respawn position is stored.
                    if (!DalviLin.GetGameplay().GetIsFinalBattle() && !DalviLin.GetGameplay().IsEscapeSequence())
                    {
                        Vector2 backroomSpot = curRoom.GetPixelBounds().Center.ToVector2();

                        if (DalviLin.GetGameplay().GetCurrentWorldLayerType() != THWorldLayerType.Inside)
                        {
                            // The intake position is stored in one of two save fields depending on
                            // the world layer: mSaveRoomPos for any layer other than Inside,
                            // mBreachSaveRoomPos for Inside.
                            DalviLin.mGame.GetCurrentSave().mSaveRoomPos = mSaveStation.GetIntakePos();
                        }
                        else
                        {
                            DalviLin.mGame.GetCurrentSave().mBreachSaveRoomPos = mSaveStation.GetIntakePos();
                        }
                    }

                    // unpause hero.
                    mCharacter.SetPaused(false);
                    mCharacter.SetInputPaused(false);
                    // Global input is unpaused as well as the character's own input. The state
                    // then ends on this same update.
                    DalviLin.mGame.mInput.SetPaused(false);
                    DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);
                    return false;
                }
            }
            // update base state.
            return true;
        }

        // draw state.
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // draw message box.
            if (mMessageBox != null)
            {
                mMessageBox.Draw(spriteBatch);
            }

            // mMessageBox is null-checked because it is never assigned in this class.
            return base.Draw(spriteBatch);
        }
    }
}
