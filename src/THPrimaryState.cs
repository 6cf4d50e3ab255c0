/*
 * Base for primary game states: it gives each state a camera sized to the graphics draw area and
 * centered on it, so an 800 by 600 area puts the camera at (400, 300). GetEffectsManager and
 * GetDrawBuffer return null unless a subclass overrides them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    class THPrimaryState : DalviLinState
    {
        // State
        internal THCamera mCamera;

        // Methods
        public THPrimaryState()
        {
            mCamera = new THCamera();
            mCamera.SetBounds(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
            mCamera.SetPosition(DalviLin.mGraphics.GetDrawWidth() / 2, DalviLin.mGraphics.GetDrawHeight() / 2);
        }

        internal THCamera GetCamera()
        {
            return mCamera;
        }

        internal virtual THEffectsManager GetEffectsManager()
        {
            return null;
        }

        internal virtual RenderTarget2D GetDrawBuffer()
        {
            return null;
        }
    }
}
