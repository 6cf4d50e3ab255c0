/*
 * Shows a modal sign-out notice and then sends the game back to a title state. The static Show and
 * IsOpen flags and the 60-frame input delay work as in the reconnect prompt. Update feeds input to
 * the box by hand and returns false once it is dismissed. Shutdown does the real work: it unpauses
 * input and gameplay, resets the render target scale, and shuts down every UI state. It then
 * either tells an existing title state about the sign-out or replaces the whole state stack with a
 * new title state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    internal class THXboxOneSignOutState : DalviLinState
    {
        public static bool Show
        {
            get { return mShow; }
            set
            {
                // The assigned value is not read: any assignment sets mShow to true, and only
                // while no instance is open.
                if(!IsOpen)
                    mShow = true;
            }
        }

        private static bool mShow;

        public static bool IsOpen { get; private set; }

        private THMessageBox mMessageBox;

        private float mInputTimeout;

        public THXboxOneSignOutState()
        {
            IsOpen = true;
        }

        public override void Initialize()
        {
            mShow = false;

            // Gameplay is paused without saving the old value, because Shutdown always unpauses
            // and leaves gameplay.
            DalviLin.mGame.SetGameplayPaused(true);

            mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SIGNOUT_NOTICE"), THMessageBoxFlags.OK,
                THMessageBoxFlags.OK, DalviLin.mGame.mContent, new RectangleF(102, 18, 276, 92));
            mMessageBox.SetPlayCloseSound(false);
            mMessageBox.Initialize();
            mMessageBox.SkipTeletype();
            mMessageBox.Open(true);
            THInput.IsPlayerLocked = false;

            DalviLin.mGame.mInput.SetPaused(true);
            // While this countdown in frames is positive, Update keeps input paused so early
            // presses cannot dismiss the notice.
            mInputTimeout = 60f;

            base.Initialize();
        }

        public override void Shutdown()
        {
            base.Shutdown();

            // Unlike the reconnect prompt, input and gameplay are unpaused unconditionally, since
            // play does not resume where it was.
            DalviLin.mGame.mInput.SetPaused(false);
            DalviLin.mGame.SetGameplayPaused(false);

            IsOpen = false;

            DalviLin.mGraphics.SetRenderTargetScale(1.0f);

            // UI states are cleared first; state 0 of the main stack is then checked, and a title
            // state there is only notified instead of rebuilt.
            DalviLin.mGame.GetUIStateManager().ShutdownAll();
            DalviLinState state = DalviLin.mGame.GetStateManager().GetState(0);
            if (state is THTitleState)
                (state as THTitleState).OnSignedOut();
            else
            {
                // Whether gameplay was running is read before ShutdownAll empties the stack; it is
                // passed to the new title state.
                bool wasGameplay = state is THGameplayState;
                DalviLin.mGame.GetStateManager().ShutdownAll();
                THTitleState newTitle = new THTitleState(DalviLin.mGraphics.GetDeviceManager(), DalviLin.mGame.mContent, wasGameplay, true);
                DalviLin.mGame.GetStateManager().AddState(newTitle);
                // The screen brightness starts at zero for the new title state.
                DalviLin.mGraphics.SetScreenBrightness(0.0f);
            }
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            if (mInputTimeout > 0)
                mInputTimeout -= elapsedFrames;

            if (mMessageBox != null)
            {
                // Input stays paused until the timeout is used up; it is cleared after the box
                // reads it and paused again while the box remains open.
                DalviLin.mGame.mInput.SetPaused(mInputTimeout > 0);
                DalviLin.mGame.mInput.Update(elapsedFrames);

                THMessageboxResult res = mMessageBox.UpdateLoop(elapsedFrames);

                DalviLin.mGame.mInput.Clear();

                if (res == THMessageboxResult.OPEN)
                {
                    DalviLin.mGame.mInput.SetPaused(true);
                    return true;
                }

                mMessageBox = null;
            }

            return false;
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // The notice is drawn into the UI buffer render target, before the base drawing.
            DalviLin.mGraphics.SetRenderTarget(DalviLin.mGraphics.GetUIBuffer());
            if (mMessageBox != null)
                mMessageBox.Draw(spriteBatch);

            return base.Draw(spriteBatch);
        }
    }
}
