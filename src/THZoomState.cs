/*
 * Eases the gameplay camera's screen scale from a start value to an end value over a given number
 * of frames, using SmoothStep. Update returns true while the zoom runs. Once the elapsed time
 * reaches the duration, Update sets the exact end scale and returns false.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    class THZoomState : DalviLinState
    {
        float mStartScale;
        float mEndScale;
        float mDuration;
        float mTicks;

        public THZoomState(float startScale, float endScale, float duration)
            : base()
        {
            mStartScale = startScale;
            mEndScale = endScale;
            mDuration = duration;
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            mTicks += elapsedFrames;
            if (mTicks < mDuration)
            {
                // Fraction of the duration elapsed, e.g. 30 of 60 frames gives 0.5, which
                // SmoothStep maps to the midpoint; a duration of zero or less goes straight to the
                // end scale.
                float c = mTicks / mDuration;
                float result = MathHelper.SmoothStep(mStartScale,mEndScale,c);
                DalviLin.GetGameplay().mCamera.SetScreenScale(result);
                return true;
            }

            DalviLin.GetGameplay().mCamera.SetScreenScale(mEndScale);

            return false;
        }

    }
}
