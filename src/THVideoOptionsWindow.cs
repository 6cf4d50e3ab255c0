/*
 * Runs the video settings window, where the player picks windowed or fullscreen, a window scale
 * from 1 to 5, and vertical sync on or off. The constructor builds text blocks. Section titles
 * become plain window components, and each choosable option becomes a stop of a nearest-cursor
 * group. Initialize lays out the rows and marks the current values. Each frame, GetInput reads the
 * shared settings object, writes a confirmed choice into it and applies it to the graphics at
 * once. On cancel it saves the settings to Settings.xml and reports CANCEL.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	internal class THVideoOptionsWindow : THGenericConfigWindow
	{
        /// <summary>
        /// Stop indices follow the AddStop order in the constructor: 0 windowed, 1 fullscreen, 2 to
        /// 6 the scales 1X to 5X, 7 vsync on, 8 vsync off.
        /// </summary>
        private THCursorGroup mCursorGroup = null;
        private THUISprite mCursor = null;

        /// <summary>
        /// Only one state exists, so GetInput always handles input through the MAKE_SELECTION
        /// branch.
        /// </summary>
        enum THVideoOptionsWindowState
        {
            MAKE_SELECTION,
        }
        THVideoOptionsWindowState mState = THVideoOptionsWindowState.MAKE_SELECTION;

		THTextBlock mWindowedOrFullscreenTitle = null;
        THTextBlock mHeadingText = null;
        THTextBlock mWindowedText = null;
        THTextBlock mFullScreenText = null;
        THTextBlock mWindowScaleTitle = null;
        THTextBlock m1XText = null;
        THTextBlock m2XText = null;
        THTextBlock m3XText = null;
        THTextBlock m4XText = null;
        THTextBlock m5XText = null;
        THTextBlock mVSyncTitle = null;
        THTextBlock mVSyncOnText = null;
        THTextBlock mVSyncOffText = null;

		/// <summary>
		/// Static, so it is read from the game constants once, when the class is first used;
		/// DalviLin.mGame must already exist by then.
		/// </summary>
		public static Color SELECTION_COLOR = DalviLin.mGame.GetGameConstants().mHeadingColor;

        /// <summary>
        /// The heading spans the window width minus FRAME_BORDER on each side, so a 320-wide window
        /// gives a 304-pixel heading.
        /// </summary>
        const int TITLE_X = 0;
        const int TITLE_Y = 16;
        const int FRAME_BORDER = 8;

		const int MENU_Y = 48;
		const int MENU_WIDTH = 256;
		const int MENU_INDENT = 16;
		/// <summary>
		/// VERTICAL_SPACING doubles as a horizontal gap: it is the row step after a title, the
		/// indent of option rows and the gap between options on one row. SECTION_SPACING is the
		/// step after an option row.
		/// </summary>
		const int VERTICAL_SPACING = 16;
		const int SECTION_SPACING = 20;

        Point mCursorPos = Point.Zero;

        public THVideoOptionsWindow(ContentManager content, RectangleF bounds, bool startOpen) :
            base(content, bounds, startOpen)
        {
            DalviLin.mGame.GetSettingsData();

            SetStyle(1,
                     DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
                     DalviLin.mGame.GetGameConstants().mFrameOuterBGColor,
                     THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                     THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                     0, 0);
            mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2);

			// The cursor group must exist before any AddStop call below, and it is given this
			// window.
			mCursorGroup = new THNearestCursorGroup(this);
            // UpdateHighlighting sets each option's enabled state itself; the group's own
            // enable/disable of selections is switched off here.
            mCursorGroup.SetEnableDisableSelections(false);
			mCursorGroup.Initialize("CursorSprite");

            Vector2 titlePos = new Vector2(TITLE_X, TITLE_Y);

            mHeadingText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("VIDEO_TITLE").ToUpper(), titlePos, (int)bounds.Width - FRAME_BORDER - FRAME_BORDER, false, 1.0f);
            mHeadingText.SetAlignment(THTextAlignment.Center);
            mHeadingText.SetColor(DalviLin.mGame.GetGameConstants().mHeadingColor);
            mHeadingText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
            AddComponent(mHeadingText);

            // Titles are added with AddComponent and are not cursor stops. All positions start at
            // zero and are set in UpdateLayout once text widths are known.
            mWindowedOrFullscreenTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_WINDOWED_OR_FULLSCREEN"), Vector2.Zero, MENU_WIDTH, false, 1.0f);
            mWindowedOrFullscreenTitle.SetTextEffects(THTextEffectsEnum.SHADOWED);
            AddComponent(mWindowedOrFullscreenTitle);

			mWindowedText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_WINDOWED"), Vector2.Zero, MENU_WIDTH, false, 1.0f);
			mWindowedText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			// Options go through AddStop rather than AddComponent, so the cursor can land on them
			// and GetInput can compare the current stop with these fields.
			mCursorGroup.AddStop(mWindowedText);

            mFullScreenText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_FULLSCREEN"), Vector2.Zero, MENU_WIDTH, false, 1.0f);
            mFullScreenText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mCursorGroup.AddStop(mFullScreenText);

			mWindowScaleTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_WINDOW_SCALE"), Vector2.Zero, MENU_WIDTH, false, 1.0f);
			mWindowScaleTitle.SetTextEffects(THTextEffectsEnum.SHADOWED);
			AddComponent(mWindowScaleTitle);

			// Scale and vsync options are 240 wide rather than MENU_WIDTH and are tinted with
			// SELECTION_COLOR; the windowed and fullscreen options keep their default color.
			m1XText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_1X"), Vector2.Zero, 240, false, 1.0f);
			m1XText.SetColor(SELECTION_COLOR);
			m1XText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			mCursorGroup.AddStop(m1XText);

			m2XText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_2X"), Vector2.Zero, 240, false, 1.0f);
			m2XText.SetColor(SELECTION_COLOR);
			m2XText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			mCursorGroup.AddStop(m2XText);

			m3XText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_3X"), Vector2.Zero, 240, false, 1.0f);
			m3XText.SetColor(SELECTION_COLOR);
			m3XText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			mCursorGroup.AddStop(m3XText);

			m4XText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_4X"), Vector2.Zero, 240, false, 1.0f);
			m4XText.SetColor(SELECTION_COLOR);
			m4XText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			mCursorGroup.AddStop(m4XText);

			m5XText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_5X"), Vector2.Zero, 240, false, 1.0f);
			m5XText.SetColor(SELECTION_COLOR);
			m5XText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			mCursorGroup.AddStop(m5XText);

			mVSyncTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VSYNC_TITLE"), Vector2.Zero, MENU_WIDTH, false, 1.0f);
			mVSyncTitle.SetTextEffects(THTextEffectsEnum.SHADOWED);
			AddComponent(mVSyncTitle);

			mVSyncOnText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("ON"), Vector2.Zero, 240, false, 1.0f);
			mVSyncOnText.SetColor(SELECTION_COLOR);
			mVSyncOnText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			mCursorGroup.AddStop(mVSyncOnText);

			mVSyncOffText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("OFF"), Vector2.Zero, 240, false, 1.0f);
			mVSyncOffText.SetColor(SELECTION_COLOR);
			mVSyncOffText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			mCursorGroup.AddStop(mVSyncOffText);
        }

        /// <summary>
        /// The cursor goes to stop 0 (windowed) before UpdateLayout, which puts it back on its
        /// current stop after the stops have moved. Highlighting comes last.
        /// </summary>
        public override void Initialize()
        {
            mCursor = mCursorGroup.GetCursor();

			mCursorGroup.SetCursorAtStop(0, false);

			UpdateLayout();		
            UpdateHighlighting();
        }

        /// <summary>
        /// Centers the menu block by estimating its widest row, then places every title and option
        /// from top to bottom. With MENU_Y 48 the rows land at y 48 (first title), 64
        /// (windowed/fullscreen), 84 (scale title), 100 (scales), 120 (vsync title) and 136
        /// (on/off).
        /// </summary>
        internal void UpdateLayout()
        {
            float width = 0;
            width = (float)Math.Max(width, this.mWindowedOrFullscreenTitle.GetBounds().Width);
            width = (float)Math.Max(width, mWindowedText.GetBounds().Width + VERTICAL_SPACING + mFullScreenText.GetBounds().Width);
            // The scale row is estimated as five times the 5X text width plus 80, which matches
            // its layout: a 16-pixel indent plus four 16-pixel gaps. If 5X measured 20 pixels, the
            // estimate would be 180.
            width = (float)Math.Max(width, m5XText.GetBounds().Width * 5 + 80);
            width = (float)Math.Max(width, this.mVSyncTitle.GetBounds().Width);

            // The difference is cast to int before halving, so the division is an integer one. A
            // 320-wide window and a 181-pixel block give x = 69. A block wider than the window
            // gives a negative x.
            int x = (int)(mBounds.Width - width) / 2;

            int y = MENU_Y;

            mWindowedOrFullscreenTitle.SetPosition(new Vector2(x, y));
            y += VERTICAL_SPACING;

			mWindowedText.SetPosition(new Vector2(x + VERTICAL_SPACING, y));
			mFullScreenText.SetPosition(new Vector2(x + VERTICAL_SPACING + mWindowedText.GetBounds().Width + VERTICAL_SPACING, y));
			y += SECTION_SPACING;
            
			mWindowScaleTitle.SetPosition(new Vector2(x, y));
			y += VERTICAL_SPACING;

			m1XText.SetPosition(new Vector2(x + 16, y));		
			// Each scale option starts at the previous one's right edge plus 16, so these lines
			// must run in order: each reads the bounds of the block placed on the line before.
			m2XText.SetPosition(new Vector2(m1XText.GetBounds().Right + VERTICAL_SPACING, y));		
			m3XText.SetPosition(new Vector2(m2XText.GetBounds().Right + VERTICAL_SPACING, y));		
			m4XText.SetPosition(new Vector2(m3XText.GetBounds().Right + VERTICAL_SPACING, y));		
			m5XText.SetPosition(new Vector2(m4XText.GetBounds().Right + VERTICAL_SPACING, y));		
			y += SECTION_SPACING;

			mVSyncTitle.SetPosition(new Vector2(x, y));
			y += VERTICAL_SPACING;

			mVSyncOnText.SetPosition(new Vector2(x + VERTICAL_SPACING, y));
			mVSyncOffText.SetPosition(new Vector2(x + VERTICAL_SPACING + mVSyncOnText.GetBounds().Width + VERTICAL_SPACING, y));
			y += SECTION_SPACING;

			// Puts the cursor back on its current stop so it follows that stop to its new
			// position.
			mCursorGroup.SetCursorAtStop(mCursorGroup.GetCurrentIndex());
        }

        /// <summary>
        /// Reads the shared settings on every call and marks each current value by enabling its
        /// option and disabling the other options in the same group.
        /// </summary>
        internal void UpdateHighlighting()
        {
            if (DalviLin.mGame.GetSettingsData().mFullscreen == false)
            {
                mWindowedText.SetEnabled(true);
                mFullScreenText.SetEnabled(false);
            }
            else
            {
                mWindowedText.SetEnabled(false);
                mFullScreenText.SetEnabled(true);
            }

			// All five scales are cleared first, so a scale outside 1 to 5 leaves every scale
			// option disabled.
			m1XText.SetEnabled(false);
			m2XText.SetEnabled(false);
			m3XText.SetEnabled(false);
			m4XText.SetEnabled(false);
			m5XText.SetEnabled(false);

			switch (DalviLin.mGame.GetSettingsData().mWindowScale)
			{
				case 1: 
					m1XText.SetEnabled(true);
					break;

				case 2: 
					m2XText.SetEnabled(true);
					break;

				case 3: 
					m3XText.SetEnabled(true);
					break;

				case 4: 
					m4XText.SetEnabled(true);
					break;

				case 5: 
					m5XText.SetEnabled(true);
					break;
			}

			if (DalviLin.mGame.GetSettingsData().mVSync)
			{
				mVSyncOnText.SetEnabled(true);
				mVSyncOffText.SetEnabled(false);
			}
			else
			{
				mVSyncOnText.SetEnabled(false);
				mVSyncOffText.SetEnabled(true);
			}
        }

		/// <summary>
		/// It returns CANCEL only when cancel is pressed and CONTINUE in every other case,
		/// including after a confirmed choice.
		/// </summary>
		public override THConfigWindowResult GetInput(float elapsedFrames)
		{
            THSettingsData settings = DalviLin.mGame.GetSettingsData();

            // Refreshing before input shows setting changes made elsewhere.
            UpdateHighlighting();

            switch (mState)
            {
                case THVideoOptionsWindowState.MAKE_SELECTION:
                    {
                        if (DalviLin.mGame.mInput.CancelDepressed())
                        {
                            // Results are cleared before saving so the check below reflects only
                            // this save. Settings reach disk only on this path: choices confirmed
                            // with OK are applied but not saved until the window is cancelled.
                            THSaveManager.ClearResults();
                            DalviLin.mGame.GetSaveManager().SaveObject(settings, "Settings.xml");
                            // A failure is reported once, because the dirty flag is cleared here,
                            // and only an out-of-disk-space result shows a dialog. CANCEL is
                            // returned whether or not the save succeeded.
                            if (THSaveManager.GetSaveResult() != THSaveResult.Ok && THSaveManager.mSaveResultDirty)
                            {
                                THSaveManager.mSaveResultDirty = false;
                                if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
                                {
                                    THSaveManager.DisplayOutOfSpaceDialog();
                                }
                            }

                            return THConfigWindowResult.CANCEL;
                        }
                        else if (DalviLin.mGame.mInput.OKDepressed())
                        {
                            DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

                            // The current stop is compared by reference with the option fields. A
                            // stop that matches none of them changes nothing, though the confirm
                            // sound has already played.
                            THUIComponent comp = mCursorGroup.GetCurrentStop();

                            if (comp == this.mWindowedText)
                            {
                                DalviLin.mGame.GetSettingsData().mFullscreen = false;
                                // Each branch writes one setting and calls ApplySettings at once,
                                // so the display changes as soon as OK is pressed.
                                DalviLin.mGraphics.ApplySettings();
                            }
                            else if (comp == mFullScreenText)
                            {
                                DalviLin.mGame.GetSettingsData().mFullscreen = true;
                                DalviLin.mGraphics.ApplySettings();
                            }
                            else if (comp == m1XText)
                            {
                                DalviLin.mGame.GetSettingsData().mWindowScale = 1;
                                DalviLin.mGraphics.ApplySettings();
                            }
                            else if (comp == m2XText)
                            {
                                DalviLin.mGame.GetSettingsData().mWindowScale = 2;
                                DalviLin.mGraphics.ApplySettings();
                            }
                            else if (comp == m3XText)
                            {
                                DalviLin.mGame.GetSettingsData().mWindowScale = 3;
                                DalviLin.mGraphics.ApplySettings();
                            }
                            else if (comp == m4XText)
                            {
                                DalviLin.mGame.GetSettingsData().mWindowScale = 4;
                                DalviLin.mGraphics.ApplySettings();
                            }
                            else if (comp == m5XText)
                            {
                                DalviLin.mGame.GetSettingsData().mWindowScale = 5;
                                DalviLin.mGraphics.ApplySettings();
                            }
                            else if (comp == mVSyncOnText)
                            {
                                DalviLin.mGame.GetSettingsData().mVSync = true;
                                DalviLin.mGraphics.ApplySettings();
                            }
                            else if (comp == mVSyncOffText)
                            {
                                DalviLin.mGame.GetSettingsData().mVSync = false;
                                DalviLin.mGraphics.ApplySettings();
                            }
                          
                            // Re-marks the options at once so the new value shows in the same
                            // frame.
                            UpdateHighlighting();

                        }
                    }
                    break;
            }

			return THConfigWindowResult.CONTINUE;
		}

        public override void Update(float elapsedFrames)
        {	
            mCursorGroup.Update(elapsedFrames);
            base.Update(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            // Nothing is drawn while the window is hidden; otherwise the base class draws it.
            if (!mVisible)
            {
                return;
            }
            base.Draw(spriteBatch);
        }
	}
}
