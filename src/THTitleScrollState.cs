/*
 * Runs the scrolling title sequence: an invisible window of text blocks and beat-locked sprites is
 * built once from the "DLG_TitleScroll" cutscene data, then slides upward each update while a
 * sub-state machine fades the screen in, waits for the scroll to finish or for OK/Cancel, fades
 * out and hands off to a new THTitleState. Scrolling is driven by elapsed music frames while the
 * fades use elapsed frames. Draw renders the window into a pooled render target that Initialize
 * and RebuildRenderTargets allocate and Shutdown frees. Update returns false only once the
 * LOAD_NEXT sub-state is reached, after mNextState has been set.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
namespace WelveRex
{
    internal class THTitleScrollState : THPrimaryState
    {
        private enum THTitleScrollSubState
        {
            FADE_IN,
            SCROLL_CREDITS,
            FADE_OUT,
            LOAD_NEXT,
            EXIT,
        }

        /// <summary>
        /// Durations are in frames. The fade-in takes brightness from 0 to 1 over 90 frames. A
        /// scroll that runs to its end fades out over 90 frames, and a skip with OK or Cancel fades
        /// out over 30.
        /// </summary>
        private const float FADE_IN_DURATION = 90f;
        private const float FADE_OUT_DURATION = 90f;
        private const float FAST_FADE_OUT_DURATION = 30f;
        /// <summary>
        /// Pixel inset added to each text block's event X and Y; sprites inherit the Y inset
        /// through pos.Y.
        /// </summary>
        private const int FRAME_BORDER = 8;
        /// <summary>
        /// Vertical gap in pixels left after each entry's taller element.
        /// </summary>
        private const int SPACE_BETWEEN_ENTRIES = 16;

        // Graphics.
        private GraphicsDeviceManager mDeviceManager;    // Graphic device manager.
        /// <summary>
        /// Never set in Initialize, so a fresh instance starts at FADE_IN, the enum's first value.
        /// </summary>
        private THTitleScrollState.THTitleScrollSubState mSubState;

        private ContentManager mContent;

        private RenderTarget2D mDrawBuffer;
        private THWindow mTitleScrollWindow;
        /// <summary>
        /// Kept as floats so fractional per-frame steps accumulate; Update truncates them only when
        /// positioning the window.
        /// </summary>
        private Vector2 mTitleScrollScrollPos;
        private float mFadeCount;

        /// <summary>
        /// In pixels per music frame. Negative values move the window up the screen.
        /// </summary>
        private float mTitleScrollScrollRate = 1.0f;
        private float mFadeOutDuration = FADE_OUT_DURATION;

        public THTitleScrollState(GraphicsDeviceManager deviceManager, ContentManager content)
            : base()
        {
            mDeviceManager = deviceManager;
            mContent = content;
        }

        public override void Initialize()
        {
            SetPaused(false);

            mFadeCount = 0.0f;

            // Frees any previous buffer before allocating one the size of the current draw area.
            RebuildRenderTargets();

            DalviLin.mGame.GetBackgroundEffect().CurrentTechnique = DalviLin.mGame.GetBackgroundEffect().Techniques["DefaultTechnique"];

            // Centres the camera on the draw area, so world and screen coordinates line up for the
            // window.
            mCamera = new THCamera();
            mCamera.SetBounds(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
            mCamera.SetPosition(DalviLin.mGraphics.GetDrawWidth() / 2, DalviLin.mGraphics.GetDrawHeight() / 2);

            // The window starts 240 pixels below the top of the screen. Its 9999999 height is only
            // a placeholder until CreateTitleScrollWindow sets the real content height.
            mTitleScrollScrollPos = new Vector2(0.0f, 240.0f);
            mTitleScrollWindow = CreateTitleScrollWindow(new RectangleF(mTitleScrollScrollPos.X, mTitleScrollScrollPos.Y, 432.0f, 9999999));
            RectangleF test = mTitleScrollWindow.GetBounds();

            float framesPerBeat = DalviLin.mGame.mAudio.GetFramesPerBeat();
            // At 0.25 px per music frame, a window of height H starting at Y 240 scrolls off the
            // top after 4 × (240 + H) music frames; H = 1000 gives 4960.
            mTitleScrollScrollRate = -(0.25f);
        }

        public override void Shutdown()
        {
            THRenderTargetPool.Free(ref mDrawBuffer);
            base.Shutdown();
        }

        public override void RebuildRenderTargets()
        {
            THRenderTargetPool.Free(ref mDrawBuffer);
            mDrawBuffer = THRenderTargetPool.Alloc((int)DalviLin.mGraphics.GetDrawWidth(), (int)DalviLin.mGraphics.GetDrawHeight(), "TitleScrollState_DrawBuffer", RenderTargetUsage.DiscardContents);
        }

        /// <summary>
        /// Stacks one text block and one sprite per cutscene event, from top to bottom, then adds a
        /// final helicopter sprite and shrinks the window's height to the stacked total, which is
        /// what Update uses to detect the end of the scroll.
        /// </summary>
        public THWindow CreateTitleScrollWindow(RectangleF windowBounds)
        {
            THWindow window = new THWindow(mContent, windowBounds, true, false);
            window.SetWindowFrameVisible(false);

            float yIncrement = 0;
            THSprite spritesheetSprite = new THSprite(mContent, "Content/Art/Sprites/Packed/TitleScroll.xml");
            THSprite spriteShowing = null;
            THUISprite uiSprite = null;
            THCutsceneData cutsceneData = DalviLin.mGame.GetCutsceneFactory().GetCutsceneData("DLG_TitleScroll");
            for (int i = 0; i < cutsceneData.mEvents.Count; i++)
            {
                // The cast throws if any event in "DLG_TitleScroll" is not a dialogue event. Only
                // the first page of each event is used.
                THCutsceneDialogueEventData testEvent = (THCutsceneDialogueEventData)cutsceneData.mEvents[i];
                THCutscenePage testPage = testEvent.mPages[0];

                string name = testPage.mTextKey;

                string text = DalviLin.mGame.GetDialogueText().GetText(testPage.mTextKey);
                // Each entry's top is the event's own Y plus everything stacked so far, so event Y
                // values act as offsets rather than absolute positions.
                Vector2 pos = new Vector2(testEvent.mX + FRAME_BORDER, testEvent.mY + yIncrement + FRAME_BORDER);
                THTextBlock block = new THTextBlock(DalviLin.mGame.GetMediumFont(), text, pos, (int)testEvent.mWidth, false, 1.0f);
                block.SetColor(Color.White);
                block.SetSpacing(1.25f);
                block.SetText(text);
                window.AddComponent(block);

                // Each entry gets its own sprite built on the shared sheet data and texture, so
                // each can play a different animation.
                spriteShowing = new THSprite(spritesheetSprite.GetSpriteData(), spritesheetSprite.GetTexture());

                // Sprites default to x 256. Entries 1 and 3 move to x 48, so the pictures
                // alternate sides. Any event past index 3 gets a sprite with no animation started.
                float widthOff = 256;       // 432 is window width.
                float heightOff = 0;
                switch (i)
                {
                    case 0:
                        {
                            spriteShowing.PlayAnimation("Ansible");
                        }
                        break;

                    case 1:
                        {
                            spriteShowing.PlayAnimation("JonesStation");
                            widthOff = 48;
                        }
                        break;

                    case 2:
                        {
                            spriteShowing.PlayAnimation("Indra");
                        }
                        break;

                    case 3:
                        {
                            spriteShowing.PlayAnimation("IndraCloseup");
                            widthOff = 48;
                        }
                        break;
                }

                uiSprite = new THUISprite(spriteShowing, new Vector2((int)widthOff, (int)(pos.Y + heightOff)));
                spriteShowing.SetLockToBeat(true);

                window.AddComponent(uiSprite);

                // For example, a 40 px text block beside a 64 px sprite pushes the next entry down
                // 64 + 16 = 80 px.
                yIncrement += Math.Max(block.GetBounds().Height, spriteShowing.GetVisualBounds().Height) + SPACE_BETWEEN_ENTRIES;
            }

            // Placed 32 px below the last entry at x 64, outside the per-event loop.
            spriteShowing = new THSprite(spritesheetSprite.GetSpriteData(), spritesheetSprite.GetTexture());

            // Need to do helicopter separately...
            spriteShowing.PlayAnimation("Heli");
            uiSprite = new THUISprite(spriteShowing, new Vector2(64, yIncrement + 32));
            spriteShowing.SetLockToBeat(true);

            window.AddComponent(uiSprite);

            // The 32 px gap above the helicopter is counted here as well, so the window's height
            // covers the helicopter in full.
            yIncrement += (32 + uiSprite.GetBounds().Height + SPACE_BETWEEN_ENTRIES);

            // The height becomes the stacked content height, replacing the placeholder passed in
            // by Initialize.
            windowBounds.Height = yIncrement;
            window.SetBounds(windowBounds);

            return window;
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // Movement scales with music frames rather than game frames, so the scroll keeps time
            // with the audio.
            mTitleScrollScrollPos.Y += mTitleScrollScrollRate * elapsedMusicFrames;

            if (mTitleScrollWindow != null)
            {
                // Truncating to whole pixels keeps text and sprites from landing on sub-pixel
                // positions.
                Vector2 intScrollPos = new Vector2((int)mTitleScrollScrollPos.X, (int)mTitleScrollScrollPos.Y);
                mTitleScrollWindow.SetPosition(intScrollPos);
                mTitleScrollWindow.Update(elapsedFrames);
            }

            switch (mSubState)
            {
                case THTitleScrollSubState.FADE_IN:
                    {
                        mFadeCount += elapsedFrames;
                        // After 45 of the 90 frames, brightness is 0.5; the clamp caps it at 1
                        // once the count passes 90.
                        float fadeProg = mFadeCount / FADE_IN_DURATION;
                        fadeProg = MathHelper.Clamp(fadeProg, 0.0f, 1.0f);

                        DalviLin.mGraphics.SetScreenBrightness(fadeProg);

                        if (mFadeCount >= FADE_IN_DURATION)
                        {
                            mSubState = THTitleScrollSubState.SCROLL_CREDITS;
                        }
                    }
                    break;
                case THTitleScrollSubState.SCROLL_CREDITS:
                    {
                        // Ends when the window's top has risen further above the screen than its
                        // own height. With height 1000, this happens once Y drops below −1000.
                        if (-mTitleScrollScrollPos.Y > mTitleScrollWindow.GetBounds().Height)
                        {
                            // Sets the standard 90-frame fade for a scroll that ran to its end.
                            mFadeOutDuration = mFadeOutDuration = FADE_OUT_DURATION;
                            mSubState = THTitleScrollSubState.FADE_OUT;
                        }
                        else if (DalviLin.mGame.mInput.CancelDepressed() || DalviLin.mGame.mInput.OKDepressed())
                        {
                            // OK or Cancel skips the rest of the scroll with the shorter 30-frame
                            // fade.
                            mFadeOutDuration = FAST_FADE_OUT_DURATION;
                            mSubState = THTitleScrollSubState.FADE_OUT;
                        }
                    }
                    break;
                case THTitleScrollSubState.FADE_OUT:
                    {
                        // Starts from the current brightness, not from 1, and subtracts the
                        // fraction of the fade used this frame. With 30 frames, each frame removes
                        // about 0.033.
                        float fadeProg = DalviLin.mGraphics.GetScreenBrightness();
                        fadeProg -= elapsedFrames / mFadeOutDuration;
                        fadeProg = MathHelper.Clamp(fadeProg, 0.0f, 1.0f);

                        DalviLin.mGraphics.SetScreenBrightness(fadeProg);

                        // The clamp makes sure the value reaches exactly 0.0, so this equality
                        // test is met.
                        if (fadeProg == 0.0f)
                        {
                            // The next state is queued here, but Update only returns false on the
                            // following call, from LOAD_NEXT.
                            mNextState = new THTitleState(mDeviceManager, mContent, false);
                            mSubState = THTitleScrollSubState.LOAD_NEXT;
                        }
                    }
                    break;
                case THTitleScrollSubState.LOAD_NEXT:
                    {
                        return false;
                    }
            }

            return true;
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            float rad = DalviLin.mGame.mAudio.GetBeatCount();

            // The buffer is cleared to black each frame, so areas the window does not cover stay
            // black.
            DalviLin.mGraphics.SetRenderTarget(mDrawBuffer);
            DalviLin.mGame.GraphicsDevice.Clear(Color.Black);

            if (mTitleScrollWindow != null)
            {
                mTitleScrollWindow.Draw(spriteBatch);
            }

            return mDrawBuffer;
        }

        /// <summary>
        /// 24 measures at four beats per measure gives 96 beats.
        /// </summary>
        private const float TOTAL_MEASURES = 24.0f;
        private const float TOTAL_BEATS = (TOTAL_MEASURES * 4.0f);
    }
}
