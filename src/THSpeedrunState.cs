/*
 * A menu screen for speedrun mode. Initialize builds a borderless window with a title, a
 * description, the Continue and Go choices and the best and last times, and it loads save slot 3.
 * It also reports a corrupted load through a message box. Update runs a sub-state machine: fade
 * in, an optional error prompt, the selection, then fade out. Once the screen is fully dark,
 * Update returns false so the caller can switch to mNextState. Initialize must run before Update
 * or Draw, because it creates the background, the cursor stops and the texts that those methods
 * use.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;

namespace WelveRex
{
    /// <summary>
    /// A primary game state that either resumes the speedrun saved in slot 3 or starts a fresh one
    /// from the default save.
    /// </summary>
    class THSpeedrunState : THPrimaryState
    {
        private GraphicsDeviceManager mDeviceManager;
        private ContentManager mContent;
        private RenderTarget2D mDrawBuffer;
        private THParallaxSet mParallaxSet;
        private THWindow mWindow;
        private THMessageBox mConfirmBox;

        private THCursorGroup mCursorGroup;
        private THTextBlock mHeadingText;
        private THTextBlock mGoText;
        private THTextBlock mContinueText;

        private THSpeedrunUI mSpeedrunUI;
        /// <summary>
        /// The save loaded from slot 3, or null when nothing loaded; Continue is only offered when
        /// this is non-null.
        /// </summary>
        private THSaveData mSpeedRunSave;

        /// <summary>
        /// Frames elapsed since the fade-in began; Initialize resets it to zero.
        /// </summary>
        private float mFadeCount = 0;
        /// <summary>
        /// Chosen when leaving the menu: true also fades the music volume with the screen, false
        /// leaves the volume untouched.
        /// </summary>
        private bool mFadeMusic = true;

        /// <summary>
        /// Both fades last 30 frames; at one frame per update that is about half a second at 60
        /// updates per second.
        /// </summary>
        private const float FADE_IN_DURATION = 30.0f;
        private const float FADE_OUT_DURATION = 30.0f;

        private const int DESCRIPTION_X = 182;
        private const int DESCRIPTION_Y = 68;
        private const int DESCRIPTION_WIDTH = 208;

        private const int MENU_X = 32;
        private const int MENU_Y = 56;
        private const int MENU_WIDTH = 152;
        private const int MENU_INDENT = 16;

        /// <summary>
        /// Y position of the best-time line; the last-time line sits 16 pixels below it, at 224.
        /// </summary>
        private const int BEST_TIME_Y = 208;

        /// <summary>
        /// When true, Initialize pauses the current song and starts this menu's own track.
        /// </summary>
        private bool mRestartMusic = false;

        /// <summary>
        /// Starts as FADE_IN, since that is the first enum value and the field's default.
        /// </summary>
        private THSpeedrunSubState mSubState;

        /// <summary>
        /// Only stores the arguments and builds the window and the cursor group; all content is
        /// created later by Initialize.
        /// </summary>
        public THSpeedrunState(GraphicsDeviceManager deviceManager, ContentManager content, bool restartMusic)
        {
            mDeviceManager = deviceManager;
            mContent = content;
            mRestartMusic = restartMusic;

            // The window spans the default bounds, and its frame is hidden so that only the added
            // components show over the background.
            mWindow = new THWindow(content, THGraphics.DEFAULT_BOUNDS, true);
            mWindow.SetWindowFrameVisible(false);

            // A sequential cursor group moves between its stops in the order they are added, here
            // Continue (when a save exists) and then Go.
            mCursorGroup = new THSequentialCursorGroup(mWindow);
        }

        public override void Initialize()
        {
            SetPaused(false);

            // Restarts the fade-in from black each time the state is initialized.
            mFadeCount = 0;

            // The draw buffer must exist before Draw runs, so it is allocated here.
            RebuildRenderTargets();

            if (mRestartMusic)
            {
                DalviLin.mGame.mAudio.PauseSong();
                DalviLin.mGame.mAudio.PlaySong("AV2_8AggressiveLooped", true, 0.0f, 0.0f);
            }
            
            // Sets the background effect to its default technique so that no earlier shader
            // technique carries over onto this screen.
            DalviLin.mGame.GetBackgroundEffect().CurrentTechnique = DalviLin.mGame.GetBackgroundEffect().Techniques["DefaultTechnique"];
            THParallaxXML parallaxSetList = (THParallaxXML)THXMLDataLoader.Deserialize("Content/Art/Backgrounds/XML/OptionsScreensBackgrounds.xml", typeof(THParallaxXML));
            // Only the first background set in the file is used; if the file lists none,
            // mParallaxSet stays null and Update skips it.
            if (parallaxSetList.mBackgroundSets.Count > 0)
            {
                THParallaxSetData setData = parallaxSetList.mBackgroundSets[0];
                mParallaxSet = THParallaxSet.Create(mContent, setData);
            }

            mCursorGroup.Initialize("CursorSprite");
            // Passing false here keeps disabled entries, such as Continue without a save, out of
            // the selectable behaviour.
            mCursorGroup.SetEnableDisableSelections(false);

            mHeadingText = new THTextBlock(DalviLin.mGame.GetHeadingFont() , DalviLin.mGame.GetText().GetText("SPEEDRUN_TITLE")
                , new Vector2(0, 16), (int)THGraphics.DEFAULT_BOUNDS.Width);
            mHeadingText.SetAlignment(THTextAlignment.Center);
            mHeadingText.SetColor(DalviLin.mGame.GetGameConstants().mHeadingColor);
            mHeadingText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
            mWindow.AddComponent(mHeadingText);

            string descriptionString = DalviLin.mGame.GetText().GetText("SPEEDRUN_DESCRIPTION");

            THFont textFont = DalviLin.mGame.GetSmallFont();
            Vector2 descriptionPos = new Vector2(DESCRIPTION_X, DESCRIPTION_Y);

            THLanguageOption lang = DalviLin.mGame.GetLanguage();
            // Chinese text uses the medium font and starts 16 pixels higher, at y 52 instead of
            // 68. Japanese and all other languages keep the small font at the default position.
            if (lang != THLanguageOption.Japanese)
            {
                if (lang == THLanguageOption.Chinese)
                {
                    textFont = DalviLin.mGame.GetMediumFont();
                    descriptionPos.Y -= 16.0f;
                }
            }

            // The description wraps within 208 pixels; the 1.5 argument is passed through to the
            // text block unchanged.
            THTextBlock descriptionText = new THTextBlock(textFont, descriptionString, descriptionPos, DESCRIPTION_WIDTH, false, 1.5f);
            descriptionText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
            descriptionText.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);
            mWindow.AddComponent(descriptionText);

            // Menu entries are stacked downward from (32, 56); yCursor advances by each entry's
            // height so the next entry lands below it.
            int xCursor = MENU_X;
            int yCursor = MENU_Y;

            mContinueText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("SPEEDRUN_CONTINUE")
                , new Vector2(xCursor, yCursor), MENU_WIDTH);
            mContinueText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mWindow.AddComponent(mContinueText);

            //Load the speedrun save from slot 3
            THSaveManager.ClearResults();
            // ClearResults runs first so that the load-result flag checked below reflects only
            // this load.
            mSpeedRunSave = DalviLin.mGame.GetSaveManager().LoadGame(3);
                        
            if (mSpeedRunSave != null)
            {
                mSpeedrunUI = new THSpeedrunUI(null, mSpeedRunSave, false);
                // The saved run's UI sits 16 pixels to the right of the Continue label, on the
                // same line.
                mSpeedrunUI.SetLeftPosition(new Vector2(mContinueText.GetBounds().Right + 16.0f, yCursor));
                mCursorGroup.AddStop(mContinueText);
            }
            else
            {
                // Without a save, Continue is still drawn but disabled, and it is never added as a
                // cursor stop, so Go becomes stop 0.
                mContinueText.SetEnabled(false);
            }

            // For example, if Continue is 16 pixels tall, Go is placed at 56 + 16 + 8 = 80.
            yCursor += (int)mContinueText.GetBounds().Height;
            yCursor += 8;

            // The dirty flag is cleared when read, so each load result is reported only once.
            if (THSaveManager.mLoadResultDirty)
            {
                THSaveManager.mLoadResultDirty = false;
                THSaveResult loadResult = THSaveManager.GetLoadResult();

                if (loadResult == THSaveResult.Corrupted)
                {
                    // The box is opened right away with its text shown in full, but Update only
                    // starts feeding it input once the fade-in has finished.
                    mConfirmBox = new THMessageBox(DalviLin.mGame.GetText().GetText("PS4_SAVE_CORRUPTED"), THMessageBoxFlags.OK, THMessageBoxFlags.OK, 
                        DalviLin.mGame.mContent, new RectangleF(148, 48, 192, 32));
                    mConfirmBox.Initialize();
                    mConfirmBox.SkipTeletype();
                    mConfirmBox.Open(true);
                }
            }

            mGoText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("SPEEDRUN_GO"), new Vector2(xCursor, yCursor), MENU_WIDTH);
            mGoText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mWindow.AddComponent(mGoText);
            mCursorGroup.AddStop(mGoText);

            yCursor += (int)mGoText.GetBounds().Height;
            yCursor += MENU_INDENT;

            // The stored frame counts are floats; they are rounded to whole frames before
            // formatting, so 1234.6 frames is shown as 1235 frames.
            string timeString = DalviLin.mGame.GetText().GetText("SPEEDRUN_BEST_TIME") + THUtil.FramesToString((int)Math.Round(DalviLin.mGame.GetSettingsData().mBestEffectiveTimeFrames));
            THTextBlock bestTimeText = new THTextBlock(DalviLin.mGame.GetMediumFont(), timeString, new Vector2(0, BEST_TIME_Y), 
                (int)THGraphics.DEFAULT_BOUNDS.Width);
            bestTimeText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            bestTimeText.SetAlignment(THTextAlignment.Center);
            mWindow.AddComponent(bestTimeText);

            timeString = DalviLin.mGame.GetText().GetText("SPEEDRUN_LAST_TIME") + THUtil.FramesToString((int)Math.Round(DalviLin.mGame.GetSettingsData().mLastEffectiveTimeFrames));
            THTextBlock lastTimeText = new THTextBlock(DalviLin.mGame.GetMediumFont(), timeString, new Vector2(0, BEST_TIME_Y + 16), 
                (int)THGraphics.DEFAULT_BOUNDS.Width);
            lastTimeText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            lastTimeText.SetAlignment(THTextAlignment.Center);
            mWindow.AddComponent(lastTimeText);

            UpdateHighlighting();
            // Puts the cursor on the first stop: Continue if a save was loaded, otherwise Go.
            mCursorGroup.SetCursorAtStop(0, false);
        }

        /// <summary>
        /// Releases the background and returns the draw buffer to the pool before the base class
        /// shuts down.
        /// </summary>
        public override void Shutdown()
        {
            mParallaxSet.Shutdown();
            THRenderTargetPool.Free(ref mDrawBuffer);
            base.Shutdown();
        }

        /// <summary>
        /// Frees any buffer already held before allocating one at the current draw width and
        /// height, so rebuilding does not keep two buffers.
        /// </summary>
        public override void RebuildRenderTargets()
        {
            THRenderTargetPool.Free(ref mDrawBuffer);
            mDrawBuffer = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "SpeedrunState_DrawBuffer");
        }
        internal void UpdateHighlighting()
        {
        }
        /// <summary>
        /// Returns true while the screen should keep running, and false once the fade-out has
        /// finished and the next state should take over.
        /// </summary>
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // While a loaded run is shown, its effective frame count keeps advancing by the
            // elapsed frames, and its UI is updated by the same amount.
            if (mSpeedrunUI != null && mSpeedRunSave != null)
            {
                mSpeedRunSave.mEffectiveFrames += elapsedFrames;
                mSpeedrunUI.Update(elapsedFrames);
            }

            //update the background
            if (mParallaxSet != null)
            {
                mParallaxSet.Update(elapsedFrames, mCamera, DalviLin.mGraphics.GetDrawBounds());
            }

            // The window and the cursor group update in every sub-state, so the cursor can animate
            // during fades, but choices are only read in MAKE_SELECTION.
            if (mWindow != null)
            {
                mWindow.Update(elapsedFrames);
                mCursorGroup.Update(elapsedFrames);
            }

            switch (mSubState)
            {
                case THSpeedrunSubState.FADE_IN:
                    mFadeCount += elapsedFrames;
                    // Brightness rises linearly; after 15 frames it is 15 / 30 = 0.5, and the
                    // clamp holds it at 1 once the count passes 30.
                    float globalOpacity = mFadeCount / FADE_IN_DURATION;
                    globalOpacity = MathHelper.Clamp(globalOpacity, 0.0f, 1.0f);
                    DalviLin.mGraphics.SetScreenBrightness(globalOpacity);
                    if (mFadeCount >= FADE_IN_DURATION)
                    {
                        // A pending error box diverts the flow to FILE_ERROR, so the menu stays
                        // locked until the player acknowledges it.
                        if (mConfirmBox != null)
                        {
                            mSubState = THSpeedrunSubState.FILE_ERROR;
                        }
                        else
                        {
                            mSubState = THSpeedrunSubState.MAKE_SELECTION;
                        }
                    }
                    break;
                case THSpeedrunSubState.FILE_ERROR:
                    THMessageboxResult result = mConfirmBox.UpdateLoop(elapsedFrames);
                    // Any result other than NONE or OK leaves the state unchanged. Clearing
                    // mConfirmBox on OK also stops Draw from drawing it.
                    if (result != THMessageboxResult.NONE)
                    {
                        if (result == THMessageboxResult.OK)
                        {
                            mSubState = THSpeedrunSubState.MAKE_SELECTION;
                            mConfirmBox = null;
                        }
                    }
                    break;
                case THSpeedrunSubState.MAKE_SELECTION:
                    if (DalviLin.mGame.mInput.CancelDepressed())
                    {
                        DalviLin.mGame.mAudio.mDialogCloseSound.Play();
                        // Cancel returns to the title without restarting its music, so mFadeMusic
                        // is false and the music keeps playing at full volume through the fade.
                        mNextState = new THTitleState(mDeviceManager, mContent, false);
                        mFadeMusic = false;
                        mSubState = THSpeedrunSubState.FADE_OUT;
                    }
                    else if (DalviLin.mGame.mInput.OKDepressed())
                    {
                        if (mCursorGroup.GetCurrentStop() == mGoText)
                        {
                            //Delete the saved game in the speedrun slot
                            THSaveManager.ClearResults();
                            // Overwrites slot 3 with the default save, which discards any run that
                            // Continue could have resumed.
                            DalviLin.mGame.GetSaveManager().SaveGame(DalviLin.mGame.GetDefaultSave(), 3);

	                        //Save the settings
	                        DalviLin.mGame.GetSaveManager().SaveObject(DalviLin.mGame.GetSettingsData(), "Settings.xml");

	                        bool doSave = true;
	                        // One failure check covers both writes. On failure the dirty flag is
	                        // cleared and the player hears the invalid sound, and a full disk also
	                        // shows its own dialog.
	                        if (THSaveManager.GetSaveResult() != THSaveResult.Ok)
	                        {
		                        doSave = false;
		                        THSaveManager.mSaveResultDirty = false;
		
		                        if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
		                        {
			                        THSaveManager.DisplayOutOfSpaceDialog();
		                        }

	                        }

	                        if (doSave)
	                        {
                                DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

                                // The new run is a copy of the default save, flagged as a speedrun
                                // and set to the difficulty chosen in settings. It is initialized
                                // and given full hit points before it becomes the current save in
                                // slot 3.
                                THSaveData newSaveData = new THSaveData();
                                newSaveData.CopySaveData(DalviLin.mGame.GetDefaultSave());
                                newSaveData.mIsSpeedRun = true;
                                newSaveData.mDifficulty = DalviLin.mGame.GetSettingsData().mSpeedRunDifficulty;
                                newSaveData.Initialize();
                                newSaveData.RestoreHitPoints();
                                DalviLin.mGame.SetCurrentSave(newSaveData);
                                DalviLin.mGame.SetCurrentSaveIndex(3);
                                mFadeMusic = true;
                                mSubState = THSpeedrunSubState.FADE_OUT;
                                mNextState = new THGameplayState(mDeviceManager, mContent);
                            }
		                    else
		                    {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
		                    }
                        }
                        else if (mCursorGroup.GetCurrentStop() == mContinueText)
                        {
                            //Save the settings
                            THSaveManager.ClearResults();
                            // Continue only writes the settings; the slot 3 save on disk is left
                            // as it is.
                            DalviLin.mGame.GetSaveManager().SaveObject(DalviLin.mGame.GetSettingsData(), "Settings.xml");

                            bool doSave = true;
                            if (THSaveManager.GetSaveResult() != THSaveResult.Ok)
                            {
                                doSave = false;
                                THSaveManager.mSaveResultDirty = false;

                                if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
                                {
                                    THSaveManager.DisplayOutOfSpaceDialog();
                                }

                            }

                            if (doSave)
                            {
                                DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

                                // Reuses the save loaded in Initialize, flagged as a speedrun,
                                // initialized and healed before play resumes.
                                mSpeedRunSave.mIsSpeedRun = true;
                                mSpeedRunSave.Initialize();
                                mSpeedRunSave.RestoreHitPoints();                                
                                DalviLin.mGame.SetCurrentSave(mSpeedRunSave);
                                DalviLin.mGame.SetCurrentSaveIndex(3);
                                mFadeMusic = true;
                                mSubState = THSpeedrunSubState.FADE_OUT;
                                mNextState = new THGameplayState(mDeviceManager, mContent);
                            }
                            else
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            }
                        }

                        UpdateHighlighting();
                    }
                    break;
                case THSpeedrunSubState.FADE_OUT:
                    {
                        // The fade starts from the current brightness and drops by 1/30 for each
                        // elapsed frame; from 1.0 at one frame per update, it reaches 0 after 30
                        // updates.
                        float fadeAmount = DalviLin.mGraphics.GetScreenBrightness();
                        fadeAmount -= elapsedFrames / FADE_OUT_DURATION;
                        fadeAmount = MathHelper.Clamp(fadeAmount, 0.0f, 1.0f);
                        DalviLin.mGraphics.SetScreenBrightness(fadeAmount);

                        if (mFadeMusic)
                        {
                            // The music volume follows the screen brightness, so both reach
                            // silence and black together.
                            float masterVolume = fadeAmount;
                            DalviLin.mGame.mAudio.SetMusicVolume(masterVolume);
                        }

                        // The clamp makes the brightness exactly 0 at the end, so this equality
                        // test is reliably met.
                        if (fadeAmount == 0.0f)
                        {
                            mSubState = THSpeedrunSubState.LOAD_NEXT;
                        }
                        break;
                    }
                case THSpeedrunSubState.LOAD_NEXT:
                    {
                        // Returning false tells the caller that this state is finished.
                        return false;
                    }
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Renders into the pooled buffer and returns it for the caller to show. The order is back
        /// to front: background, window, run UI, then any error box on top.
        /// </summary>
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            int unflippedBeatCount = (int)DalviLin.mGame.mAudio.GetBeatCount();

            DalviLin.mGraphics.SetRenderTarget(mDrawBuffer);

            mParallaxSet.Draw(spriteBatch, mCamera, new RectangleF(0, 0, mCamera.GetPixelBounds().Width, mCamera.GetPixelBounds().Height), 1.0f);

            if (mWindow != null)
            {
                mWindow.Draw(spriteBatch);
            }

            if (mSpeedrunUI != null)
            {
                mSpeedrunUI.Draw(spriteBatch);
            }

            if (mConfirmBox != null)
            {
                mConfirmBox.Draw(spriteBatch);
            }

            return mDrawBuffer;
        }

        /// <summary>
        /// Update moves through these in order: FADE_IN, then FILE_ERROR if a load error box
        /// exists, then MAKE_SELECTION, FADE_OUT and LOAD_NEXT.
        /// </summary>
        private enum THSpeedrunSubState
        {
            FADE_IN,
            FILE_ERROR,
            MAKE_SELECTION,
            FADE_OUT,
            LOAD_NEXT,
            EXIT
        }
    }
}
