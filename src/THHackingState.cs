/*
 * Shows a pop-up window listing the selected NPC's hacks in three columns and lets the player pick
 * one with a cursor while gameplay is paused. Initialize builds every text block first to measure
 * column widths, then lays out the rows, sizes the window and places it beside the NPC on screen.
 * Update waits a few frames, then handles selection. A valid choice closes the window and applies
 * the hack once the close animation finishes; cancel closes the window and aborts the attempt.
 * Gameplay is unpaused on both exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THHackingState : DalviLinState
    {
        /// <summary>
        /// Also the window's fallback position when no side around the NPC has room, because
        /// Initialize only overwrites X and Y when a placement succeeds.
        /// </summary>
        protected static RectangleF HACKING_BOUNDS = new RectangleF(0, 48, 256, 36);

        /// <summary>
        /// Rows use DISABLED_COLOR when the hack cannot be applied and ACTIVE_COLOR when the NPC
        /// already has that status hack; the active test runs second, so it wins.
        /// </summary>
        protected static Color HEADER_COLOR = new Color(163, 104, 233, 255);
        protected static Color DISABLED_COLOR = new Color(150, 0, 123, 255);
        protected static Color ACTIVE_COLOR = new Color(184, 143, 230, 255);

        protected static Color BORDER_COLOR = new Color(7, 7, 7, 255);

        /// <summary>
        /// Input is ignored for the first 4 frames.
        /// </summary>
        private const float DELAY_FRAMES = 4.0f;
        private const float FADE_OUT_DURATION = 30.0f;

        /// <summary>
        /// This gap separates the window from the NPC and the window from the outer limits; a side
        /// is chosen only if twice this gap fits.
        /// </summary>
        private const float SPACING_Y = 8.0f;

        private const float SPACING_X = 8.0f;

        /// <summary>
        /// Horizontal margin on both sides of the content, so the window is content width plus 32.
        /// </summary>
        private const int MARGIN_X = 16;
        private const int MARGIN_Y = 8;

        private const int ROW_SPACING_Y = 4;
        private const int COLUMN_SPACING = 16;

        private THWindow mWindow;
        /// <summary>
        /// Only counts up toward DELAY_FRAMES and is never reset.
        /// </summary>
        private float mFrameCount = 0.0f;

        private enum THHackingSubState
        {
            GET_INPUT,
            APPLY_HACK,
            CANCEL
        }
        private THHackingSubState mSubState;

        private THSequentialCursorGroup mCursorGroup;

        private THNPC mNPC;

        private THHackEffectType mHackEffectType;

        private THWeapon mHackingWeapon;


        /// <summary>
        /// These three lists are parallel: index i in each holds row i's address, name and level,
        /// matching index i in the NPC's hack list.
        /// </summary>
        private List<THTextBlock> mHackAddresses = new List<THTextBlock>();
        private List<THTextBlock> mHackNames = new List<THTextBlock>();
        private List<THTextBlock> mHackLevels = new List<THTextBlock>();

        /// <summary>
        /// Only stores references and builds the window and cursor group; content and layout are
        /// created in Initialize.
        /// </summary>
        public THHackingState(THNPC npc, THWeapon weapon)
        {
            mNPC = npc;
            mHackingWeapon = weapon;
            mWindow = new THWindow(DalviLin.mGame.mContent, HACKING_BOUNDS, false, false);
            mWindow.SetStyle(0, Color.Black, BORDER_COLOR, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT);
            mCursorGroup = new THSequentialCursorGroup(mWindow);
        }

        public override void Initialize()
        {
            // Undone in both the APPLY_HACK and CANCEL exits.
            DalviLin.mGame.SetGameplayPaused(true);

            mCursorGroup.Initialize("HackingCursorSprite");

            int yOffset = THMessageBox.MARGIN_TOP;
            int XOffset = MARGIN_X;

            // This starting width only serves as the wrap width during measuring; it is recomputed
            // from the real column widths below.
            int barWidth = (int)HACKING_BOUNDS.Width - MARGIN_X * 2;

            Vector2 npcPositon = new Vector2(MARGIN_X, yOffset);
            
            // Looks up the display name with the key built from the NPC's name in upper case plus
            // "_NAME".
            string npcName = DalviLin.mGame.GetText().GetText(mNPC.GetName().ToUpperInvariant() + "_NAME");
            THTextBlock npcText1 = new THTextBlock(DalviLin.mGame.GetMediumMonoFont(), npcName, npcPositon, barWidth, false);
            npcText1.SetColor(HEADER_COLOR);
            npcText1.SetAlignment(THTextAlignment.Center);
            mWindow.AddComponent(npcText1);

            yOffset += (int)npcText1.GetBounds().Height;

            yOffset += MARGIN_Y;

            // The three headers are created at the same spot and repositioned once the column
            // widths are known.
            string header1 = DalviLin.mGame.GetText().GetText("ADDRESS_LABEL");
            THTextBlock header1Text = new THTextBlock(DalviLin.mGame.GetPrimordialCodeFont8x8(),
                                                      header1, new Vector2(XOffset, yOffset), barWidth, false);
            header1Text.SetColor(HEADER_COLOR);
            mWindow.AddComponent(header1Text);

            string header2 = DalviLin.mGame.GetText().GetText("FUNCTION_LABEL");
            THTextBlock header2Text = new THTextBlock(DalviLin.mGame.GetPrimordialCodeFont8x8(),
                                                      header2, new Vector2(XOffset, yOffset), barWidth, false);
            header2Text.SetColor(HEADER_COLOR);
            mWindow.AddComponent(header2Text);

            string header3 = DalviLin.mGame.GetText().GetText("LEVEL_LABEL");
            THTextBlock header3Text = new THTextBlock(DalviLin.mGame.GetPrimordialCodeFont8x8(),
                                                      header3, new Vector2(XOffset, yOffset), barWidth, false);
            header3Text.SetColor(HEADER_COLOR);
            mWindow.AddComponent(header3Text);

            // Widest text measured in each column across all rows; these drive the x position of
            // columns 2 and 3.
            int column1Width = 0;
            int column2Width = 0;
            int column3Width = 0;

            List<THNPCHackInfo> hackInfo = mNPC.GetNPCData().mHackInfo;

            string levelLabel = DalviLin.mGame.GetText().GetText("LEVEL_LABEL");
            var indraCharData = DalviLin.mGame.GetGameConstants().GetCutsceneCharacter("Ansible");

            THFastRandom rand = new THFastRandom();

            for(int i = 0; i < hackInfo.Count; i++)
            {
                THNPCHackInfo currentHack = hackInfo[i];
                // Seeding from the hack info's hash code makes the "hz:" label depend only on that
                // object's hash, not on how many times the menu opens.
                rand.Reinitialise(currentHack.GetHashCode());
                uint randVal = (uint)rand.Next();
                string column1Text = string.Format("hz:{0:X8}", randVal);
                string column2Text = DalviLin.mGame.GetText().GetText("HACK_" + currentHack.mType.ToString().ToUpperInvariant());

                // The level is shown as two hex digits, so level 10 displays as "0A".
                string column3Text = currentHack.mHackLevel.ToString("X2");

                var c1Text = new THTextBlock(DalviLin.mGame.GetPrimordialCodeFont8x8(), column1Text, new Vector2(XOffset, yOffset), barWidth, false);
                mHackAddresses.Add(c1Text);
                column1Width = Math.Max(column1Width, (int)c1Text.GetBounds().Width);
                // The tag stores the row index so the selected stop can be mapped back to its hack
                // info in Update.
                c1Text.SetTag((UInt32)i);
                // Only the address blocks become cursor stops; names and levels are plain window
                // components.
                mCursorGroup.AddStop(c1Text);

                var c2Text = new THTextBlock(DalviLin.mGame.GetMediumMonoFont(), column2Text, new Vector2(XOffset, yOffset), barWidth, false);
                mHackNames.Add(c2Text);
                column2Width = Math.Max(column2Width, (int)c2Text.GetBounds().Width);
                c2Text.SetTag((UInt32)i);
                mWindow.AddComponent(c2Text);

                var c3Text = new THTextBlock(DalviLin.mGame.GetMediumMonoFont(), column3Text, new Vector2(XOffset, yOffset), barWidth, false);
                mHackLevels.Add(c3Text);
                column3Width = Math.Max(column3Width, (int)c3Text.GetBounds().Width);
                c3Text.SetTag((UInt32)i);
                mWindow.AddComponent(c3Text);

                float availableNanoPoints = DalviLin.mGame.GetCurrentSave().GetNanoPoints();

                float cost = DalviLin.GetGameplay().GetHackFactory().GetHackEffectData(currentHack.mType).mBaseCost;
                // A cost override of -1 means the hack effect's base cost is used.
                if(currentHack.mCostOverride != -1)
                {
                    cost = currentHack.mCostOverride;
                }

                // Any one failing test greys the row: a hacking level below the hack's level, too
                // few nano points, or the NPC refusing the hack type. Update repeats these tests
                // when OK is pressed.
                if(DalviLin.mGame.GetCurrentSave().GetHackingLevel() < currentHack.mHackLevel || availableNanoPoints < cost ||
                    mNPC.CanApplyHack(currentHack.mType) == false)
                {
                    c1Text.SetColor(DISABLED_COLOR);
                    c2Text.SetColor(DISABLED_COLOR);
                    c3Text.SetColor(DISABLED_COLOR);
                }

                THHackEffect statusHack = mNPC.GetStatusHack(currentHack.mType);
                if(statusHack != null)
                {
                    c1Text.SetColor(ACTIVE_COLOR);
                    c2Text.SetColor(ACTIVE_COLOR);
                    c3Text.SetColor(ACTIVE_COLOR);
                }
            }

            header1Text.SetPosition(new Vector2(MARGIN_X, yOffset));
            // For example, with column 1 at 72 wide and column 2 at 100, header 2 sits at x = 16 +
            // 72 + 16 = 104 and header 3 at 104 + 100 + 16 = 220.
            header2Text.SetPosition(new Vector2(MARGIN_X + column1Width + COLUMN_SPACING, yOffset));
            header3Text.SetPosition(new Vector2(MARGIN_X + column1Width + COLUMN_SPACING + column2Width + COLUMN_SPACING, yOffset));

            yOffset += (int)header1Text.GetBounds().Height;
            yOffset += MARGIN_Y;

            for(int i = 0; i < hackInfo.Count; i++)
            {
                // Second pass: rows were created at the header's y only for measuring; here each
                // row gets its final column x positions and a y below the previous row.
                mHackAddresses[i].SetPosition(new Vector2(MARGIN_X, yOffset));
                mHackNames[i].SetPosition(new Vector2(MARGIN_X + column1Width + COLUMN_SPACING, yOffset));
                mHackLevels[i].SetPosition(new Vector2(MARGIN_X + column1Width + COLUMN_SPACING + 
                                                       column2Width + COLUMN_SPACING, yOffset));

                float height = mHackNames[i].GetBounds().Height;

                // Centres the cursor vertically on the row, using the name's height as the row
                // height.
                mHackAddresses[i].SetCursorOffset(new Vector2(0.0f, (int)(height * 0.5f)));

                yOffset += (int)height;
                yOffset += ROW_SPACING_Y;
            }
            
            yOffset += MARGIN_Y;  

            {
                var rect = HACKING_BOUNDS;
                // The window height becomes the total laid-out content height, including the
                // trailing margin.
                rect.Height = yOffset;

                // Calculate npc hacking initial button width
                barWidth = (column1Width + COLUMN_SPACING + column2Width + COLUMN_SPACING + column3Width);
                // For example, with column widths 72, 100 and 16, the content is 72 + 16 + 100 +
                // 16 + 16 = 220 and the window is 252 wide.
                rect.Width = barWidth + MARGIN_X * 2;

                // Refit the header bars to the new width
                npcText1.SetWrapWidth(barWidth);

                // Figure out npc pos
                RectangleF NPCReportRect = mNPC.GetBoundingRect();
                RectangleF cameraRect = DalviLin.GetGameplay().GetCamera().GetPixelBounds();

                // Subtracting the camera's pixel origin turns the NPC's world rectangle into
                // screen coordinates, which the limits below are measured in.
                NPCReportRect.Location -= cameraRect.Location;

                // Can we show the report over the NPC in the world?
                bool bOverlapY = false;
                bool bOverlapX = false;
                
                // try top first - if we can put it over the top do
                if(NPCReportRect.Y >= rect.Height + SPACING_Y*2)
                {
                    // Set window to be above source NPC
                    rect.Y = NPCReportRect.Y - (rect.Height + SPACING_Y);
                    // For example, an NPC at screen y 100 with a 60-high window passes 100 ≥ 60 +
                    // 16, so the window top becomes 100 - 68 = 32.
                    bOverlapY = true;
                }
                // try rhs - if there's space there do that
                else if (NPCReportRect.Right + rect.Width + SPACING_X*2 <= 432)
                {
                    // Set window to be by the side of the npc
                    rect.X = NPCReportRect.Right + SPACING_X;
                    // The side placements test against a right limit of 432, and the bottom
                    // placement against a bottom limit of 240.
                    bOverlapX = true;
                }
                // try lhs - if there's space on the left do that
                else if (NPCReportRect.X >= rect.Width + SPACING_X*2)
                {
                    rect.X = NPCReportRect.X - (rect.Width + SPACING_X);
                    bOverlapX = true;
                }
                // finally try bottom
                else if(NPCReportRect.Bottom + rect.Height + SPACING_Y * 2 <= 240)
                {
                    // The four placements are tried in order: above, right, left, below. If none
                    // fits, both flags stay false and the position from HACKING_BOUNDS is kept.
                    rect.Y = NPCReportRect.Bottom + SPACING_Y;
                    bOverlapY = true;
                }

                if(bOverlapY)
                {
                    // Above or below, the window is centred horizontally on the NPC and pulled
                    // inside the edges. For example, an NPC centre x of 50 with a 200-wide window
                    // gives x = -50, which is clamped to 8.
                    rect.X = NPCReportRect.Center.X - (rect.Width * 0.5f);
                    if (rect.X <= SPACING_X)
                    {
                        rect.X = SPACING_X;
                    }
                    else if (rect.Right + SPACING_X >= 432)
                    {
                        rect.X = 432 - (rect.Width + SPACING_X);
                    }
                }
                else if(bOverlapX)
                {
                    // To the side, the window is centred vertically on the NPC and clamped between
                    // 8 and 240 minus its height minus 8.
                    rect.Y = NPCReportRect.Center.Y - (rect.Height * 0.5f);
                    if (rect.Y <= SPACING_Y)
                    {
                        rect.Y = SPACING_Y;
                    }
                    else if (rect.Bottom + SPACING_Y >= 240)
                    {
                        rect.Y = 240 - (rect.Height + SPACING_Y);
                    }
                }

                mWindow.SetBounds(rect);
            }

            // The window opens only after its bounds are final, so the rollout uses the placed
            // rectangle.
            mWindow.Open(true);

            base.Initialize();
        }

        /// <summary>
        /// Returns false only when APPLY_HACK or CANCEL sees the window's close animation finish;
        /// every other frame returns true.
        /// </summary>
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // The window updates every frame in every substate, so its close animation can advance
            // while APPLY_HACK or CANCEL wait on IsFinished.
            mWindow.Update(elapsedFrames);

            switch(mSubState)
            {
                case THHackingSubState.GET_INPUT:
                    {
                        {
                            mFrameCount += elapsedFrames;
                            if (mFrameCount >= DELAY_FRAMES)
                            {
                                mCursorGroup.Update(elapsedFrames);

                                int index = mCursorGroup.GetCurrentIndex();

                                for(int i = 0; i < mHackNames.Count; i++)
                                {
                                    // Only the highlighted row's name and level stay enabled; all
                                    // others are disabled each frame.
                                    mHackNames[i].SetEnabled(false);
                                    mHackLevels[i].SetEnabled(false);
                                }
                                mHackNames[index].SetEnabled(true);
                                mHackLevels[index].SetEnabled(true);

                                if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
                                {
                                    // The tag holds the row index set in Initialize, which is
                                    // mapped back into the NPC's hack list.
                                    int Index = (int)mCursorGroup.GetCurrentStop().GetTag();
                                    THNPCHackInfo info = mNPC.GetNPCData().mHackInfo[Index];
                                    mHackEffectType = info.mType;

                                    int HackingLevel = DalviLin.mGame.GetCurrentSave().GetHackingLevel();
                                    float availableNanoPoints = DalviLin.mGame.GetCurrentSave().GetNanoPoints();
                                    
                                    float cost = DalviLin.GetGameplay().GetHackFactory().GetHackEffectData(mHackEffectType).mBaseCost;
                                    if(info.mCostOverride != -1)
                                    {
                                        cost = info.mCostOverride;
                                    }

                                    // The same tests as the row colouring, plus a check that the
                                    // NPC does not already have this status hack. Either failure
                                    // plays the invalid sound and leaves the switch for this
                                    // frame.
                                    if (HackingLevel < info.mHackLevel || availableNanoPoints < cost || mNPC.CanApplyHack(mHackEffectType) == false)
                                    {
                                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                                        break;
                                    }
                                    else if(mNPC.GetStatusHack(mHackEffectType) != null)
                                    {
                                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                                        break;
                                    }
                                    else
                                    {
                                        // The hack is not applied yet; APPLY_HACK waits until the
                                        // window's close animation has finished.
                                        mWindow.Close(true);
                                        mSubState = THHackingSubState.APPLY_HACK;
                                        DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                                    }
                                }
                                // Cancel or the menu action closes the window and routes to
                                // CANCEL, which calls CancelHackAttempt once the window has
                                // closed.
                                if (DalviLin.mGame.mInput.CancelDepressed() || DalviLin.mGame.mInput.ActionDepressed(THInputActions.Menu))
                                {
                                    mWindow.Close(true);
                                    mSubState = THHackingSubState.CANCEL;
                                }
                            }
                        }
                    }
                    break;

                case THHackingSubState.APPLY_HACK:
                    {
                        if (mWindow.IsFinished())
                        {
                            DalviLin.mGame.SetGameplayPaused(false);
                            // A fresh effect of the chosen type is created from the hack factory
                            // and handed to the NPC after gameplay is unpaused.
                            THHackEffect hackEffect = DalviLin.GetGameplay().GetHackFactory().CreateHackEffect(mHackEffectType);
                            mNPC.ApplyHack(hackEffect);
                            return false;
                        }                        
                    }
                    break;

                case THHackingSubState.CANCEL:
                    {
                        if (mWindow.IsFinished())
                        {
                            // Tells the NPC the attempt was aborted before gameplay resumes.
                            mNPC.CancelHackAttempt();
                            DalviLin.mGame.SetGameplayPaused(false);
                            return false;
                        }
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// The window draws before the base state, using the same sprite batch.
        /// </summary>
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            mWindow.Draw(spriteBatch);

            return base.Draw(spriteBatch);
        }

    }
}
