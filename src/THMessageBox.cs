/*
 * Builds and runs a modal text box that types out a message and, when flag bits are given, offers
 * a row of OK or YES, NO and CANCEL choices below it. A caller constructs the box, then calls
 * Initialize to measure the text, lay out and centre the options and size the window. After that
 * the caller calls UpdateLoop each frame until it returns something other than CONTINUE. Update
 * starts the typing once the frame has rolled open. Advance walks the text through teletype skip,
 * page turns and finally Close, and keeps any choice the player made as the result.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    /// <summary>
    /// Bit values for the flags and default-selection arguments, meant to be combined with bitwise
    /// OR; for example OK alone is 0x01 and YES | NO is 0x06.
    /// </summary>
    static class THMessageBoxFlags
    {        
        public static UInt32 OK = 0x01;
        public static UInt32 YES = 0x02;
        public static UInt32 NO = 0x04;
        public static UInt32 CANCEL = 0x08;
    }

    class THMessageBox : THWindow
    {
        /// <summary>
        /// Only the width of these preset bounds survives Initialize, because the height is
        /// recomputed from the content and the position is replaced by a centred one.
        /// </summary>
        protected static RectangleF DEFAULT_BOUNDS = new RectangleF(88, 48, 256, 36);
        protected static RectangleF CONFIRMATION_BOUNDS = new RectangleF(152, 48, 128, 36);

        protected THTextBlock mTextBlock;
        protected THTextBlock mYesOKTextBlock;
        protected THTextBlock mNoTextBlock;
        protected THTextBlock mCancelTextBlock;
        
        protected THMessageboxResult mResult;
        protected UInt32 mMessageBoxFlags;
        /// <summary>
        /// Only read when option flags are set, which the two-argument constructor never does.
        /// </summary>
        protected UInt32 mDefaultSelection = THMessageBoxFlags.NO;
        protected RectangleF mPreferredBounds = DEFAULT_BOUNDS;
        private string mText;
        /// <summary>
        /// Exists only when flags are non-zero, and every use is guarded either by a null check or
        /// by the same flags test.
        /// </summary>
        public THSequentialCursorGroup mCursorGroup;
                
        public static int MARGIN_LEFT = 16;
        public static int MARGIN_RIGHT = 16;
        public static int MARGIN_TOP = 12;
        public static int MARGIN_BOTTOM = 16;
        public static int SPACING_Y = 8;
        public static int SPACING_X = 8;
        public static int OPTION_SPACING = 24;

        /// <summary>
        /// Uses CONFIRMATION_BOUNDS, so the box starts 128 wide and only grows if the option row
        /// needs more room.
        /// </summary>
        public THMessageBox(String text, UInt32 flags, UInt32 defaultSelection, ContentManager content) :
            this( text, flags, defaultSelection, content, CONFIRMATION_BOUNDS ) {
        }

        public THMessageBox(String text, UInt32 flags, UInt32 defaultSelection, ContentManager content, RectangleF bounds) :
            this(text, content)
        {
            mMessageBoxFlags = flags;
            mDefaultSelection = defaultSelection;            
            mPreferredBounds = bounds;
            // With flags of zero no cursor group is made, and Initialize shows a prompt cursor
            // instead of options.
            if ( mMessageBoxFlags != 0 )
            {
                mCursorGroup = new THSequentialCursorGroup( this );
            }            
        }

        /// <summary>
        /// Bounds start empty because Initialize computes the real size and position; Initialize
        /// must run before UpdateLoop, since both it and Advance use the text block it creates.
        /// </summary>
        public THMessageBox(String text, ContentManager content) :
            base(content, (RectangleF)Rectangle.Empty, false, false)
        {
            SetStyle(
                1,
                DalviLin.mGame.GetGameConstants().mMessageBoxBorderColor,
                DalviLin.mGame.GetGameConstants().mMessageBoxBGColor,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                0,
                0 );

            mText = text;
        }

        public virtual void Initialize() {
            Initialize(mPreferredBounds);
        }

        internal void Initialize(
            RectangleF preferredBounds)
        {
            if ( mCursorGroup != null )
            {
                mCursorGroup.Initialize( "CursorSprite" );
            }

            // Figure out best message box size to get the message laid out nicely.
            RectangleF bounds = preferredBounds;

            // Running y offset from the top of the box: it accumulates the top margin, text
            // height, option row and bottom margin, and becomes the final height. Japanese text
            // gets 4 extra pixels at the top.
            int geekyVerticalSizeAdjust = MARGIN_TOP;
            if ( DalviLin.mGame.GetLanguage() == THLanguageOption.Japanese )
            {
                geekyVerticalSizeAdjust += 4;
            }

            // With CONFIRMATION_BOUNDS the first wrap width is 128 - 32 = 96 pixels.
            int textWrapWidth = (int)bounds.Width - ( MARGIN_LEFT + MARGIN_RIGHT );
            Vector2 textOffset = new Vector2( MARGIN_LEFT, geekyVerticalSizeAdjust );
            mTextBlock = new THTextBlock( DalviLin.mGame.GetMediumFont(), this.mText, textOffset, textWrapWidth, true, 1f );
            AddComponent(mTextBlock);
            geekyVerticalSizeAdjust += (int)mTextBlock.GetBounds().Height;
            
            // Options are first laid out from x 0, each later one OPTION_SPACING after the
            // previous, so xOffset ends as the width of the whole row; the row is shifted into the
            // middle afterwards.
            int xOffset = 0;
            
            if ( mMessageBoxFlags != 0 )
            {
                geekyVerticalSizeAdjust += SPACING_Y;

                // OK and YES share one block and one cursor slot; if both bits are set, OK wins
                // because of the else-if.
                if ((mMessageBoxFlags & THMessageBoxFlags.OK) != 0)
                {
                    mYesOKTextBlock = new THTextBlock( DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText( "MB_OK" ), new Vector2( xOffset, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
                    xOffset += (int)mYesOKTextBlock.GetBounds().Width;
                }
                else if ((mMessageBoxFlags & THMessageBoxFlags.YES) != 0)
                {
                    mYesOKTextBlock = new THTextBlock( DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText( "MB_YES" ), new Vector2( xOffset, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
                    xOffset += (int)mYesOKTextBlock.GetBounds().Width;
                }

                if ((mMessageBoxFlags & THMessageBoxFlags.NO) != 0)
                {
                    xOffset += OPTION_SPACING;
                    mNoTextBlock = new THTextBlock( DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText( "MB_NO" ), new Vector2( xOffset, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
                    xOffset += (int)mNoTextBlock.GetBounds().Width;
                }

                if ((mMessageBoxFlags & THMessageBoxFlags.CANCEL) != 0)
                {
                    xOffset += OPTION_SPACING;
                    mCancelTextBlock = new THTextBlock( DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText( "MB_CANCEL" ), new Vector2( xOffset, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
                    xOffset += (int)mCancelTextBlock.GetBounds().Width;
                }

                // So now re-centre the windows so that the options block is roughly centred.
                bounds.Width = Math.Max(bounds.Width, xOffset + (OPTION_SPACING + OPTION_SPACING));
                // Rewraps the message to the possibly widened box, keeping the same side margins.
                textWrapWidth = (int)bounds.Width - (MARGIN_LEFT + MARGIN_RIGHT);
                mTextBlock.SetWrapWidth(textWrapWidth, false);                
                
                // Worked example: YES, NO and CANCEL measuring 24, 16 and 48 give xOffset
                // 24+24+16+24+48 = 136, so the width becomes max(128, 136 + 48) = 184, the wrap
                // width 152, and each option shifts right by (184 - 136) / 2 = 24.
                int horzOffset = (((int)bounds.Width - xOffset) / 2);
                if (this.mYesOKTextBlock != null)
                {
                    Vector2 pos = this.mYesOKTextBlock.GetPosition();
                    pos.X += horzOffset;
                    this.mYesOKTextBlock.SetPosition(pos);
                    // Stops are added in YES/OK, NO, CANCEL order, so the cursor moves through
                    // them left to right, and NumStops() - 1 is the stop just added. If several
                    // default bits are set, the last matching option keeps the cursor.
                    mCursorGroup.AddStop( this.mYesOKTextBlock );
                    // Either YES or OK in the default selection picks this shared slot.
                    if (((this.mDefaultSelection & THMessageBoxFlags.YES) != 0) ||
                        ((this.mDefaultSelection & THMessageBoxFlags.OK) != 0))
                    {
                        mCursorGroup.SetCursorAtStop( mCursorGroup.NumStops() - 1 );
                    }
                }

                if (this.mNoTextBlock != null)
                {
                    Vector2 pos = this.mNoTextBlock.GetPosition();
                    pos.X += horzOffset;
                    this.mNoTextBlock.SetPosition(pos);
                    mCursorGroup.AddStop( this.mNoTextBlock );
                    if ((this.mDefaultSelection & THMessageBoxFlags.NO) != 0)
                    {
                        mCursorGroup.SetCursorAtStop( mCursorGroup.NumStops() - 1 );
                    }
                }

                if (this.mCancelTextBlock != null)
                {
                    Vector2 pos = this.mCancelTextBlock.GetPosition();
                    pos.X += horzOffset;
                    this.mCancelTextBlock.SetPosition(pos);
                    mCursorGroup.AddStop( this.mCancelTextBlock );
                    if ((this.mDefaultSelection & THMessageBoxFlags.CANCEL) != 0)
                    {
                        mCursorGroup.SetCursorAtStop( mCursorGroup.NumStops() - 1 );
                    }
                }

                // One line height of the medium font is reserved for the option row.
                geekyVerticalSizeAdjust += DalviLin.mGame.GetMediumFont().GetLineHeight();
            }
            else
            {
                // No options or anything, simply display prompt
                mTextBlock.SetUsePromptCursor(true);
            }

            geekyVerticalSizeAdjust += MARGIN_BOTTOM;

            // Example: no options, a 12 pixel top margin, 24 pixels of text and a 16 pixel bottom
            // margin give a height of 52.
            bounds.Height = geekyVerticalSizeAdjust;

            // Centres the box in a 432 by 240 area; for example, a width of 184 gives left = (432
            // - 184) / 2 = 124.
            int top = (240 - (int)bounds.Height) / 2;
            int left = (432 - (int)bounds.Width) / 2;

            Vector2 pos2 = new Vector2(left,top);
            bounds.SetPosition(pos2);

            // The frame's target bounds and the window's own bounds both get the final rectangle,
            // so the rollout animates to the computed size.
            mWindowFrame.SetFinalBounds(bounds);
            mBounds = bounds;
        }

        public THTextBlock GetTextBlock()
        {
            return mTextBlock;
        }

        internal void SkipTeletype()
        {
            mTextBlock.SkipTeletype();
        }

        /// <summary>
        /// Each press moves one step. While text is still typing, it opens the frame at once and
        /// reveals the full page. Once typing is done, it turns to the next page and types it, and
        /// after the last page it closes the box.
        /// </summary>
        public virtual void Advance()
        {
            if (!mTextBlock.TeletypeFinished())
            {
                mWindowFrame.OpenImmediate();

                mTextBlock.SkipTeletype();
            }
            else
            {
                int page = mTextBlock.GetPage() + 1;
                if (page < mTextBlock.GetPageCount())
                {
                    mTextBlock.SetPage(page);

                    mTextBlock.StartTeletype();
                }
                else
                {
                    // A choice set by UpdateLoop before this call is kept; only a result still at
                    // CONTINUE becomes CLOSED.
                    if (mResult == THMessageboxResult.CONTINUE)
                    {
                        mResult = THMessageboxResult.CLOSED;
                    }
                    Close();
                }
            }
        }

        /// <summary>
        /// Returns CONTINUE until the box has finished closing, then the stored result on this and
        /// every later call.
        /// </summary>
        public THMessageboxResult UpdateLoop(float elapsedFrames)
        {
            Update( elapsedFrames );
            if ( IsFinished() ) {
                return mResult;
            }

            if ( mCursorGroup != null ) {
                mCursorGroup.Update( elapsedFrames );
            }

            if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK)) {
                // For option boxes, OK maps the highlighted stop to a result, and the YES block
                // also yields OK. The result is set before Advance, so a press that only skips the
                // typing still records the choice, and a later press may overwrite it.
                if ( mMessageBoxFlags != 0 ) {
                    if (mCursorGroup.GetCurrentStop() == mYesOKTextBlock) {
                        mResult = THMessageboxResult.OK;
                    }
                    else if (mCursorGroup.GetCurrentStop() == mNoTextBlock) {
                        mResult = THMessageboxResult.NO;
                    }
                    else if (mCursorGroup.GetCurrentStop() == mCancelTextBlock) {
                        mResult = THMessageboxResult.CANCEL;
                    }
                }
                Advance(); 

            } else if ( DalviLin.mGame.mInput.ActionDepressed( THInputActions.Item1 ) ) {
                // The Item1 action counts as cancel in every box, including boxes with no CANCEL
                // option or no options at all.
                mResult = THMessageboxResult.CANCEL;
                Advance();
            }

            return THMessageboxResult.CONTINUE;
        }

        public override void Update(float elapsedFrames)
        {
            // The teletype starts only once the frame reports OPEN, so text does not type during
            // the rollout; the TeletypeStarted test stops it restarting every frame.
            base.Update(elapsedFrames);
            if (mWindowFrame.GetState() == THWindowFrameState.OPEN &&
                !mTextBlock.TeletypeStarted())
            {
                this.mTextBlock.StartTeletype();
            }
        }
    }
}
