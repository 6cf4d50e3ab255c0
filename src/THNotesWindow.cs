/*
 * Pauses gameplay and shows the player's collected lore as an eight by five grid of icons inside
 * an inner frame. A title sits above the grid and a line of text names the highlighted entry. The
 * grid position is kept in mCursorPos and turned into a cursor-stop index each frame; each of the
 * forty slots has a stop, and empty slots hold hidden sprites. Pressing OK or an item button on a
 * filled slot opens a THLoreMessage, which then takes all input until it finishes. Update retires
 * the message once it is finished, and Draw paints it over the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    class THNotesWindow: THWindow
    {
        private const int NOTES_ROWS = 5;
        private const int NOTES_COLS = 8;
        private const int ICON_WIDTH = 16;
        private const int ICON_SPACING = 8;
        private const int FRAME_BORDER = 8;
        private const int DESCRIPTION_Y = 24;
        private const int NOTES_FRAME_X = 92;
        private const int NOTES_FRAME_Y = 64;
        private const int NOTES_FRAME_WIDTH = 200;
        private const int NOTES_FRAME_HEIGHT = 128;
        private const int ICON_ORIGIN_X = 8;
        private const int ICON_ORIGIN_Y = 15;

        private THCursorGroup mCursorGroup;
        private THWindowFrame mNotesFrame;
        private THTextBlock mDescriptiveText;
        private THUISprite mCursor;
        /// <summary>
        /// Copy of the save's lore list taken at construction, so its order fixes which icon sits
        /// in which slot; it stays null when no save is loaded.
        /// </summary>
        private List<THItemData> mLore;
        private THMessageBox mItemMessage = null;


        /// <summary>
        /// Offset added to every icon's grid position.
        /// </summary>
        private Vector2 ICON_ORIGIN = new Vector2(ICON_ORIGIN_X, ICON_ORIGIN_Y);
        private string mHighlightedItem = null;
        private Point mCursorPos = Point.Zero;
    
    
        public THNotesWindow( ContentManager content, RectangleF bounds, bool startOpen )
            : base( content, bounds, startOpen, false )         
        {
            this.SetStyle(
                1,
                DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
                DalviLin.mGame.GetGameConstants().mFrameOuterBGColor,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                0,
                0 );
            // Opens and closes at twice the frame's normal rate.
            this.mWindowFrame.SetOpenCloseRate( mWindowFrame.GetOpenRate() * 2.0f );

            mCursorGroup = new THCursorGroup( this );

            // The inner frame uses absolute coordinates, at 92, 64 with a size of 200 by 128.
            mNotesFrame = new THWindowFrame(
                DalviLin.mGame.mContent,
                new RectangleF( NOTES_FRAME_X, NOTES_FRAME_Y, NOTES_FRAME_WIDTH, NOTES_FRAME_HEIGHT ),
                true,
                false );
            mNotesFrame.SetStyle(
                1,
                DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor,
                DalviLin.mGame.GetGameConstants().mFrameInnerBGColor,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                0,
                0 );
            this.AddComponent( mNotesFrame );

            mDescriptiveText = new THTextBlock(
                DalviLin.mGame.GetMediumFont(),
                "",
                new Vector2( ICON_ORIGIN_X, DESCRIPTION_Y ),
                (int)bounds.Width - ICON_WIDTH,
                false,
                1.0f );
            mDescriptiveText.SetAlignment( THTextAlignment.Center );
            this.AddComponent( mDescriptiveText );

            if ( DalviLin.mGame.GetCurrentSave() != null )
            {
                mLore = new List<THItemData>( DalviLin.mGame.GetCurrentSave().GetLore() );
            }
        }
        internal void Initialize()
        {
            // Gameplay is paused as soon as the window is initialised.
            DalviLin.mGame.SetGameplayPaused( true );

            mCursorGroup.Initialize( "WeaponSelectCursor" );
            mCursor = mCursorGroup.GetCursor();

            // Add frame title
            THTextBlock notesTitle = new THTextBlock( 
                DalviLin.mGame.GetMediumFont(),
                DalviLin.mGame.GetText().GetText( "NOTES_TITLE" ),
                new Vector2( NOTES_FRAME_X, NOTES_FRAME_Y - DalviLin.mGame.GetMediumFont().GetLineHeight() - 4 ),
                NOTES_FRAME_WIDTH,
                false,
                1.0f );
            notesTitle.SetAlignment( THTextAlignment.Center );
            this.AddComponent( notesTitle );

            // Loop over all the possible notes (icons)
            if ( mLore != null && mLore.Count > 0 )
            {
                // The first lore entry starts highlighted, matching the cursor placed on stop 0
                // below.
                mHighlightedItem = mLore[ 0 ].mItemRecord.mName;
            }
            THSprite aSprite = null;
            // Slot i sits at row i / 8 and column i % 8; for example, slot 19 is row 2, column 3,
            // at x 92+8+3*24+8 = 180 and y 64+8+2*24+15 = 135. Only the first 40 lore entries get
            // icons.
            for ( int i = 0; i < NOTES_ROWS * NOTES_COLS; i++ )
            {
                int j = i / NOTES_COLS;
                int k = i % NOTES_COLS;
                Vector2 pos = new Vector2(
                    NOTES_FRAME_X + FRAME_BORDER + ( k * ( ICON_WIDTH + ICON_SPACING ) ),
                    NOTES_FRAME_Y + FRAME_BORDER + ( j * ( ICON_WIDTH + ICON_SPACING ) ) );
                pos += ICON_ORIGIN;
                aSprite = new THSprite(
                    DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(),
                    DalviLin.mGame.GetItemFactory().GetDefaultTexture() );
                if(i < mLore.Count)
                {                  
                    aSprite.PlayAnimation( mLore[ i ].mIconAnimation, true );
                    THUISprite aUISprite = new THUISprite( aSprite, pos );
                    mCursorGroup.AddStop( aUISprite );
                }
                else
                {
                    // Empty slots still get a hidden stop, so every grid index from 0 to 39 maps
                    // to a stop.
                    aSprite.PlayAnimation( "Gishru", true );
                    aSprite.SetVisible( false );
                    THUISprite aUISprite = new THUISprite( aSprite, pos );
                    mCursorGroup.AddStop( aUISprite );
                }
            }
           
            // The cursor stop and grid position both start at the top left, so the index check in
            // GetInput agrees with them on the first frame.
            mCursorGroup.SetCursorAtStop( 0 );
            mCursorPos.X = 0;
            mCursorPos.Y = 0;

            // Setup initial description
            THItemData itemData = DalviLin.mGame.GetItemFactory().GetItemData( mHighlightedItem );
            SetDescriptiveText( itemData );
        }

        /// <summary>
        /// Chooses the font and text language from the item's language. Code always uses the 8x8
        /// code font. Script and Vykhya use the normal font when the save translates them and their
        /// own 8x8 font otherwise. A null item clears the text.
        /// </summary>
        internal void SetDescriptiveText( THItemData itemData )
        {
            THTextManager textMgr = DalviLin.mGame.GetText();
            THFont font = DalviLin.mGame.GetMediumFont();
            THLanguageOption language = DalviLin.mGame.GetLanguage();
            string text = "";

            if ( itemData != null )
            {
                switch ( itemData.mItemLanguage )
                {
                    case THItemLanguage.PrimordialCode:
                        font = DalviLin.mGame.GetPrimordialCodeFont8x8();
                        break;

                    case THItemLanguage.PrimordialScript:
                        if ( DalviLin.mGame.GetCurrentSave().mTranslatePrimordial)
                        {
                            font = DalviLin.mGame.GetMediumFont();
                        }
                        else
                        {
                            font = DalviLin.mGame.GetPrimordialScriptFont8x8();
                            // If the language is a unicode TTF, fall back to using English instead
                            if ( DalviLin.mGame.LanguageIsUnicode() )
                            {
                                language = THLanguageOption.English;
                            }  
                        }  
                        break;

                    case THItemLanguage.Vykhya:
                        if ( DalviLin.mGame.GetCurrentSave().mTranslateVykhya)
                        {
                            font = DalviLin.mGame.GetMediumFont();
                        }
                        else
                        {
                            font = DalviLin.mGame.GetVykhyaFont8x8();
                            // If the language is a unicode TTF, fall back to using English instead
                            if ( DalviLin.mGame.LanguageIsUnicode() )
                            {
                                language = THLanguageOption.English;
                            }
                        }                            
                        break;

                    default:
                        font = DalviLin.mGame.GetMediumFont();
                        break;
                }
                // The shown text is the item name looked up as its upper-case name plus _NAME, in
                // the chosen language.
                string key = itemData.mItemRecord.mName.ToUpperInvariant() + "_NAME";
                text = textMgr.GetText( language, key );
            }
            mDescriptiveText.SetFont( font );
            mDescriptiveText.SetText( text );
        }

        /// <summary>
        /// Row-major mapping: cursor position (3, 2) becomes index 2 * 8 + 3 = 19.
        /// </summary>
        private int CursorPosToIndex( Point cursorPos )
        {
            return (cursorPos.Y * NOTES_COLS) + cursorPos.X;
        }

        /// <summary>
        /// Returns true when the player backs out with cancel or the Map action; while a lore
        /// message is open, it only advances that message and returns false.
        /// </summary>
        public bool GetInput( float elapsedFrames )
        {
            bool canceled = false;

            if ( mItemMessage != null )
            {
                // OK or any item button advances the message, which turns its page or closes it
                // after the last one.
                if( DalviLin.mGame.mInput.ActionDepressed( THInputActions.OK ) ||
                    DalviLin.mGame.mInput.ActionDepressed( THInputActions.AnyItem ) )
                {
                    mItemMessage.Advance();
                }

                return canceled;
            }

            if ( DalviLin.mGame.mInput.CancelDepressed() ||
                 DalviLin.mGame.mInput.ActionDepressed( THInputActions.Map) ) {
                return true;
            }

            // Handle up/down/left/right directions
            if( DalviLin.mGame.mInput.ActionDepressed( THInputActions.Right ) )
            {
                // Right wraps from column 7 back to 0; the else-if chain applies at most one
                // direction per call.
                mCursorPos.X++;
                mCursorPos.X %= NOTES_COLS;
            }
            else if( DalviLin.mGame.mInput.ActionDepressed( THInputActions.Left ) )
            {
                mCursorPos.X--;
                // Left from column 0 wraps to column 7.
                if( mCursorPos.X < 0 )
                {
                    mCursorPos.X = NOTES_COLS - 1;
                }
            }
            else if( DalviLin.mGame.mInput.ActionDepressed( THInputActions.Down ) )
            {
                mCursorPos.Y++;
                // Down wraps from row 4 to row 0, and up wraps from row 0 to row 4.
                if( mCursorPos.Y >= NOTES_ROWS )
                {
                    mCursorPos.Y = 0;
                }
            }
            else if( DalviLin.mGame.mInput.ActionDepressed( THInputActions.Up ) )
            {
                mCursorPos.Y--;
                if( mCursorPos.Y < 0 )
                {
                    mCursorPos.Y = NOTES_ROWS - 1;
                }
            }

            int newCursorPos = CursorPosToIndex( mCursorPos );
            // The cursor stop and description change only when the grid position has moved;
            // landing on an empty slot clears the highlight, so OK does nothing there.
            if ( newCursorPos != mCursorGroup.GetCurrentIndex() )
            {
                mCursorGroup.SetCursorAtStop( newCursorPos, true );
                if ( newCursorPos < mLore.Count )
                {
                    mHighlightedItem = mLore[ newCursorPos ].mItemRecord.mName;
                    SetDescriptiveText( mLore[ newCursorPos ] );
                }
                else
                {
                    mHighlightedItem = null;
                    mDescriptiveText.SetText( "" );
                }
            }

            mCursorGroup.Update( elapsedFrames );

            // A message opened here starts taking input on the next call, through the branch at
            // the top of this method.
            if ( mHighlightedItem != null &&
                ( DalviLin.mGame.mInput.ActionDepressed( THInputActions.OK ) | 
                DalviLin.mGame.mInput.ActionDepressed( THInputActions.AnyItem ) ) )
            {                
                THItemData itemData = DalviLin.mGame.GetItemFactory().GetItemData( mHighlightedItem );
                mItemMessage = new THLoreMessage( itemData, DalviLin.mGame.mContent );
                mItemMessage.Initialize();
                mItemMessage.Open( true );
            }

            return canceled;
        }

        public override void Update( float elapsedFrames )
        {
            mCursorGroup.Update( elapsedFrames );

            // The lore message is updated while it exists and dropped once it reports finished,
            // which hands input back to the grid.
            if ( mItemMessage != null )
            {
                mItemMessage.Update( elapsedFrames );
                if ( mItemMessage.IsFinished() )
                {
                    mItemMessage = null;
                }
            }
            
            base.Update( elapsedFrames );
        }

        public override void Draw( SpriteBatch spriteBatch )
        {
            if ( !mVisible ) return;

            base.Draw( spriteBatch );

            // The lore message is drawn after the window so it appears on top.
            if ( mItemMessage != null )
            {
                mItemMessage.Draw( spriteBatch );
            }
        }
    }
}
