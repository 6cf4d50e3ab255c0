/*
 * Shows the end-of-game score screen. CreateScoreWindow turns save data and settings into rows of
 * label and value text blocks (cheats, play time, item percent, screen percent, deaths), colors
 * values that meet thresholds, unlocks the matching trophies and records each row in mLabels and
 * mLabelToText. Update then drives a substate machine: it fades in, types each label and then its
 * value with pauses between them, waits for a timeout or OK/Cancel, fades out and schedules the
 * title state. Initialize must run before Update or Draw, since it creates the camera, background
 * and window they use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    /// <summary>
    /// Update returns true while the screen runs and false only on the update that hands off to the
    /// title state.
    /// </summary>
    class THFinalScoreState : DalviLinState
    {
        /// <summary>
        /// Frames for the fade-in from black; after 45 elapsed frames, FADE_IN sets brightness to
        /// 45 / 90 = 0.5.
        /// </summary>
        const float FADE_IN_DURATION = 90f;
        /// <summary>
        /// Frames for the fade-out; brightness drops by elapsedFrames / 90 per update, so a fade
        /// from full brightness takes 90 frames.
        /// </summary>
        const float FADE_OUT_DURATION = 90f;
        const float PAUSE_DURATION = 30f;

        /// <summary>
        /// Window position and width in draw pixels; CreateScoreWindow replaces the height of 64
        /// with the height of the rows it lays out.
        /// </summary>
        public static RectangleF SCORE_WINDOW_BOUNDS = new RectangleF(80, 48, 272, 64);
        /// <summary>
        /// Top-left corner of the heading, which Initialize centers within a 272-pixel width, the
        /// same width as the window.
        /// </summary>
        public static Vector2 HEADING_POS = new Vector2(80, 24);
        /// <summary>
        /// Teletype speed given to every row block, in frames per revealed character.
        /// </summary>
        const float FRAMES_PER_CHARACTER = 4f;
        const int CHARS_PER_SOUND_BLIP = 1;

        /// <summary>
        /// Frames DISPLAY_SCORE waits before the first label starts typing.
        /// </summary>
        const float INITIAL_PAUSE_TICKS = 60f;
        /// <summary>
        /// Frames waited after a label finishes typing before its value starts.
        /// </summary>
        const float TEXT_PAUSE_TICKS = 30f;
        /// <summary>
        /// Frames waited after a value finishes before the next row's label starts.
        /// </summary>
        const float LINE_PAUSE_TICKS = 60f;

        /// <summary>
        /// Frames DISPLAY_SCORE lasts without input before fading out, counted from the end of the
        /// fade-in and including the time spent typing rows.
        /// </summary>
        const float DISPLAY_SCORE_DURATION = 3600f;

        /// <summary>
        /// Left and top margin of the rows inside the window; TEXT_Y is also the vertical gap added
        /// below each row.
        /// </summary>
        const float TEXT_X = 8f;
        const float TEXT_Y = 8f;

        /// <summary>
        /// Play time at or under this many hours shows green and unlocks Overclocked; it is
        /// compared with whole hours plus minutes / 60, with seconds ignored.
        /// </summary>
        internal const float FAST_TIME_HOURS = 6f;
        /// <summary>
        /// An item percent at or above this shows green.
        /// </summary>
        internal const float HIGH_PERCENT = 80f;
        /// <summary>
        /// An item percent at or below this unlocks LowPercent; it is checked only when the percent
        /// is below HIGH_PERCENT.
        /// </summary>
        internal const float LOW_PERCENT = 40f;
        /// <summary>
        /// A death count at or below this shows green and unlocks MostlyInvincible.
        /// </summary>
        internal const int LOW_DEATHS = 1;


        /// <summary>
        /// Unrounded item percentage; the thresholds are compared with this value, not with the
        /// rounded text.
        /// </summary>
        private float mItemPercent;
        /// <summary>
        /// Play time as whole hours plus minutes / 60, set by CreateScoreWindow and compared with
        /// FAST_TIME_HOURS.
        /// </summary>
        private float mTotalFractionalHours;
        /// <summary>
        /// Brightness carried between updates by FADE_OUT; FADE_IN sets it to 1 so the fade-out
        /// starts from full brightness.
        /// </summary>
        float mBrightness;

        GraphicsDeviceManager mDeviceManager;
        ContentManager mContent;

        private RenderTarget2D mDrawBuffer;
        private THParallaxSet mParallaxSet;
        public THCamera mCamera;

        private THWindow mScoreWindow;
        THTextBlock mHeadingText;

        /// <summary>
        /// Frames accumulated during FADE_IN.
        /// </summary>
        float mFadeCount;
        /// <summary>
        /// Countdown to the next teletype start in DISPLAY_SCORE, reused for the initial,
        /// label-to-value and row-to-row pauses.
        /// </summary>
        float mPauseTicks;
        /// <summary>
        /// Countdown from DISPLAY_SCORE_DURATION that ends the display without input.
        /// </summary>
        float mDisplayScoreTicks;

        /// <summary>
        /// Phases Update steps through; mSubState defaults to FADE_IN, the first member, so a new
        /// instance starts by fading in.
        /// </summary>
        enum THFinalScoreSubState
        {
            FADE_IN,
            DISPLAY_SCORE,
            FADE_OUT,
            LOAD_NEXT,
            EXIT,
        };

        THFinalScoreSubState mSubState;

        THTextBlock mElapsedTimeLabel;
        THTextBlock mElapsedTimeText;

        THTextBlock mItemPercentLabel;
        THTextBlock mItemPercentText;

        THTextBlock mMapPercentLabel;
        THTextBlock mMapPercentText;

        THTextBlock mDeathCountLabel;
        THTextBlock mDeathCountText;

        THTextBlock mCheatsLabel;
        THTextBlock mCheatsText;

        THTextBlock mDifficultyLabel;
        THTextBlock mDifficultyText;

        THSaveData mSaveData;

        /// <summary>
        /// Row labels in display order; Update reveals them one at a time by advancing
        /// mCurrentLabel.
        /// </summary>
        List<THTextBlock> mLabels = new List<THTextBlock>();
        /// <summary>
        /// Maps each label to the value block typed after it in the same row.
        /// </summary>
        Dictionary<THTextBlock,THTextBlock> mLabelToText = new Dictionary<THTextBlock,THTextBlock>();
        /// <summary>
        /// Index into mLabels of the row being revealed; once it reaches mLabels.Count every row
        /// has been shown and DISPLAY_SCORE only waits.
        /// </summary>
        int mCurrentLabel;
        THCutsceneState mCutscene;

        /// <summary>
        /// Only stores its arguments; the screen is built in Initialize.
        /// </summary>
        public THFinalScoreState(GraphicsDeviceManager deviceManager, ContentManager content, THSaveData saveData)
        {
            mDeviceManager = deviceManager;
            mContent = content;
            mSaveData = saveData;
        }

        public override void Initialize()
        {
            SetPaused(false);

            // Starts the fade-in at zero, so the first FADE_IN update sets a brightness near 0.
            mFadeCount = 0f;

            RebuildRenderTargets();
            DalviLin.mGame.GetBackgroundEffect().CurrentTechnique = DalviLin.mGame.GetBackgroundEffect().Techniques["DefaultTechnique"];


            // The background comes from the first set in the XML; with no sets mParallaxSet stays
            // null, and Update checks for that.
            THParallaxXML parallaxXML = (THParallaxXML) THXMLDataLoader.Deserialize("Content/Art/Backgrounds/XML/FinalScoreScreenBackgrounds.xml", typeof(THParallaxXML));

            if ( parallaxXML.mBackgroundSets.Count > 0 )
            {
                THParallaxSetData parallaxSetData = parallaxXML.mBackgroundSets[0];
                mParallaxSet = THParallaxSet.Create(mContent, parallaxSetData);
            }

            // The camera is sized to the draw area and centered on it, so the background covers
            // the whole screen.
            mCamera = new THCamera();
            mCamera.SetBounds(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
            mCamera.SetPosition(DalviLin.mGraphics.GetDrawWidth() / 2, DalviLin.mGraphics.GetDrawHeight() / 2);

            // A failure while building the window or heading is logged rather than rethrown; if
            // mScoreWindow was never assigned, Update and Draw skip the window.
            try
            {
                THDebug.PrintVerbose(THLogPriority.DEBUG, "Initializing score window.");
                RectangleF windowBounds = SCORE_WINDOW_BOUNDS;
                mScoreWindow = CreateScoreWindow(mSaveData, windowBounds);

                mHeadingText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("FINAL_SCORE"), HEADING_POS, 272, false);
                mHeadingText.SetAlignment(THTextAlignment.Center);
                mHeadingText.SetColor(DalviLin.mGame.GetGameConstants().mHeadingColor);
                mHeadingText.SetTextEffects(THTextEffectsEnum.OUTLINE);
                mHeadingText.SetEffectOffset(1f);
            }
            catch (Exception exception)
            {
                THDebug.PrintException(THLogPriority.ERROR, "Caught exception initializing score window.", exception);
            }

            DalviLin.mGame.mAudio.SetMusicVolume(1f);
        }

        /// <summary>
        /// Shuts down the background before the base class marks the state finished.
        /// </summary>
        public override void Shutdown()
        {            
            mParallaxSet.Shutdown();
            base.Shutdown();
        }

        /// <summary>
        /// Returns a new window and appends each row to mLabels and mLabelToText, which are not
        /// cleared first. Rows stack downward from labelPos. Each label sits at TEXT_X and its
        /// value starts right after the label's width. Building the window also unlocks trophies.
        /// </summary>
        public THWindow CreateScoreWindow(THSaveData saveData, RectangleF windowBounds)
        {
            THWindow scoreWindow = new THWindow(mContent, windowBounds, true, false);
            scoreWindow.SetWindowFrameVisible(false);

            THDebug.Print(THLogPriority.DEBUG, "Creating time played display.");
            Vector2 labelPos = new Vector2(TEXT_X, TEXT_Y);

            // The cheats row appears only when the save records cheats, and then comes first; its
            // value is always the ON text.
            if (saveData.mCheatsUsed)
            {
                labelPos.X = TEXT_X;
                mCheatsLabel = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("FINAL_CHEATS"), labelPos, int.MaxValue, true);
                mCheatsLabel.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
                mCheatsLabel.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
                mCheatsLabel.SetTextEffects(THTextEffectsEnum.OUTLINE);
                mCheatsLabel.SetEffectOffset(1f);

                // The value block starts where the label ends, so the label's width sets the
                // value's column.
                labelPos.X += mCheatsLabel.GetBounds().Width;

                scoreWindow.AddComponent(mCheatsLabel);

                mCheatsText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("ON"), labelPos, int.MaxValue, true);
                mCheatsText.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
                mCheatsText.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
                mCheatsText.SetTextEffects(THTextEffectsEnum.OUTLINE);
                mCheatsText.SetEffectOffset(1f);

                // The next row starts below this one, lower by the row's height plus the TEXT_Y
                // gap.
                labelPos.Y += mCheatsText.GetBounds().Height + TEXT_Y;

                mCheatsText.SetColor(Color.LightGray);

                scoreWindow.AddComponent(mCheatsText);

                mLabels.Add(mCheatsLabel);
                mLabelToText[mCheatsLabel] = mCheatsText;
            }

            // Time Played
            long playTimeFrames = (long) Math.Round(DalviLin.mGame.GetSettingsData().mLastEffectiveTimeFrames);
            // Play time comes from the settings data, not from saveData. It is rounded to whole
            // frames and then divided down to whole seconds, and integer division drops any
            // partial second.
            long totalSeconds = playTimeFrames / (long)THConstants.THFramerate.GameplayTicksPerSecond;

            // Example: 22530 seconds gives 30 remaining seconds, 375 minutes mod 60 = 15 remaining
            // minutes, and 6 total hours.
            long remainingSeconds = totalSeconds % (long) THConstants.THConversionUnits.SecondsPerMinute;
            long remainingMinutes = (totalSeconds / (long) THConstants.THConversionUnits.SecondsPerMinute) % (long) THConstants.THConversionUnits.MinutesPerHour;
            long totalHours = (totalSeconds / ((long)THConstants.THConversionUnits.SecondsPerMinute * (long)THConstants.THConversionUnits.MinutesPerHour));

            // For that example, 6 + 15 / 60 = 6.25 hours, which is above FAST_TIME_HOURS; a time
            // of 6:00:59 gives exactly 6.0 and counts as fast because seconds are dropped.
            mTotalFractionalHours = ((float) totalHours) + (((float)remainingMinutes) / (float)THConstants.THConversionUnits.MinutesPerHour);
            
            int itemCountInt;
            int mapPercentInt;

            // The displayed time is formatted from the frame count directly, so it can show
            // seconds that the threshold ignores.
            string elapsedTimeString = THUtil.FramesToString(playTimeFrames, true);
            string itemPercentString;
            string mapPercentString;

            labelPos.X = TEXT_X;
            mElapsedTimeLabel = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("FINAL_TIME"), labelPos, int.MaxValue, true);
            mElapsedTimeLabel.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
            mElapsedTimeLabel.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
            mElapsedTimeLabel.SetTextEffects(THTextEffectsEnum.OUTLINE);
            mElapsedTimeLabel.SetEffectOffset(1f);

            labelPos.X += mElapsedTimeLabel.GetBounds().Width;

            scoreWindow.AddComponent(mElapsedTimeLabel);

            mElapsedTimeText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), elapsedTimeString, labelPos, int.MaxValue, true);
            mElapsedTimeText.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
            mElapsedTimeText.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
            mElapsedTimeText.SetTextEffects(THTextEffectsEnum.OUTLINE);
            mElapsedTimeText.SetEffectOffset(1f);

            labelPos.Y += mElapsedTimeText.GetBounds().Height + TEXT_Y;

            if (mTotalFractionalHours <= FAST_TIME_HOURS)
            {
                mElapsedTimeText.SetColor(Color.LightGreen);

                // The IsUnlocked guard means Unlock is called only when the trophy is still
                // locked; the same pattern is used for each trophy below.
                if ( ! DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Overclocked) )
                {
                    DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Overclocked);
                }
            }
            else
            {
                mElapsedTimeText.SetColor(Color.LightGray);
            }

            scoreWindow.AddComponent(mElapsedTimeText);

            mLabels.Add(mElapsedTimeLabel);
            mLabelToText[mElapsedTimeLabel] = mElapsedTimeText;

            // Item Percent
            float itemCountFloat = DalviLin.mGame.GetItemFactory().GetNonConsumableItemCount();

            // Items collected in the save, divided by the non-consumable item count, give the
            // percentage; for example, 45 of 60 gives 75.
            float mapCountFloatTotal = saveData.GetItemCount();
            mItemPercent = (100f * mapCountFloatTotal) / itemCountFloat;

            // Math.Round on the value, promoted to double, rounds halves to even, so 42.5 shows as
            // 42. D2 pads to two digits, so 5 shows as " 05%" and 100 shows as " 100%".
            itemCountInt = (int) Math.Round(mItemPercent);
            
            itemPercentString = " " + itemCountInt.ToString("D2") + "%";


            labelPos.X = TEXT_X;
            mItemPercentLabel = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("FINAL_ITEM_PERCENT"), labelPos, int.MaxValue, true);
            mItemPercentLabel.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
            mItemPercentLabel.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
            mItemPercentLabel.SetTextEffects(THTextEffectsEnum.OUTLINE);
            mItemPercentLabel.SetEffectOffset(1f);

            scoreWindow.AddComponent(mItemPercentLabel);
            labelPos.X += mItemPercentLabel.GetBounds().Width;
            mItemPercentText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), itemPercentString, labelPos, int.MaxValue, true);
            mItemPercentText.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
            mItemPercentText.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
            mItemPercentText.SetTextEffects(THTextEffectsEnum.OUTLINE);
            mItemPercentText.SetEffectOffset(1f);

            labelPos.Y += mElapsedTimeText.GetBounds().Height + TEXT_Y;

            // The comparison uses the unrounded value, so 79.6 shows as 80% but stays gray.
            if (mItemPercent >= HIGH_PERCENT)
            {
                mItemPercentText.SetColor(Color.LightGreen);
            }
            else
            {
                mItemPercentText.SetColor(Color.LightGray);

                // The LowPercent check sits in the non-green branch; for example, 40 or less
                // unlocks it.
                if ( (mItemPercent <= LOW_PERCENT) && (! DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.LowPercent)) )
                {
                    DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.LowPercent);
                }
            }

            scoreWindow.AddComponent(mItemPercentText);

            mLabels.Add(mItemPercentLabel);
            mLabelToText[mItemPercentLabel] = mItemPercentText;

            // Map Percent
            float mapCountFloat = saveData.ComputeTotalScreenCount();
            float itemFractionFloat = (float) saveData.GetScreenCount();
            // Screens visited over total screens, floored: 199 of 200 gives 99.5, which shows as
            // 99%, so 100% needs every screen. The value is green whatever the result.
            mapPercentInt = (int) Math.Floor((100f * itemFractionFloat) / mapCountFloat);

            mapPercentString = " " + mapPercentInt.ToString("D2") + "%";

            labelPos.X = TEXT_X;
            mMapPercentLabel = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("FINAL_SCREEN_COUNT"), labelPos, int.MaxValue, true);
            mMapPercentLabel.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
            mMapPercentLabel.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
            mMapPercentLabel.SetTextEffects(THTextEffectsEnum.OUTLINE);
            mMapPercentLabel.SetEffectOffset(1f);

            labelPos.X += mMapPercentLabel.GetBounds().Width;
            scoreWindow.AddComponent(mMapPercentLabel);

            mMapPercentText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), mapPercentString, labelPos, int.MaxValue, true);
            mMapPercentText.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
            mMapPercentText.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
            mMapPercentText.SetTextEffects(THTextEffectsEnum.OUTLINE);
            mMapPercentText.SetEffectOffset(1f);
            mMapPercentText.SetColor(Color.LightGreen);

            labelPos.Y += mMapPercentText.GetBounds().Height + TEXT_Y;
            scoreWindow.AddComponent(mMapPercentText);

            mLabels.Add(mMapPercentLabel);
            mLabelToText[mMapPercentLabel] = mMapPercentText;

            // Deaths
            int deaths = saveData.mNumDeaths;
            // The death count is shown unpadded, for example " 0".
            string deathString = " " + deaths.ToString();


            labelPos.X = TEXT_X;
            mDeathCountLabel = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("FINAL_DEATH_COUNT"), labelPos, int.MaxValue, true);
            mDeathCountLabel.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
            mDeathCountLabel.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
            mDeathCountLabel.SetTextEffects(THTextEffectsEnum.OUTLINE);
            mDeathCountLabel.SetEffectOffset(1f);

            labelPos.X += mDeathCountLabel.GetBounds().Width;

            scoreWindow.AddComponent(mDeathCountLabel);

            mDeathCountText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), deathString, labelPos, int.MaxValue, true);
            mDeathCountText.SetFramesPerCharacter(FRAMES_PER_CHARACTER);
            mDeathCountText.SetCharsPerSoundBlip(CHARS_PER_SOUND_BLIP);
            mDeathCountText.SetTextEffects(THTextEffectsEnum.OUTLINE);
            mDeathCountText.SetEffectOffset(1f);

            labelPos.Y += mDeathCountText.GetBounds().Height + TEXT_Y;

            // Zero or one death shows green and unlocks MostlyInvincible.
            if (saveData.mNumDeaths <= LOW_DEATHS)
            {
                mDeathCountText.SetColor(Color.LightGreen);

                if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.MostlyInvincible))
                {
                    DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.MostlyInvincible);
                }
            }
            else
            {
                mDeathCountText.SetColor(Color.LightGray);
            }
            
            scoreWindow.AddComponent(mDeathCountText);

            mLabels.Add(mDeathCountLabel);
            mLabelToText[mDeathCountLabel] = mDeathCountText;

            // labelPos.Y now sits below the last row and its gap, so the window height covers the
            // top margin, every row and every gap, replacing the 64 from SCORE_WINDOW_BOUNDS.
            windowBounds.Height = labelPos.Y;

            scoreWindow.SetBounds(windowBounds);

            return scoreWindow;
        }

        /// <summary>
        /// The background and window update every frame in every substate before the substate
        /// machine runs.
        /// </summary>
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            if (mParallaxSet != null)
            {
                mParallaxSet.Update(elapsedFrames, mCamera, (RectangleF)DalviLin.mGraphics.GetDrawBounds());
            }


            if (mScoreWindow != null)
            {
                mScoreWindow.Update(elapsedFrames);
            }

            switch (mSubState)
            {
                case THFinalScoreSubState.FADE_IN:
                    {
                        mFadeCount += elapsedFrames;
                        // Example: after 45 frames, 45 / 90 = 0.5; the clamp holds the value at 1
                        // when an update overshoots 90 frames.
                        float fadeFraction = mFadeCount / FADE_IN_DURATION;
                        fadeFraction = MathHelper.Clamp(fadeFraction, 0f, 1f);

                        DalviLin.mGraphics.SetScreenBrightness(fadeFraction);
                        mBrightness = 1.0f;


                        // At full brightness the initial pause and the display timer are armed
                        // together, so the timeout also covers the time spent typing rows.
                        if (mFadeCount >= FADE_IN_DURATION )
                        {
                            mSubState = THFinalScoreSubState.DISPLAY_SCORE;

                            mPauseTicks = INITIAL_PAUSE_TICKS;
                            mDisplayScoreTicks = DISPLAY_SCORE_DURATION;
                        }
                    }

                    break;

                case THFinalScoreSubState.DISPLAY_SCORE:
                    {
                        mDisplayScoreTicks -= elapsedFrames;

                        if ( mCurrentLabel < mLabels.Count )
                        {
                            THTextBlock label = mLabels[mCurrentLabel];

                            // A label waits out mPauseTicks before it starts typing; while it is
                            // typing, neither branch matches and nothing changes.
                            if (! label.TeletypeStarted() )
                            {
                                mPauseTicks -= elapsedFrames;

                                if (mPauseTicks <= 0)
                                {
                                    label.StartTeletype();
                                    mPauseTicks = TEXT_PAUSE_TICKS;
                                }
                            }
                            else if (label.TeletypeFinished() )
                            {
                                // After the label finishes, the TEXT_PAUSE_TICKS set when it
                                // started counts down before the value in the same row starts.
                                THTextBlock blockText = mLabelToText[label];

                                if (! blockText.TeletypeStarted() )
                                {
                                    mPauseTicks -= elapsedFrames;

                                    if (mPauseTicks <= 0)
                                    {
                                        blockText.StartTeletype();
                                        mPauseTicks = TEXT_PAUSE_TICKS;
                                    }
                                }
                                else if (blockText.TeletypeFinished() )
                                {
                                    // The row is complete: the next label waits LINE_PAUSE_TICKS,
                                    // which replaces the TEXT_PAUSE_TICKS set when the value
                                    // started.
                                    mPauseTicks = LINE_PAUSE_TICKS;
                                    ++mCurrentLabel;
                                }
                            }
                        }

                        // A timeout or an OK/Cancel press leaves at once, even in the middle of
                        // typing; input is read only in this substate, so presses during the
                        // fade-in have no effect here.
                        if (mDisplayScoreTicks <= 0f ||
                            DalviLin.mGame.mInput.CancelDepressed() ||
                            DalviLin.mGame.mInput.OKDepressed())
                        {
                            mSubState = THFinalScoreSubState.FADE_OUT;
                        }
                    }

                    break;


                case THFinalScoreSubState.FADE_OUT:
                    {
                        // Starts from mBrightness, which is 1 after the fade-in, and drops by
                        // elapsedFrames / 90 on each update.
                        float fade = mBrightness;

                        fade -= elapsedFrames / FADE_OUT_DURATION;
                        // The clamp makes fade land exactly on 0, which the equality check below
                        // relies on.
                        fade = MathHelper.Clamp(fade, 0f, 1f);


                        DalviLin.mGraphics.SetScreenBrightness(fade);


                        mBrightness = fade;

                        if (fade == (float)0f)
                        {
                            // LOAD_NEXT runs on the following update.
                            mSubState = THFinalScoreSubState.LOAD_NEXT;

                        }
                    }
                    break;


                case THFinalScoreSubState.LOAD_NEXT:
                    
                    
                    // Schedules the title screen through the gameplay object and unpauses
                    // gameplay, then returns false, the value this file uses to mark a state as
                    // done.
                    DalviLin.GetGameplay().ScheduleShutdown(new THTitleState(mDeviceManager, mContent, true));

                    DalviLin.mGame.SetGameplayPaused(false);
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Background pre-rendering runs before the UI buffer is bound as the render target; the
        /// background, window and heading are then drawn to that buffer. The method returns
        /// base.Draw, which is null.
        /// </summary>
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            int nextBeat = (int)DalviLin.mGame.mAudio.GetBeatCount();
            mParallaxSet.PreRender(spriteBatch, mCamera, new RectangleF(0, 0, mCamera.GetPixelBounds().Width, mCamera.GetPixelBounds().Height));

            DalviLin.mGraphics.SetRenderTarget(DalviLin.mGraphics.GetUIBuffer());

            mParallaxSet.Draw(spriteBatch, mCamera, new RectangleF(0, 0, mCamera.GetPixelBounds().Width, mCamera.GetPixelBounds().Height), 1f);

            if (mScoreWindow != null)
            {
                mScoreWindow.Draw(spriteBatch);

                // The heading is drawn in its own batch with point-clamp sampling, so its glyphs
                // are not filtered.
                spriteBatch.Begin(SpriteSortMode.Deferred, 
                    BlendState.AlphaBlend, 
                    SamplerState.PointClamp, 
                    DepthStencilState.None, 
                    RasterizerState.CullNone, 
                    null, null);

                mHeadingText.Draw(spriteBatch);
                spriteBatch.End();
            }            


            return base.Draw(spriteBatch);
        }
    }
}
