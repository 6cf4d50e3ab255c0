/*
 * Runs the options menu screen, where the player opens a controller, keyboard, video, audio or
 * accessibility configuration window or picks a language. The constructor makes the frameless
 * window and cursor group, and Initialize must run before Update or Draw because it creates the
 * text blocks, background, draw buffer and cursor stops. Update drives a sub-state machine:
 * FADE_IN raises screen brightness, MAKE_SELECTION reads OK and cancel, CONFIG_WINDOW passes input
 * to the open window until it stops returning CONTINUE, FADE_OUT lowers brightness, and LOAD_NEXT
 * makes Update return false after mNextState was set to a title state. Cancel saves the settings
 * object to "Settings.xml" before fading out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THOptionsState : THPrimaryState
    {
        // Subclasses
        private enum THOptionsSubState
        {
            FADE_IN,      // Fading in
            MAKE_SELECTION, // Choosing from menu of options
            CONFIG_WINDOW, // A configuration window is open
            FADE_OUT,     // Fading out to the title
            LOAD_NEXT,    // Loading the title state
            EXIT
        };

        // Constants
        public static Color SELECTION_COLOR = DalviLin.mGame.GetGameConstants().mHeadingColor;

        private const float FADE_IN_DURATION = 30.0f;          // Time to fade in, in frames
        private const float FADE_OUT_DURATION = 30.0f;         // Time to fade out, in frames

        /// <summary>
        /// Top y of the first menu row; each following row sits 24 pixels lower.
        /// </summary>
        private const int MENU_Y = 56;
        private const int MENU_WIDTH = 256;
        /// <summary>
        /// Used as the vertical step between rows of the language grid.
        /// </summary>
        private const int MENU_INDENT = 16;

        /// <summary>
        /// Languages are laid out five to a row; LANGUAGE_COLUMN_SPACING is added to each measured
        /// label width and also to each label's x position.
        /// </summary>
        private const int NUM_LANGUAGE_COLUMNS = 5;
        private const float LANGUAGE_COLUMN_SPACING = 16.0f;

        // Dependencies
        private GraphicsDeviceManager mDeviceManager = null;
        /// <summary>
        /// Passed on to every configuration window and to the title state built on exit.
        /// </summary>
        private ContentManager mContent = null;

        // Assets
        private RenderTarget2D mDrawBuffer;
        /// <summary>
        /// Stays null when the background XML lists no sets; Update checks for that before
        /// scrolling it.
        /// </summary>
        private THParallaxSet mParallaxSet;

        // Components and data
        private THWindow mWindow;
        /// <summary>
        /// Set only while a configuration window is open or still finishing; Update drops it once
        /// IsFinished reports true.
        /// </summary>
        private THGenericConfigWindow mGenericConfigWindow;
        /// <summary>
        /// Holds the stops in the order they are added: controller, keyboard, video, audio,
        /// accessibility, then one per language, so index 0 is the controller entry.
        /// </summary>
        private THCursorGroup mCursorGroup;
        private THTextBlock mHeadingText;
        private THTextBlock mVideoText;
        private THTextBlock mAudioText;
        private THTextBlock mControllerConfigurationText;
        private THTextBlock mKeyboardConfigurationText;
        private THTextBlock mAccessibilityText;
        private THTextBlock mLanguageTitle;
        /// <summary>
        /// Position i in this list stands for THLanguageOption value i; selection and highlighting
        /// cast the index straight to the enum.
        /// </summary>
        List<THTextBlock> mLanguageOptions = new List<THTextBlock>();

        // State
        private float mFadeCount;
        /// <summary>
        /// Starts at FADE_IN, the enum's zero value, because the field is never assigned before the
        /// first Update.
        /// </summary>
        private THOptionsSubState mSubState;

        /// <summary>
        /// Only the window and cursor group are built here; the text blocks they hold are created
        /// in Initialize.
        /// </summary>
        public THOptionsState(GraphicsDeviceManager deviceManager, ContentManager content)
            : base()
        {
            mDeviceManager = deviceManager;
            mContent = content;

            mWindow = new THWindow(content, THGraphics.DEFAULT_BOUNDS, true);
            mWindow.SetWindowFrameVisible(false);

            mCursorGroup = new THNearestCursorGroup(mWindow);
        }

        // Loads graphics for this state
        public override void Initialize()
        {
            SetPaused(false);

            mFadeCount = 0.0f;

            // Allocates the off-screen buffer that Draw renders into and returns.
            RebuildRenderTargets();
            DalviLin.mGame.GetBackgroundEffect().CurrentTechnique = DalviLin.mGame.GetBackgroundEffect().Techniques["DefaultTechnique"];

            // Load backgrounds
            THParallaxXML parallaxXML = (THParallaxXML)THXMLDataLoader.Deserialize("Content/Art/Backgrounds/XML/OptionsScreensBackgrounds.xml", typeof(THParallaxXML));
            // Only the first background set in the XML is used; with none, no parallax set is
            // created.
            if (parallaxXML.mBackgroundSets.Count > 0)
            {
                THParallaxSetData data = parallaxXML.mBackgroundSets[0];
                mParallaxSet = THParallaxSet.Create(mContent, data);
            }

            mCursorGroup.Initialize("CursorSprite");
            mCursorGroup.SetEnableDisableSelections(false);

            mHeadingText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("OPTIONS_TITLE"),
                                                    new Vector2(0, 16), THGraphics.HORZ_RESOLUTION, false, 1.0f);
            mHeadingText.SetAlignment(THTextAlignment.Center);
            mHeadingText.SetColor(DalviLin.mGame.GetGameConstants().mHeadingColor);
            mHeadingText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);

            // The heading is added straight to the window rather than as a cursor stop, so the
            // cursor can never land on it.
            mWindow.AddComponent(mHeadingText);

            string configString = "OPTIONS_CONTROLLER_CONFIG_TITLE";
            mControllerConfigurationText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText(configString), 
                                                    new Vector2(0, 0), MENU_WIDTH, false, 1.0f);
            mControllerConfigurationText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            // The order of AddStop calls sets the stop indices that SetCursorAtStop and the layout
            // rely on.
            mCursorGroup.AddStop(mControllerConfigurationText);

            mKeyboardConfigurationText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("OPTIONS_KEYBOARD_CONFIG_TITLE"), 
                                                    new Vector2(0, 0), MENU_WIDTH, false, 1.0f);
            mKeyboardConfigurationText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mCursorGroup.AddStop(mKeyboardConfigurationText);

            mVideoText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("VIDEO_TITLE"),
                                                    new Vector2(0, 0), MENU_WIDTH, false, 1.0f);
            mVideoText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mCursorGroup.AddStop(mVideoText);

            mAudioText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("AUDIO_TITLE"),
                                                   new Vector2(0, 0), MENU_WIDTH, false, 1.0f);
            mAudioText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mCursorGroup.AddStop(mAudioText);

            mAccessibilityText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("ACCESSIBILITY_TITLE").ToUpper(),
                                       new Vector2(0, 0), MENU_WIDTH, false, 1.0f);
            mAccessibilityText.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mCursorGroup.AddStop(mAccessibilityText);

            mLanguageTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("OPTIONS_LANGUAGE_TITLE"),
                                                    new Vector2(0, 0), MENU_WIDTH, false, 1.0f);
            mLanguageTitle.SetTextEffects(THTextEffectsEnum.SHADOWED);
            // The language heading is a plain component, not a stop, so the cursor moves from the
            // accessibility entry straight into the language grid.
            mWindow.AddComponent(mLanguageTitle);

            string[] langNames = Enum.GetNames(typeof(THLanguageOption));
            for (int i = 0; i < langNames.Length; i++)
            {
                // Casting i pairs each name with value i, which holds while the enum's values run
                // 0, 1, 2 and so on, since GetNames returns names in value order.
                THLanguageOption option = (THLanguageOption)i;
                // Each label uses the medium font for its own language and the text key "OPTIONS_"
                // followed by the enum name.
                THTextBlock langText = new THTextBlock(DalviLin.mGame.GetMediumFont(option), DalviLin.mGame.GetText().GetText("OPTIONS_" + langNames[i]),
                                                        new Vector2(0,0), 240, false, 1.0f);
                langText.SetColor(SELECTION_COLOR);
                langText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                mCursorGroup.AddStop(langText);
                mLanguageOptions.Add(langText);
            }

            // Puts the cursor on the controller configuration entry.
            mCursorGroup.SetCursorAtStop(0);

            // Layout measures the bounds of every block, so it has to wait until all of them
            // exist.
            UpdateLayout();
            UpdateHighlighting();
        }

        public override void Shutdown()
        {
            // Releases the background and hands the draw buffer back to the pool before the base
            // class shuts down.
            mParallaxSet.Shutdown();

            THRenderTargetPool.Free(ref mDrawBuffer);

            base.Shutdown();
        }

        public override void RebuildRenderTargets()
        {
            // Freeing first returns the old buffer to the pool, so a resize does not keep two
            // buffers for this state.
            THRenderTargetPool.Free(ref mDrawBuffer);
            mDrawBuffer = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(),
                                                        "OptionsState_DrawBuffer", RenderTargetUsage.DiscardContents);
        }

        /// <summary>
        /// Centers the menu horizontally on the widest of the six entries and the language grid,
        /// stacks the entries 24 pixels apart from MENU_Y, and places the languages in rows of five
        /// below them; UpdateLanguage calls it again because new text changes every width.
        /// </summary>
        internal void UpdateLayout()
        {
            // The widest block determines the menu width
            float menuWidth = mControllerConfigurationText.GetBounds().Width;
            menuWidth = Math.Max(menuWidth, mKeyboardConfigurationText.GetBounds().Width);
            menuWidth = Math.Max(menuWidth, mVideoText.GetBounds().Width);
            menuWidth = Math.Max(menuWidth, mAudioText.GetBounds().Width);
            menuWidth = Math.Max(menuWidth, mAccessibilityText.GetBounds().Width);
            menuWidth = Math.Max(menuWidth, mLanguageTitle.GetBounds().Width);            
            
            // Set up Language options and calculate menu width
            string[] langNames = Enum.GetNames(typeof(THLanguageOption));
            // Rows needed for the grid, rounded up: seven languages give ceil(7 / 5) = 2 rows, the
            // second holding two labels.
            int vertCount = (int)Math.Ceiling((double)langNames.Length / NUM_LANGUAGE_COLUMNS);
            int curCount = 0;
            float columnWidth = 0;
            for (int i = 0; i < vertCount; i++)
            {
                // The curCount limit ends the last row early when the language count is not a
                // multiple of five.
                for (int j = 0; j < NUM_LANGUAGE_COLUMNS && curCount < langNames.Length; j++, curCount++)
                {
                    THTextBlock langText = mLanguageOptions[curCount];
                    // All columns share one width, the widest label plus spacing: a widest label
                    // of 64 pixels gives columnWidth 80.
                    columnWidth = Math.Max(columnWidth, langText.GetBounds().Width + LANGUAGE_COLUMN_SPACING);
                }
            }
            // The grid always counts as five columns wide, even with fewer languages, so 80-pixel
            // columns need 400 pixels.
            menuWidth = Math.Max(menuWidth, columnWidth * NUM_LANGUAGE_COLUMNS);
                
            // The difference is cast to int before halving: a 400-pixel menu on a 480-pixel screen
            // gives an offset of 40, and a menu wider than the screen gives a negative offset.
            int menuXOffset = (int)(THGraphics.HORZ_RESOLUTION - menuWidth) / 2;
            int menuYOffset = MENU_Y;
            
            // Set positions
            mControllerConfigurationText.SetPosition(new Vector2(menuXOffset, menuYOffset));
            // With MENU_Y at 56 the entries land at y 56, 80, 104, 128, 152 and 176, and the first
            // language row at 200.
            menuYOffset += 24;
            mKeyboardConfigurationText.SetPosition(new Vector2(menuXOffset, menuYOffset));
            menuYOffset += 24;
            mVideoText.SetPosition(new Vector2(menuXOffset, menuYOffset));
            menuYOffset += 24;
            mAudioText.SetPosition(new Vector2(menuXOffset, menuYOffset));
            menuYOffset += 24;
            mAccessibilityText.SetPosition(new Vector2(menuXOffset, menuYOffset));
            menuYOffset += 24;
            mLanguageTitle.SetPosition(new Vector2(menuXOffset, menuYOffset));
            menuYOffset += 24;            
            curCount = 0;
            for (int i = 0; i < vertCount; i++)
            {
                for (int j = 0; j < NUM_LANGUAGE_COLUMNS && curCount < mLanguageOptions.Count; j++, curCount++)
                {
                    // Each label sits one spacing right of its column start: offset 40,
                    // columnWidth 80 and j = 2 give x = 40 + 160 + 16 = 216.
                    mLanguageOptions[curCount].SetPosition(new Vector2(menuXOffset + j * columnWidth + LANGUAGE_COLUMN_SPACING, menuYOffset));
                }
                // Language rows are 16 pixels apart, tighter than the 24-pixel menu rows.
                menuYOffset += MENU_INDENT;
            }

            // Re-selecting the current stop moves the cursor to where that block now sits after
            // the blocks are repositioned.
            mCursorGroup.SetCursorAtStop(mCursorGroup.GetCurrentIndex());
        }


        /// <summary>
        /// Switches the game to the new language, then resets font and text on every block so each
        /// one measures correctly before UpdateLayout recenters everything.
        /// </summary>
        internal void UpdateLanguage(THLanguageOption option)
        {
            // Must run first, because the fonts and text fetched below come from the newly set
            // language.
            DalviLin.mGame.InitializeLanguage(option);

            mHeadingText.SetFont(DalviLin.mGame.GetHeadingFont());
            mHeadingText.SetText(DalviLin.mGame.GetText().GetText("OPTIONS_TITLE"));

            mVideoText.SetFont(DalviLin.mGame.GetMediumFont());
            mVideoText.SetText(DalviLin.mGame.GetText().GetText("VIDEO_TITLE"));

            mAudioText.SetFont(DalviLin.mGame.GetMediumFont());
            mAudioText.SetText(DalviLin.mGame.GetText().GetText("AUDIO_TITLE"));

            mAccessibilityText.SetFont(DalviLin.mGame.GetMediumFont());
            mAccessibilityText.SetText(DalviLin.mGame.GetText().GetText("ACCESSIBILITY_TITLE").ToUpper());

            string configString = "OPTIONS_CONTROLLER_CONFIG_TITLE";
            mControllerConfigurationText.SetFont(DalviLin.mGame.GetMediumFont());
            mControllerConfigurationText.SetText(DalviLin.mGame.GetText().GetText(configString));

            mKeyboardConfigurationText.SetFont(DalviLin.mGame.GetMediumFont());
            mKeyboardConfigurationText.SetText(DalviLin.mGame.GetText().GetText("OPTIONS_KEYBOARD_CONFIG_TITLE"));

            mLanguageTitle.SetFont(DalviLin.mGame.GetMediumFont());
            mLanguageTitle.SetText(DalviLin.mGame.GetText().GetText("OPTIONS_LANGUAGE_TITLE"));
            for (int i = 0; i < mLanguageOptions.Count; i++)
            {
                THLanguageOption langOption = (THLanguageOption)i;
                // Each language label keeps the font for its own language while its text comes
                // from the newly active language.
                mLanguageOptions[i].SetFont(DalviLin.mGame.GetMediumFont(langOption));
                mLanguageOptions[i].SetText(DalviLin.mGame.GetText().GetText("OPTIONS_" + langOption.ToString()));
            }

            UpdateLayout();
        }

        /// <summary>
        /// Enables exactly the one language label matching the current choice and disables the
        /// rest; the saved setting wins once mLanguageSet is true, and otherwise the game's current
        /// language is used.
        /// </summary>
        internal void UpdateHighlighting()
        {
            // Language options
            THLanguageOption curOption;
            if (DalviLin.mGame.GetSettingsData().mLanguageSet)
            {
                curOption = DalviLin.mGame.GetSettingsData().mLanguage;
            }
            else
            {
                curOption = DalviLin.mGame.GetLanguage();
            }
            for (int i = 0; i < mLanguageOptions.Count; i++)
            {
                if (i == (int)curOption)
                {
                    mLanguageOptions[i].SetEnabled(true);
                }
                else
                {
                    mLanguageOptions[i].SetEnabled(false);
                }
            }
        }

        /// <summary>
        /// Returns true while the options screen is still running and false once the fade-out has
        /// finished.
        /// </summary>
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            if (mParallaxSet != null)
            {
                mParallaxSet.Update(elapsedFrames, mCamera, DalviLin.mGraphics.GetDrawBounds());
            }

            // Update life time configuration window or this state window
            if (mGenericConfigWindow != null)
            {
                mGenericConfigWindow.Update(elapsedFrames);
                if (mGenericConfigWindow.IsFinished())
                {
                    mGenericConfigWindow = null;
                }
            }
            else if (mWindow != null)
            {
                mWindow.Update(elapsedFrames);

                mCursorGroup.Update(elapsedFrames);
            }
    
            switch (mSubState)
            {
                case THOptionsSubState.FADE_IN:
                {
                    // Brightness rises linearly: at one elapsed frame per update it gains 1/30
                    // each time and reaches full after 30 frames.
                    mFadeCount += elapsedFrames;

                    float pct = mFadeCount / FADE_IN_DURATION;
                    pct = MathHelper.Clamp(pct, 0.0f, 1.0f);

                    DalviLin.mGraphics.SetScreenBrightness(pct);

                    if (mFadeCount >= FADE_IN_DURATION)
                    {
                        mSubState = THOptionsSubState.MAKE_SELECTION;
                    }
                    break;
                }

                case THOptionsSubState.MAKE_SELECTION:
                {
                    // Cancel saves the settings before leaving, so language and configuration
                    // changes persist.
                    if (DalviLin.mGame.mInput.CancelDepressed())
                    {
                        // Save settings
                        THSaveManager.ClearResults();
                        DalviLin.mGame.GetSaveManager().SaveObject(DalviLin.mGame.GetSettingsData(), "Settings.xml");

                        bool result = true;
                        // The result is acted on only when it is known and marked dirty, and the
                        // flag is cleared so the same result is not handled twice.
                        if (THSaveManager.GetSaveResult() != THSaveResult.Unknown && THSaveManager.mSaveResultDirty)
                        {
                            THSaveManager.mSaveResultDirty = false;
                            if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
                            {
                                THSaveManager.DisplayOutOfSpaceDialog();
                                // On a full disk the dialog is shown and the state stays in
                                // MAKE_SELECTION, so cancel can be pressed again; any other result
                                // goes on to the fade-out.
                                result = false;
                            }
                        }
                        if (result)
                        {
                            DalviLin.mGame.mAudio.mDialogCloseSound.Play();
                            mNextState = new THTitleState(mDeviceManager, mContent, false);
                            mSubState = THOptionsSubState.FADE_OUT;
                        }
                    }
                    else
                    {
                        if (DalviLin.mGame.mInput.OKDepressed())
                        {
                            DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

                            // The cast gives null for a stop that is not a THTextBlock; then
                            // Contains is false and the equality checks below decide.
                            THTextBlock currentBlock = mCursorGroup.GetCurrentStop() as THTextBlock;
                            if (mLanguageOptions.Contains(currentBlock))
                            {
                                THLanguageOption newOption = (THLanguageOption)mLanguageOptions.IndexOf(currentBlock);
                                // Choosing the language already in use changes nothing and does
                                // not rebuild the text.
                                if (DalviLin.mGame.GetLanguage() != newOption)
                                {
                                    DalviLin.mGame.GetSettingsData().mLanguage = newOption;
                                    // Flags the choice as explicit, so UpdateHighlighting reads it
                                    // from the settings from now on.
                                    DalviLin.mGame.GetSettingsData().mLanguageSet = true;
                                    UpdateLanguage(newOption);
                                }
                            }
                            else if (mCursorGroup.GetCurrentStop() == mControllerConfigurationText)
                            {
                                // Open Controller configuration options
                                mGenericConfigWindow = new THControllerConfigWindow(mContent, new RectangleF(0, 0, THGraphics.HORZ_RESOLUTION, THGraphics.VERT_RESOLUTION), false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mSubState = THOptionsSubState.CONFIG_WINDOW;
                            }
                            else if (mCursorGroup.GetCurrentStop() == mKeyboardConfigurationText)
                            {
                                // Open keyboard configuration options
                                mGenericConfigWindow = new THKeyboardConfigWindow(mContent, new RectangleF(0, 0, THGraphics.HORZ_RESOLUTION, THGraphics.VERT_RESOLUTION), false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mSubState = THOptionsSubState.CONFIG_WINDOW;
                            }
                            else if (mCursorGroup.GetCurrentStop() == mVideoText)
                            {
                                // Open video options
                                mGenericConfigWindow = new THVideoOptionsWindow(mContent, new RectangleF(0, 0, THGraphics.HORZ_RESOLUTION, THGraphics.VERT_RESOLUTION), false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mSubState = THOptionsSubState.CONFIG_WINDOW;
                            }
                            else if (mCursorGroup.GetCurrentStop() == mAudioText)
                            {
                                // Open audio options
                                mGenericConfigWindow = new THAudioOptionsWindow(mContent, new RectangleF(0, 0, THGraphics.HORZ_RESOLUTION, THGraphics.VERT_RESOLUTION), false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mSubState = THOptionsSubState.CONFIG_WINDOW;
                            }
                            else if (mCursorGroup.GetCurrentStop() == mAccessibilityText)
                            {
                                // Open accessibility options
                                mGenericConfigWindow = new THAccessibilityWindow(mContent, new RectangleF(0, 0, THGraphics.HORZ_RESOLUTION, THGraphics.VERT_RESOLUTION), false);
                                mGenericConfigWindow.Initialize();
                                mGenericConfigWindow.Open(true);
                                mSubState = THOptionsSubState.CONFIG_WINDOW;
                            }
                            // Runs after every OK press, so the highlight follows a new language
                            // choice at once.
                            UpdateHighlighting();
                        }
                    }
                    break;
                }

                case THOptionsSubState.CONFIG_WINDOW:
                {
                    // Any result other than CONTINUE closes the window and returns to the menu;
                    // the window keeps being updated and drawn until it reports finished.
                    THConfigWindowResult result = mGenericConfigWindow.GetInput(elapsedFrames);
                    if (result != THConfigWindowResult.CONTINUE)
                    {
                        mGenericConfigWindow.Close();
                        mSubState = THOptionsSubState.MAKE_SELECTION;
                    }
                    break;
                }

                // Fading out to the title
                case THOptionsSubState.FADE_OUT:
                {
                    // The fade-out starts from whatever brightness is current: from 1.0 at one
                    // frame per update it drops 1/30 a step and ends after 30 steps.
                    float pct = DalviLin.mGraphics.GetScreenBrightness();
                    pct -= elapsedFrames / FADE_OUT_DURATION;
                    // The clamp turns any overshoot below zero into exactly 0, which lets the
                    // equality check below trigger.
                    pct = MathHelper.Clamp(pct, 0.0f, 1.0f);

                    DalviLin.mGraphics.SetScreenBrightness(pct);

                    if (pct == 0.0f)
                    {
                        mSubState = THOptionsSubState.LOAD_NEXT;
                    }
                    break;
                }

                // At the end of the options state, load the next state
                case THOptionsSubState.LOAD_NEXT:
                    // The title state was set as mNextState when cancel was accepted.
                    return false;
            }

            return true;
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            int beat = (int)DalviLin.mGame.mAudio.GetBeatCount();

            // Everything below goes to this state's buffer, which is returned to the caller
            // instead of being drawn to the screen here.
            DalviLin.mGraphics.SetRenderTarget(mDrawBuffer);
            
            mParallaxSet.Draw(spriteBatch, mCamera,
                new RectangleF(0, 0, mCamera.GetPixelBounds().Width, mCamera.GetPixelBounds().Height),
                1.0f);

            if (mWindow != null)
            {
                mWindow.Draw(spriteBatch);
            }

            // Drawn last, so an open configuration window covers the menu.
            if (mGenericConfigWindow != null)
            {
                mGenericConfigWindow.Draw(spriteBatch);
            }

            return mDrawBuffer;
        }
    }
}
