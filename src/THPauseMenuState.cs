/*
 * Runs the in-game pause menu: Initialize pauses gameplay, lays out the option list in a
 * rolled-out window sized to fit, and Update then steps a private sub-state machine once per
 * frame. A choice either closes the window and pushes an inventory or options UI state, returns to
 * play, or leads through an exit-save prompt, a save and a fade into the title or speedrun state.
 * mFrameCount serves both the input delay and the fade countdown, and the two message boxes are
 * non-null only while their prompts are shown, which Draw relies on. Update returns false from
 * each branch that leaves the menu and true otherwise.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// The constructor only prepares the window frame and cursor group; Initialize creates the text
    /// blocks that Update compares cursor stops with.
    /// </summary>
    class THPauseMenuState : DalviLinState
    {
        private THPauseMenuSubState mSubState;
        /// <summary>
        /// Stops are added in display order, with skills only when unlocked; Update identifies the
        /// choice by comparing GetCurrentStop() against the text block fields.
        /// </summary>
        private THSequentialCursorGroup mCursorGroup;

        /// <summary>
        /// Only X and Width are used as given; Initialize replaces Height with the measured content
        /// height and Y with a centred value.
        /// </summary>
        protected static RectangleF
            PAUSE_BOUNDS = new RectangleF(144f, 48f, 192f, 36f);

        /// <summary>
        /// Both count frames, matching elapsedFrames: DELAY_FRAMES is how long GET_INPUT ignores
        /// input, and FADE_OUT_DURATION makes the fade lose 1/30 of its brightness per frame.
        /// </summary>
        public static float
            DELAY_FRAMES = 4f,
            FADE_OUT_DURATION = 30f;

        private THWindow mWindow;
        private THTextBlock mBackToGame;
        private THTextBlock mMapScreen;
        private THTextBlock mInventoryScreen;
        private THTextBlock mSkillsScreen;
        private THTextBlock mOptions;
        private THTextBlock mBackToTitle;
        private THTextBlock mExitGame;
        /// <summary>
        /// Non-null only while the exit prompt is up; Draw skips it otherwise.
        /// </summary>
        private THMessageBox mConfirmBox;
        private THMessageBox mSavedBox;

        /// <summary>
        /// Counts up from zero for the input delay in GET_INPUT, and down from FADE_OUT_DURATION in
        /// FADE_TO_TITLE. A failed save returns to GET_INPUT without resetting it, so input is read
        /// at once.
        /// </summary>
        private float mFrameCount;

        /// <summary>
        /// Starts at GET_INPUT as the first member. The SHOW_* values and RETURN_TO_GAME wait for
        /// the close animation, SAVE_GAME always leaves after one frame, and LOAD_NEXT returns in
        /// the first frame it runs.
        /// </summary>
        private enum THPauseMenuSubState
        {
            GET_INPUT,
            SHOW_MAP,
            SHOW_INVENTORY,
            SHOW_SKILLS,
            SHOW_OPTIONS,
            SAVE_EXIT,
            FADE_TO_TITLE,
            LOAD_NEXT,
            RETURN_TO_GAME,
            SAVE_GAME,
            SAVE_SUCCESS
        }

        /// <summary>
        /// Border and background colours come from the game constants; the bounds given here are
        /// replaced in Initialize once the content height is known.
        /// </summary>
        public THPauseMenuState()
        {
            mWindow = new THWindow(DalviLin.mGame.mContent,
                PAUSE_BOUNDS, false, false);
            mWindow.SetStyle
                (1,
                DalviLin.mGame.GetGameConstants().mMessageBoxBorderColor,
                DalviLin.mGame.GetGameConstants().mMessageBoxBGColor,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, 0f, 0f);

            mCursorGroup = new THSequentialCursorGroup(mWindow);
        }

        public override void Initialize()
        {
            // Gameplay stays paused until RETURN_TO_GAME or LOAD_NEXT; the SHOW_* exits leave it
            // paused for the UI state they push.
            DalviLin.mGame.SetGameplayPaused(true);

            mCursorGroup.Initialize("CursorSprite");

            // yPos walks down in window-local coordinates, and width is what the 192-wide bounds
            // leave after both side margins.
            int xPos = THMessageBox.MARGIN_LEFT;
            int yPos = THMessageBox.MARGIN_TOP;
            int width = (int)PAUSE_BOUNDS.Width -
                (xPos + THMessageBox.MARGIN_RIGHT);

            // The title goes into the window but not the cursor group, so it is shown yet never
            // selectable.
            Vector2 pos = new Vector2(THMessageBox.MARGIN_LEFT, yPos);
            String text = DalviLin.mGame.GetText().GetText("GAME_PAUSED");
            THTextBlock titleTextBlock = new THTextBlock
                (DalviLin.mGame.GetMediumFont(), text, pos, width, false);
            titleTextBlock.SetAlignment(THTextAlignment.Center);
            mWindow.AddComponent(titleTextBlock);

            yPos += (int)titleTextBlock.GetBounds().Height;
            yPos += 16;        // beautiful kerning

            // Entries are indented 16 past the title, so their width shrinks by the same 16 to
            // keep the right margin.
            xPos += 16;        // beautiful kerning
            width = (int)PAUSE_BOUNDS.Width -
                (xPos + THMessageBox.MARGIN_RIGHT);

            mMapScreen = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                DalviLin.mGame.GetText().GetText("GO_TO_MAP"),
                new Vector2(xPos, yPos), width, false);
            mCursorGroup.AddStop(mMapScreen);

            yPos += (int)mMapScreen.GetBounds().Height;
            yPos += 8;

            mInventoryScreen = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                DalviLin.mGame.GetText().GetText("GO_TO_INVENTORY"),
                new Vector2(xPos, yPos), width, false);
            mCursorGroup.AddStop(mInventoryScreen);

            yPos += (int)mInventoryScreen.GetBounds().Height;
            yPos += 8;

            // Without that item mSkillsScreen stays null and no row is reserved, so the entries
            // below move up.
            if (DalviLin.mGame.GetCurrentSave().IsItemAcquired("ArmAmashilama"))
            {
                mSkillsScreen = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                    DalviLin.mGame.GetText().GetText("GO_TO_SKILLS"),
                    new Vector2(xPos, yPos), width, false);
                mCursorGroup.AddStop(mSkillsScreen);

                yPos += (int)mSkillsScreen.GetBounds().Height;
                yPos += 8;
            }

            mOptions = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                DalviLin.mGame.GetText().GetText("GO_TO_OPTIONS"),
                new Vector2(xPos, yPos), width, false);
            mCursorGroup.AddStop(mOptions);

            yPos += (int)mOptions.GetBounds().Height;
            yPos += 8;

            mBackToGame = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                DalviLin.mGame.GetText().GetText("BACK_TO_GAME"),
                new Vector2(xPos, yPos), width, false);
            mCursorGroup.AddStop(mBackToGame);

            yPos += (int)mBackToGame.GetBounds().Height;
            yPos += 8;

            mBackToTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                DalviLin.mGame.GetText().GetText("BACK_TO_TITLE"),
                new Vector2(xPos, yPos), width, false);
            mCursorGroup.AddStop(mBackToTitle);

            yPos += (int)mBackToTitle.GetBounds().Height;
            yPos += 8;

            // yPos is now the full height: top margin, title plus 16, each entry plus 8, and the
            // bottom margin.
            yPos += THMessageBox.MARGIN_BOTTOM;

            RectangleF bounds = PAUSE_BOUNDS;
            bounds.Height = yPos;

            Vector2 scrollTarget = bounds.GetPosition();
            // Centres vertically in a 240-unit span with integer division: a height of 151 gives
            // (240 - 151) / 2 = 44.
            scrollTarget.Y = (240 -
                (int)bounds.Height) / 2;
            bounds.SetPosition(scrollTarget);

            mWindow.SetBounds(bounds);
            mWindow.Open(true);

            base.Initialize();
        }

        public override bool Update(float elapsedFrames,
            float elapsedMusicFrames)
        {
            // The window animates in every sub-state, which the IsFinished() waits below depend
            // on.
            mWindow.Update(elapsedFrames);

            switch (mSubState)
            {
                case THPauseMenuSubState.GET_INPUT:
                    // With one-frame steps, buttons are first read on the fourth Update.
                    mFrameCount += elapsedFrames;

                    if (mFrameCount >= DELAY_FRAMES)
                    {
                        mCursorGroup.Update(elapsedFrames);

                        if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
                        {
                            if (mCursorGroup.GetCurrentStop() == mMapScreen)
                            {
                                // Entries that open another screen close at twice the open rate
                                // with Close(false), and the SHOW_* state then waits for the close
                                // to finish.
                                mWindow.GetWindowFrame().SetOpenCloseRate
                                    (mWindow.GetWindowFrame().GetOpenRate() * 2);
                                mWindow.Close(false);
                                mSubState =
                                    THPauseMenuSubState.SHOW_MAP;
                            }
                            else if (mCursorGroup.GetCurrentStop() == mInventoryScreen)
                            {
                                mWindow.GetWindowFrame().SetOpenCloseRate
                                    (mWindow.GetWindowFrame().GetOpenRate() * 2);
                                mWindow.Close(false);
                                mSubState =
                                    THPauseMenuSubState.SHOW_INVENTORY;
                            }
                            else if (mCursorGroup.GetCurrentStop() == mSkillsScreen)
                            {
                                mWindow.GetWindowFrame().SetOpenCloseRate
                                    (mWindow.GetWindowFrame().GetOpenRate() * 2);
                                mWindow.Close(false);
                                mSubState =
                                    THPauseMenuSubState.SHOW_SKILLS;
                            }
                            else if (mCursorGroup.GetCurrentStop() == mOptions)
                            {
                                mWindow.GetWindowFrame().SetOpenCloseRate
                                    (mWindow.GetWindowFrame().GetOpenRate() * 2);
                                mWindow.Close(false);
                                mSubState =
                                    THPauseMenuSubState.SHOW_OPTIONS;
                            }
                            else if (mCursorGroup.GetCurrentStop() == mBackToGame)
                            {
                                mWindow.Close(true);
                                mSubState =
                                    THPauseMenuSubState.RETURN_TO_GAME;
                            }
                            else if (mCursorGroup.GetCurrentStop() == mBackToTitle ||
                                mCursorGroup.GetCurrentStop() == mExitGame)
                            {
                                // Both exit entries close the window and hide the cursor first;
                                // the stop stays selected, and later sub-states read it to tell
                                // back-to-title apart.
                                mWindow.Close(false);
                                mCursorGroup.SetCursorVisible(false);

                                // A speed run outside the final battle and escape sequence saves
                                // with no prompt; otherwise a Yes/No/Cancel box defaulting to Yes
                                // asks first, shown in full at once by SkipTeletype.
                                if (DalviLin.mGame.GetCurrentSave().mIsSpeedRun &&
                                    !DalviLin.GetGameplay().GetIsFinalBattle() &&
                                    !DalviLin.GetGameplay().IsEscapeSequence())
                                {
                                    mSubState = THPauseMenuSubState.SAVE_GAME;
                                }
                                else
                                {
                                    mConfirmBox = new THMessageBox
                                        (DalviLin.mGame.GetText().GetText("EXIT_SAVE"),
                                        THMessageBoxFlags.YES |
                                        THMessageBoxFlags.NO |
                                        THMessageBoxFlags.CANCEL,
                                        THMessageBoxFlags.YES, DalviLin.mGame.mContent);
                                    mConfirmBox.SetPlayCloseSound(false);
                                    mConfirmBox.Initialize();
                                    mConfirmBox.SkipTeletype();
                                    mConfirmBox.Open(true);

                                    mSubState =
                                        THPauseMenuSubState.SAVE_EXIT;
                                }
                            }
                        }

                        // Checked after the OK branch, so a cancel or menu press in the same frame
                        // overrides any sub-state just chosen there.
                        if (DalviLin.mGame.mInput.CancelDepressed() ||
                            DalviLin.mGame.mInput.ActionDepressed(THInputActions.Menu))
                        {
                            mWindow.Close(true);
                            mSubState =
                                THPauseMenuSubState.RETURN_TO_GAME;
                        }
                    }

                    break;
                case THPauseMenuSubState.SAVE_EXIT:
                    // UpdateLoop returns NONE until the prompt is answered, so this case repeats
                    // each frame.
                    THMessageboxResult result = mConfirmBox.UpdateLoop(elapsedFrames);

                    if (result != THMessageboxResult.NONE)
                    {
                        // Cancel abandons the exit; the window is already closing, so
                        // RETURN_TO_GAME resumes play as soon as it finishes.
                        if (result == THMessageboxResult.CANCEL)
                        {
                            mConfirmBox = null;
                            mSubState =
                                THPauseMenuSubState.RETURN_TO_GAME;
                        }
                        else if (result == THMessageboxResult.OK)
                        {
                            // Saving is refused in the final battle or escape sequence: the
                            // invalid sound plays and play resumes.
                            if (DalviLin.GetGameplay().GetIsFinalBattle() ||
                                DalviLin.GetGameplay().IsEscapeSequence())
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                                mConfirmBox = null;
                                mSubState =
                                    THPauseMenuSubState.RETURN_TO_GAME;
                            }
                            else
                            {
                                mSubState = THPauseMenuSubState.SAVE_GAME;
                                mConfirmBox = null;
                            }
                        }
                        else if (result == THMessageboxResult.NO &&
                            mCursorGroup.GetCurrentStop() == mBackToTitle)
                        {
                            mSubState = THPauseMenuSubState.FADE_TO_TITLE;
                            mFrameCount = FADE_OUT_DURATION;
                            mConfirmBox = null;
                        }
                    }
                    break;
                case THPauseMenuSubState.SAVE_GAME:
                    THSaveData save = DalviLin.mGame.GetCurrentSave();
                    String savePoint, saveRoom, saveArea;
                    THWorldLayerType worldLayerType;
                    Vector2 roomPos;

                    // In the Breach layer the save reuses the point, room, area and room position
                    // stored for that layer; any other layer uses the ordinary fields and is saved
                    // as Outside.
                    if (DalviLin.GetGameplay().GetCurrentWorldLayerType() ==
                        THWorldLayerType.Breach)
                    {
                        savePoint = save.mBreachSavePoint;
                        saveRoom = save.mBreachSaveRoom;
                        saveArea = save.mBreachSaveArea;
                        worldLayerType = THWorldLayerType.Breach;
                        roomPos = save.mBreachSaveRoomPos;
                    }
                    else
                    {
                        savePoint = save.mSavePoint;
                        saveRoom = save.mSaveRoom;
                        saveArea = save.mSaveArea;
                        worldLayerType = THWorldLayerType.Outside;
                        roomPos = save.mSaveRoomPos;
                    }

                    // Success opens a button-less notice; failure plays the invalid sound and goes
                    // back to waiting for input.
                    if (DalviLin.GetGameplay().SaveGame(savePoint,
                        roomPos,
                        saveRoom, saveArea, worldLayerType))
                    {
                        DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                        mSavedBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SAVE_COMPLETED"), 0, 0, DalviLin.mGame.mContent);
                        mSavedBox.Initialize();
                        mSavedBox.SkipTeletype();
                        mSavedBox.SetPlayCloseSound(false);
                        mSavedBox.Open(false);

                        mSubState = THPauseMenuSubState.SAVE_SUCCESS;
                    }
                    else
                    {
                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                        mSubState =
                            THPauseMenuSubState.GET_INPUT;
                    }
                    break;
                case THPauseMenuSubState.SAVE_SUCCESS:
                    THMessageboxResult saveResult = mSavedBox.UpdateLoop(elapsedFrames);

                    // Once the notice is dismissed it is dropped, and only the back-to-title entry
                    // goes on to the fade.
                    if (saveResult != THMessageboxResult.NONE)
                    {
                        mSavedBox = null;

                        if (mCursorGroup.GetCurrentStop() == mBackToTitle)
                        {
                            mSubState = THPauseMenuSubState.FADE_TO_TITLE;
                            mFrameCount = FADE_OUT_DURATION;
                        }
                    }
                    break;
                case THPauseMenuSubState.FADE_TO_TITLE:
                    // Brightness and music volume fall together from 1 to 0; 15 frames into the 30
                    // both are 0.5, and the clamp pins an overshooting step at exactly 0, which
                    // the test below needs.
                    mFrameCount -= elapsedFrames;

                    float percent = mFrameCount / FADE_OUT_DURATION;
                    percent = MathHelper.Clamp(percent, 0, 1f);
                    DalviLin.mGraphics.SetScreenBrightness(percent);

                    float volume = percent;
                    DalviLin.mGame.mAudio.SetMusicVolume(volume);

                    // Render target and camera scales go back to 1 before the next state is
                    // scheduled.
                    if (percent == 0)
                    {
                        DalviLin.mGraphics.SetRenderTargetScale(1.0f);
                        DalviLin.GetGameplay().mCamera.SetScreenScale(1.0f);

                        mSubState =
                            THPauseMenuSubState.LOAD_NEXT;
                    }
                    break;
                case THPauseMenuSubState.LOAD_NEXT:
                    // A speed-run save leads to the speedrun state, any other to the title state;
                    // the pause set in Initialize is cleared on the way out.
                    if (DalviLin.mGame.GetCurrentSave().mIsSpeedRun)
                    {
                        DalviLin.GetGameplay().ScheduleShutdown
                            (new THSpeedrunState(DalviLin.mGraphics.GetDeviceManager(),
                            DalviLin.mGame.mContent, true));
                    }
                    else
                    {
                        DalviLin.GetGameplay().ScheduleShutdown
                            (new THTitleState(DalviLin.mGraphics.GetDeviceManager(),
                            DalviLin.mGame.mContent, true));
                    }
                    DalviLin.mGame.SetGameplayPaused(false);
                    return false;
                case THPauseMenuSubState.RETURN_TO_GAME:
                    // Reached from several branches that already started closing the window;
                    // unpausing waits until that animation ends.
                    if (mWindow.IsFinished())
                    {
                        DalviLin.mGame.SetGameplayPaused(false);
                        return false;
                    }
                    break;
                case THPauseMenuSubState.SHOW_MAP:
                    // After the close, the inventory state is pushed at the START subscreen; the
                    // other SHOW_* cases differ only in the screen they push.
                    if (mWindow.IsFinished())
                    {
                        THInventoryScreenState inventoryScreen =
                            new THInventoryScreenState(THInventorySubScreen.START);
                        DalviLin.mGame.AddUIState(inventoryScreen);
                        return false;
                    }
                    break;
                case THPauseMenuSubState.SHOW_INVENTORY:
                    if (mWindow.IsFinished())
                    {
                        THInventoryScreenState inventoryScreen =
                            new THInventoryScreenState(THInventorySubScreen.INVENTORY);
                        DalviLin.mGame.AddUIState(inventoryScreen);
                        return false;
                    }
                    break;
                case THPauseMenuSubState.SHOW_SKILLS:
                    if (mWindow.IsFinished())
                    {
                        THInventoryScreenState inventoryScreen =
                            new THInventoryScreenState(THInventorySubScreen.SKILLS);
                        DalviLin.mGame.AddUIState(inventoryScreen);
                        return false;
                    }
                    break;
                case THPauseMenuSubState.SHOW_OPTIONS:
                    if (mWindow.IsFinished())
                    {
                        THIGenericConfigState configScreen =
                            new THIGenericConfigState(THConfigType.OPTIONS);
                        DalviLin.mGame.AddUIState(configScreen);
                        return false;
                    }
                    break;
            }

            return true;
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // Drawn first so the prompt boxes appear over it.
            mWindow.Draw(spriteBatch);

            if (mConfirmBox != null)
            {
                mConfirmBox.Draw(spriteBatch);
            }

            if (mSavedBox != null)
            {
                mSavedBox.Draw(spriteBatch);
            }

            return base.Draw(spriteBatch);
        }
    }
}
