/*
 * Lays out a string as wrapped, paged lines in a given font and draws the current page, optionally
 * revealing it one character at a time with a periodic sound blip. SetText wraps the text through
 * the font, derives lines per page from mMaxHeight and the spaced line height, sizes mBounds, and
 * calls SetPage to fix the visible line range and its character total. Once StartTeletype or
 * SkipTeletype has run, Update advances mCharsToDisplay from accumulated frames. Draw passes that
 * count to the font so only the revealed prefix of the page appears, with black effect passes
 * underneath and an optional blinking cursor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveRex
{
    class THTextBlock : THUIComponent
    {
        protected string mText;
        /// <summary>
        /// Wrapped lines of mText produced by the font; pages are consecutive runs of mLinesPerPage
        /// entries, and every line index below refers into this list.
        /// </summary>
        protected List<string> mLines;
        protected THFont mFont;
        /// <summary>
        /// Multiplier on the font's line height used for paging, bounds and drawing; 1 places lines
        /// exactly one line height apart.
        /// </summary>
        protected float mSpacing = 1.0f;
        protected bool mTeletype;
        protected bool mTeletypeStarted = false;
        /// <summary>
        /// Frames per revealed character; Update divides the accumulated frame count by it, so a
        /// value of 2 after 9 frames shows 4 characters.
        /// </summary>
        protected float mFramesPerCharacter = 1f;
        protected float mFrameCount;
        /// <summary>
        /// Characters of the current page that Draw shows, counted across the page's lines in
        /// order; it equals mTotalCharsInPage when the page is fully shown.
        /// </summary>
        protected int mCharsToDisplay;
        protected int mTotalCharsInPage;
        /// <summary>
        /// A sound plays each time the revealed count crosses a multiple of this value.
        /// </summary>
        protected int mCharsPerSoundBlip = 4;
        protected bool mPlayTeletypeSound = true;
        protected THSoundEffect mTeletypeSound;
        protected bool mUsePromptCursor;
        protected THTextAlignment mAlignment;
        protected float mEffectOffset = 1f;
        protected int mWrapWidth;
        protected int mLinesPerPage;
        /// <summary>
        /// Pixel cap on the laid-out height; the default of int.MaxValue lets a single page hold
        /// every line.
        /// </summary>
        protected int mMaxHeight = int.MaxValue;
        protected int mCurrentPage;
        /// <summary>
        /// First line of the current page (inclusive); mEndingLine is the exclusive end, clamped to
        /// the line count.
        /// </summary>
        protected int mStartingLine;
        protected int mEndingLine;
        protected int mNumPages;
        protected THTextEffectsEnum mTextEffects;
        /// <summary>
        /// Vertical draw offset in pixels, truncated to an int before it is added to Y; nothing in
        /// this class changes it.
        /// </summary>
        protected float mScrollOffset;

        /// <summary>
        /// SetText runs last because wrapping and paging read the font, wrap width, spacing and
        /// teletype flag assigned above; with teletype on, the text starts hidden until
        /// StartTeletype.
        /// </summary>
        public THTextBlock(THFont font, string text, Vector2 position, int wrapWidth, bool teletype = false, float spacing = 1f)
            : base(position)
        {
            SetFont(font);
            mFont = font;
            mSpacing = spacing;
            mWrapWidth = wrapWidth;
            mTeletype = teletype;
            SetText(text);
        }

        internal void SetFont(THFont font)
        {
            mFont = font;
        }

        internal THFont GetFont()
        {
            return mFont;
        }

        public override string GetText()
        {
            return mText;
        }

        public int GetPageCount()
        {
            return mNumPages;
        }

        public int GetPage()
        {
            return mCurrentPage;
        }

        internal void SetPage(int page)
        {
            mCurrentPage = page;
            mStartingLine = page * mLinesPerPage;
            mEndingLine = mStartingLine + mLinesPerPage;
            mEndingLine = Math.Min(mEndingLine, mLines.Count);
            mTotalCharsInPage = 0;
            for (int i = mStartingLine; i < mEndingLine; i++)
            {
                mTotalCharsInPage += mLines[i].Length;
            }
            if (mTeletype && !mTeletypeStarted)
            {
                mCharsToDisplay = 0;
            }
            else
            {
                mCharsToDisplay = mTotalCharsInPage;
            }
        }

        public override void SetText(string text)
        {
            SetText(text, false);
        }

        /// <summary>
        /// Identical text is ignored unless force is set, so the layout setters pass true to rewrap
        /// the same string.
        /// </summary>
        virtual internal void SetText(string text, bool force)
        {
            if (!force && mText != null && mText.CompareTo(text) == 0)
            {
                return;
            }
            mText = text;

            // resize according to current settings
            int width = 0;
            int height = 0;
            mTotalCharsInPage = 0;
            mLines = mFont.WrapText(text, mWrapWidth);
            // Example: line height 16, spacing 1.5 and mMaxHeight 100 give 100 / 24 = 4 lines per
            // page, and 10 wrapped lines then make ceil(10 / 4) = 3 pages. With the default
            // mMaxHeight the result is clamped down to the line count, giving one page.
            mLinesPerPage = mMaxHeight / (int)(mFont.GetLineHeight() * mSpacing);
            mLinesPerPage = Math.Min(mLinesPerPage, mLines.Count);
            mNumPages = (int)Math.Ceiling((float)mLines.Count / (float)mLinesPerPage);
            // This is the unspaced page height; further down it is scaled by mSpacing and capped
            // at mMaxHeight, so the example above gives 64, then 96.
            height = mLinesPerPage * mFont.GetLineHeight();
            // Re-applies the current page index to the new lines so the visible range and
            // character total match the rewrapped text.
            SetPage(mCurrentPage);
            // The block's width is that of the widest wrapped line across all pages, not just the
            // current one.
            foreach (string line in mLines)
            {
                width = Math.Max(width, (int)mFont.MeasureWidth(line));
            }
            height = (int)(height * mSpacing);
            height = Math.Min(height, mMaxHeight);
            mBounds.Width = width;
            mBounds.Height = height;
        }

        internal int GetWrapWidth()
        {
            return mWrapWidth;
        }

        /// <summary>
        /// Rewraps only when the width changes or forceUpdate is set.
        /// </summary>
        internal void SetWrapWidth(int wrapWidth, bool forceUpdate = false)
        {
            if (mWrapWidth != wrapWidth || forceUpdate)
            {
                mWrapWidth = wrapWidth;
                SetText(mText, true);
            }
        }

        internal void SetMaxHeight(int maxHeight)
        {
            mMaxHeight = maxHeight;
            SetText(mText, true);
        }

        internal void SetTextEffects(THTextEffectsEnum newEffects)
        {
            mTextEffects = newEffects;
        }

        internal void SetEffectOffset(float offset)
        {
            mEffectOffset = offset;
        }

        internal void SetAlignment(THTextAlignment alignment)
        {
            mAlignment = alignment;
        }

        internal void SetFramesPerCharacter(float value)
        {
            mFramesPerCharacter = value;
        }

        internal void SetCharsPerSoundBlip(int value)
        {
            mCharsPerSoundBlip = value;
        }

        /// <summary>
        /// Does not reflow: bounds and paging keep the old spacing until the next forced SetText,
        /// while Draw uses the new value at once.
        /// </summary>
        internal void SetSpacing(float spacing)
        {
            mSpacing = spacing;
        }

        internal void SetTeletype(bool onoff)
        {
            mTeletype = onoff;
        }

        internal void SetPlayTeletypeSound(bool onoff)
        {
            mPlayTeletypeSound = onoff;
        }

        internal void SetTeletypeSound(THSoundEffect teletypeSound)
        {
            mTeletypeSound = teletypeSound;
        }

        internal void SetUsePromptCursor(bool onoff)
        {
            mUsePromptCursor = onoff;
        }

        /// <summary>
        /// Restarts the reveal from zero on the current page; it has no effect unless teletype mode
        /// is on.
        /// </summary>
        internal void StartTeletype()
        {
            if (mTeletype)
            {
                mFrameCount = 0;
                mCharsToDisplay = 0;
                mTeletypeStarted = true;
            }
        }

        public bool TeletypeStarted()
        {
            return mTeletypeStarted;
        }

        /// <summary>
        /// True whenever the whole page is shown, including for non-teletype blocks and for pages
        /// with no characters.
        /// </summary>
        public bool TeletypeFinished()
        {
            return mCharsToDisplay == mTotalCharsInPage;
        }

        /// <summary>
        /// Shows the whole page and marks the teletype as started, so later page changes through
        /// SetPage also show full pages.
        /// </summary>
        internal void SkipTeletype()
        {
            mCharsToDisplay = mTotalCharsInPage;
            mTeletypeStarted = true;
        }

        /// <summary>
        /// Advances the reveal while it is started and unfinished. The count is recomputed from the
        /// total accumulated frames rather than incremented, so it never goes backwards and is
        /// clamped to the page total.
        /// </summary>
        public override void Update(float elapsedFrames)
        {
            if (mTeletypeStarted && mCharsToDisplay < mTotalCharsInPage)
            { // teletype update
                mFrameCount += elapsedFrames;
                int oldCharsToDisplay = mCharsToDisplay;
                mCharsToDisplay = Math.Min(mTotalCharsInPage, (int)(mFrameCount / mFramesPerCharacter));
                if (mTeletype && mPlayTeletypeSound)
                {
                    // Integer division detects a crossed blip boundary: with 4 characters per
                    // blip, going from 3 to 5 characters gives 0 then 1, so one sound plays.
                    // Crossing several boundaries in one update still plays only once. A per-block
                    // sound overrides the shared one from DalviLin.mGame.mAudio.
                    if (mCharsToDisplay / mCharsPerSoundBlip > oldCharsToDisplay / mCharsPerSoundBlip)
                    {
                        if (mTeletypeSound != null)
                        {
                            mTeletypeSound.Play();
                        }
                        else
                        {
                            DalviLin.mGame.mAudio.mTeletypeBlipSound.Play();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws inside its own batch with alpha blending and point-clamped sampling, passing the
        /// caller's rasterizer state through.
        /// </summary>
        public override void CustomDraw(SpriteBatch spriteBatch, RasterizerState rasterizerState)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred,
                BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, rasterizerState,
                null, null);
            Draw(spriteBatch);
            spriteBatch.End();
        }

        /// <summary>
        /// Position is the block's own location plus the scroll offset plus the parent's location.
        /// Disabled text has its RGB halved, and alpha comes from mAlpha. Effects are drawn in
        /// black first so the main coloured pass below lands on top.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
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

                // SHADOWED draws one copy offset down and right; OUTLINE draws four copies offset
                // left, right, down and up; FULL_OUTLINE adds the four diagonals, for eight. Each
                // copy uses the same reveal count, so outlines grow with the teletype text. Any
                // other value draws no effect.
                switch (mTextEffects)
                {
                    case THTextEffectsEnum.SHADOWED:
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(mEffectOffset, mEffectOffset), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        break;
                    case THTextEffectsEnum.OUTLINE:
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(-mEffectOffset, 0), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(mEffectOffset, 0), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(0, mEffectOffset), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(0, -mEffectOffset), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        break;
                    case THTextEffectsEnum.FULL_OUTLINE:
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(-mEffectOffset, -mEffectOffset), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(mEffectOffset, mEffectOffset), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(-mEffectOffset, mEffectOffset), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(mEffectOffset, -mEffectOffset), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(-mEffectOffset, 0), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(mEffectOffset, 0), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(0, mEffectOffset), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                            pos + new Vector2(0, -mEffectOffset), mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, Color.Black);
                        break;
                }

                mFont.DrawLines(spriteBatch, mLines, mStartingLine, mEndingLine,
                    pos, mWrapWidth, mCharsToDisplay, mSpacing, mAlignment, color);

                // The cursor appears only when the page is fully revealed and there is at least
                // one line.
                if (mUsePromptCursor && mCharsToDisplay == mTotalCharsInPage && mLines.Count > 0)
                {
                    // Blinks on a 45-logic-frame cycle and is visible while the remainder is below
                    // 22.5, so for about half of each cycle.
                    if (DalviLin.mGame.GetTotalLogicFrames() % 45 < 22.5f)
                    {
                        Rectangle r = new Rectangle();
                        r.Width = 4;
                        r.Height = 4;
                        int spacing = (int)(mSpacing * mFont.GetLineHeight());
                        // The cursor follows the last line of the current page. Its Y is that
                        // line's top, found from the rows shown times the spaced line height, plus
                        // 3 pixels.
                        string line = mLines[mEndingLine - 1];
                        int width = (int)mFont.MeasureWidth(line);
                        int rangeLines = mEndingLine - mStartingLine;
                        r.Y = (int)pos.Y + (rangeLines - 1) * spacing;
                        // X depends on alignment. Left places the cursor right after the line.
                        // Center adds half the unused wrap width, so a wrap of 200 and a line
                        // width of 120 give 120 + 40 = 160. Right puts it at the block's left
                        // edge, and any other alignment leaves X at 0.
                        switch (mAlignment)
                        {
                            case THTextAlignment.Center:
                                r.X = (int)pos.X + (width + ((mWrapWidth - width) / 2));
                                break;
                            case THTextAlignment.Left:
                                r.X = (int)pos.X + width;
                                break;
                            case THTextAlignment.Right:
                                r.X = (int)pos.X;
                                break;
                            default:
                                break;
                        }
                        r.Y += 3;
                        spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), r, color);
                    }
                }
            }
        }
    }
}
