/*
 * Tiles one looping, beat-locked sprite over the screen on a staggered grid that scrolls with
 * parallax. Each cell is drawn only when its entry in the repeating 8x8 mPattern equals the
 * current pattern index. That index advances every 2 × mBeatsPerPulse beats and cycles through
 * NUM_PATTERNS values. The tint is scaled by the audio pulse, and the single mSprite is
 * repositioned and drawn once per visible matching cell.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THSpriteParallaxLayer : THParallaxLayer
    {
        private THSprite mSprite;

        private const int NUM_PATTERNS = 3;
        private const int PATTERN_WIDTH = 8;
        private const int PATTERN_HEIGHT = 8;

        private int[,] mPattern = new int[PATTERN_HEIGHT, PATTERN_WIDTH] {
			{1, 2, 0, 9, 1, 2, 0, 9},
			{2, 0, 1, 2, 2, 0, 1, 2},
			{1, 1, 2, 0, 1, 1, 2, 0},
			{0, 0, 1, 2, 0, 0, 1, 2},
			{1, 2, 0, 9, 1, 2, 0, 9},
			{2, 0, 1, 2, 2, 0, 1, 2},
			{1, 1, 2, 0, 1, 1, 2, 0},
			{0, 0, 1, 2, 0, 0, 1, 2},
		};

        public THSpriteParallaxLayer(ContentManager content, THParallaxData parallaxData)
            : base(parallaxData)
        {
            // The sprite sheet named in the data is loaded from the packed sprite folder; its
            // animation loops and is locked to the beat.
            mSprite = new THSprite(content, "Content/Art/Sprites/Packed/" + parallaxData.mSpriteData.mSpriteSheet);
            mSprite.PlayAnimation(parallaxData.mSpriteData.mAnimationName, true);
            mSprite.SetPosition(parallaxData.mOffset);
            mSprite.SetLockToBeat(true);
        }

        public override void Update(float elapsedFrames, THCamera camera, RectangleF parallaxBounds)
        {
            base.Update(elapsedFrames, camera, parallaxBounds);

            mSprite.Update(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds, float brightness)
        {
            Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();

            // Compute view port for parallax
            Vector2 viewportPos = camera.GetTopLeft() - parallaxBounds.Location;
            viewportPos *= mParallaxData.mParallax;
            viewportPos.X = (int)viewportPos.X;
            viewportPos.Y = (int)viewportPos.Y;

            // Set technique parameters
            Vector4 ColorMultiply = mParallaxData.mColorMultiply.ToVector4() * brightness;
            ColorMultiply.W *= mAlpha;

            THGraphics.SetEffectParameter(spriteEffect, "RenderTargetSize", DalviLin.mGraphics.GetDrawDimensions());
            THGraphics.SetEffectParameter(spriteEffect, "ViewportSize", camera.GetSize());
            THGraphics.SetEffectParameter(spriteEffect, "ViewportPos", viewportPos);

            float pulseValue = DalviLin.mGame.mAudio.GetPulseValue(mParallaxData.mBeatsPerPulse, 1.0f, -0.5f);
            // The pulse scales the colour channels; alpha is then taken from the colour multiply's
            // A byte alone.
            Vector4 DrawColor = ColorMultiply * pulseValue;
            DrawColor.W = (float)mParallaxData.mColorMultiply.A / 255.0f;   // Restore alpha pre-multiply

            // Example: mBeatsPerPulse 2 and a beat count of 13 give 13 / 4 = 3, and 3 % 3 = 0.
            int patternY = (int)DalviLin.mGame.mAudio.GetBeatCount() / ((int)mParallaxData.mBeatsPerPulse * 2);
            patternY = patternY % NUM_PATTERNS;

            // Covers the viewport by starting at the floored start cell and adding one extra cell
            // per axis for partial cells. Example: spacing 32, viewport X 70 and camera width 480
            // give xBegin 2 and xCount 15 + 1 = 16, so columns 2 to 17.
            int xBegin = (int)Math.Floor(viewportPos.X / mParallaxData.mSpriteData.mSpacing.X);
            int yBegin = (int)Math.Floor(viewportPos.Y / mParallaxData.mSpriteData.mSpacing.Y);
            int xCount = (int)Math.Ceiling(camera.GetSize().X / mParallaxData.mSpriteData.mSpacing.X) + 1;
            int yCount = (int)Math.Ceiling(camera.GetSize().Y / mParallaxData.mSpriteData.mSpacing.Y) + 1;

            int xEnd = xBegin + xCount;
            int yEnd = yBegin + yCount;

            // Keep track of draw position
            Vector2 drawPos = Vector2.Zero;

            spriteBatch.Begin(SpriteSortMode.Deferred,
                                mBlendState,
                                SamplerState.PointClamp,
                                DepthStencilState.None,
                                RasterizerState.CullNone,
                                spriteEffect);
            foreach (EffectPass pass in spriteEffect.CurrentTechnique.Passes)
            {

                for (int y = yBegin; y < yEnd; y++)
                {
                    for (int x = xBegin; x < xEnd; x++)
                    {
                        // Skipping negative cells also keeps the % lookups into mPattern
                        // non-negative.
                        if (x >= 0 && y >= 0)
                        {
                            // Draw star flower
                            drawPos.X = x * mParallaxData.mSpriteData.mSpacing.X;
                            drawPos.Y = y * mParallaxData.mSpriteData.mSpacing.Y;

                            // Odd columns move up half a row, which staggers the grid.
                            if ((x & 1) != 0)
                            {
                                drawPos.Y -= mParallaxData.mSpriteData.mSpacing.Y / 2.0f;
                            }

                            // The pattern repeats every 8 cells in each direction.
                            int patternVal = mPattern[y % PATTERN_HEIGHT, x % PATTERN_WIDTH];

                            if (patternVal == patternY)
                            {
                                mSprite.SetTint(DrawColor);
                                mSprite.SetPosition(drawPos);
                                mSprite.Draw(spriteBatch);
                            }
                        }
                    }
                }

                pass.Apply();
            }

            spriteBatch.End();
        }
    }
}
