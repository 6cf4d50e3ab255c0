/*
 * Text block that keeps all wrapped lines on one page and scrolls them inside a clipped window at
 * most mMaxHeight pixels tall. SetText records the full text height, SetScrollOffset clamps the
 * offset against it, and CustomDraw draws the base text inside a scissor rectangle.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    class THScrollingTextBlock : THTextBlock
    {
        protected float mTotalTextHeight;

        public THScrollingTextBlock(THFont destFont, string text, Vector2 position, int wrapWidth, bool teletype, float spacing = 1f)
            : base(destFont, text, position, wrapWidth, teletype, spacing)
        {
        }

        /// <summary>
        /// Clamps to the range from minus the total text height up to 0, using the height from the
        /// last SetText: with a total of 120, -150 becomes -120 and 5 becomes 0.
        /// </summary>
        internal void SetScrollOffset(float offset)
        {
            if (offset < -mTotalTextHeight)
            {
                offset = -mTotalTextHeight;
            }
            else if (offset > 0)
            {
                offset = 0;
            }

            mScrollOffset = offset;
        }

        internal float GetScrollOffset()
        {
            return mScrollOffset;
        }

        internal override void SetText(string text, bool force)
        {
            if (!force &&
                (mText != null && mText.CompareTo(text) == 0))
            {
                return;
            }

            mText = text;

            int width = 0;
            int height = 0;
            mTotalCharsInPage = 0;

            mLines = mFont.WrapText(text, mWrapWidth);

            // Every line goes on a single page, so overflow is revealed by scrolling rather than
            // by paging.
            mLinesPerPage = mLines.Count;
            mNumPages = 1;
            height = mLines.Count * mFont.GetLineHeight();

            SetPage(mCurrentPage);

            foreach (string line in mLines)
            {
                width = Math.Max(width, (int)mFont.MeasureWidth(line));
            }

            height = (int)(height * mSpacing);

            // Stored before the cap below so scrolling can reach lines beyond the visible height.
            mTotalTextHeight = height;

            height = Math.Min(height, mMaxHeight);

            mBounds.Width = width;
            mBounds.Height = height;
        }

        public override bool UsesCustomDraw()
        {
            return true;
        }

        public override void CustomDraw(SpriteBatch spriteBatch, RasterizerState rasterizerState)
        {
            GraphicsDevice graphics = DalviLin.mGame.GraphicsDevice;
            Rectangle oldScissorSpace = graphics.ScissorRectangle;

            RectangleF newScissorSpace = mBounds;
            if (mParent != null)
            {
                newScissorSpace.Location += mParent.GetBounds().Location;
            }
            newScissorSpace.Location += mFont.GetOffset();

            // Height is forced to mMaxHeight, and intersecting with the current scissor keeps the
            // clip inside any clip a parent has already set.
            Rectangle rectNewScissorSpace = newScissorSpace;
            rectNewScissorSpace.Height = mMaxHeight;

            rectNewScissorSpace = Rectangle.Intersect(oldScissorSpace, rectNewScissorSpace);

            // Clipping applies only if the passed rasterizer state enables scissor testing; the
            // old rectangle is restored after End.
            graphics.ScissorRectangle = rectNewScissorSpace;

            Effect uieffect = DalviLin.mGame.GetUIEffect();

            spriteBatch.Begin(SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointWrap, DepthStencilState.None, rasterizerState, uieffect);

            base.Draw(spriteBatch);

            spriteBatch.End();

            graphics.ScissorRectangle = oldScissorSpace;
        }
    }
}
