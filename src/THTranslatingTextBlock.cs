/*
 * Draws a teletype text block and, where the reveal has reached, overlays the rest of the current
 * line in a second font. CustomDraw first draws the base class's text, clipped to the block's
 * area. It then finds the page line holding the next unrevealed character and draws that whole
 * line in gray in the source font, right-aligned to the end of the destination line. That line is
 * clipped to the span from the reveal point to the line's end, so the clip narrows as the reveal
 * advances until the line shows only in the destination font.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Linq;

namespace WelveRex
{
    class THTranslatingTextBlock : THScrollingTextBlock
    {
        private const int NUM_UNTRANSLATED_CHARS = 16;
        private THFont mSourceFont;
        public THTranslatingTextBlock(THFont destFont, THFont sourceFont, string text, Vector2 position, int wrapWidth, bool teletype, float spacing = 1f)
            : base(destFont, text, position, wrapWidth, teletype, spacing)
        {
            mSourceFont = sourceFont;
            // Reveals one character per frame by default.
            SetFramesPerCharacter(1);
        }

        /// <summary>
        /// Returns true so this block draws through CustomDraw, which sets up its own batches and
        /// scissor rectangles.
        /// </summary>
        public override bool UsesCustomDraw()
        {
            return true;
        }

        public override void CustomDraw(SpriteBatch spriteBatch, RasterizerState rasterIzerState)
        {
            Vector2 pos = mBounds.Location;
            pos.Y += (int)mScrollOffset;
            if (mParent != null)
            {
                pos += mParent.GetBounds().Location;
            }

            if (mVisible)
            {
                Color color = mColor;
                if (!mEnabled)
                {
                    color.R >>= 1;
                    color.G >>= 1;
                    color.B >>= 1;
                }
                color.A = (byte)(255.0f * mAlpha);

                GraphicsDevice gd = DalviLin.mGame.GraphicsDevice;
                Rectangle oldScissorRect = gd.ScissorRectangle;
                RectangleF b = mBounds;
                if (mParent != null)
                {
                    b.Location += mParent.GetBounds().Location;
                }
                // The clip area is the block's bounds offset by the parent, with the height
                // replaced by mMaxHeight. It is intersected with the scissor rectangle already
                // set, so nesting never widens it. The scroll offset is not applied, so scrolled
                // text is cut to a fixed box. Scissor clipping only takes effect when the passed
                // rasterizer state enables it.
                Rectangle transB = (Rectangle)b;
                transB.Height = mMaxHeight;
                transB = Rectangle.Intersect(oldScissorRect, transB);
                gd.ScissorRectangle = transB;
                Effect e = DalviLin.mGame.GetUIEffect();

                // first draw the text
                spriteBatch.Begin(SpriteSortMode.Deferred,
                    DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointWrap, DepthStencilState.None, rasterIzerState,
                    e, null);
                base.Draw(spriteBatch);
                spriteBatch.End();
                gd.ScissorRectangle = oldScissorRect;

                // Before the reveal starts, only the normal text is drawn.
                if (!mTeletypeStarted) return;

                Vector2 startPos = pos;
                int currentChars = 0;
                int targetLine = -1;
                int charsIntoLine = 0;
                int lineOffset = 0;
                // Walks the page's lines, adding up their lengths, to find the first line that
                // reaches mCharsToDisplay. Example: lines of 10 and 8 characters with 13 shown
                // stop at the second line, 3 characters in, with lineOffset 1.
                for (int i = mStartingLine; i < mEndingLine; i++)
                {
                    int lineChars = mLines[i].Length;
                    if (currentChars + lineChars >= mCharsToDisplay)
                    {
                        targetLine = i;
                        charsIntoLine = mCharsToDisplay - currentChars;
                        break;
                    }
                    else
                    {
                        currentChars += lineChars;
                    }
                    lineOffset++;
                }

                if (targetLine != -1)
                {
                    int charsIntoLineDCTO = charsIntoLine;
                    // A reveal point exactly at a line's end moves to the start of the next line;
                    // if that line is past the page, nothing remains to overlay.
                    if (charsIntoLine >= mLines[targetLine].Length)
                    {
                        charsIntoLine = 0;
                        charsIntoLineDCTO = 0;
                        targetLine++;
                        lineOffset++;
                        if (targetLine >= mEndingLine)
                        {
                            return;
                        }
                    }
                    string lineToTarget = mLines[targetLine];
                    if (charsIntoLineDCTO >= lineToTarget.Length)
                    {
                        return;
                    }
                    string lineBeforeDCTO = lineToTarget.Substring(0, charsIntoLine);
                    int desiredWidth = (int)mFont.MeasureWidth(lineBeforeDCTO);
                    int totalWidth = (int)mFont.MeasureWidth(lineToTarget);
                    int sourceWidth = (int)mSourceFont.MeasureWidth(lineToTarget);

                    // The source line is placed so its right edge meets the destination line's
                    // right edge, and the scissor spans from the reveal point to that edge.
                    // Example: destination width 120, revealed prefix 40 and source width 150 put
                    // the source text 30 pixels left of the block's start and clip it to x from 40
                    // to 120.
                    int targetWidth = (totalWidth - desiredWidth);
                    Vector2 cursorPosition = startPos;
                    cursorPosition.X = startPos.X + desiredWidth;
                    cursorPosition.Y = startPos.Y + lineOffset * (int)(mSpacing * mFont.GetLineHeight());

                    Vector2 endPos = cursorPosition;
                    endPos.X = startPos.X + totalWidth;
                    Vector2 sourceLinePos = endPos;
                    sourceLinePos.X = endPos.X - sourceWidth;

                    Rectangle cutoffRect = (Rectangle)(new RectangleF(cursorPosition.X, sourceLinePos.Y, targetWidth, mSourceFont.GetLineHeight()));
                    cutoffRect = Rectangle.Intersect(transB, cutoffRect);
                    gd.ScissorRectangle = cutoffRect;

                    // now draw text connected to the source letters
                    spriteBatch.Begin(SpriteSortMode.Deferred,
                        DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointWrap, DepthStencilState.None, rasterIzerState,
                        e, null);
                    // Draws the whole source line; the scissor rectangle set above limits what
                    // appears to the unrevealed part.
                    mSourceFont.DrawLine(spriteBatch, lineToTarget, sourceLinePos, lineToTarget.Length, Color.Gray);
                    spriteBatch.End();

                    // Restores the caller's scissor rectangle so later drawing is not clipped.
                    gd.ScissorRectangle = oldScissorRect;
                }
            }
        }
    }
}
