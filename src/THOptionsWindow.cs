/*
 * Shows the top options menu: a heading plus five centered labels that a cursor group moves
 * between. Choosing a label builds a sub-window for controller, keyboard, video, audio or
 * accessibility settings, opens it and switches to CONFIG_WINDOW. In that state input goes only to
 * the child until it returns something other than CONTINUE, and then the menu closes it and takes
 * input again. Cancelling from the menu saves the settings data to Settings.xml and returns CANCEL
 * to the caller. Initialize must run after construction, because it fetches the cursor and does
 * the first layout.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THOptionsWindow : THGenericConfigWindow
    {
        private const int TITLE_X = 0;
        private const int TITLE_Y = 16;
        private const int FRAME_BORDER = 8;
        private const int MENU_Y = 56;
        private const int MENU_WIDTH = 256;
        private const int MENU_INDENT = 16;
        private const int VERTICAL_SPACING = 16;
        private const int SECTION_SPACING = 20;

        private THGenericConfigWindow mGenericConfigWindow;
        Point mCursorPos = Point.Zero;

        /// <summary>
        /// Read once, when the class is first used. DalviLin.mGame must already exist by then.
        /// </summary>
        public static Color SELECTION_COLOR = DalviLin.mGame.GetGameConstants().mHeadingColor;

        THCursorGroup mCursorGroup;
        THUISprite mCursor;

        enum THOptionsWindowState
        {
            MAKE_SELECTION,
            CONFIG_WINDOW
        };

        /// <summary>
        /// Starts at MAKE_SELECTION, the enum's default value, since the constructor never sets it.
        /// </summary>
        THOptionsWindowState mState;

        THTextBlock mWindowedOrFullscreenTitle;
        THTextBlock mHeadingText;
        THTextBlock mVideoText;
        THTextBlock mAudioText;
        THTextBlock mControllerConfigurationText;
        THTextBlock mKeyboardConfigurationText;
        THTextBlock mAccessibilityText;

        /// <summary>
        /// Kept so that the sub-windows built in GetInput use the same content manager as this
        /// window.
        /// </summary>
        ContentManager mContent;

        public THOptionsWindow(ContentManager content, RectangleF bounds, bool startOpen)
            : base(content, bounds, startOpen)
        {
            mContent = content;

            THSettingsData settingsData = DalviLin.mGame.GetSettingsData();

            SetStyle(1, DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
                DalviLin.mGame.GetGameConstants().mFrameOuterBGColor,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                0f, 0f);

            // Sets the frame's open and close rate to twice its open rate after SetStyle has run.
            mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2);

            mCursorGroup = new THNearestCursorGroup(this);
            mCursorGroup.SetEnableDisableSelections(false);
            mCursorGroup.Initialize("CursorSprite");

            Vector2 position = new Vector2(TITLE_X, TITLE_Y);
            // The heading is uppercased and centered across the window width less 16 pixels. It is
            // the only text added with AddComponent; the menu labels below are registered only
            // through AddStop.
            mHeadingText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("OPTIONS_TITLE").ToUpper(), position, (int)bounds.Width - 16, false);
            mHeadingText.SetAlignment(THTextAlignment.Center);
            mHeadingText.SetColor(DalviLin.mGame.GetGameConstants().mHeadingColor);
            mHeadingText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
            AddComponent(mHeadingText);

            string controllerTitle = "OPTIONS_CONTROLLER_CONFIG_TITLE";
            {
                // Stops are added in this order, so stop index 0 is the controller label and the
                // order runs controller, keyboard, video, audio, accessibility. Each label's
                // position is left at zero here and set later by UpdateLayout.
                mControllerConfigurationText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText(controllerTitle), Vector2.Zero, MENU_WIDTH, false);
                mControllerConfigurationText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                mCursorGroup.AddStop(mControllerConfigurationText);
            }

            string keyboardTitle = "OPTIONS_KEYBOARD_CONFIG_TITLE";
            {
                mKeyboardConfigurationText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText(keyboardTitle), Vector2.Zero, MENU_WIDTH, false);
                mKeyboardConfigurationText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                mCursorGroup.AddStop(mKeyboardConfigurationText);
            }

            string videoTitle = "VIDEO_TITLE";
            {
                mVideoText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText(videoTitle), Vector2.Zero, MENU_WIDTH, false);
                mVideoText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                mCursorGroup.AddStop(mVideoText);
            }

            string audioTitle = "AUDIO_TITLE";
            {
                mAudioText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText(audioTitle), Vector2.Zero, MENU_WIDTH, false);
                mAudioText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                mCursorGroup.AddStop(mAudioText);
            }

            string accessibilityTitle = "ACCESSIBILITY_TITLE";
            {
                // Unlike the other menu labels, the accessibility text is uppercased.
                mAccessibilityText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText(accessibilityTitle).ToUpper(), Vector2.Zero, MENU_WIDTH, false);
                mAccessibilityText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                mCursorGroup.AddStop(mAccessibilityText);
            }
        }

        public override void Initialize()
        {
            // The cursor is fetched here, after the group was initialized in the constructor. It
            // is then placed on stop 0, the controller label, before the labels are laid out.
            mCursor = mCursorGroup.GetCursor();
            mCursorGroup.SetCursorAtStop(0, false);

            UpdateLayout();
            UpdateHighlighting();
        }

        /// <summary>
        /// Centers the menu on its widest label and stacks the labels 24 pixels apart, starting at
        /// MENU_Y. With a window 344 wide and a widest label of 121, menuX is (int)(223) / 2 = 111,
        /// and the rows land at y 56, 80, 104, 128 and 152.
        /// </summary>
        internal void UpdateLayout()
        {
            float maxX = mControllerConfigurationText.GetBounds().Width;
            maxX = Math.Max(maxX, mKeyboardConfigurationText.GetBounds().Width);
            maxX = Math.Max(maxX, mVideoText.GetBounds().Width);
            maxX = Math.Max(maxX, mAudioText.GetBounds().Width);
            maxX = Math.Max(maxX, mAccessibilityText.GetBounds().Width);
            int menuX = (int)(mBounds.Width - maxX) / 2;

            int y = MENU_Y;

            mControllerConfigurationText.SetPosition(new Vector2(menuX, y));
            y += 24;

            mKeyboardConfigurationText.SetPosition(new Vector2(menuX, y));
            y += 24;

            mVideoText.SetPosition(new Vector2(menuX, y));
            y += 24;

            mAudioText.SetPosition(new Vector2(menuX, y));
            y += 24;

            mAccessibilityText.SetPosition(new Vector2(menuX, y));
            y += 24;

            // The stops have just moved, so the cursor is set on its current stop again to follow
            // the new position.
            mCursorGroup.SetCursorAtStop(mCursorGroup.GetCurrentIndex());
        }

        internal void UpdateHighlighting()
        {
        }

        public override THConfigWindowResult GetInput(float elapsedFrames)
        {
            // The settings object is used only when saving on cancel.
            THSettingsData settings = DalviLin.mGame.GetSettingsData();

            UpdateHighlighting();

            switch (mState)
            {
                case THOptionsWindowState.MAKE_SELECTION:
                    {
                        Point cursorPos = mCursorPos;

                        // Cancel is checked first, so it wins over OK if both are pressed in the
                        // same frame.
                        if (DalviLin.mGame.mInput.CancelDepressed())
                        {
                            // Clearing the results first means the result checked below belongs to
                            // this save. The out-of-space dialog is shown only when the result is
                            // out-of-disk-space and still marked dirty, and the dirty flag is
                            // cleared once it has been handled. CANCEL is returned whatever the
                            // save result.
                            THSaveManager.ClearResults();
                            DalviLin.mGame.GetSaveManager().SaveObject(settings, "Settings.xml");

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
                            // If the current stop matches none of the labels, nothing opens and
                            // the state stays MAKE_SELECTION.
                            THUIComponent stop = mCursorGroup.GetCurrentStop();

                            if (stop == mControllerConfigurationText)
                            {
                                // The controller and keyboard windows use a 432 by 240 rectangle
                                // at x 0, while the video, audio and accessibility windows use 344
                                // by 240 at x 44. Each sub-window is created closed, initialized
                                // and then opened before the state changes.
                                RectangleF bounds = new RectangleF(0, 0, 432, 240);
                                mGenericConfigWindow = new THControllerConfigWindow(mContent, bounds, false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mState = THOptionsWindowState.CONFIG_WINDOW;
                            }
                            else if (stop == mKeyboardConfigurationText)
                            {
                                RectangleF bounds = new RectangleF(0, 0, 432, 240);
                                mGenericConfigWindow = new THKeyboardConfigWindow(mContent, bounds, false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mState = THOptionsWindowState.CONFIG_WINDOW;
                            }
                            else if (stop == mVideoText)
                            {
                                RectangleF bounds = new RectangleF(44, 0, 344, 240);
                                mGenericConfigWindow = new THVideoOptionsWindow(mContent, bounds, false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mState = THOptionsWindowState.CONFIG_WINDOW;
                            }
                            else if (stop == mAudioText)
                            {
                                RectangleF bounds = new RectangleF(44, 0, 344, 240);
                                mGenericConfigWindow = new THAudioOptionsWindow(mContent, bounds, false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mState = THOptionsWindowState.CONFIG_WINDOW;
                            }
                            else if (stop == mAccessibilityText)
                            {
                                RectangleF bounds = new RectangleF(44, 0, 344, 240);
                                mGenericConfigWindow = new THAccessibilityWindow(mContent, bounds, false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mState = THOptionsWindowState.CONFIG_WINDOW;
                            }

                            UpdateHighlighting();
                        }
                    }
                    break;

                case THOptionsWindowState.CONFIG_WINDOW:
                    // Only the child reads input in this state. When it returns anything but
                    // CONTINUE, the child is closed and the menu takes input again on the next
                    // call. This method still returns CONTINUE, so the caller never sees the
                    // child's result.
                    if (mGenericConfigWindow.GetInput(elapsedFrames) != THConfigWindowResult.CONTINUE)
                    {
                        mGenericConfigWindow.Close();
                        mState = THOptionsWindowState.MAKE_SELECTION;
                    }
                    break;
            }
            return THConfigWindowResult.CONTINUE;
        }

        public override void Update(float elapsedFrames)
        {
            // The cursor stays still while a sub-window has focus.
            if (mState == THOptionsWindowState.MAKE_SELECTION)
            {
                mCursorGroup.Update(elapsedFrames);
            }

            // The child stays referenced after Close until IsFinished reports true, so it keeps
            // being updated and drawn until then and is dropped only at that point.
            if (mGenericConfigWindow != null)
            {
                mGenericConfigWindow.Update(elapsedFrames);
                if (mGenericConfigWindow.IsFinished())
                {
                    mGenericConfigWindow = null;
                }
            }

            base.Update(elapsedFrames);
        }

        /// <summary>
        /// The child is drawn after the base window's contents. When this window is hidden, neither
        /// one is drawn.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!mVisible)
            {
                return;
            }

            base.Draw(spriteBatch);

            if (mGenericConfigWindow != null)
            {
                mGenericConfigWindow.Draw(spriteBatch);
            }
        }
    };
};
