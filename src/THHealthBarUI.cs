/*
 * Draws a health bar sized in segments, where one segment is one background-texture width worth
 * mPointsPerSegment hit points. The constructor and SetHP keep mBounds.Width in step with the
 * maximum HP. CustomDraw uses two sprite batches. The first draws the drop shadow, the background
 * cropped to the maximum width, and the end caps. The second draws the foreground cropped to the
 * current HP width, with pulse parameters taken from the audio beat when graphics detail allows,
 * then restores the default technique.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THHealthBarUI : THUIComponent
    {
        private ContentManager mContent;
        private Texture2D mHealthBGTexture;
        private Texture2D mHealthFGTexture;
        private float mSegmentWidth;
        private int mSegmentHeight;
        /// <summary>
        /// These defaults set the constructor's bounds, so the bar starts two segments wide (200 /
        /// 100) until SetHP is called.
        /// </summary>
        private float mCurrentHP = 200;
        private float mMaxHP = 200;
        private float mPointsPerSegment = 100;
        private bool mDropShadow = true;
        private bool mEndCaps = true;

        //-------------------------------------------------------------------
        //-------------------------------------------------------------------
        public THHealthBarUI(ContentManager content, string fgTexture, string bgTexture, float pointsPerSegment, Vector2 position) :
            base(position)
        {
            mContent = content;

            mHealthBGTexture = content.Load<Texture2D>("Art/Textures/UI/HUD/" + bgTexture);
            mHealthFGTexture = content.Load<Texture2D>("Art/Textures/UI/HUD/" + fgTexture);

            // The segment size comes from the background texture only; the foreground is cropped
            // with the same rectangle.
            mSegmentWidth = mHealthBGTexture.Width;
            mSegmentHeight = mHealthBGTexture.Height;

            mPointsPerSegment = pointsPerSegment;

            mBounds = new RectangleF(position.X, position.Y,
                ((mMaxHP / pointsPerSegment) * mSegmentWidth), mSegmentHeight);
        }

        //-------------------------------------------------------------------
        // Sets the hit points to show on the bar
        //-------------------------------------------------------------------
        internal void SetHP(int current, int max)
        {
            mCurrentHP = current;
            mMaxHP = max;
            // For example, max 300, 100 points per segment and a 16 px texture give a 48 px wide
            // bar.
            mBounds.Width = (mMaxHP / mPointsPerSegment) * mSegmentWidth;
        }

        //-------------------------------------------------------------------
        internal void SetTexture(Texture2D fgTexture, Texture2D bgTexture)
        {
            mHealthBGTexture = bgTexture;
            mHealthFGTexture = fgTexture;
        }

        //-------------------------------------------------------------------
        internal void GetTexture(out Texture2D fgTexture, out Texture2D bgTexture)
        {
            fgTexture = mHealthFGTexture;
            bgTexture = mHealthBGTexture;
        }

        //-------------------------------------------------------------------
        public override bool UsesCustomDraw()
        {
            return true;
        }

        //-------------------------------------------------------------------
        internal void EnableDropShadow(bool onoff)
        {
            mDropShadow = onoff;
        }

        //-------------------------------------------------------------------
        internal void EnableEndCaps(bool onoff)
        {
            mEndCaps = onoff;
        }

        //-------------------------------------------------------------------
        // Renders the UI component to the framebuffer
        //-------------------------------------------------------------------
        public override void CustomDraw(SpriteBatch spriteBatch, RasterizerState rasterizerState)
        {
            Vector2 pos = mBounds.Location;
            if (mParent != null)
            {
                // mBounds is relative to the parent, so the parent's location is added to get the
                // screen position.
                pos += mParent.GetBounds().Location;
            }

            Effect uiEffect = DalviLin.mGame.GetUIEffect();
            uiEffect.CurrentTechnique = uiEffect.Techniques["DefaultTechnique"];
            DalviLin.mGraphics.SetUIViewport(uiEffect);

            // For example, a 16 px segment at 100 points per segment gives 0.16 px per HP, so a
            // max of 200 gives 32 px and a current HP of 150 gives 24 px.
            float pixelPerHP = mSegmentWidth / mPointsPerSegment;
            float maxWidth = pixelPerHP * mMaxHP;
            float draw_width = pixelPerHP * mCurrentHP;
            if (draw_width > 0)
            {
                // Any positive HP shows at least one pixel, so a nearly empty bar never looks
                // empty.
                if (draw_width < 1)
                {
                    draw_width = 1;
                }
                else if (draw_width < maxWidth && draw_width > maxWidth - 1)
                {
                    // A bar that is nearly full but not full is held one pixel short, so 31.6 of
                    // 32 becomes 31 and the rounding below cannot make it look full.
                    draw_width = maxWidth - 1;
                }
            }
            
            // draw bg
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, rasterizerState, uiEffect);

            // draw drop shadow
            Rectangle rect = new Rectangle((int)pos.X, (int)pos.Y + 1, (int)maxWidth + 2, mSegmentHeight);
            // The shadow sits one pixel lower and is two pixels wider than the bar, so it also
            // shows under the right end cap.
            if (mDropShadow)
            {
                spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), rect, Color.Black);
            }

            // draw bg
            RectangleF texture_rect = new Rectangle(0, 0, (int)maxWidth, mSegmentHeight);
            // The source rectangle can be wider than the texture, and the PointWrap sampler
            // repeats the texture once per segment.
            spriteBatch.Draw(mHealthBGTexture, pos, texture_rect, Color.White);

            if (mEndCaps)
            {
                // draw left pixel
                rect = new Rectangle((int)pos.X - 1, (int)pos.Y, 1, mSegmentHeight);
                // Each cap is a one-pixel white column just outside the bar, at pos.X - 1 on the
                // left and pos.X + maxWidth on the right.
                spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), rect, Color.White);

                // draw right pixel
                rect.X = (int)pos.X + (int)maxWidth;
                spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), rect, Color.White);
            }

            // The batch ends before the technique is switched below, so the background keeps the
            // default technique.
            spriteBatch.End();

            // draw fg
            if (DalviLin.mGame.GetSettingsData().mGraphicsDetail >= 0)
            {
                    uiEffect.CurrentTechnique = uiEffect.Techniques["HealthBarTechnique"];
            }
            else
            {
                uiEffect.CurrentTechnique = uiEffect.Techniques["DefaultTechnique"];
            }

            // The fill width is rounded to whole pixels, and the shader's PixelBounds uses this
            // rounded width.
            texture_rect.Width = (int)Math.Round(draw_width);

            if (DalviLin.mGame.GetSettingsData().mGraphicsDetail >= 0)
            {
                if (mEnabled)
                {
                    // calculate where the pulse position should be
                    float _pulsePosition = DalviLin.mGame.mAudio.GetBeatCount();

                    THTrackListing track = DalviLin.mGame.mAudio.GetCurrentTrack();
                    if (track != null)
                    {
                        _pulsePosition *= track.mHealthBarMultiplier;
                    }

                    // Only the fractional part of the scaled beat is kept. A beat count of 3.25
                    // with a multiplier of 2 gives 6.5, then 0.5, so the pulse sits at the middle
                    // of the filled width.
                    _pulsePosition %= 1.0f;
                    _pulsePosition = texture_rect.Width * _pulsePosition;

                    float percentageFull = 1;
                    if (draw_width != maxWidth)
                    {
                        // The fill fraction goes to the shader as PulseVal; a full bar keeps
                        // exactly 1.
                        percentageFull = (float)draw_width / maxWidth;
                    }
                    THGraphics.SetEffectParameter(uiEffect, "PulseVal", percentageFull);
                    THGraphics.SetEffectParameter(uiEffect, "PulsePos", _pulsePosition);
                }
                else
                {
                    // A disabled bar sends zero pulse values, which overwrites values left from
                    // any earlier draw on the shared effect.
                    THGraphics.SetEffectParameter(uiEffect, "PulseVal", 0.0f);
                    THGraphics.SetEffectParameter(uiEffect, "PulsePos", 0.0f);
                }

                THGraphics.SetEffectParameter(uiEffect, "PixelBounds", new Vector4(pos.X, pos.Y, texture_rect.Width, texture_rect.Height));
            }

            // Immediate mode makes the effect parameters set above apply to this single draw.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, rasterizerState, uiEffect);
            spriteBatch.Draw(mHealthFGTexture, pos, texture_rect, mColor);
            spriteBatch.End();

            // reset the effect back to normal
            uiEffect.CurrentTechnique = uiEffect.Techniques["DefaultTechnique"];
        }
    }
}
