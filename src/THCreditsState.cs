/*
 * Runs the end-credits sequence. Initialize loads a parallax background, a fixed set of images and
 * a credits XML file chosen by the current language, then lays the credits out into one tall
 * window. Each Update scrolls that window upward, fades the background in, and steps two state
 * machines: an outer one for the screen fade and exit, and an inner one that cycles the images in
 * enum order during SCROLL_CREDITS. When the text has scrolled past, or OK or Cancel is pressed,
 * the share of items collected and the avatar state choose between a glitch transition to the
 * post-credits state and a fade to black toward the final score state. Draw layers the background,
 * the current image and the credits text into the UI buffer.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    class THCreditsState : DalviLinState
    {
        /// <summary>
        /// The order here is the display order, because the inner image loop moves on by adding one
        /// to the value. Each name also serves as its texture file name under
        /// Art/Textures/UI/Credits. COUNT marks the end, and Draw shows nothing once it is reached.
        /// </summary>
        enum THCreditsImages
        {
            SaveChalice,
            DamuUrn,
            BreachAltar,
            DroneFull,
            Damu,
            IndraFull,
            COUNT
        };

        /// <summary>
        /// Each image cycles through FADE_IN, DISPLAY, FADE_OUT and PAUSE, and then the next image
        /// starts in FADE_IN.
        /// </summary>
        enum THCreditImageState
        {
            FADE_IN,
            DISPLAY,
            FADE_OUT,
            PAUSE
        }

        /// <summary>
        /// mSubState starts at PAUSE, the first value. The usual order is PAUSE, FADE_IN,
        /// SCROLL_CREDITS, then either FADE_OUT or GLITCH_OUT, then LOAD_NEXT.
        /// </summary>
        enum THCreditsSubState
        {
            PAUSE,
            FADE_IN,
            SCROLL_CREDITS,
            FADE_OUT,
            GLITCH_OUT,
            LOAD_NEXT,
            EXIT
        }

        /// <summary>
        /// Each duration is seconds times THConstants.FPS, so it is measured in frames, the unit
        /// that Update's elapsedFrames uses.
        /// </summary>
        const float PAUSE_DURATION = 2.0f * THConstants.FPS;
        const float FADE_IN_DURATION = 5.0f * THConstants.FPS;
        const float FADE_OUT_DURATION = 1.5f * THConstants.FPS;
        const float GLITCH_OUT_DURATION = 1.5f * THConstants.FPS;
        const float BG_FADE_IN_DURATION = 20.0f * THConstants.FPS;

        const float INDRA_ALPHA_FADE_DURATION = THConstants.FPS * 15.0f;
        /// <summary>
        /// This is the vertical distance in pixels (32 times 16, so 512) the last image's y must
        /// pass, in absolute value, before its extra alpha starts to fade.
        /// </summary>
        const float INDRA_ALPHA_FADE_POS = 32.0f * 16.0f;

        /// <summary>
        /// Fade in and fade out both last four seconds. DISPLAY relies on this: it resets the frame
        /// counter to IMAGE_FADE_IN_TIME, and FADE_OUT then counts it down against
        /// IMAGE_FADE_OUT_TIME, so the fade out starts at full alpha.
        /// </summary>
        const float IMAGE_FADE_IN_TIME = THConstants.FPS * 4.0f;
        const float IMAGE_FADE_OUT_TIME = THConstants.FPS * 4.0f;
        const float IMAGE_DISPLAY_TIME = THConstants.FPS * 15.0f;
        const float PAUSE_BETWEEN_IMAGES = THConstants.FPS * 1.0f;

        /// <summary>
        /// Layout values are in pixels. Text wraps at 400, the window is 32 wider than that, and
        /// images are centred in a column starting 64 to the right of the text's x.
        /// </summary>
        const int WRAP_WIDTH = 400;
        const int CREDITS_X = 32;
        const int IMAGE_X = CREDITS_X + 64;
        const int SPACE_AFTER_HEADING = 8;
        const int SPACE_BETWEEN_ENTRIES = 8;
        const int SPACE_BETWEEN_SECTIONS = 32;

        private GraphicsDeviceManager mDeviceManager;
        private ContentManager mContent;
        public THCamera mCamera;
        private THWindow mCreditsWindow;

        /// <summary>
        /// Scroll speed in pixels per frame; a negative value moves the credits up. Starting from y
        /// 320, a window of height h has fully left the top after 4 times (320 + h) frames, for
        /// example 9280 frames when h is 2000.
        /// </summary>
        private float mCreditsScrollRate = -0.25f;

        private float mTotalFrames;
        /// <summary>
        /// mFrameCount times only the opening PAUSE, and mFadeCount times FADE_IN and is reset in
        /// Initialize.
        /// </summary>
        private float mFrameCount;
        private float mFadeCount;

        /// <summary>
        /// Background opacity from 0 to 1, passed to the parallax draw. It rises from the first
        /// update onward, whatever the sub-state.
        /// </summary>
        private float mBGFade;

        /// <summary>
        /// Progress of the glitch transition from 0 to 1, sent to the graphics post-credits effect
        /// on each GLITCH_OUT frame.
        /// </summary>
        private float mGlitchAmount;


        private THSaveData mSaveData;
        private THCreditsSubState mSubState;
        private THParallaxSet mParallaxSet;
        Vector2 mCreditsScrollPos;


        // Image swapping stuff

        private Texture2D[] mImageTextures = new Texture2D[(int)THCreditsImages.COUNT];
        private THCreditsImages mCurrentImage = THCreditsImages.SaveChalice;
        private THCreditImageState mImageState = THCreditImageState.FADE_IN;
        /// <summary>
        /// mImageAlpha is the current image's opacity. mImageFrames counts up during FADE_IN,
        /// DISPLAY and PAUSE and counts down during FADE_OUT.
        /// </summary>
        private float mImageAlpha;
        private float mImageFrames;

        /// <summary>
        /// The last image scrolls upward at the same rate as the text, from its own start position.
        /// mIndraAlpha multiplies its alpha once it has scrolled far enough.
        /// </summary>
        private float mIndraScrollRate = -0.25f;
        private float mIndraAlpha = 1.0f;
        private Vector2 mIndraScrollPos;

        public THCreditsState(GraphicsDeviceManager deviceManager, ContentManager content, THSaveData saveData)
        {
            mDeviceManager = deviceManager;
            mContent = content;
            mSaveData = saveData;
        }

        public override void Initialize()
        {
            // The screen starts black and the hero's input is paused; the FADE_IN sub-state raises
            // the brightness later.
            SetPaused(false);
            DalviLin.GetGameplay().GetHero().SetInputPaused(true);
            mFadeCount = 0;
            DalviLin.mGraphics.SetScreenBrightness(0.0f);

            THParallaxXML parallaxSetsXML = (THParallaxXML)THXMLDataLoader.Deserialize("Content/Art/Backgrounds/XML/CreditsBackgrounds.xml", typeof(THParallaxXML));
            // Only the first background set in the file is used; if the file has none,
            // mParallaxSet stays null.
            if (parallaxSetsXML.mBackgroundSets.Count > 0)
            {
                THParallaxSetData parallaxSetData = parallaxSetsXML.mBackgroundSets[0];
                mParallaxSet = THParallaxSet.Create(mContent, parallaxSetData);
            }

            // Load the extra images
            for (THCreditsImages i = THCreditsImages.SaveChalice; i < THCreditsImages.COUNT; ++i)
            {
                string textureName = "Art/Textures/UI/Credits/" + i.ToString();
                mImageTextures[(int)i] = mContent.Load<Texture2D>(textureName);
            }

            // The file name comes from the language's string form, so a language that prints as
            // English loads Content/Text/Credits_English.xml.
            THCreditsXML creditsXML = (THCreditsXML)THXMLDataLoader.Deserialize("Content/Text/Credits_" + DalviLin.mGame.GetLanguage().ToString() + ".xml", typeof(THCreditsXML));
            // Each section's Initialize runs before the sections are laid out below.
            creditsXML.Initialize();

            // Set up the camera
            mCamera = new THCamera();
            // The camera covers exactly the draw area and is centred on it; nothing in this class
            // moves it afterwards.
            mCamera.SetBounds(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
            mCamera.SetPosition(DalviLin.mGraphics.GetDrawWidth() / 2, DalviLin.mGraphics.GetDrawHeight() / 2);

            // The credits start 320 pixels down and scroll up. The last image's start position is
            // set here and set again when that image comes up.
            mCreditsScrollPos = new Vector2((float)CREDITS_X, 320.0f);
            mIndraScrollPos = new Vector2((float)(IMAGE_X), 240.0f);

            // The height passed here is only the starting size; CreateCreditsWindow replaces it
            // with the laid-out total.
            mCreditsWindow = CreateCreditsWindow(creditsXML, new RectangleF(mCreditsScrollPos.X, mCreditsScrollPos.Y, (float)(WRAP_WIDTH + 32), 9999999.0f));
            // Frames until the text has fully scrolled off the top: the window height plus the
            // start y, divided by the scroll speed. The value is only logged.
            float pauseOffset = Math.Abs((mCreditsWindow.GetBounds().Height + mCreditsScrollPos.Y) / mCreditsScrollRate);
            THDebug.Log("Pause offset = " + pauseOffset);
        }

        public override void Shutdown()
        {
            // The background set is released before the base state shuts down.
            mParallaxSet.Shutdown();

            base.Shutdown();
        }

        /// <summary>
        /// Builds a frameless window holding one outlined text block per heading and per entry,
        /// stacked from top to bottom at x 0 inside the window, and sets the window height to the
        /// stacked total. With no sections, the window keeps the bounds it was given.
        /// </summary>
        public THWindow CreateCreditsWindow(THCreditsXML creditsXML, RectangleF windowBounds)
        {
            THWindow window = new THWindow(mContent, windowBounds, true, false);
            window.SetWindowFrameVisible(false);

            float curY = 0;
            if (creditsXML.mSections == null)
            {
                return window;
            }

            foreach (THCreditSection section in creditsXML.mSections)
            {
                Vector2 entryPos = new Vector2(0, curY);
                THTextBlock sectionHeading = new THTextBlock(DalviLin.mGame.GetMediumFont(), section.mTitle, entryPos, WRAP_WIDTH, false);
                sectionHeading.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
                sectionHeading.SetColor(section.GetHeadingColor());
                window.AddComponent(sectionHeading);

                // Worked spacing: a heading 16 high with two entries 16 high takes 16 + 8 + 16 + 8
                // + 16, plus 32 after the section, 96 in all. The gap of 8 goes only between
                // entries, not after the last one.
                curY += sectionHeading.GetBounds().Height;
                curY += SPACE_AFTER_HEADING;

                // A section with no entries still adds its heading, the gap after it and the
                // section spacing.
                if (section.mCreditsEntries == null || section.mCreditsEntries.Count <= 0)
                {
                    continue;
                }

                for (int i = 0; i < section.mCreditsEntries.Count; ++i )
                {
                    entryPos = new Vector2(0, curY);
                    string entryText = section.mCreditsEntries[i];
                    THTextBlock entryTextBlock = new THTextBlock(DalviLin.mGame.GetMediumFont(), entryText, entryPos, WRAP_WIDTH, false);
                    entryTextBlock.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
                    entryTextBlock.SetColor(section.GetEntryColor());
                    window.AddComponent(entryTextBlock);

                    curY += entryTextBlock.GetBounds().Height;

                    if (i < section.mCreditsEntries.Count - 1)
                    {
                        curY += SPACE_BETWEEN_ENTRIES;
                    }
                }
                
                curY += SPACE_BETWEEN_SECTIONS;
            }

            windowBounds.Height = curY;
            window.SetBounds(windowBounds);

            return window;
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            mTotalFrames += elapsedFrames;
            if (mParallaxSet != null)
            {
                mParallaxSet.Update(elapsedFrames, mCamera, (RectangleF)DalviLin.mGraphics.GetDrawBounds());
            }


            // The background reaches full opacity after 20 seconds of updates and is clamped
            // there.
            mBGFade += elapsedFrames / BG_FADE_IN_DURATION;
            if (mBGFade > 1.0f)
            {
                mBGFade = 1.0f;
            }

            // Scrolling runs in every sub-state, including the opening pause and fade in, so the
            // text has already moved by the time the screen is visible.
            mCreditsScrollPos.Y += mCreditsScrollRate * elapsedFrames;
            if (mCurrentImage == THCreditsImages.IndraFull)
            {
                mIndraScrollPos.Y += mIndraScrollRate * elapsedFrames;
                // Y starts at 240 and falls, so this test is first met once Y drops below -512,
                // after 3008 frames at -0.25 per frame. From then on the extra alpha drops to 0
                // over 15 seconds.
                if (Math.Abs(mIndraScrollPos.Y) > INDRA_ALPHA_FADE_POS)
                {
                    mIndraAlpha -= elapsedFrames / INDRA_ALPHA_FADE_DURATION;
                    if (mIndraAlpha < 0.0f)
                    {
                        mIndraAlpha = 0.0f;
                    }
                }
            }

            if (mCreditsWindow != null)
            {
                // The window position is truncated to whole pixels, while the float position keeps
                // the fraction so that slow scrolling still advances.
                Vector2 scrollPos = new Vector2((int)mCreditsScrollPos.X, (int)mCreditsScrollPos.Y);
                mCreditsWindow.SetPosition(scrollPos);
                mCreditsWindow.Update(elapsedFrames);
            }

            switch (mSubState)
            {
                // Pause for a moment
                case THCreditsSubState.PAUSE:
                    {
                        mFrameCount += elapsedFrames;
                        if (mFrameCount >= PAUSE_DURATION)
                        {
                            mFrameCount = 0;
                            mSubState = THCreditsSubState.FADE_IN;
                        }
                        break;
                    }

                // Fade in from black
                case THCreditsSubState.FADE_IN:
                    {
                        mFadeCount += elapsedFrames;
                        // Brightness is the elapsed fade time divided by 5 seconds, clamped to 0
                        // to 1, so halfway through the fade it is 0.5.
                        float curBrightness = mFadeCount / FADE_IN_DURATION;
                        curBrightness = MathHelper.Clamp(curBrightness, 0.0f, 1.0f);
                        DalviLin.mGraphics.SetScreenBrightness(curBrightness);

                        if (mFadeCount >= FADE_IN_DURATION)
                        {
                            mSubState = THCreditsSubState.SCROLL_CREDITS;
                        }

                        break;
                    }

                // Roll through credits
                case THCreditsSubState.SCROLL_CREDITS:
                    {
                        switch (mImageState)
                        {
                            case THCreditImageState.FADE_IN:
                                mImageFrames += elapsedFrames;
                                // Alpha is the fade fraction squared, so it eases in: halfway
                                // through the fade, alpha is 0.25.
                                mImageAlpha = mImageFrames / IMAGE_FADE_IN_TIME;
                                mImageAlpha *= mImageAlpha;
                                if (mImageFrames >= IMAGE_FADE_IN_TIME)
                                {
                                    mImageFrames = IMAGE_FADE_IN_TIME;
                                    mImageAlpha = 1.0f;
                                    mImageState = THCreditImageState.DISPLAY;
                                }
                                break;
                            case THCreditImageState.DISPLAY:
                                mImageFrames += elapsedFrames;
                                if (mImageFrames >= IMAGE_DISPLAY_TIME)
                                {
                                    mImageFrames = IMAGE_FADE_IN_TIME;
                                    mImageState = THCreditImageState.FADE_OUT;
                                }
                                break;
                            case THCreditImageState.FADE_OUT:
                                // The last image never leaves FADE_OUT. Its mImageAlpha stays at
                                // 1, and it fades only through mIndraAlpha as it scrolls.
                                if (mCurrentImage != THCreditsImages.IndraFull)
                                {
                                    mImageFrames -= elapsedFrames;
                                    mImageAlpha = mImageFrames / IMAGE_FADE_OUT_TIME;
                                    mImageAlpha *= mImageAlpha;
                                    if (mImageFrames <= 0.0f)
                                    {
                                        mImageFrames = 0.0f;
                                        mImageAlpha = 0.0f;
                                        mImageState = THCreditImageState.PAUSE;
                                    }
                                }
                                break;
                            case THCreditImageState.PAUSE:
                                mImageFrames += elapsedFrames;
                                if (mImageFrames >= PAUSE_BETWEEN_IMAGES)
                                {
                                    mImageFrames = 0.0f;
                                    // Moves to the next image in enum order. Reaching the last
                                    // image resets its scroll position, so it starts again from y
                                    // 240.
                                    mCurrentImage = (THCreditsImages)((int)mCurrentImage + 1);
                                    if ((int)mCurrentImage > (int)THCreditsImages.COUNT)
                                    {
                                        mCurrentImage = THCreditsImages.COUNT;
                                    }
                                    else if(mCurrentImage == THCreditsImages.IndraFull)
                                    {
                                        mIndraScrollPos = new Vector2((float)(IMAGE_X), 240.0f);
                                    }
                                    mImageState = THCreditImageState.FADE_IN;
                                }
                                break;
                        }
                        // The credits end once the window's full height has scrolled above the
                        // top, or at once if OK or Cancel is pressed.
                        if (-mCreditsScrollPos.Y > mCreditsWindow.GetBounds().Height || DalviLin.mGame.mInput.CancelDepressed() || DalviLin.mGame.mInput.OKDepressed())
                        {
                            float totalItems = DalviLin.mGame.GetItemFactory().GetNonConsumableItemCount();
                            float collectedItems = mSaveData.GetItemCount();
                            // Percentage of non-consumable items collected; for example, 40 of 50
                            // gives 80, which meets the threshold below.
                            float percentItems = (100.0f * collectedItems) / totalItems;

                            // The post-credits ending requires at least 80% of the items and a non-normal avatar state.
                            if (percentItems >= 80.0f && DalviLin.mGame.GetCurrentSave().GetAvatarState() != THAvatarState.NORMAL)
                            {
                                mNextState = new THPostCreditsState();
                                DalviLin.mGraphics.SetBreachTransitionEffectParams(2.0f, 0.5f, 0.0f, 0.25f, 0.25f, 4.0f, 0.6f, 0.0f, 1.0f, 1.0f, 2.0f);
                                mSubState = THCreditsSubState.GLITCH_OUT;
                            }
                            else
                            {
                                mNextState = new THFinalScoreState(DalviLin.mGraphics.GetDeviceManager(), DalviLin.mGame.mContent, DalviLin.mGame.GetCurrentSave());
                                mSubState = THCreditsSubState.FADE_OUT;
                            }
                        }
                        break;
                    }

                // Fade into black
                case THCreditsSubState.FADE_OUT:
                    {
                        // The fade starts from the current brightness, which is full after
                        // FADE_IN, so the screen reaches black in 1.5 seconds while the music
                        // volume follows it down.
                        float curBrightness = DalviLin.mGraphics.GetScreenBrightness();
                        curBrightness -= elapsedFrames / FADE_OUT_DURATION;
                        curBrightness = MathHelper.Clamp(curBrightness, 0.0f, 1.0f);
                        DalviLin.mGraphics.SetScreenBrightness(curBrightness);
                        // The clamp above lets brightness land on exactly 0, so this comparison
                        // can be met.
                        if (curBrightness == 0.0f)
                        {
                            mSubState = THCreditsSubState.LOAD_NEXT;
                        }

                        // Advance music along with the scene's fade out/in
                        DalviLin.mGame.mAudio.SetMusicVolume(curBrightness);
                        break;
                    }

                case THCreditsSubState.GLITCH_OUT:
                    {
                        // The glitch goes from 0 to 1 over 1.5 seconds, and the music volume falls
                        // as 1 minus that amount.
                        mGlitchAmount += elapsedFrames / GLITCH_OUT_DURATION;
                        if (mGlitchAmount >= 1.0f)
                        {
                            mGlitchAmount = 1.0f;
                            mSubState = THCreditsSubState.LOAD_NEXT;
                        }

                        DalviLin.mGraphics.SetPostCreditsEffectAmount(mGlitchAmount);

                        // Advance music along with the scene's fade out/in
                        DalviLin.mGame.mAudio.SetMusicVolume(1.0f - mGlitchAmount);

                        break;
                    }

                case THCreditsSubState.LOAD_NEXT:
                    {
                        // Only this case makes Update return false; the song is stopped first.
                        DalviLin.mGame.mAudio.StopSong();
                        return false;
                    }
            }

            return true;
        }


        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // PreRender is called before the UI buffer becomes the render target that the rest of
            // this method draws into.
            mParallaxSet.PreRender(spriteBatch, mCamera, new RectangleF(0, 0, mCamera.GetPixelBounds().Width, mCamera.GetPixelBounds().Height));

            DalviLin.mGraphics.SetRenderTarget(DalviLin.mGraphics.GetUIBuffer());

            // The background draw rectangle is twice the camera's pixel size in each dimension.
            RectangleF drawRect = new RectangleF(0, 0, mCamera.GetPixelBounds().Width * 2, mCamera.GetPixelBounds().Height * 2);
            mParallaxSet.Draw(spriteBatch, mCamera, drawRect, mBGFade);

            // No image is drawn once mCurrentImage reaches COUNT.
            if (mCurrentImage < THCreditsImages.COUNT)
            {
                Texture2D imageTex = mImageTextures[(int)mCurrentImage];
                Vector2 pos;
                float alpha = mImageAlpha;
                if (mCurrentImage == THCreditsImages.IndraFull)
                {
                    pos = mIndraScrollPos;
                    alpha *= mIndraAlpha;
                }
                else
                {
                    // Other images are centred in the column to the right of the text, and
                    // vertically within a 240-high area, using integer math. A 200-wide, 100-high
                    // image lands at x 96 + (432 - 200) / 2 = 212 and y 70.
                    pos = new Vector2((IMAGE_X + ((WRAP_WIDTH + 32) - imageTex.Width) / 2), (240 - imageTex.Height) / 2);
                }
                Color color = Color.White;
                // Only the alpha channel changes; an alpha of 0.5 gives A = 127 after truncation.
                color.A = (byte)(255.0f * alpha);
                

                BlendState blendState = DalviLin.mGraphics.GetUIBlendState();
                // The Damu image is drawn with additive blending instead of the UI blend state.
                if (mCurrentImage == THCreditsImages.Damu)
                {
                    blendState = BlendState.Additive;
                }
                spriteBatch.Begin(SpriteSortMode.Immediate, blendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                spriteBatch.Draw(imageTex, pos, color);
                spriteBatch.End();
            }

            if( mCreditsWindow != null )
            {
                mCreditsWindow.Draw(spriteBatch);
            }

            return base.Draw(spriteBatch);
        }
    }
}
