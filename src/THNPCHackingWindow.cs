/*
 * Shows the hacks an NPC offers as a four-column table of address, function name, level and cost,
 * with a cursor over the rows and a centred description of the highlighted hack beneath.
 * Initialize builds every text block, measures them to find each column's widest entry, then
 * places headers and rows and sizes the window to fit. GetInput runs each frame: it moves the
 * cursor, highlights the current row and refreshes the description. On OK it checks the player's
 * hacking level, nano points and the NPC's state before returning APPLY_HACK. The caller then
 * reads the chosen type and price through GetHackEffectType and GetHackCost.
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
    class THNPCHackingWindow : THWindow
    {
        /// <summary>
        /// Only x, y and the width used for the first wrap width matter; Initialize replaces the
        /// width and height with measured values.
        /// </summary>
        internal static RectangleF HACKING_WINDOW_BOUNDS = new RectangleF(0, 48, 256, 36);

        /// <summary>
        /// Rows keep the text block's own colour by default; they turn DISABLED_COLOR when the hack
        /// cannot be used and ACTIVE_COLOR when the NPC already carries that hack.
        /// </summary>
        protected static Color HEADER_COLOR = new Color( 163, 104, 233, 255 );
        protected static Color DISABLED_COLOR = new Color( 150, 0, 123, 255 );
        protected static Color ACTIVE_COLOR = new Color( 184, 143, 230, 255 );
        protected static Color BG_COLOR = new Color( 7, 7, 7, 192 );
        protected static Color DESCRIPTION_COLOR = new Color( 163, 233, 104, 255 );
        private THTextBlock mDescription;

        /// <summary>
        /// Parallel lists indexed by row number, which is also the index into the NPC's mHackInfo
        /// list and the tag set on each block.
        /// </summary>
        private List<THTextBlock> mHackAddresses = new List<THTextBlock>();
        private List<THTextBlock> mHackNames = new List<THTextBlock>();        
        private List<THTextBlock> mHackLevels = new List<THTextBlock>();
        private List<THTextBlock> mHackCosts = new List<THTextBlock>();
        
        private THNPC mNPC;
        private THWeapon mHackingWeapon;

        /// <summary>
        /// Input is ignored until mFrameCount reaches this many frames; mFrameCount is never reset
        /// here, so after that first delay every call handles input.
        /// </summary>
        private const float DELAY_FRAMES = 4.0f;

        private const float SPACING_Y = 8;
        private const float SPACING_X = 8;

        private const int MARGIN_X = 16;
        private const int MARGIN_Y = 8;
        private const int ROW_SPACING_Y = 4;
        private const int COLUMN_SPACING = 16;

        private float mFrameCount;

        private THUpDownCursorGroup mCursorGroup;

        private THHackEffectType mHackEffectType;
        /// <summary>
        /// The hack under the cursor, refreshed by UpdateDescription and on OK; it stays null until
        /// Initialize has run.
        /// </summary>
        private THNPCHackInfo mNPCHackInfo;


        public THNPCHackingWindow( 
            ContentManager content,
            RectangleF bounds,
            bool startOpen,
            THNPC npc,
            THWeapon weapon)
            : base( content, bounds, startOpen, false )         
        {

            this.SetStyle(
                0,
                Color.Black,
                BG_COLOR,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                0,
                0 );

            mNPC = npc;
            mHackingWeapon = weapon;

            mCursorGroup = new THUpDownCursorGroup( this );
        }

        internal void Initialize()
        {
            mCursorGroup.Initialize( "HackingCursorSprite" );            

            // Vertical layout starts at the message box top margin, and the wrap width is 256 - 32
            // = 224 until the real table width is known.
            int geekyVerticalSizeAdjust = THMessageBox.MARGIN_TOP;
            int geekyHorizontalSizeAdjust = MARGIN_X;
            int textWrapWidth = (int)HACKING_WINDOW_BOUNDS.Width - ( MARGIN_X + MARGIN_X );
            Vector2 textOffset = new Vector2( MARGIN_X, geekyVerticalSizeAdjust );

            // The title text is looked up with a key built from the NPC's name in upper case plus
            // _NAME.
            string weaponNameText = DalviLin.mGame.GetText().GetText( mNPC.GetName().ToUpperInvariant() + "_NAME" );
            THTextBlock weaponName = new THTextBlock( DalviLin.mGame.GetMediumMonoFont(), weaponNameText, textOffset, textWrapWidth, false, 1f );
            weaponName.SetColor(HEADER_COLOR);
            weaponName.SetAlignment( THTextAlignment.Center );
            this.AddComponent( weaponName );

            geekyVerticalSizeAdjust += (int)weaponName.GetBounds().Height;
            geekyVerticalSizeAdjust += MARGIN_Y;

            // Add column headers as appropriate
            string addressText = DalviLin.mGame.GetText().GetText( "ADDRESS_LABEL" );
            // Headers are created at the left margin only so they can be measured; they are moved
            // to their columns after all rows are measured.
            THTextBlock addressHeader = new THTextBlock( DalviLin.mGame.GetPrimordialCodeFont8x8(), addressText, 
                new Vector2( geekyHorizontalSizeAdjust, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
            addressHeader.SetColor(HEADER_COLOR);
            this.AddComponent( addressHeader );

            string nameText = DalviLin.mGame.GetText().GetText( "FUNCTION_LABEL" );
            THTextBlock nameHeader = new THTextBlock( DalviLin.mGame.GetMediumMonoFont(), nameText, 
                new Vector2( geekyHorizontalSizeAdjust, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
            nameHeader.SetColor(HEADER_COLOR);
            this.AddComponent( nameHeader );

            string levelText = DalviLin.mGame.GetText().GetText( "LEVEL_LABEL" );
            THTextBlock levelHeader = new THTextBlock( DalviLin.mGame.GetMediumMonoFont(), levelText, 
                new Vector2( geekyHorizontalSizeAdjust, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
            levelHeader.SetColor(HEADER_COLOR);
            this.AddComponent( levelHeader );

            string costText = DalviLin.mGame.GetText().GetText( "COST_LABEL" );
            THTextBlock costHeader = new THTextBlock( DalviLin.mGame.GetMediumMonoFont(), costText, 
                new Vector2( geekyHorizontalSizeAdjust, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
            costHeader.SetColor(HEADER_COLOR);
            this.AddComponent( costHeader );

            // So now we need to measure them again to set X positions.
            int column1Width = (int)addressHeader.GetBounds().Width;
            // Each column width starts at its header's width and grows to the widest value met in
            // the loop below.
            int column2Width = (int)nameHeader.GetBounds().Width;
            int column3Width = (int)levelHeader.GetBounds().Width;
            int column4Width = (int)costHeader.GetBounds().Width;

            List<THNPCHackInfo> hackInfo = mNPC.GetNPCData().mHackInfo;
            // The generator is reseeded for each hack from that hack's hash code, so the displayed
            // address depends only on that hash. It is shown as hz: followed by eight uppercase
            // hex digits.
            THFastRandom rng = new THFastRandom( 0 );
            for ( int i = 0; i < hackInfo.Count; i ++ ) {
                THNPCHackInfo hack = hackInfo[ i ];

                rng.Reinitialise( hack.GetHashCode() );
                uint hackAddr = (uint)rng.Next();

                string hackAddrString = String.Format( "hz:{0:X8}", hackAddr );
                string hackNameString = DalviLin.mGame.GetText().GetText( "HACK_" + hack.mType.ToString().ToUpperInvariant() );
                // D2 pads to at least two digits, so level 3 shows as 03 while a cost of 120 stays
                // 120.
                string hackLevelString = hack.mHackLevel.ToString( "D2" );
                int hackCost = GetHackCost( hack );
                string hackCostString = hackCost.ToString( "D2" );

                THTextBlock hackAddrBlock = new THTextBlock( DalviLin.mGame.GetPrimordialCodeFont8x8(), hackAddrString, 
                    new Vector2( geekyHorizontalSizeAdjust, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
                this.mHackAddresses.Add( hackAddrBlock );
                column1Width = Math.Max( column1Width, (int)hackAddrBlock.GetBounds().Width );
                hackAddrBlock.SetTag( (uint)i );
                // Only the address blocks become cursor stops, so the cursor's index equals the
                // hack's index in mHackInfo, and the tag carries that same index.
                mCursorGroup.AddStop( hackAddrBlock );

                THTextBlock hackNameBlock = new THTextBlock( DalviLin.mGame.GetMediumMonoFont(), hackNameString, 
                    new Vector2( geekyHorizontalSizeAdjust, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
                this.mHackNames.Add( hackNameBlock );
                column2Width = Math.Max( column2Width, (int)hackNameBlock.GetBounds().Width );
                hackNameBlock.SetTag( (uint)i );
                // This will be reset to the right position once we've worked out the maximum column widths
                this.AddComponent( hackNameBlock );
                
                THTextBlock hackLevelBlock = new THTextBlock( DalviLin.mGame.GetMediumMonoFont(), hackLevelString,
                    new Vector2( geekyHorizontalSizeAdjust, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
                this.mHackLevels.Add( hackLevelBlock );
                column3Width = Math.Max( column3Width, (int)hackLevelBlock.GetBounds().Width );
                hackLevelBlock.SetTag( (uint)i );
                this.AddComponent( hackLevelBlock );

                THTextBlock hackCostBlock = new THTextBlock( DalviLin.mGame.GetMediumMonoFont(), hackCostString,
                    new Vector2( geekyHorizontalSizeAdjust, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
                this.mHackCosts.Add( hackCostBlock );
                column4Width = Math.Max( column4Width, (int)hackCostBlock.GetBounds().Width );
                hackCostBlock.SetTag( (uint)i );
                this.AddComponent( hackCostBlock );

                // Work out appropriate colour to use for block
                float nanoPoints = DalviLin.mGame.GetCurrentSave().GetNanoPoints();
                // These are the same three conditions GetInput rejects on OK: a hacking level
                // below the hack's level, fewer nano points than the cost, or the NPC refusing the
                // hack type.
                if ( DalviLin.mGame.GetCurrentSave().GetHackingLevel() < hack.mHackLevel ||
                     nanoPoints < hackCost ||
                     !mNPC.CanApplyHack( hack.mType ) )
                {
                    hackAddrBlock.SetColor( DISABLED_COLOR );
                    hackNameBlock.SetColor( DISABLED_COLOR );
                    hackLevelBlock.SetColor( DISABLED_COLOR );
                    hackCostBlock.SetColor( DISABLED_COLOR );
                } 
                // Checked after the disabled test, so a hack already active on the NPC shows
                // ACTIVE_COLOR even if it would also be disabled.
                if ( mNPC.GetStatusHack( hack.mType ) != null )
                {
                    hackAddrBlock.SetColor( ACTIVE_COLOR );
                    hackNameBlock.SetColor( ACTIVE_COLOR );
                    hackLevelBlock.SetColor( ACTIVE_COLOR );
                    hackCostBlock.SetColor( ACTIVE_COLOR );
                }
            }

            // Go back and reposition the headers
            addressHeader.SetPosition( new Vector2( MARGIN_X, geekyVerticalSizeAdjust ) );
            // Each column's x is the left margin plus every earlier column's width and spacing;
            // widths 80, 64 and 24 put name at 16+80+16 = 112, level at 112+64+16 = 192 and cost
            // at 192+24+16 = 232.
            nameHeader.SetPosition( new Vector2( MARGIN_X + column1Width + COLUMN_SPACING, geekyVerticalSizeAdjust ) );
            levelHeader.SetPosition( new Vector2( MARGIN_X + column1Width + COLUMN_SPACING + column2Width + COLUMN_SPACING, geekyVerticalSizeAdjust ) );
            costHeader.SetPosition( new Vector2( MARGIN_X + column1Width + COLUMN_SPACING + column2Width + COLUMN_SPACING + column3Width + COLUMN_SPACING, geekyVerticalSizeAdjust ) );
            
            // Rows begin below the header height plus MARGIN_Y.
            geekyVerticalSizeAdjust += (int)addressHeader.GetBounds().Height;
            geekyVerticalSizeAdjust += MARGIN_Y;

            // Now go back and reposition all the values on a row by row basis
            for ( int i = 0; i < hackInfo.Count; i ++ ) {
                this.mHackAddresses[ i ].SetPosition( new Vector2( MARGIN_X, geekyVerticalSizeAdjust ) );
                this.mHackNames[ i ].SetPosition( new Vector2( MARGIN_X + column1Width + COLUMN_SPACING, geekyVerticalSizeAdjust ) );
                this.mHackLevels[ i ].SetPosition( new Vector2( MARGIN_X + column1Width + COLUMN_SPACING + column2Width + COLUMN_SPACING, geekyVerticalSizeAdjust ) );
                this.mHackCosts[ i ].SetPosition( new Vector2( MARGIN_X + column1Width + COLUMN_SPACING + column2Width + COLUMN_SPACING + column3Width + COLUMN_SPACING, geekyVerticalSizeAdjust ) );

                float textHeight = this.mHackNames[ i ].GetBounds().Height;
                // Sets the cursor offset to half the row height so the cursor lines up with the
                // row's middle.
                this.mHackAddresses[ i ].SetCursorOffset( new Vector2( 0, (int)( textHeight * 0.5f ) ) );

                geekyVerticalSizeAdjust += (int)textHeight;
                geekyVerticalSizeAdjust += ROW_SPACING_Y;                
            }
            // An extra ROW_SPACING_Y separates the last row from the description.
            geekyVerticalSizeAdjust += ROW_SPACING_Y;
            
            // Description block
            mDescription = new THTextBlock( DalviLin.mGame.GetMediumMonoFont(), "", new Vector2( MARGIN_X, geekyVerticalSizeAdjust ), textWrapWidth, false, 1f );
            mDescription.SetColor( DESCRIPTION_COLOR );
            mDescription.SetAlignment( THTextAlignment.Center );
            this.AddComponent( mDescription );

            RectangleF hzBounds = HACKING_WINDOW_BOUNDS;
            // The table width becomes the new wrap width; with the widths above and a cost column
            // of 24 it is 80+16+64+16+24+16+24 = 240, making the window 272 wide.
            textWrapWidth = column1Width + COLUMN_SPACING + column2Width + COLUMN_SPACING + column3Width + COLUMN_SPACING + column4Width;
            hzBounds.Width = textWrapWidth + (MARGIN_X + MARGIN_X);

            weaponName.SetWrapWidth(textWrapWidth, false);            
            mDescription.SetWrapWidth(textWrapWidth, false);

            // The description is still empty here, so only its empty height is added;
            // UpdateDescription later adds the difference once real text is set.
            geekyVerticalSizeAdjust += (int)mDescription.GetBounds().Height;
            geekyVerticalSizeAdjust += MARGIN_Y;

             // Now set the window bounds to the correct size 
            hzBounds.Height = geekyVerticalSizeAdjust;
            this.SetBounds( hzBounds );

            // The cursor must sit on a stop before UpdateDescription, which reads the current
            // stop's tag.
            mCursorGroup.SetCursorAtStop( 0 );

            UpdateDescription();

            // The window is marked to start open rather than roll out.
            mWindowFrame.SetStartOpen( true );
        }

        /// <summary>
        /// Sets mNPCHackInfo from the current stop's tag and shows that hack's _DESC text. It then
        /// resizes the window by the change in description height: if the old text took 12 pixels
        /// and the new one wraps to 24, the window grows by 12, and a shorter description shrinks
        /// it.
        /// </summary>
        private void UpdateDescription()
        {
            RectangleF bounds = GetBounds();
            RectangleF descriptionBounds = mDescription.GetBounds();

            int tag = (int)mCursorGroup.GetCurrentStop().GetTag();
            THNPCHackInfo hack = mNPC.GetNPCData().mHackInfo[ tag ];
            mNPCHackInfo = hack;

            string descriptionText = DalviLin.mGame.GetText().GetText( "HACK_" + hack.mType.ToString().ToUpperInvariant() + "_DESC" );
            mDescription.SetText( descriptionText );

            float descriptionHeightDelta = mDescription.GetBounds().Height - descriptionBounds.Height;
            bounds.Height += descriptionHeightDelta;
            SetBounds( bounds );
        }


        internal THHackEffectType GetHackEffectType()
        {
            return mHackEffectType;
        }

        internal int GetHackCost()
        {
            return GetHackCost( mNPCHackInfo );
        }

        /// <summary>
        /// A cost override of -1 means the hack type's base cost is used; any other value replaces
        /// it, so an override of 5 with a base of 10 costs 5.
        /// </summary>
        private int GetHackCost( THNPCHackInfo info )
        {
            int baseCost = DalviLin.GetGameplay().GetHackFactory().GetHackEffectData( info.mType ).mBaseCost;
            int cost = baseCost;
            if ( info.mCostOverride != -1 )
            {
                cost = info.mCostOverride;
            }
            return cost;
        }

        internal THNPCHackingWindowResults GetInput( float elapsedFrames )
        {
            mFrameCount += elapsedFrames;
            if ( mFrameCount >= DELAY_FRAMES )
            {
                int oldIndex = mCursorGroup.GetCurrentIndex();

                mCursorGroup.Update( elapsedFrames );

                int newIndex = mCursorGroup.GetCurrentIndex();

                // Every row's name, level and cost blocks are disabled and then the current row's
                // are re-enabled, so only the highlighted row shows enabled; address blocks are
                // left as they are.
                for ( int i = 0; i < mHackNames.Count; i ++ ) {
                    this.mHackNames[ i ].SetEnabled( false );
                    this.mHackLevels[ i ].SetEnabled( false );                    
                    this.mHackCosts[ i ].SetEnabled( false );
                }

                this.mHackNames[ newIndex ].SetEnabled( true );
                this.mHackLevels[ newIndex ].SetEnabled( true );
                this.mHackCosts[ newIndex ].SetEnabled( true );

                // The description refresh, and with it the window resize, happens only when the
                // cursor moved.
                if ( newIndex != oldIndex )
                {
                    // Get index of the hack from the tag...
                    UpdateDescription();
                }

                if ( DalviLin.mGame.mInput.ActionDepressed( THInputActions.OK ) )
                {
                    int tag = (int)mCursorGroup.GetCurrentStop().GetTag();
                    THNPCHackInfo hack = mNPC.GetNPCData().mHackInfo[ tag ];
                    mNPCHackInfo = hack;
                    this.mHackEffectType = hack.mType;

                    int hackingLevel = DalviLin.mGame.GetCurrentSave().GetHackingLevel();
                    float nanoPoints = DalviLin.mGame.GetCurrentSave().GetNanoPoints();
                    // The cost is compared as a float against the float nano point total.
                    float cost = GetHackCost( hack );
                    if ( hackingLevel < hack.mHackLevel ||
                         nanoPoints < cost ||
                         !mNPC.CanApplyHack( this.mHackEffectType ) )
                    {
                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                        return THNPCHackingWindowResults.CONTINUE;
                    }

                    // A hack type already active on the NPC is refused with the same sound as an
                    // unusable one.
                    if ( mNPC.GetStatusHack( this.mHackEffectType ) != null )
                    {
                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                        return THNPCHackingWindowResults.CONTINUE;
                    }

                    // The chosen type and hack are stored above, so GetHackEffectType and
                    // GetHackCost now return this hack's values.
                    return THNPCHackingWindowResults.APPLY_HACK;
                }
            }
            return THNPCHackingWindowResults.CONTINUE;
        }
    }
}
