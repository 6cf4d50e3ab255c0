/*
 * Shows a modal message asking the player to reconnect the controller. Any assignment to the
 * static Show raises a request, but only while no instance is open. IsOpen is set by the
 * constructor and cleared by Shutdown, and Initialize clears the request. While the box is up,
 * gameplay is paused, input is ignored for the first 60 frames, and Update feeds input to the box
 * by hand. When the box is dismissed, the player is locked and Update returns false; Shutdown then
 * restores the gameplay pause state from before.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    internal class THXboxOneReconnectController : DalviLinState
    {
        public static bool Show
        {
            get { return mShow; }
            // The assigned value is not read: any assignment sets mShow to true, and nothing
            // changes while an instance is open.
            set
            {
                if(!IsOpen)
                    mShow = true;       
            }
        }

        private static bool mShow;

        public static bool IsOpen { get; private set; }

        private THMessageBox mMessageBox;

        private float mInputTimeout;

        private bool mWasPaused;

        public THXboxOneReconnectController()
        {
            // IsOpen is set on construction, not in Initialize, so Show requests are ignored from
            // creation until Shutdown.
            IsOpen = true;
        }

        public override void Initialize()
        {
            mShow = false;

            // The previous pause state is remembered so Shutdown restores it rather than always
            // unpausing.
            mWasPaused = DalviLin.mGame.GetGameplayPaused();
            DalviLin.mGame.SetGameplayPaused(true);

            mMessageBox = new THMessageBox(DalviLin.mGame.GetText().GetText("RECONNECT_CONTROLLER"),
                THMessageBoxFlags.OK,
                THMessageBoxFlags.OK, DalviLin.mGame.mContent, new RectangleF(102, 18, 276, 92));
            mMessageBox.SetPlayCloseSound(false);
            mMessageBox.Initialize();
            mMessageBox.SkipTeletype();
            mMessageBox.Open(true);
            THInput.IsPlayerLocked = false;

            DalviLin.mGame.mInput.SetPaused(true);
            // The countdown is in frames; while it is positive Update keeps input paused, so a
            // press held from earlier cannot dismiss the box.
            mInputTimeout = 60f;

            base.Initialize();
        }

        public override void Shutdown()
        {
            base.Shutdown();

            DalviLin.mGame.SetGameplayPaused(mWasPaused);
            
            IsOpen = false;
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            if (mInputTimeout > 0)
                mInputTimeout -= elapsedFrames;

            if (mMessageBox != null)
            {
                // Input is updated here by this state, unpaused only once the timeout runs out,
                // e.g. 30 frames in, 30 remain and input stays paused.
                DalviLin.mGame.mInput.SetPaused(mInputTimeout > 0);
                DalviLin.mGame.mInput.Update(elapsedFrames);

                THMessageboxResult res = mMessageBox.UpdateLoop(elapsedFrames);

                // Input is cleared after the box has read it and paused again while the box stays
                // open.
                DalviLin.mGame.mInput.Clear();

                if (res == THMessageboxResult.OPEN)
                {
                    DalviLin.mGame.mInput.SetPaused(true);
                    return true;
                }

                // Dismissal locks the player again, reversing the unlock made in Initialize.
                THInput.IsPlayerLocked = true;

                mMessageBox = null;
            }

            return false;
        }

         public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // The box is drawn into the UI buffer render target, before the base drawing.
            DalviLin.mGraphics.SetRenderTarget(DalviLin.mGraphics.GetUIBuffer());
            if (mMessageBox != null)
                mMessageBox.Draw(spriteBatch);

            return base.Draw(spriteBatch);
        }
    }
}
