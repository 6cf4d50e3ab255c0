/*
 * Shows a localised message box over paused gameplay and ends once the box's update loop reports
 * any result other than CONTINUE, unpausing gameplay first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// This state displays a generic message window.
    /// </summary>
    class THMessageState : DalviLinState
    {
        private THMessageBox mMessageBox;

        public THMessageState(
            string messageKey)
            : base()
        {
            // The key is resolved to text once, and the box is built and initialised here, so
            // Initialize only pauses gameplay and opens it.
            string message = DalviLin.mGame.GetText().GetText(messageKey);

            mMessageBox = new THMessageBox(message, DalviLin.mGame.mContent);
            mMessageBox.Initialize();
        }

        public override void Initialize()
        {
            DalviLin.mGame.SetGameplayPaused(true);
            mMessageBox.Open(true);
            base.Initialize();
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // are we done with the message box?
            if (mMessageBox.UpdateLoop(elapsedFrames) != THMessageboxResult.CONTINUE)
            {                
                DalviLin.mGame.SetGameplayPaused(false);
                return false;
            }

            return true;
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            mMessageBox.Draw(spriteBatch);
            return base.Draw(spriteBatch);
        }
    }
}
