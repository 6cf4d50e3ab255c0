/*
 * Shows one configuration window, chosen by THConfigType, while gameplay is paused. Initialize
 * pauses gameplay and opens the window. Update ignores input for DELAY_FRAMES, then polls the
 * window until it returns something other than CONTINUE and closes it. Once the close finishes,
 * Update unpauses gameplay and returns false. The window updates and draws every frame, including
 * while it opens and closes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THIGenericConfigState : DalviLinState
    {
        /// <summary>
        /// 432 wide by 240 high at the origin, shared by every window type except options.
        /// </summary>
        protected static RectangleF WINDOW_BOUNDS = new RectangleF(0, 0, SCREEN_WIDTH, 240);

        public const float DELAY_FRAMES = 4f;
        public const float SCREEN_WIDTH = 432f;

        const int FRAME_BORDER = 8;

        THGenericConfigWindow mWindow;

        float mFrameCount;

        enum THGenericConfigSubState 
        {
            GET_INPUT    = 0,
            RETURN_TO_GAME
        };

        THGenericConfigSubState mSubState;

        public THIGenericConfigState(THConfigType configType) : base()
        {
            switch (configType)
            {
                case THConfigType.OPTIONS:
                    {
                        // The options window is narrower, 344 wide at x = 44, which centers it on
                        // the 432-pixel screen: 44 + 344 + 44 = 432.
                        mWindow = new THOptionsWindow(DalviLin.mGame.mContent, new RectangleF(44, 0, 344, 240), false);
                        break;
                    }

                case THConfigType.CONTROLLER:
                    {
                        mWindow = new THControllerConfigWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
                        break;
                    }

                case THConfigType.KEYBOARD:
                    {
                        mWindow = new THKeyboardConfigWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
                        break;
                    }

                case THConfigType.VIDEO:
                    {
                        mWindow = new THVideoOptionsWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
                        break;
                    }

                case THConfigType.AUDIO:
                    {
                        mWindow = new THAudioOptionsWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
                        break;
                    }
                case THConfigType.ACCESSIBILITY:
                    {
                        mWindow = new THAccessibilityWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
                        break;
                    }



                default:
                    {
                        break;
                    }
            }

        }

        public override void Initialize()
        {
            // Gameplay is paused before the window opens; the pause is lifted only in
            // RETURN_TO_GAME.
            DalviLin.mGame.SetGameplayPaused(true);

            mWindow.Initialize();

            mWindow.SetVisible(true);
            mWindow.Open(true);

            base.Initialize();

        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            mWindow.Update(elapsedFrames);

            switch (mSubState)
            {
                case THGenericConfigSubState.GET_INPUT:
                    mFrameCount += elapsedFrames;

                    // Wait a little bit so we don't accidentally process multiple inputs
                    // since the Config Menu was a part of the top-level menu
                    if (mFrameCount >= DELAY_FRAMES)
                    {
                        // Any result other than CONTINUE closes the window; the result's value is
                        // not otherwise used here.
                        THConfigWindowResult result = mWindow.GetInput(elapsedFrames);

                        if (result != THConfigWindowResult.CONTINUE)
                        {
                            mWindow.Close(true);
                            mSubState = THGenericConfigSubState.RETURN_TO_GAME;
                        }
                    }
                    break;

                case THGenericConfigSubState.RETURN_TO_GAME:
                    // Waits for the close started in GET_INPUT to finish before unpausing gameplay
                    // and ending the state.
                    if ((mWindow.IsFinished()))
                    {
                        DalviLin.mGame.SetGameplayPaused(false);
                        return false;
                    }
                    break;

                default:
                    break;
            }

            return true;

        }

        /// <summary>
        /// The window draws itself; the base class returns null.
        /// </summary>
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            mWindow.Draw(spriteBatch);
            return base.Draw(spriteBatch);
        }
    }
}
