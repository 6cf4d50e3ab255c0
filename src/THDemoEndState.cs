/*
 * Plays the demo's ending: music and picture fade out, a typed thank-you message appears, the
 * screen fades again and gameplay is shut down in favour of the title screen. The constructor
 * builds the message box, and Initialize records the save's effective time and starts the first
 * fade. Update then walks mSubState through FADE_OUT1, DISPLAY_MESSAGE, FADE_OUT2 and LOAD_NEXT,
 * sharing mFrameCount as their timer. Draw turns mBrightness into a black overlay and draws the
 * message box over it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Marks the type for the state factory.
    /// </summary>
    [THFactory(typeof(THDemoEndState))]
    class THDemoEndState : DalviLinState
    {
        enum THDemoEndSubState
        {
            WAIT_FOR_BOSS_TO_EXPLODE,
            FADE_OUT1,
            DISPLAY_MESSAGE,
            FADE_OUT2,
            LOAD_NEXT
        }

        /// <summary>
        /// Length in frames of each of the two fades.
        /// </summary>
        const float FADE_OUT_DURATION = 120;
        const float BOSS_EXPLODE_DURATION = 0;

        public float mFadeDuration = 30;
        /// <summary>
        /// Overlay brightness, where 1 means a clear picture. Only FADE_OUT1 lowers it, and it
        /// stays at 0 afterwards.
        /// </summary>
        public float mBrightness = 1;

        private THDemoEndSubState mSubState;
        private float mFrameCount;

        private float mTotalElapsedFrames;

        private THMessageBox mMessageBox;

        //====================================================================================================
        //====================================================================================================
        public static void AddToFactory()
        {
            // Maps the name DemoEndState to Create, which ignores the ContentManager it is given.
            DalviLinStateFactory.AddDelegate("DemoEndState", new DalviLinStateCreationDelegate(Create));
        }

        //====================================================================================================
        //====================================================================================================
        public static DalviLinState Create(ContentManager content)
        {
            return (new THDemoEndState());
        }

        //====================================================================================================
        //====================================================================================================
        public THDemoEndState()
        {
            // Hero input is frozen as soon as the state is constructed, before Initialize runs.
            DalviLin.GetGameplay().GetHero().SetInputPaused(true);
            // The text is the localized THANK_YOU entry, typed at 3 frames per character with a
            // sound blip every 2 characters.
            string messageText = DalviLin.mGame.GetText().GetText("THANK_YOU");
            mMessageBox = new THMessageBox(messageText, DalviLin.mGame.mContent);
            mMessageBox.Initialize();
            mMessageBox.GetTextBlock().SetFramesPerCharacter(3);
            mMessageBox.GetTextBlock().SetCharsPerSoundBlip(2);
        } // THDemoEndState()

        //====================================================================================================
        //====================================================================================================
        public override void Initialize()
        {
            // The save's effective play time is copied into the settings data before the fade
            // begins.
            DalviLin.mGame.GetSettingsData().mLastEffectiveTimeFrames = 
                DalviLin.mGame.GetCurrentSave().mEffectiveFrames;
            // Starts directly at FADE_OUT1 with a zeroed timer.
            mSubState = THDemoEndSubState.FADE_OUT1;
            mFrameCount = 0;
            base.Initialize();
        } // Initialize()

        //====================================================================================================
        //====================================================================================================
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            mTotalElapsedFrames += elapsedFrames;

            switch (mSubState)
            {
                case THDemoEndSubState.WAIT_FOR_BOSS_TO_EXPLODE:
                    {
                        // Countdown that moves on to FADE_OUT1 with the timer reset to zero.
                        mFrameCount -= elapsedFrames;
                        if (mFrameCount <= 0)
                        {
                            mFrameCount = 0;
                            mSubState = THDemoEndSubState.FADE_OUT1;
                        }
                    }
                    break;

                case  THDemoEndSubState.FADE_OUT1:
                    {
                        // Picture and music fall together: 30 frames in, both are at 0.75.
                        mFrameCount += elapsedFrames;
                        if (mFrameCount < FADE_OUT_DURATION)
                        {
                            float ratio = mFrameCount / FADE_OUT_DURATION;
                            mBrightness = 1 - ratio;
                            DalviLin.mGame.mAudio.SetMusicVolume(mBrightness);
                        }
                        else
                        {
                            mBrightness = 0;
                            DalviLin.mGame.mAudio.SetMusicVolume(0);
                            // At the end the song stops, gameplay pauses and the message box
                            // opens.
                            DalviLin.mGame.mAudio.StopSong();

                            DalviLin.mGame.SetGameplayPaused(true);
                            mMessageBox.Open(true);
                            mSubState = THDemoEndState.THDemoEndSubState.DISPLAY_MESSAGE;
                        }
                    }
                    break;

                case THDemoEndState.THDemoEndSubState.DISPLAY_MESSAGE:
                    {
                        THMessageboxResult messageBoxState = mMessageBox.UpdateLoop(elapsedFrames);
                        // Any result other than CONTINUE, given once the box has closed, moves on
                        // to the second fade.
                        if (messageBoxState != THMessageboxResult.CONTINUE)
                        {
                            mFrameCount = 0;
                            mSubState = THDemoEndState.THDemoEndSubState.FADE_OUT2;
                        }
                    }
                    break;

                case THDemoEndState.THDemoEndSubState.FADE_OUT2:
                    {
                        mFrameCount += elapsedFrames;
                        if (mFrameCount < FADE_OUT_DURATION)
                        {
                            // This fade drives the graphics screen brightness, since the overlay
                            // is already black. At 60 frames both it and the music are 0.5.
                            float ratio = 1 - ((mFrameCount) / FADE_OUT_DURATION);
                            DalviLin.mGraphics.SetScreenBrightness(ratio);
                            DalviLin.mGame.mAudio.SetMusicVolume(ratio);
                        }
                        else
                        {
                            DalviLin.mGraphics.SetScreenBrightness(0);
                            DalviLin.mGame.mAudio.SetMusicVolume(0);

                            // Render target and screen scale are reset to 1 before the shutdown is
                            // scheduled.
                            DalviLin.mGraphics.SetRenderTargetScale(1);
                            DalviLin.GetGameplay().mCamera.SetScreenScale(1);
                            mSubState = THDemoEndSubState.LOAD_NEXT;
                        }
                    }
                    break;

                case THDemoEndState.THDemoEndSubState.LOAD_NEXT:
                    {
                        // Schedules a gameplay shutdown into a new title state, unpauses gameplay
                        // and returns false.
                        DalviLin.GetGameplay().ScheduleShutdown(new THTitleState(DalviLin.mGraphics.GetDeviceManager(), DalviLin.mGame.mContent, true));
                        DalviLin.mGame.SetGameplayPaused(false);
                        return (false);
                    }

            } // switch subtate

            return (true);
        } // Update()

        //====================================================================================================
        //====================================================================================================
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            Rectangle screenBounds = THGraphics.DEFAULT_BOUNDS;
            // The overlay color is Color.Lerp from black to transparent. Brightness 0.25 gives an
            // alpha of about 191, so the picture is about 75% black.
            if (mBrightness < 1)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied,
                    SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null);
                Color color = Color.Lerp(Color.Black, Color.Transparent, mBrightness);
                spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), screenBounds, color);
                spriteBatch.End();
            }

            // The message box is drawn after the overlay so it stays readable against black.
            mMessageBox.Draw(spriteBatch);

            THCamera camera = DalviLin.GetGameplay().GetCamera();

            return (base.Draw(spriteBatch));
        } // Draw()
    } // THDemoEndState
} // WelveRex
