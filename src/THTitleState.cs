/*
 * Runs the title screen as a sub-state machine driven from Update: it fades in over one music
 * beat, then either waits for an OK press when no user is signed in or lets the player choose from
 * a four-item menu. Choosing an item fades out and leaves the chosen next state in mNextState. An
 * audio marker raised while the menu is idle pans the camera and fades into the title scroll state
 * instead. Initialize must run before Update and Draw, because it builds the window, the text
 * blocks, the sprite and the render target that both of them use. OnSignedIn and OnSignedOut swap
 * the settings, re-run language selection and relabel the menu while the screen is running.
 * mFrameCount is one counter shared by the fade-in, cutscene-transition and fade-out sub-states.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;

namespace WelveRex
{
    internal class THTitleState : THPrimaryState
    {


        /// <summary>
        /// Frame counter shared by FADE_IN (counts up), TRANSITION_TO_CUTSCENE (counts up in music
        /// frames) and FADE_OUT (counts down). FADE_OUT starts from whatever value FADE_IN left,
        /// which is the full one-beat count.
        /// </summary>
        private float mFrameCount;


        /// <summary>
        /// Off-screen target that Draw renders into and returns. It is taken from
        /// THRenderTargetPool and must be handed back with Free.
        /// </summary>
        private RenderTarget2D mDrawBuffer;
        private THSprite mTwoSprite;

        private GraphicsDeviceManager mDeviceManager;
        private Microsoft.Xna.Framework.Content.ContentManager mContent;

        private THWindow mWindow;
        private THCursorGroup mCursorGroup;

        private THTextBlock mStartText;
        private THTextBlock mOptionsText;
        private THTextBlock mSpeedrunText;
        private THTextBlock mQuitText;
        private THTextBlock mCopyRightText;

        private THUITexturedQuad mAButton;
        private THTextBlock mPressAText;

        /// <summary>
        /// Number of sequence inputs matched so far. It only grows or resets to 0, and checking
        /// stops once it reaches the length of the sequence.
        /// </summary>
        private int mKonamiIndex;
        private THInputActions[] mKonamiCode;
        /// <summary>
        /// Set once the full sequence has been entered, and passed to THSelectSaveGameState when
        /// Start is chosen.
        /// </summary>
        private bool mKonamiEntered;

        public static float MAX_SCROLL_RATE = 0.5f;
        public static float SCROLL_ACCELERATION = 0.025f;

        private enum THTitleSubState
        {
            FADE_IN,
            PRESS_A,
            IDLE,
            FILE_ERROR,
            TRANSITION_TO_CUTSCENE,
            FADE_OUT,
            LOAD_NEXT
        }

        const float FADE_IN_BEATS = 1.0f;
        const float FADE_OUT_BEATS = 1.0f;
        const float CUTSCENE_TRANSITION_BEATS = 2.0f;

        THEffectsManager mEffectsManager;
        private THParallaxSet mParallaxSet;

        /// <summary>
        /// Current step of the title flow. Update relies on the enum order, so every value after
        /// PRESS_A also updates the cursor group.
        /// </summary>
        THTitleSubState mSubState;
        /// <summary>
        /// Non-null only while a corrupted-settings message is pending. Its presence sends FADE_IN
        /// and OnSignedIn into FILE_ERROR, and Draw renders it above the window.
        /// </summary>
        THMessageBox mConfirmBox;

        /// <summary>
        /// While positive, OK presses are ignored in PRESS_A and IDLE. It is set to 6 on sign-in or
        /// sign-out and decremented by elapsedFrames.
        /// </summary>
        float mClearInputTimer;

        const int MENU_Y = 172;


        /// <summary>
        /// The camera starts at these coordinates. The cutscene transition moves Y from CAM_START_Y
        /// toward CAM_END_Y.
        /// </summary>
        const int CAM_START_Y = 232;
        const int CAM_START_X = 216;
        const int CAM_END_Y = 480;

        bool mRestartMusic;

        readonly bool mSignedOut;



        /// <summary>
        /// Convenience overload that assumes a signed-in user by passing false for signout.
        /// </summary>
        public THTitleState(GraphicsDeviceManager deviceManager, Microsoft.Xna.Framework.Content.ContentManager content, bool restartMusic) : this(deviceManager, content, restartMusic, false)
        {
        }

        /// <summary>
        /// Builds only the sequence table, the frameless window and its cursor group. Everything
        /// that needs content, settings or language waits for Initialize.
        /// </summary>
        public THTitleState(GraphicsDeviceManager deviceManager, Microsoft.Xna.Framework.Content.ContentManager content, bool restartMusic, bool signout)
        {
            this.mDeviceManager = deviceManager;
            this.mContent = content;
            this.mRestartMusic = restartMusic;
            mKonamiCode = new THInputActions[] { THInputActions.Up, THInputActions.Up, THInputActions.Down, THInputActions.Down, THInputActions.Left, THInputActions.Right, THInputActions.Left, THInputActions.Right };

            mWindow = new THWindow(content, THGraphics.DEFAULT_BOUNDS, true, false);
            mWindow.SetWindowFrameVisible(false);

            mCursorGroup = new THSequentialCursorGroup(mWindow);

            mSignedOut = signout;

            mSubState = THTitleSubState.FADE_IN;

        }

        public override void Initialize()
        {
            SetPaused(false);

            mFrameCount = 0;

            DalviLin.mGraphics.SetBloomBrightness(0);

            DalviLin.mGame.mAudio.StopAllSoundEffects();

            mEffectsManager = new THEffectsManager(this.mContent);

            //set inital editor values
            mCamera.SetPosition(CAM_START_X, CAM_START_Y);

            //create the draw buffer
            RebuildRenderTargets();


            //parallax stuff
            THParallaxXML xml = (THParallaxXML)THXMLDataLoader.Deserialize("Content/Art/Backgrounds/XML/TitleScreenBackgrounds.xml", typeof(THParallaxXML));
            // A file with no background sets leaves mParallaxSet null. Update checks for that, but
            // Draw and Shutdown call it without a check.
            if (xml.mBackgroundSets.Count > 0)
            {
                THParallaxSetData data = xml.mBackgroundSets[0];

                mParallaxSet = THParallaxSet.Create(this.mContent, data);
            }

            //load the two sprite
            mTwoSprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
            mTwoSprite.PlayAnimation("TwoIdle", true);

            RectangleF bounds = mTwoSprite.GetVisualBounds();

            // Centers the sprite horizontally, using its visual bounds, in the default bounds
            // width. Y ends up at 110 + 112 = 222.
            Vector2 twoPos = new Vector2((THGraphics.DEFAULT_BOUNDS.Width - bounds.Width) * 0.5f, 110);
            twoPos.Y += 112;

            mTwoSprite.SetPosition(twoPos);

            // Only a caller that asks for it restarts the title song. Otherwise whatever is
            // already playing continues.
            if(mRestartMusic == true)
            {
                DalviLin.mGame.mAudio.PauseSong();
                DalviLin.mGame.mAudio.PlaySong("AV2_8AggressiveLooped", true, 0.0f, 0.0f);
            }

            //used for cutscene transition
            ((THFMODAudio)(DalviLin.mGame.mAudio)).mMarkerEvent += new THFMODAudio.MarkerDelegate(OnCutsceneBeginMarkerReached);


            //now buttons
            Color inactiveCol = new Color(250, 162, 179);


            mCursorGroup.Initialize("CursorSprite");

            // setup settings
            if(!mSignedOut)
            {
                THDebug.Print(THLogPriority.INFO, "TitleState.Initialize() - User already signed in.  Loading settings.");
                LoadSettings();
            }
            else
            {
                THDebug.Print(THLogPriority.INFO, "TitleState.Initialize() - User signed out.  Creating dummy settings.");
                THSettingsData dummySettings = new THSettingsData();
                dummySettings.Initialize();
                dummySettings.InitializeButtonMappings();
                dummySettings.InitializeKeyMappings();
                DalviLin.mGame.SetSettingsData(dummySettings);
            }

            DalviLin.mGame.InitializeInput();

            // language stuff based on settings
            THLanguageOption current = DalviLin.mGame.GetLanguage();

            THSettingsData data2 = DalviLin.mGame.GetSettingsData();
            // A language stored in settings wins over the system language. InitializeLanguage is
            // called only when the result differs from the current language, so an unchanged
            // language is not reloaded.
            if (data2.mLanguageSet)
            {
                if (data2.mLanguage != current)
                {
                    DalviLin.mGame.InitializeLanguage(data2.mLanguage);
                }
            }
            else
            {
                // ideally we wouldn't Get the System Language EVERY LOAD SCREEN
                // but this is a quirk of respawning.  it's a nasty-though-not-no-ambitious hack 
                // to defer language-setting until the title screen when we know what JP is
                // in every other instance, we explicitly assign the language.  
                THLanguageOption temp = DalviLin.GetSystemLanguage();
                if (temp != current)
                {
                    DalviLin.mGame.InitializeLanguage(temp);
                }
            }

            THTextEffectsEnum textEffects = THTextEffectsEnum.SHADOWED;
            THLanguageOption language = DalviLin.mGame.GetLanguage();
            // Chinese text gets a full outline instead of the drop shadow used for every other
            // language.
            if (language == THLanguageOption.Chinese)
            {
                textEffects = THTextEffectsEnum.FULL_OUTLINE;
            }

            mAButton = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/X360/AButton");
            mWindow.AddComponent(mAButton);

            mPressAText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("PRESS_A"), new Vector2(0, MENU_Y), 432, false, 1.0f);
            mPressAText.SetTextEffects(textEffects);
            mWindow.AddComponent(mPressAText);

            // Centers the prompt text and button image together as one run within 432. The button
            // sits just right of the text and is raised by half the text height.
            mPressAText.SetPosition(new Vector2((432 - mPressAText.GetBounds().Width - mAButton.GetBounds().Width) * 0.5f, MENU_Y));
            mAButton.SetPosition(new Vector2(mPressAText.GetPosition().X + mPressAText.GetBounds().Width, MENU_Y - mPressAText.GetBounds().Height * 0.5f));

            // Each menu item is added as a cursor stop. The order of the AddStop calls is the stop
            // order, so stop 0 is Start.
            mStartText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("START_TEXT"), new Vector2(0, MENU_Y), 432, false, 1.0f);
            mStartText.SetTextEffects(textEffects);
            mCursorGroup.AddStop(mStartText);

            mOptionsText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("OPTIONS_TEXT"), new Vector2(0, MENU_Y + 16), 432, false, 1.0f);
            mOptionsText.SetTextEffects(textEffects);
            mCursorGroup.AddStop(mOptionsText);

            mSpeedrunText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("SPEEDRUN_TEXT"), new Vector2(0, MENU_Y + 32), 432, false, 1.0f);
            mSpeedrunText.SetTextEffects(textEffects);
            mCursorGroup.AddStop(mSpeedrunText);

            mQuitText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("EXIT_GAME").ToUpper(), new Vector2(0, MENU_Y + 48), 432, false, 1.0f);
            mQuitText.SetTextEffects(textEffects);
            mCursorGroup.AddStop(mQuitText);

            // Every item is left-aligned at one X, chosen to center the widest item. For example,
            // a widest width of 120 gives X = (432 - 120) / 2 = 156, and the rows sit at Y 172,
            // 188, 204 and 220.
            float maxWidth = Math.Max(Math.Max(mStartText.GetBounds().Width, mOptionsText.GetBounds().Width), mSpeedrunText.GetBounds().Width);
            maxWidth = Math.Max(maxWidth, mQuitText.GetBounds().Width);

            Vector2 currentPos = new Vector2((432 - maxWidth) * 0.5f, MENU_Y);

            mStartText.SetPosition(currentPos);

            currentPos.Y += 16;
            mOptionsText.SetPosition(currentPos);

            currentPos.Y += 16;
            mSpeedrunText.SetPosition(currentPos);

            currentPos.Y += 16;
            mQuitText.SetPosition(currentPos);

            //copyright, yo
            mCopyRightText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("COPYRIGHT"), new Vector2(0, 236), 432, false, 1.0f);
            mCopyRightText.SetColor(inactiveCol);
            mCopyRightText.SetTextEffects(textEffects);
            // The Y given to the constructor is overridden here. Center alignment then places the
            // text within its 432-wide block.
            mCopyRightText.SetPosition(new Vector2(0, 244));
            mCopyRightText.SetAlignment(THTextAlignment.Center);
            mWindow.AddComponent(mCopyRightText);

            //initial cursor position
            mCursorGroup.SetCursorAtStop(0);

            // A signed-out start shows only the blinking press prompt. A signed-in start shows
            // only the menu with its cursor.
            if (mSignedOut)
            {
                mCursorGroup.SetVisible(false);
                mPressAText.SetVisible(true);
                mAButton.SetVisible(true);
            }
            else
            {
                mCursorGroup.SetVisible(true);
                mPressAText.SetVisible(false);
                mAButton.SetVisible(false);
            }

        }

        /// <summary>
        /// Re-fetches every label after a language change and redoes the same centering as
        /// Initialize, because the text widths change with the language.
        /// </summary>
        private void UpdateLanguage()
        {
            mPressAText.SetText(DalviLin.mGame.GetText().GetText("PRESS_A"));
            mPressAText.SetPosition(new Vector2((432 - mPressAText.GetBounds().Width - mAButton.GetBounds().Width) * 0.5f, MENU_Y));
            mAButton.SetPosition(new Vector2(mPressAText.GetPosition().X + mPressAText.GetBounds().Width, MENU_Y - mPressAText.GetBounds().Height * 0.5f));
            mStartText.SetText(DalviLin.mGame.GetText().GetText("START_TEXT"));
            mOptionsText.SetText(DalviLin.mGame.GetText().GetText("OPTIONS_TEXT"));
            mSpeedrunText.SetText(DalviLin.mGame.GetText().GetText("SPEEDRUN_TEXT"));
            mQuitText.SetText(DalviLin.mGame.GetText().GetText("EXIT_GAME").ToUpper());

            float maxWidth = mStartText.GetBounds().Width;
            maxWidth = Math.Max(maxWidth, mOptionsText.GetBounds().Width);
            maxWidth = Math.Max(maxWidth, mSpeedrunText.GetBounds().Width);
            maxWidth = Math.Max(maxWidth, mQuitText.GetBounds().Width);

            Vector2 currentPos = new Vector2((432 - maxWidth) * 0.5f, MENU_Y);

            mStartText.SetPosition(currentPos);

            currentPos.Y += 16;
            mOptionsText.SetPosition(currentPos);

            currentPos.Y += 16;
            mSpeedrunText.SetPosition(currentPos);

            currentPos.Y += 16;
            mQuitText.SetPosition(currentPos);
        }

        /// <summary>
        /// Does nothing if settings are already set. OnSignedIn clears them first so that this
        /// method reloads them from the save.
        /// </summary>
        private void LoadSettings()
        {
            if (DalviLin.mGame.GetSettingsData() == null)
            {
                THSettingsData settings = null;
                THSaveManager.ClearResults();
                // Clearing the results first lets the dirty flags below reflect only this load.
                settings = DalviLin.mGame.GetSaveManager().LoadObject(typeof(THSettingsData), "Settings.xml") as THSettingsData;
                if (settings == null)
                {
                    // A dirty load result is checked before the save result. Because of the
                    // else-if, an out-of-space save result is shown only when no load result is
                    // pending.
                    if (THSaveManager.mLoadResultDirty)
                    {
                        THSaveManager.mLoadResultDirty = false;
                        if (THSaveManager.GetLoadResult() == THSaveResult.Corrupted)
                        {
                            // Opens the message box at once, with the teletype effect skipped. It
                            // stays up until FILE_ERROR sees OK, and it is drawn from Draw.
                            this.mConfirmBox = new THMessageBox(DalviLin.mGame.GetText().GetText("PS4_SAVE_CORRUPTED"), THMessageBoxFlags.OK, THMessageBoxFlags.OK, DalviLin.mGame.mContent, new RectangleF(148.0f, 48.0f, 192.0f, 32.0f));
                            this.mConfirmBox.Initialize();
                            this.mConfirmBox.SkipTeletype();
                            this.mConfirmBox.Open(true);
                        }
                    }
                    else if (THSaveManager.mSaveResultDirty)
                    {
                        THSaveManager.mSaveResultDirty = false;
                        if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
                        {
                            THSaveManager.DisplayOutOfSpaceDialog();
                        }
                    }
                    THDebug.Print(THLogPriority.INFO, "Settings object was null; initializing new object.");

                    // Any failed load, whether corrupted, out of space or anything else, falls
                    // back to a new settings object.
                    settings = new THSettingsData();
                }

                // Runs for loaded and new settings alike. Empty mapping lists are then filled with
                // defaults, so a save that has no bindings still gets a complete set.
                settings.Initialize();

                if (settings.mButtonMappings.Count == 0)
                {
                    settings.InitializeButtonMappings();
                }

                if (settings.mKeyMappings.Count == 0)
                {
                    settings.InitializeKeyMappings();
                }

                DalviLin.mGame.SetSettingsData(settings);

                // Audio and graphics read the settings just stored, so these calls must come after
                // SetSettingsData.
                DalviLin.mGame.mAudio.ApplySettings();
                DalviLin.mGraphics.ApplySettings();

            }
        }




        internal override THEffectsManager GetEffectsManager()
        {
            return mEffectsManager;
        }

        /// <summary>
        /// The parallax set and the effects manager are released before the draw buffer goes back
        /// to the pool, and the base shutdown comes last.
        /// </summary>
        public override void Shutdown()
        {
            mParallaxSet.Shutdown();

            mEffectsManager.OnPrimaryStateShutdown();
            mEffectsManager.Shutdown();
            mEffectsManager = null;

            THRenderTargetPool.Free(ref mDrawBuffer);

            base.Shutdown();
        }

        public override void RebuildRenderTargets()
        {
            // Frees the current buffer before allocating a new one at the current draw size, so
            // repeated calls hold at most one pooled target.
            THRenderTargetPool.Free(ref mDrawBuffer);
            mDrawBuffer = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "TitleState_DrawBuffer", RenderTargetUsage.DiscardContents);
        }

        /*==========================================================================================
        FUNCTION:       THTitleState::OnCutsceneBeginMarkerReached
        PURPOSE:        Called by THFMODAudio
        =========================================================================================*/
        internal void OnCutsceneBeginMarkerReached()
        {
            // Reacts only while the menu is idle, so a marker during fades, errors or the press
            // prompt is ignored. The handler takes no marker argument, so any marker raised while
            // IDLE starts the transition. Resetting mFrameCount makes the transition tween start
            // at 0.
            if (mSubState == THTitleSubState.IDLE)
            {
                mSubState = THTitleSubState.TRANSITION_TO_CUTSCENE;

                mFrameCount = 0;
            }
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            //handle input clear timer
            if (mClearInputTimer > 0)
            {
                // The timer only counts down while positive, and it can go slightly below zero on
                // the last step.
                mClearInputTimer -= elapsedFrames;
            }

            bool clearInput = mClearInputTimer > 0;

            float beatCount = DalviLin.mGame.mAudio.GetBeatCount();

            if (mParallaxSet != null)
            {
                mParallaxSet.Update(elapsedFrames, mCamera, DalviLin.mGraphics.GetDrawBounds());
            }

            mWindow.Update(elapsedFrames);

            // Flashes the sprite once whenever the integer beat reaches a multiple of 8. For
            // example, moving from beat 15 to 16 gives 16 % 8 == 0 and a new beat, so it flashes.
            // The beat != lastBeat check keeps it from firing again on later frames within beat
            // 16.
            int lastBeat = (int)DalviLin.mGame.mAudio.GetLastBeatCount();
            int beat = (int)DalviLin.mGame.mAudio.GetBeatCount();
            if ((beat % 8) == 0 && beat != lastBeat)
            {
                mTwoSprite.PlayAnimation("TwoFlash", true);
                mTwoSprite.QueueAnimation("TwoIdle");
            }

            mTwoSprite.Update(elapsedFrames);

            // The cursor group is only updated from IDLE onward, so the menu cursor does not
            // respond during FADE_IN or PRESS_A.
            if (mSubState > THTitleSubState.PRESS_A)
            {
                mCursorGroup.Update(elapsedFrames);
            }

            //test for Konami Code!
            if (mKonamiIndex < mKonamiCode.Length)
            {
                // A press of the expected action advances the sequence by one step.
                if (DalviLin.mGame.mInput.ActionDepressed(mKonamiCode[mKonamiIndex]))
                {
                    mKonamiIndex++;
                    //check full code
                    if (mKonamiIndex >= mKonamiCode.Length)
                    {
                        //fun sound
                        DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

                        //set the trophy
                        if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.ButtonMasher))
                        {
                            DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.ButtonMasher);
                        }

                        //change current code
                        mKonamiEntered = true;

                    }
                }
                else
                {
                    //if a bad input is entered, restart
                    if (DalviLin.mGame.mInput.ActionDepressed(~mKonamiCode[mKonamiIndex]))
                    {
                        mKonamiIndex = 0;
                    }
                }
            }

            switch (mSubState)
            {
                case THTitleSubState.FADE_IN:
                    // The fade lasts one beat in game frames, for example 30 frames at 30 frames
                    // per beat. After 15 frames the brightness is 0.5.
                    float targetFrames = FADE_IN_BEATS * DalviLin.mGame.mAudio.GetFramesPerBeat();
                    mFrameCount += elapsedFrames;

                    // The clamp makes mFrameCount land exactly on targetFrames, which lets the
                    // equality test below succeed.
                    mFrameCount = MathHelper.Clamp(mFrameCount, 0, targetFrames);

                    float screenBrightness = mFrameCount / targetFrames;

                    DalviLin.mGraphics.SetScreenBrightness(screenBrightness);

                    // Fade-in ends in FILE_ERROR if loading opened an error box, in PRESS_A if no
                    // user is signed in, and in IDLE otherwise.
                    if (mFrameCount == targetFrames)
                    {
                        if (mConfirmBox != null)
                        {
                            mSubState = THTitleSubState.FILE_ERROR;
                        }
                        else if (mSignedOut)
                        {
                            mSubState = THTitleSubState.PRESS_A;
                        }
                        else
                        {
                            mSubState = THTitleSubState.IDLE;
                        }
                    }

                    break;

                case THTitleSubState.PRESS_A:

                    if (!clearInput)
                    {
                        // Confirming the press prompt signs the user in. OnSignedIn then picks
                        // IDLE or FILE_ERROR and starts the input-clear timer.
                        if (DalviLin.mGame.mInput.OKDepressed())
                        {
                            DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

                            OnSignedIn();
                        }
                    }

                    break;

                case THTitleSubState.IDLE:

                    if (!clearInput)
                    {
                        if (DalviLin.mGame.mInput.OKDepressed())
                        {
                            DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                            
                            //if starting game
                            if (mCursorGroup.GetCurrentStop() == mStartText)
                            {
                                //fade out 
                                mNextState = new THSelectSaveGameState(mDeviceManager, mContent, mKonamiEntered);

                                mSubState = THTitleSubState.FADE_OUT;

                            }
                            //else if options
                            else if (mCursorGroup.GetCurrentStop() == mOptionsText)
                            {
                                mNextState = new THOptionsState(mDeviceManager, mContent);

                                mSubState = THTitleSubState.FADE_OUT;

                            }
                            else if (mCursorGroup.GetCurrentStop() == mSpeedrunText)
                            {
                                mNextState = new THSpeedrunState(mDeviceManager, mContent, false);

                                mSubState = THTitleSubState.FADE_OUT;

                            }
                            else if (mCursorGroup.GetCurrentStop() == mQuitText)
                            {
                                DalviLin.mGame.Exit();
                            }
                        }
                    }

                    break;

                case THTitleSubState.FILE_ERROR:

                    THMessageboxResult result = mConfirmBox.UpdateLoop(elapsedFrames);
                    // Only an OK result leaves the error. It clears the box and goes to IDLE, and
                    // any other result keeps the box open.
                    if (result != THMessageboxResult.NONE)
                    {
                        if (result == THMessageboxResult.OK)
                        {
                            mSubState = THTitleSubState.IDLE;
                            mConfirmBox = null;
                        }
                    }

                    break;

                case THTitleSubState.TRANSITION_TO_CUTSCENE:

                    float finalFrames = CUTSCENE_TRANSITION_BEATS * DalviLin.mGame.mAudio.GetFramesPerBeat();
                    // Advances in music frames rather than game frames, so the pan follows the
                    // song's timing.
                    mFrameCount += elapsedMusicFrames;

                    float tweenAmount = mFrameCount / finalFrames;

                    tweenAmount = MathHelper.Clamp(tweenAmount, 0.0f, 1.0f);

                    // The tween is halved before SmoothStep, so the camera only reaches the
                    // midpoint, 356, when the transition ends. For example, at tween 0.5
                    // SmoothStep gets 0.25, giving 0.15625, so Y = 232 + 248 * 0.15625 = 270.75
                    // while the brightness is 0.5.
                    float currentCameraYVal = MathHelper.SmoothStep(CAM_START_Y, CAM_END_Y, tweenAmount * 0.5f);

                    DalviLin.mGraphics.SetScreenBrightness(1.0f - tweenAmount);

                    Vector2 cameraPosition = mCamera.GetPosition();
                    cameraPosition.Y = currentCameraYVal;
                    mCamera.SetPosition(cameraPosition);

                    // Clamping makes the tween reach exactly 1.0, which ends the transition and
                    // queues the title scroll state.
                    if (tweenAmount == 1.0f)
                    {
                        mNextState = new THTitleScrollState(mDeviceManager, mContent);

                        mSubState = THTitleSubState.LOAD_NEXT;
                    }

                    break;


                case THTitleSubState.FADE_OUT:
                    float fadeOutFrames = FADE_OUT_BEATS * DalviLin.mGame.mAudio.GetFramesPerBeat();
                    // Counts down from the value the fade-in left, which is one full beat because
                    // both fades last one beat, so the brightness falls from 1 to 0.
                    mFrameCount -= elapsedFrames;

                    mFrameCount = MathHelper.Clamp(mFrameCount, 0.0f, fadeOutFrames);

                    float screenBrightness2 = mFrameCount / fadeOutFrames;

                    DalviLin.mGraphics.SetScreenBrightness(screenBrightness2);

                    if (mFrameCount == 0)
                    {
                        mSubState = THTitleSubState.LOAD_NEXT;
                    }

                    break;

                case THTitleSubState.LOAD_NEXT:

                    ((THFMODAudio)(DalviLin.mGame.mAudio)).mMarkerEvent -= new THFMODAudio.MarkerDelegate(OnCutsceneBeginMarkerReached);

                    // Only this sub-state returns false. Every other path through Update returns
                    // true.
                    return false;
            }

            return true;
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            float beatCount = DalviLin.mGame.mAudio.GetBeatCount();

            DalviLin.mGraphics.SetRenderTarget(mDrawBuffer);

            Effect baseBackgroundEffect = DalviLin.mGame.GetBackgroundEffect();

            // Blinks the prompt during the first half of each beat. For example, beat 3.2 gives
            // 0.2 < 0.5, so it is shown, and beat 3.7 hides it.
            if (mSubState == THTitleSubState.PRESS_A)
            {
                bool blink = beatCount % 1.0f < 0.5f;

                mPressAText.SetVisible(blink);
                mAButton.SetVisible(blink);
            }

            // The parallax layers get bounds twice the camera's pixel size.
            RectangleF graphicBounds = new RectangleF(0, 0, mCamera.GetPixelBounds().Width * 2, mCamera.GetPixelBounds().Height * 2);

            //draw background!
            mParallaxSet.Draw(spriteBatch, mCamera, graphicBounds, 1.0f);

            //draw last two
            Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();
            DalviLin.mGraphics.SetEffectViewport(spriteEffect, mCamera);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, null, spriteEffect);

            mTwoSprite.Draw(spriteBatch);

            spriteBatch.End();

            if (mWindow != null)
            {
                mWindow.Draw(spriteBatch);
            }

            if (mConfirmBox != null)
            {
                mConfirmBox.Draw(spriteBatch);
            }

            return mDrawBuffer;
        }

        /// <summary>
        /// Returns the screen to the press-prompt step at full brightness. It installs default
        /// settings and input bindings and picks the system language, since no stored preference is
        /// available.
        /// </summary>
        public void OnSignedOut()
        {
            THDebug.Print(THLogPriority.INFO, "TitleState.OnSignedOut() - User signed out.");

            DalviLin.mGraphics.SetScreenBrightness(1.0f);

            this.mPressAText.SetVisible(true);
            this.mAButton.SetVisible(true);
            this.mCursorGroup.SetVisible(false);

            THSettingsData dummySettings = new THSettingsData();
            dummySettings.Initialize();
            dummySettings.InitializeButtonMappings();
            dummySettings.InitializeKeyMappings();

            THDebug.Print(THLogPriority.INFO, "TitleState.OnSignedOut() - Creating dumming settings while waiting for new player.");
            DalviLin.mGame.SetSettingsData(dummySettings);
            DalviLin.mGame.InitializeInput();

            // language stuff based on settings
            THLanguageOption current = DalviLin.mGame.GetLanguage();
            THLanguageOption temp = DalviLin.GetSystemLanguage();
            if (temp != current)
            {
                DalviLin.mGame.InitializeLanguage(temp);
            }

            UpdateLanguage(); 

            mSubState = THTitleSubState.PRESS_A;
            // Ignores OK for about six frames, so an OK registered within that window cannot also
            // sign the user back in.
            mClearInputTimer = 6.0f;  
        }

        public void OnSignedIn()
        {
            THDebug.Print(THLogPriority.INFO, "TitleState.OnSignedIn() - User signed in.");

            DalviLin.mGraphics.SetScreenBrightness(1.0f);

            // Locks the player before loading settings and rebuilding input.
            THInput.IsPlayerLocked = true;

            // Clearing the settings forces LoadSettings to reload them rather than return early.
            // That may also open the corrupted-save message box.
            DalviLin.mGame.SetSettingsData(null);
            LoadSettings();
            DalviLin.mGame.InitializeInput();

            // language stuff based on settings
            THLanguageOption current = DalviLin.mGame.GetLanguage();

            THSettingsData data2 = DalviLin.mGame.GetSettingsData();
            if (data2.mLanguageSet)
            {
                if (data2.mLanguage != current)
                {
                    DalviLin.mGame.InitializeLanguage(data2.mLanguage);
                }
            }
            else
            {
                // ideally we wouldn't Get the System Language EVERY LOAD SCREEN
                // but this is a quirk of respawning.  it's a nasty-though-not-no-ambitious hack 
                // to defer language-setting until the title screen when we know what JP is
                // in every other instance, we explicitly assign the language.  
                THLanguageOption temp = DalviLin.GetSystemLanguage();
                if (temp != current)
                {
                    DalviLin.mGame.InitializeLanguage(temp);
                }
            }

            UpdateLanguage(); 

            this.mPressAText.SetVisible(false);
            this.mAButton.SetVisible(false);
            this.mCursorGroup.SetVisible(true);
            // Puts the cursor back on Start, stop 0, and shows the menu in place of the prompt.
            this.mCursorGroup.SetCursorAtStop(0);

            // A pending corrupted-settings box must be acknowledged in FILE_ERROR before the menu
            // takes input.
            mSubState = (mConfirmBox != null) ? THTitleSubState.FILE_ERROR : THTitleSubState.IDLE;
            mClearInputTimer = 6.0f;  
        }

    }
}
