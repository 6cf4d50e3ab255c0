/*
 * Draws a full-screen textured quad through a background-effect technique named by the layer data,
 * with the texture repeated by a wrapping sampler. Draw derives a parallax viewport position from
 * the camera and a fixed parallax rectangle, and computes a pulsed, alpha-adjusted tint. It then
 * sets the effect's parameters, adding gradient fog parameters when gradient data is present and
 * one-hot colour-cycle weights when cycling is enabled. The quad is drawn only when the camera
 * size is positive in both axes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THTubeParallaxLayer : THParallaxLayer
    {
        public Texture2D mTexture;

        public THTubeParallaxLayer(ContentManager content, THParallaxData parallaxData) : base(parallaxData)
        {
            THDebug.Print(THLogPriority.DEBUG, "Loading BG texture: " + parallaxData.mTextureName);
            // Loads the texture named by the layer data through the content manager, once, at
            // construction.
            mTexture = content.Load<Texture2D>(parallaxData.mTextureName);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds, float brightness)
        {
            Effect backgroundEffect = DalviLin.mGame.GetBackgroundEffect();

            // The technique is only switched when its name differs from the current one.
            if (backgroundEffect.CurrentTechnique.Name != mParallaxData.mTechnique)
            {
                backgroundEffect.CurrentTechnique = backgroundEffect.Techniques[mParallaxData.mTechnique];
            }

            SamplerState samplerState = SamplerState.PointWrap;

            RectangleF drawBounds = new RectangleF(0, 0, camera.GetSize().X, camera.GetSize().Y);

            // X comes from the camera's float bounds and Y from GetTopLeft.
            Vector2 cameraTopLeft = camera.GetFloatBounds().GetTopLeft();

            Vector2 cameraPos = camera.GetTopLeft();

            cameraTopLeft.Y = cameraPos.Y;

            // The incoming parallax bounds are replaced with these fixed values, so the viewport
            // maths below does not depend on what the caller passed.
            parallaxBounds.X = 432;
            parallaxBounds.Y = 240;
            parallaxBounds.Width = 2048;
            parallaxBounds.Height = 6400;

            Vector2 viewportPos = cameraTopLeft - parallaxBounds.Location;

            Vector2 fogBoundsViewportPos = viewportPos;

            Vector2 differenceBetweenScreenSizes = (parallaxBounds.GetSize() - camera.GetSize());
            Vector2 screenCompensationSize = camera.GetSize() + differenceBetweenScreenSizes * mParallaxData.mParallax;

            Vector2 used_mPosition = mPosition;

            // Example: camera top-left (500,1000) minus (432,240) is (68,760); with mPosition at
            // zero and parallax (0.5,0.5) this becomes (34,380). Only Y is then rounded by the
            // camera's pixel clamp, and X keeps its fraction.
            viewportPos -= used_mPosition;
            viewportPos *= mParallaxData.mParallax;

            viewportPos.Y = THUtil.Round(viewportPos.Y, camera.GetPixelClamp());

            if (drawBounds.Width > 0 && drawBounds.Height > 0)
            {
                // Brightness and the optional pulse affect the colour channels; alpha is then
                // reset to the colour multiply's A byte times mAlpha.
                Vector4 DrawColor = mParallaxData.mColorMultiply.ToVector4() * brightness;

                if (mParallaxData.mBeatsPerPulse > 0)
                {
                    float pulseValue = DalviLin.mGame.mAudio.GetPulseValue(mParallaxData.mBeatsPerPulse, 1.0f, -0.5f);
                    DrawColor *= pulseValue;
                }

                DrawColor.W = (float)mParallaxData.mColorMultiply.A / 255.0f;   // Restore alpha pre-multiply
                DrawColor.W *= mAlpha;

                THGraphics.SetEffectParameter(backgroundEffect, "RenderTargetSize", DalviLin.mGraphics.GetDrawDimensions());
                THGraphics.SetEffectParameter(backgroundEffect, "ViewportSize", camera.GetSize());
                THGraphics.SetEffectParameter(backgroundEffect, "ViewportPos", viewportPos);
                THGraphics.SetEffectParameter(backgroundEffect, "TextureSize", new Vector2(mTexture.Width, mTexture.Height));
                THGraphics.SetEffectParameter(backgroundEffect, "ColorMultiply", DrawColor);
                THGraphics.SetEffectParameter(backgroundEffect, "ColorOffset", mParallaxData.mColorOffset.ToVector4() * brightness);
                THGraphics.SetEffectParameter(backgroundEffect, "FogColor", mParallaxData.mFogColor.ToVector4());
                THGraphics.SetEffectParameter(backgroundEffect, "TubeStretchAmount", mParallaxData.mTubeStretchAmount);

                if (mParallaxData.mGradientData != null)
                {
                    // Fog position starts from the camera offset taken before mPosition was
                    // removed, then follows the same steps as the gradient layer: subtract the
                    // position and gradient offset, then multiply by the gradient parallax.
                    fogBoundsViewportPos -= used_mPosition + mParallaxData.mGradientData.mOffset;
                    fogBoundsViewportPos *= mParallaxData.mGradientData.mParallax;

                    THGraphics.SetEffectParameter(backgroundEffect, "StartColor", mParallaxData.mGradientData.mStartColor.ToVector4());
                    THGraphics.SetEffectParameter(backgroundEffect, "EndColor", mParallaxData.mGradientData.mEndColor.ToVector4());
                    THGraphics.SetEffectParameter(backgroundEffect, "StartY", mParallaxData.mGradientData.mStartY);
                    THGraphics.SetEffectParameter(backgroundEffect, "EndY", mParallaxData.mGradientData.mEndY);

                    if (mParallaxData.mGradientData.mReflected)
                    {
                        THGraphics.SetEffectParameter(backgroundEffect, "GradientReflection", 1.0f);
                    }
                    else
                    {
                        THGraphics.SetEffectParameter(backgroundEffect, "GradientReflection", 0.0f);
                    }

                    THGraphics.SetEffectParameter(backgroundEffect, "GradientViewportPos", fogBoundsViewportPos);
                }

                if (mParallaxData.mColorCycle)
                {
                    // Beat count times rate, taken mod 3 with its fraction removed, picks which of
                    // the three weights is 1. Example: beat 7.4 and rate 0.5 give 3.7, mod 3 is
                    // 0.7, with fraction removed 0, so Beat0Amount is 1. A negative product gives
                    // a negative index, and all three weights then stay 0.
                    float beatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount() * mParallaxData.mCycleRate;
                    float cycleCount = beatCount % 3;
                    cycleCount = cycleCount - (cycleCount % 1);
                    float color0 = 0;
                    float color1 = 0;
                    float color2 = 0;

                    if (cycleCount == 0)
                    {
                        color0 = 1;
                    }
                    else if (cycleCount == 1)
                    {
                        color1 = 1;
                    }
                    else if (cycleCount == 2)
                    {
                        color2 = 1;
                    }

                    THGraphics.SetEffectParameter(backgroundEffect, "Beat0Amount", color0);
                    THGraphics.SetEffectParameter(backgroundEffect, "Beat1Amount", color1);
                    THGraphics.SetEffectParameter(backgroundEffect, "Beat2Amount", color2);
                    THGraphics.SetEffectParameter(backgroundEffect, "CycleColor0", mParallaxData.mCycleColor0.ToVector4());
                    THGraphics.SetEffectParameter(backgroundEffect, "CycleColor1", mParallaxData.mCycleColor1.ToVector4());
                    THGraphics.SetEffectParameter(backgroundEffect, "CycleColor2", mParallaxData.mCycleColor2.ToVector4());
                }

                spriteBatch.Begin(SpriteSortMode.Immediate,
                                    mBlendState,
                                    samplerState,
                                    DepthStencilState.None,
                                    RasterizerState.CullNone,
                                    backgroundEffect);
                foreach (EffectPass pass in backgroundEffect.CurrentTechnique.Passes)
                {
                    // The camera-sized drawBounds is the source rectangle, so with the wrapping
                    // sampler any area beyond the texture repeats it.
                    spriteBatch.Draw(mTexture, Vector2.Zero, (Rectangle)drawBounds, Color.White);

                    pass.Apply();
                }
                spriteBatch.End();
            }
        }
    }
}
