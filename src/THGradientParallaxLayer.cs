/*
 * Draws a screen-sized quad through the background effect's GradientTechnique. The gradient's
 * colours, vertical range, reflection flag and a parallax-scaled viewport position are passed to
 * it as effect parameters. The effect's previous technique is saved before drawing and restored
 * afterwards, so other users of the shared background effect keep their technique.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Full-screen layer whose colours come from the background effect's gradient technique,
    /// tinted by the layer's colour multiply, brightness and alpha.
    /// </summary>
    class THGradientParallaxLayer : THParallaxLayer
    {
        public THGradientParallaxLayer(ContentManager content, THParallaxData parallaxData)
            : base(parallaxData)
        {
        }

        public override void Update(float elapsedFrames, THCamera camera, RectangleF parallaxBounds)
        {
            base.Update(elapsedFrames, camera, parallaxBounds);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds, float brightness)
        {
            Effect backgroundEffect = DalviLin.mGame.GetBackgroundEffect();
            EffectTechnique oldTechnique = backgroundEffect.CurrentTechnique;
            backgroundEffect.CurrentTechnique = backgroundEffect.Techniques["GradientTechnique"];

            Rectangle drawBounds = new Rectangle(0, 0, (int)camera.GetSize().X, (int)camera.GetSize().Y);

            // Camera position relative to the parallax area, minus the layer position and gradient
            // offset, scaled by the gradient's parallax and truncated to whole pixels. Example:
            // camera (500,300), parallax bounds at (100,100), position (0,0), offset (0,50) and
            // parallax (0.5,0.5) give (400,150)*0.5 = (200,75).
            Vector2 viewportPos = camera.GetTopLeft() - parallaxBounds.Location;
            viewportPos -= (mPosition + mParallaxData.mGradientData.mOffset);
            viewportPos *= mParallaxData.mGradientData.mParallax;
            viewportPos.X = (int)viewportPos.X;
            viewportPos.Y = (int)viewportPos.Y;

            // Brightness scales all four channels, alpha included, and the layer's mAlpha then
            // scales alpha again.
            Vector4 DrawColor = mParallaxData.mColorMultiply.ToVector4() * brightness;
            DrawColor.W *= mAlpha;

            THGraphics.SetEffectParameter(backgroundEffect, "RenderTargetSize", DalviLin.mGraphics.GetDrawDimensions());
            THGraphics.SetEffectParameter(backgroundEffect, "ViewportSize", camera.GetSize());
            THGraphics.SetEffectParameter(backgroundEffect, "GradientViewportPos", viewportPos);

            THGraphics.SetEffectParameter(backgroundEffect, "StartColor", mParallaxData.mGradientData.mStartColor.ToVector4());
            THGraphics.SetEffectParameter(backgroundEffect, "EndColor", mParallaxData.mGradientData.mEndColor.ToVector4());
            THGraphics.SetEffectParameter(backgroundEffect, "StartY", mParallaxData.mGradientData.mStartY);
            THGraphics.SetEffectParameter(backgroundEffect, "EndY", mParallaxData.mGradientData.mEndY);

            // The effect takes the reflection flag as a float: 1 when reflected, 0 otherwise.
            if (mParallaxData.mGradientData.mReflected)
            {
                THGraphics.SetEffectParameter(backgroundEffect, "GradientReflection", 1.0f);
            }
            else
            {
                THGraphics.SetEffectParameter(backgroundEffect, "GradientReflection", 0.0f);
            }

            spriteBatch.Begin(SpriteSortMode.Deferred,
                                mBlendState,
                                SamplerState.PointClamp,
                                DepthStencilState.None,
                                RasterizerState.CullNone,
                                backgroundEffect);
            // One full-screen blank quad, tinted by DrawColor, is queued per pass of the
            // technique.
            foreach (EffectPass pass in backgroundEffect.CurrentTechnique.Passes)
            {
                spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), drawBounds, null, new Color(DrawColor), 0, Vector2.Zero, SpriteEffects.None, 0);

                pass.Apply();
            }
            spriteBatch.End();

            backgroundEffect.CurrentTechnique = oldTechnique;
        }
    }
}
