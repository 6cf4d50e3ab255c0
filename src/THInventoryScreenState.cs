/*
 * Builds a paged pause screen of up to five windows (map, inventory, optional skills, notes,
 * optional password) and lets the player cycle through them left and right in a ring. The
 * constructor fills mWindows in a fixed order and records each page's slot in two dictionaries.
 * GetNextScreen and GetPreviousScreen use those dictionaries to wrap around. The constructor also
 * gives every window a header showing its neighbouring pages' titles. Update runs a three-state
 * machine: GET_INPUT reads page switches or hands input to the current window, SLIDE animates the
 * old and new windows sideways, and RETURN_TO_GAME waits for the closing window before unpausing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Inventory screen state that's a modified version of the pause menu logic that uses Orbit UI.
    /// </summary>
    class THInventoryScreenState : DalviLinState
    {
        /// <summary>
        /// Phases of Update: waiting for input, animating a page change, and waiting for the
        /// closing window to finish before leaving.
        /// </summary>
        private enum THInventorySubState
        {
            GET_INPUT,
            SLIDE,
            RETURN_TO_GAME
        };

        /// <summary>
        /// Position and size shared by every window; its X of 24 is the resting left edge that
        /// every slide starts from or ends at.
        /// </summary>
        protected static RectangleF WINDOW_BOUNDS = new RectangleF(24.0f, 16.0f, 384.0f, 208.0f);

        /// <summary>
        /// Frames that must accumulate in mFrameCount before any input is read; mFrameCount is only
        /// ever increased, so this delay applies once, when the screen opens.
        /// </summary>
        public const float DELAY_FRAMES = 4;
        /// <summary>
        /// Length in frames of a page slide; SLIDE divides mSlideCount by it to get the animation
        /// ratio.
        /// </summary>
        public const float SLIDE_IN_DURATION = 12;
        /// <summary>
        /// Used as the off-screen right edge for slides and as the wrap width of the header text
        /// blocks.
        /// </summary>
        public const float SCREEN_WIDTH = 432.0f;
        private const int FRAME_BORDER = 4;

        /// <summary>
        /// Holds only the pages that exist for this save, in ring order; the two dictionaries below
        /// map between a slot here and its sub screen.
        /// </summary>
        private List<THWindow> mWindows = new List<THWindow>();
        private THInventoryWindow mInventoryWindow;
        private THSkillWindow mSkillWindow;
        private THMapWindow mMapWindow;
        private THNotesWindow mNotesWindow;
        private THPasswordWindow mPasswordWindow;
        /// <summary>
        /// The page receiving input; during a slide it is the incoming window and mPreviousWindow
        /// the outgoing one.
        /// </summary>
        private THWindow mCurrentWindow;
        private THWindow mPreviousWindow;

        private float mFrameCount = 0;
        private float mSlideCount = 0;
        /// <summary>
        /// -1 when moving to the next page (windows move left), 1 when moving to the previous page
        /// (windows move right).
        /// </summary>
        private float mSlideDir = 0;
        /// <summary>
        /// Start and end X of the incoming and outgoing windows for the current slide, set when a
        /// switch begins and interpolated in SLIDE.
        /// </summary>
        private float mNewScreenStartX = 0;
        private float mNewScreenEndX = 0;
        private float mPreviousScreenStartX = 0;
        private float mPreviousScreenEndX = 0;

        private THInventorySubScreen mSubScreen = THInventorySubScreen.INVENTORY;
        /// <summary>
        /// Page before this frame's input check; comparing it with mSubScreen tells whether a
        /// switch was requested.
        /// </summary>
        private THInventorySubScreen mLastSubScreen = THInventorySubScreen.INVENTORY;
        private THInventorySubState mSubState = THInventorySubState.GET_INPUT;

        /// <summary>
        /// Slot-to-page and page-to-slot maps, always filled together so each page present has one
        /// slot; a page missing from mSubScreenToIndex is not in the ring.
        /// </summary>
        Dictionary<int, THInventorySubScreen> mIndexToSubScreen = new Dictionary<int, THInventorySubScreen>();
        Dictionary<THInventorySubScreen, int> mSubScreenToIndex = new Dictionary<THInventorySubScreen, int>();

        /// <summary>
        /// All five windows are created even when skills or password are left out of the ring, and
        /// Initialize later calls Initialize on each of them.
        /// </summary>
        public THInventoryScreenState(THInventorySubScreen startingScreen)
            : base()
        {
            // create the map UI Window
            mMapWindow = new THMapWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
            mMapWindow.SetText(DalviLin.mGame.GetText().GetText("MAP_TITLE").ToUpper());

            // create the main pause menu UI Window for the inventory
            mInventoryWindow = new THInventoryWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
            mInventoryWindow.SetText(DalviLin.mGame.GetText().GetText("INVENTORY_TITLE"));

            // create the skills UI Window
            mSkillWindow = new THSkillWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
            mSkillWindow.SetText(DalviLin.mGame.GetText().GetText("SKILLS_TITLE"));

            // create the notes UI Window
            mNotesWindow = new THNotesWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
            mNotesWindow.SetText(DalviLin.mGame.GetText().GetText("NOTES_TITLE"));

            // Create the password interface.
            mPasswordWindow = new THPasswordWindow(DalviLin.mGame.mContent, WINDOW_BOUNDS, false);
            mPasswordWindow.SetText(DalviLin.mGame.GetText().GetText("PASSWORD_TITLE"));

            // MAP SCREEN ALWAYS EXISTS FIRST.
            mIndexToSubScreen[mWindows.Count] = THInventorySubScreen.START;
            mSubScreenToIndex[THInventorySubScreen.START] = mWindows.Count;
            mWindows.Add(mMapWindow);

            // INVENTORY SCREEN IS ALWAYS SECOND.
            mIndexToSubScreen[mWindows.Count] = THInventorySubScreen.INVENTORY;
            mSubScreenToIndex[THInventorySubScreen.INVENTORY] = mWindows.Count;
            mWindows.Add(mInventoryWindow);

            // ADD A SKILLS SCREEN IF THE HERO HAS THE AMASHILAMA ARM.
            if (DalviLin.mGame.GetCurrentSave().IsItemAcquired("ArmAmashilama"))
            {
                mIndexToSubScreen[mWindows.Count] = THInventorySubScreen.SKILLS;
                mSubScreenToIndex[THInventorySubScreen.SKILLS] = mWindows.Count;
                mWindows.Add(mSkillWindow);
            }

            // ADD A NOTES SCREEN.
            mIndexToSubScreen[mWindows.Count] = THInventorySubScreen.NOTES;
            mSubScreenToIndex[THInventorySubScreen.NOTES] = mWindows.Count;
            mWindows.Add(mNotesWindow);

            // ADD A PASSWORD SCREEN IF THE HERO HAS THE EQUIPMENT.
            if (DalviLin.mGame.GetCurrentSave().IsItemAcquired("PasswordTool"))
            {
                // ADD THE PASSWORD SCREEN TO THE WINDOW.
                mIndexToSubScreen[mWindows.Count] = THInventorySubScreen.PASSWORD;
                mSubScreenToIndex[THInventorySubScreen.PASSWORD] = mWindows.Count;
                mWindows.Add(mPasswordWindow);
            }

            // CORRECT THE SUB SCREEN IF ITS PAGE IS NOT PRESENT.
            if (!mSubScreenToIndex.ContainsKey(startingScreen))
            {
                startingScreen = THInventorySubScreen.START;
            }

            THUIComponent ltButton;
            THUIComponent rtButton;
            // Medium-font line height, used to centre shorter button graphics on the header line.
            float lineHeight = DalviLin.mGame.GetMediumFont().GetLineHeight();

            // Runs only after every page is in mWindows, because each header needs the titles of
            // both ring neighbours.
            for (int i = 0; i < mWindows.Count; i++)
            {
                THInventorySubScreen subScreen = mIndexToSubScreen[i];

                // Gamepad players see the icons bound to the page-left and page-right actions;
                // keyboard players see the bound key names as coloured text.
                if (THInput.UsingGamepad())
                {
                    // create the << and >> buttons
                    ltButton = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.InventoryLeft));
                    rtButton = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.InventoryRight));
                }
                else
                {
                    // create the << and >> buttons
                    ltButton = new THTextBlock(
                        DalviLin.mGame.GetMediumFont(),
                        DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.InventoryLeft).ToUpper(),
                        Vector2.Zero,
                        (int)SCREEN_WIDTH,
                        false,
                        1);
                    ltButton.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);

                    rtButton = new THTextBlock(
                        DalviLin.mGame.GetMediumFont(),
                        DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.InventoryRight).ToUpper(),
                        Vector2.Zero,
                        (int)SCREEN_WIDTH,
                        false,
                        1);
                    rtButton.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
                }

                // position the << and >> buttons
                float y = FRAME_BORDER;
                float buttonHeight = ltButton.GetBounds().Height;

                if (buttonHeight < lineHeight)
                {
                    y += (int)((lineHeight - buttonHeight) / 2.0f);
                }

                y -= DalviLin.mGame.GetMediumFont().GetOffset().Y;

                ltButton.SetPosition(new Vector2(FRAME_BORDER, y));
                // The left button sits FRAME_BORDER in from the left, and the right one is placed
                // so its right edge is FRAME_BORDER inside WINDOW_BOUNDS.Width.
                rtButton.SetPosition(new Vector2(WINDOW_BOUNDS.Width - FRAME_BORDER - rtButton.GetBounds().Width, y));

                // add the buttons to the header
                THWindow window = mWindows[i];
                // Neighbours come from the ring helpers, so the first page's previous is the last
                // page; since map, inventory and notes are always present, both neighbours differ
                // from this window.
                THWindow nextWindow = mWindows[mSubScreenToIndex[GetNextScreen(subScreen)]];
                THWindow previousWindow = mWindows[mSubScreenToIndex[GetPreviousScreen(subScreen)]];

                // nextText, placed beside the left button, carries the previous page's title, and
                // previousText, beside the right button, carries the next page's title, so each
                // label sits by the button that leads to that page.
                THTextBlock nextText = new THTextBlock(DalviLin.mGame.GetMediumFont(), previousWindow.GetText(), Vector2.Zero, (int)SCREEN_WIDTH, false, 1);
                nextText.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);

                THTextBlock previousText = new THTextBlock(DalviLin.mGame.GetMediumFont(), nextWindow.GetText(), Vector2.Zero, (int)SCREEN_WIDTH, false, 1);
                previousText.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);

                float textY = 0;
                Vector2 nextPos = new Vector2(ltButton.GetBounds().Right + 8, textY);
                // The right label ends 8 pixels before the right button, mirroring the left
                // label's 8-pixel gap after the left button.
                Vector2 previousPos = new Vector2(rtButton.GetBounds().Left - previousText.GetBounds().Width - 8, textY);

                // Both labels share a Y that centres a text line on the left button; a button
                // taller than the line moves the labels down, a shorter one moves them up.
                textY = (int)(ltButton.GetBounds().Top + ((buttonHeight - lineHeight) / 2));
                nextPos.Y = textY;
                previousPos.Y = textY;

                nextText.SetPosition(nextPos);
                previousText.SetPosition(previousPos);

                window.AddComponent(ltButton);
                window.AddComponent(rtButton);
                window.AddComponent(nextText);
                window.AddComponent(previousText);
            }

            // set the current sub screen based off the input
            mSubScreen = startingScreen;

            // set the current window reference
            mCurrentWindow = mWindows[mSubScreenToIndex[startingScreen]];
        }

        /// <summary>
        /// Gameplay stays paused while the screen is up; Update unpauses it only when leaving
        /// through RETURN_TO_GAME.
        /// </summary>
        public override void Initialize()
        {
            DalviLin.mGame.SetGameplayPaused(true);

            // Every window is initialised, including any not in the ring, before visibility is
            // set.
            mInventoryWindow.Initialize();
            mSkillWindow.Initialize();
            mMapWindow.Initialize();
            mNotesWindow.Initialize();
            mPasswordWindow.Initialize();

            // make all windows invisible
            foreach (THWindow window in mWindows)
            {
                window.SetVisible(false);
            }

            // make the active window visible, and open it
            mCurrentWindow.SetVisible(true);
            mCurrentWindow.Open(true);

            base.Initialize();
        }

        /// <summary>
        /// Steps one slot forward and wraps to slot 0 past the end; e.g. with three pages, NOTES at
        /// slot 2 gives index 3, which wraps to START.
        /// </summary>
        private THInventorySubScreen GetNextScreen(THInventorySubScreen currentSubScreen)
        {
            int index = mSubScreenToIndex[currentSubScreen];
            index++;

            if (index >= mWindows.Count)
            {
                index = 0;
            }

            return mIndexToSubScreen[index];
        }

        /// <summary>
        /// Steps one slot back and wraps to the last slot below zero; e.g. START at slot 0 gives
        /// -1, which becomes slot 2 with three pages.
        /// </summary>
        private THInventorySubScreen GetPreviousScreen(THInventorySubScreen currentSubScreen)
        {
            int index = mSubScreenToIndex[currentSubScreen];

            index--;

            if (index < 0)
            {
                index = mWindows.Count - 1;
            }

            return mIndexToSubScreen[index];
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // update the visible windows
            foreach (THWindow window in mWindows)
            {
                if (window.GetVisible())
                {
                    window.Update(elapsedFrames);
                }
            }

            switch (mSubState)
            {
                case THInventorySubState.GET_INPUT:
                    // Accumulates elapsed frames until the opening delay has passed; before that,
                    // no page switch or window input is read.
                    mFrameCount += elapsedFrames;

                    if (mFrameCount >= DELAY_FRAMES)
                    {
                        mLastSubScreen = mSubScreen;

                        // Right is checked first, so pressing both directions in one frame moves
                        // to the next page.
                        if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.InventoryRight))
                        {
                            mSlideDir = -1;
                            mSubScreen = GetNextScreen(mSubScreen);
                        }
                        else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.InventoryLeft))
                        {
                            mSlideDir = 1;
                            mSubScreen = GetPreviousScreen(mSubScreen);
                        }

                        // should we switch pages?
                        if (mSubScreen != mLastSubScreen)
                        {
                            // make all windows invisible, then just make the ones that are sliding visible
                            foreach (THWindow window in mWindows)
                            {
                                window.SetVisible(false);
                            }

                            mPreviousWindow = mWindows[mSubScreenToIndex[mLastSubScreen]];
                            mCurrentWindow = mWindows[mSubScreenToIndex[mSubScreen]];

                            mPreviousWindow.SetVisible(true);
                            mCurrentWindow.SetVisible(true);

                            // Distance from the resting X to the right screen edge, 432 - 24 =
                            // 408, so the off-screen positions are 432 on the right and 24 - 408 =
                            // -384 on the left.
                            float screenDist = SCREEN_WIDTH - WINDOW_BOUNDS.X;

                            // Moving forward, the new page enters from 432 and the old one leaves
                            // to -384; moving back, the new page enters from -384 and the old one
                            // leaves to 432.
                            if (mSlideDir < 0)
                            {
                                mNewScreenStartX = SCREEN_WIDTH;
                                mNewScreenEndX = WINDOW_BOUNDS.X;
                                mPreviousScreenStartX = WINDOW_BOUNDS.X;
                                mPreviousScreenEndX = WINDOW_BOUNDS.X - screenDist;                            
                            }
                            else
                            {
                                mNewScreenStartX = WINDOW_BOUNDS.X - screenDist;
                                mNewScreenEndX = WINDOW_BOUNDS.X;
                                mPreviousScreenStartX = WINDOW_BOUNDS.X;
                                mPreviousScreenEndX = SCREEN_WIDTH;
                            }

                            // set initial positions of both screens
                            mCurrentWindow.SetPosition(new Vector2(mNewScreenStartX, WINDOW_BOUNDS.Y));
                            mPreviousWindow.SetPosition(new Vector2(mPreviousScreenStartX, WINDOW_BOUNDS.Y));

                            // open the current window if it isn't open yet
                            if (!mCurrentWindow.IsOpen())
                            {
                                mCurrentWindow.OpenImmediate();
                            }

                            // change the window
                            DalviLin.mGame.mAudio.mWindowSlideSound.Play();
                            mSubState = THInventorySubState.SLIDE;
                            // mSlideCount restarts for each slide while mFrameCount is left alone,
                            // so input is read again right after the slide ends.
                            mSlideCount = 0;
                        }
                        else
                        {
                            // Each page's window reports through GetInput whether the player asked
                            // to leave; a true result closes the current window and switches to
                            // RETURN_TO_GAME to wait for it.
                            switch (mSubScreen)
                            {
                                case THInventorySubScreen.START:
                                    // get input from the start window
                                    if (mMapWindow.GetInput(elapsedFrames))
                                    {
                                        // close the window
                                        mCurrentWindow.Close(true);

                                        mSubState = THInventorySubState.RETURN_TO_GAME;
                                    }
                                    break;

                                case THInventorySubScreen.INVENTORY:
                                    // get input from the inventory window
                                    if (mInventoryWindow.GetInput(elapsedFrames))
                                    {
                                        // close the window
                                        mCurrentWindow.Close(true);

                                        mSubState = THInventorySubState.RETURN_TO_GAME;
                                    }
                                    break;

                                case THInventorySubScreen.SKILLS:
                                    // get input from the skill window
                                    if (mSkillWindow.GetInput(elapsedFrames))
                                    {
                                        // close the window
                                        mCurrentWindow.Close(true);

                                        mSubState = THInventorySubState.RETURN_TO_GAME;
                                    }
                                    break;

                                case THInventorySubScreen.NOTES:
                                    // get input from the notes window
                                    if (mNotesWindow.GetInput(elapsedFrames))
                                    {
                                        // close the window
                                        mCurrentWindow.Close(true);

                                        mSubState = THInventorySubState.RETURN_TO_GAME;
                                    }
                                    break;
                                case THInventorySubScreen.PASSWORD:
                                    // get input from the password window
                                    if (mPasswordWindow.GetInput(elapsedFrames))
                                    {
                                        // close the window
                                        mCurrentWindow.Close(true);

                                        mSubState = THInventorySubState.RETURN_TO_GAME;
                                    }
                                    break;
                            }
                        }                       
                    }
                    break;

                case THInventorySubState.SLIDE:
                    // The ratio is clamped to 1, so frames that overshoot still land both windows
                    // exactly on their end X; e.g. 6 of 12 frames gives 0.5, and SmoothStep(432,
                    // 24, 0.5) puts a forward slide's new page at 228.
                    mSlideCount += elapsedFrames;
                    float slideRatio = mSlideCount / SLIDE_IN_DURATION;

                    slideRatio = MathHelper.Clamp(slideRatio, 0, 1.0f);

                    float slideX = MathHelper.SmoothStep(mNewScreenStartX, mNewScreenEndX, slideRatio);
                    float prevSlideX = MathHelper.SmoothStep(mPreviousScreenStartX, mPreviousScreenEndX, slideRatio);

                    mCurrentWindow.SetPosition(new Vector2(slideX, WINDOW_BOUNDS.Y));
                    mPreviousWindow.SetPosition(new Vector2(prevSlideX, WINDOW_BOUNDS.Y));

                    // have we finished sliding?
                    if (mSlideCount >= SLIDE_IN_DURATION)
                    {
                        // hide the previous window, we're completely done with it
                        mPreviousWindow.SetVisible(false);                        

                        mSubState = THInventorySubState.GET_INPUT;
                    }
                    break;

                case THInventorySubState.RETURN_TO_GAME:
                    // wait for the current window to completely close
                    if (mCurrentWindow.IsFinished())
                    {
                        DalviLin.mGame.SetGameplayPaused(false);
                        return false;
                    }
                    break;
            }

            // save the last screen open
            DalviLin.mGame.GetCurrentSave().mLastMapSubScreen = mSubScreen;

            return true;
        }

        /// <summary>
        /// Calls Draw on every page in the ring, visible or not, then the base state's Draw.
        /// </summary>
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            foreach (THWindow window in mWindows)
            {
                window.Draw(spriteBatch);
            }

            return base.Draw(spriteBatch);
        }
    }
}
