/*
 * Builds and runs a settings window with four stepped sliders (enemy damage, player damage, game
 * speed, platform contrast) and an on/off flicker-reduction toggle, all editing the game's shared
 * settings object in place. The constructor turns each stored float into an integer bar step,
 * creates the labels and bars, and lays them out as one centred column. Initialize places the
 * cursor on the first slider and syncs the toggle labels. GetInput then handles one action per
 * call: left/right step the slider under the cursor or flip flicker reduction, OK flips flicker
 * reduction, and cancel writes the settings to disk and closes the window. Every accepted change
 * goes through OnSettingsChange, which writes all four bars back into the settings and refreshes
 * their labels.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// A config window whose sliders are THHealthBarUI bars kept in step with integer fields; the
    /// integer steps, not the floats in the settings, are what the input code edits.
    /// </summary>
    internal class THAccessibilityWindow : THGenericConfigWindow
    {
        /// <summary>
        /// GetInput switches on this; mState is never given an initial value, so it starts at
        /// MAKE_SELECTION, the enum's zero value.
        /// </summary>
        enum THAccessibilityWindowState
        {
            MAKE_SELECTION,
            AWAIT_OK_RELEASE,

            UPDATE_PLAYER_DAMAGE,
            UPDATE_ENEMY_DAMAGE,
            UPDATE_GAME_SPEED,
        }

        /// <summary>
        /// Static, so it is read from the game constants once, when the type is first initialized,
        /// and DalviLin.mGame must already exist by then. Both flicker-reduction labels get this
        /// colour, so only the enabled state set in UpdateHighlighting differs between them.
        /// </summary>
        public static Color SELECTION_COLOR = DalviLin.mGame.GetGameConstants().mHeadingColor;

        private const int TITLE_X = 0;
        private const int TITLE_Y = 0;
        private const int FRAME_BORDER = 8;
        /// <summary>
        /// Y of the first slider title; the layout pass below stacks every row downward from here.
        /// </summary>
        private const int MENU_Y = 32;
        private const int MENU_WIDTH = 256;

        private const int MENU_INDENT = 16;
        private const int VERTICAL_SPACING = 16;
        private const int SECTION_SPACING = 20;

        private THCursorGroup mCursorGroup;
        private THTextBlock mTitleText;
        private THTextBlock mHelpText;

        private THUISprite mCursor;
        Point mCursorPos = Point.Zero;
        int mPreviousCursorIndex = -1;
        THAccessibilityWindowState mState;

        private THTextBlock mEnemyDamageTitle;
        private THHealthBarUI mEnemyDamageBar;
        private THTextBlock mEnemyDamageText;
        /// <summary>
        /// Bar steps map linearly to the multiplier: multiplier = bar / MAX_ENEMY_DAMAGE_BAR *
        /// MAX_ENEMY_DAMAGE_SETTINGS, so the 20 steps are 0.1 apart and cover 0.0 to 2.0.
        /// </summary>
        private const float MAX_ENEMY_DAMAGE_SETTINGS = 2.0f;
        private const int MAX_ENEMY_DAMAGE_BAR = 20;
        private int mEnemyDamageBarValue = 10;
        
        private THTextBlock mPlayerDamageTitle;
        private THHealthBarUI mPlayerDamageBar;
        private THTextBlock mPlayerDamageText;
        /// <summary>
        /// Same mapping with a 4.0 top: 20 steps of 0.2 each, covering 0.0 to 4.0.
        /// </summary>
        private const float MAX_PLAYER_DAMAGE_SETTINGS = 4.0f;
        private const int MAX_PLAYER_DAMAGE_BAR = 20;
        private int mPlayerDamageBarValue = 10;

        private THTextBlock mGameSpeedTitle;
        private THHealthBarUI mGameSpeedBar;
        private THTextBlock mGameSpeedText;
        /// <summary>
        /// Ten steps of 0.1; GetInput never lets the bar go below 1, so the speed multiplier stays
        /// between 0.1 and 1.0.
        /// </summary>
        private const float MAX_GAME_SPEED_SETTINGS = 1.0f;
        private const int MAX_GAME_SPEED_BAR = 10;
        private int mGameSpeedBarValue = 10;

        private THTextBlock mPlatformContrastTitle;
        private THHealthBarUI mPlatformContrastBar;
        private THTextBlock mPlatformContrastText;
        /// <summary>
        /// Twenty steps of 0.1, so contrast runs from 0.0 to 2.0.
        /// </summary>
        private const float MAX_PLATFORM_CONTRAST_SETTINGS = 2.0f;
        private const int MAX_PLATFORM_CONTRAST_BAR = 20;
        private int mPlatformContrastBarValue = 0;

        private THTextBlock mFlickerReductionTitle;
        private THTextBlock mFlickerReductionOnText;
        private THTextBlock mFlickerReductionOffText;

        public THAccessibilityWindow(Microsoft.Xna.Framework.Content.ContentManager content,
                                        RectangleF bounds,
                                        bool startOpen)
            : base(content, bounds, startOpen)
        {
            // The settings object is shared game state; this window reads it here and later writes
            // directly into it, with no separate copy to revert.
            THSettingsData settingsData = DalviLin.mGame.GetSettingsData();

            // The int cast truncates, so a stored value between steps drops to the step below: 1.0
            // / 2.0 * 20 = 10, and 1.05 gives 10.5, stored as 10. The next OnSettingsChange then
            // writes 1.0 back, because it rebuilds every multiplier from these integers.
            float toBar = settingsData.mEnemyDamageMultiplier / MAX_ENEMY_DAMAGE_SETTINGS * MAX_ENEMY_DAMAGE_BAR;
            mEnemyDamageBarValue = (int)toBar;

            // Example: a player multiplier of 1.0 gives 1.0 / 4.0 * 20 = 5, and 2.0 gives 10.
            toBar = settingsData.mPlayerDamageMultiplier / MAX_PLAYER_DAMAGE_SETTINGS * MAX_PLAYER_DAMAGE_BAR;
            mPlayerDamageBarValue = (int)toBar;

            // No division is needed because MAX_GAME_SPEED_SETTINGS is 1.0; a multiplier of 0.5
            // gives bar 5 and 1.0 gives bar 10.
            toBar = settingsData.mGameSpeedMultiplier * (float)MAX_GAME_SPEED_BAR;
            mGameSpeedBarValue = (int)toBar;

            // Example: contrast 0.0 gives bar 0 and 1.0 gives bar 10.
            toBar = settingsData.mPlatformContrast / MAX_PLATFORM_CONTRAST_SETTINGS * MAX_PLATFORM_CONTRAST_BAR;
            mPlatformContrastBarValue = (int)toBar;

            SetStyle(1,
                    DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
                    DalviLin.mGame.GetGameConstants().mFrameOuterBGColor,
                    THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                    THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                    0.0f,
                    0.0f);
            // Doubles the open/close speed that SetStyle left on the frame.
            mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2.0f);


            // Stops are indexed in the order they are added below: enemy bar 0, player bar 1, game
            // speed bar 2, contrast bar 3, flicker On label 4. GetInput identifies the current
            // stop by comparing it against these fields, so reordering the AddStop calls changes
            // only the cursor order, not the behaviour.
            mCursorGroup = new THUpDownCursorGroup(this);
            mCursorGroup.SetEnableDisableSelections(false);
            mCursorGroup.Initialize("CursorSprite");

            // pos is reused: the title sits at the window origin and the help text near the
            // bottom; every other element starts at Vector2.Zero and is placed in the layout pass
            // further down.
            Vector2 pos = new Vector2(0.0f, 0.0f);
            {
                mTitleText = new THTextBlock(DalviLin.mGame.GetHeadingFont(),
                                            DalviLin.mGame.GetText().GetText("ACCESSIBILITY_TITLE").ToUpper(),
                                            pos,
                                            (int)bounds.Width - 2 * FRAME_BORDER,
                                            false,
                                            1.0f);
                mTitleText.SetAlignment(THTextAlignment.Center);
                mTitleText.SetColor(DalviLin.mGame.GetGameConstants().mHeadingColor);
                mTitleText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
                AddComponent(mTitleText);


                // The help line is placed 24 pixels above the bottom of the window bounds.
                pos = new Vector2(0.0f, (int)bounds.Height - 24);

                // Starts on the enemy-damage description because the cursor starts on that bar.
                // GetInput replaces the text whenever the cursor index differs from
                // mPreviousCursorIndex.
                mHelpText = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                            DalviLin.mGame.GetText().GetText("ENEMY_DAMAGE_MULTIPLIER_DESC"),
                                            pos,
                                            (int)bounds.Width - 2 * FRAME_BORDER,
                                            false,
                                            1.0f);
                mHelpText.SetAlignment(THTextAlignment.Center);
                AddComponent(mHelpText);

                mEnemyDamageTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                            DalviLin.mGame.GetText().GetText("ENEMY_DAMAGE_MULTIPLIER_TITLE"),
                                            Vector2.Zero,
                                            MENU_WIDTH,
                                            false,
                                            1.0f);
                mEnemyDamageTitle.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mEnemyDamageTitle);

                // The bars are handed to the cursor group as stops rather than passed to
                // AddComponent. Their positions are set later, once the widths of every row are
                // known.
                mEnemyDamageBar = new THHealthBarUI(content, "HealthFG", "HealthBG", 1.0f, Vector2.Zero);
                mEnemyDamageBar.SetColor(Color.Red);
                mEnemyDamageBar.SetHP(mEnemyDamageBarValue, MAX_ENEMY_DAMAGE_BAR);
                mCursorGroup.AddStop(mEnemyDamageBar);

                // The "0.#" format shows at most one decimal and drops a trailing zero, so 1.0
                // shows as "1" and 1.5 as "1.5".
                mEnemyDamageText = new THTextBlock(DalviLin.mGame.GetSmallFont(),
                                            settingsData.mEnemyDamageMultiplier.ToString("0.#"),
                                            Vector2.Zero,
                                            MENU_WIDTH,
                                            false,
                                            1.0f);
                mEnemyDamageText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mEnemyDamageText);

                mPlayerDamageTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                            DalviLin.mGame.GetText().GetText("PLAYER_DAMAGE_MULTIPLIER_TITLE"),
                                            Vector2.Zero,
                                            MENU_WIDTH,
                                            false,
                                            1.0f);
                mPlayerDamageTitle.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mPlayerDamageTitle);

                mPlayerDamageBar = new THHealthBarUI(content, "HealthFG", "HealthBG", 1.0f, Vector2.Zero);
                mPlayerDamageBar.SetColor(Color.Red);
                mPlayerDamageBar.SetHP(mPlayerDamageBarValue, MAX_PLAYER_DAMAGE_BAR);
                mCursorGroup.AddStop(mPlayerDamageBar);

                mPlayerDamageText = new THTextBlock(DalviLin.mGame.GetSmallFont(),
                                            settingsData.mPlayerDamageMultiplier.ToString("0.#"),
                                            Vector2.Zero,
                                            MENU_WIDTH,
                                            false,
                                            1.0f);
                mPlayerDamageText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mPlayerDamageText);

                mGameSpeedTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                            DalviLin.mGame.GetText().GetText("GAME_SPEED_MULTIPLIER_TITLE"),
                                            Vector2.Zero,
                                            MENU_WIDTH,
                                            false,
                                            1.0f);
                mGameSpeedTitle.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mGameSpeedTitle);

                mGameSpeedBar = new THHealthBarUI(content, "HealthFG", "HealthBG", 1.0f, Vector2.Zero);
                mGameSpeedBar.SetColor(Color.Red);
                mGameSpeedBar.SetHP(mGameSpeedBarValue, MAX_GAME_SPEED_BAR);
                mCursorGroup.AddStop(mGameSpeedBar);

                mGameSpeedText = new THTextBlock(DalviLin.mGame.GetSmallFont(),
                                            settingsData.mGameSpeedMultiplier.ToString("0.#"),
                                            Vector2.Zero,
                                            MENU_WIDTH,
                                            false,
                                            1.0f);
                mGameSpeedText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mGameSpeedText);

                mPlatformContrastTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                            DalviLin.mGame.GetText().GetText("PLATFORM_CONTRAST_TITLE"),
                                            Vector2.Zero,
                                            MENU_WIDTH,
                                            false,
                                            1.0f);
                mPlatformContrastTitle.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mPlatformContrastTitle);

                mPlatformContrastBar = new THHealthBarUI(content, "HealthFG", "HealthBG", 1.0f, Vector2.Zero);
                mPlatformContrastBar.SetColor(Color.Red);
                mPlatformContrastBar.SetHP(mPlatformContrastBarValue, MAX_PLATFORM_CONTRAST_BAR);
                mCursorGroup.AddStop(mPlatformContrastBar);

                mPlatformContrastText = new THTextBlock(DalviLin.mGame.GetSmallFont(),
                                            settingsData.mPlatformContrast.ToString("0.#"),
                                            Vector2.Zero,
                                            MENU_WIDTH,
                                            false,
                                            1.0f);
                mPlatformContrastText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mPlatformContrastText);

                mFlickerReductionTitle = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                            DalviLin.mGame.GetText().GetText("FLICKER_REDUCTION_TITLE"),
                                            Vector2.Zero,
                                            MENU_WIDTH,
                                            false,
                                            1.0f);
                mFlickerReductionTitle.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mFlickerReductionTitle);

                // Built at 90% of the menu width so that it and the Off label fit side by side on
                // one row.
                mFlickerReductionOnText = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                                        DalviLin.mGame.GetText().GetText("ON"),
                                                        Vector2.Zero,
                                                        (int)(MENU_WIDTH * 0.9f),
                                                        false,
                                                        1.0f);
                mFlickerReductionOnText.SetColor(SELECTION_COLOR);
                mFlickerReductionOnText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                // The On label is the only cursor stop on the flicker row; the Off label is added
                // as a plain component, so the row's toggle is driven entirely through this stop.
                mCursorGroup.AddStop(mFlickerReductionOnText);

                mFlickerReductionOffText = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                            DalviLin.mGame.GetText().GetText("OFF"),
                                            Vector2.Zero,
                                            (int)(MENU_WIDTH * 0.9f),
                                            false,
                                            1.0f);
                mFlickerReductionOffText.SetColor(SELECTION_COLOR);
                mFlickerReductionOffText.SetTextEffects(THTextEffectsEnum.SHADOWED);
                AddComponent(mFlickerReductionOffText);

                // Finds the widest row so the whole column can be centred as one block. A slider
                // row counts its bar plus its value text, and the flicker row counts On + gap +
                // Off, matching how those rows are positioned below. The value texts are measured
                // with their starting strings.
                float largestTextWidth = 0.0f;
                largestTextWidth = Math.Max(largestTextWidth, mEnemyDamageTitle.GetBounds().Width);
                largestTextWidth = Math.Max(largestTextWidth, mEnemyDamageBar.GetBounds().Width + mEnemyDamageText.GetBounds().Width);

                largestTextWidth = Math.Max(largestTextWidth, mPlayerDamageTitle.GetBounds().Width);
                largestTextWidth = Math.Max(largestTextWidth, mPlayerDamageBar.GetBounds().Width + mPlayerDamageText.GetBounds().Width);

                largestTextWidth = Math.Max(largestTextWidth, mGameSpeedTitle.GetBounds().Width);
                largestTextWidth = Math.Max(largestTextWidth, mGameSpeedBar.GetBounds().Width + mGameSpeedText.GetBounds().Width);

                largestTextWidth = Math.Max(largestTextWidth, mPlatformContrastTitle.GetBounds().Width);
                largestTextWidth = Math.Max(largestTextWidth, mPlatformContrastBar.GetBounds().Width + mPlatformContrastText.GetBounds().Width);

                largestTextWidth = Math.Max(largestTextWidth, mFlickerReductionTitle.GetBounds().Width);
                // VERTICAL_SPACING serves here as the horizontal gap between On and Off; the same
                // gap is used when Off is positioned, so both places must change together.
                largestTextWidth = Math.Max(largestTextWidth, mFlickerReductionOnText.GetBounds().Width + VERTICAL_SPACING + mFlickerReductionOffText.GetBounds().Width);

                // Worked example: a window 320 wide with a widest row of 200 gives (320 - 200) / 2
                // = 60. With a widest row of 201 the integer division gives 59. If a row is wider
                // than the window, the result is negative.
                int centeredX = (int)(mBounds.Width - largestTextWidth) / 2;

                // Each slider section advances by VERTICAL_SPACING (16) and then SECTION_SPACING
                // (20). Titles land at y 32, 68, 104 and 140 with bars at 48, 84, 120 and 156, and
                // the flicker title lands at 176.
                int renderY = MENU_Y;

                mEnemyDamageTitle.SetPosition(new Vector2(centeredX, renderY));
                renderY += VERTICAL_SPACING;
                // Bars are indented 16 pixels under their titles.
                mEnemyDamageBar.SetPosition(new Vector2(centeredX + MENU_INDENT, renderY));
                // Reads the bar's bounds after its SetPosition call, so the value text sits 8
                // pixels right of the bar's new right edge; moving this line above the bar's
                // SetPosition would measure the old position.
                mEnemyDamageText.SetPosition(new Vector2(mEnemyDamageBar.GetBounds().Right + FRAME_BORDER, renderY));
                renderY += SECTION_SPACING;

                mPlayerDamageTitle.SetPosition(new Vector2(centeredX, renderY));
                renderY += VERTICAL_SPACING;
                mPlayerDamageBar.SetPosition(new Vector2(centeredX + MENU_INDENT, renderY));
                mPlayerDamageText.SetPosition(new Vector2(mPlayerDamageBar.GetBounds().Right + FRAME_BORDER, renderY));
                renderY += SECTION_SPACING;

                mGameSpeedTitle.SetPosition(new Vector2(centeredX, renderY));
                renderY += VERTICAL_SPACING;
                mGameSpeedBar.SetPosition(new Vector2(centeredX + MENU_INDENT, renderY));
                mGameSpeedText.SetPosition(new Vector2(mGameSpeedBar.GetBounds().Right + FRAME_BORDER, renderY));
                renderY += SECTION_SPACING;

                mPlatformContrastTitle.SetPosition(new Vector2(centeredX, renderY));
                renderY += VERTICAL_SPACING;
                mPlatformContrastBar.SetPosition(new Vector2(centeredX + MENU_INDENT, renderY));
                mPlatformContrastText.SetPosition(new Vector2(mPlatformContrastBar.GetBounds().Right + FRAME_BORDER, renderY));
                renderY += SECTION_SPACING;

                mFlickerReductionTitle.SetPosition(new Vector2(centeredX, renderY));
                // The On/Off row drops by the title's measured height rather than the fixed 16
                // used for the slider rows.
                renderY += (int)mFlickerReductionTitle.GetBounds().Height;
                mFlickerReductionOnText.SetPosition(new Vector2(centeredX + MENU_INDENT, renderY));
                // Off x = centeredX + 16 + On width + 16. This needs the On label's bounds after
                // it has been positioned on the previous line.
                mFlickerReductionOffText.SetPosition(new Vector2(centeredX + MENU_INDENT + mFlickerReductionOnText.GetBounds().Width + VERTICAL_SPACING, renderY));
                renderY += SECTION_SPACING;
            }
        }

        /// <summary>
        /// Call after construction: it takes the cursor sprite from the group and resets the cursor
        /// and the toggle labels.
        /// </summary>
        public override void Initialize()
        {
            mCursor = mCursorGroup.GetCursor();
            // Stop 0 is the enemy-damage bar, which matches the help text chosen in the
            // constructor.
            mCursorGroup.SetCursorAtStop(0, false);

            UpdateHighlighting();
        }

        /// <summary>
        /// Makes exactly one of the On/Off labels enabled, according to the current
        /// mFlickerReduction value; it runs at start-up and after every change.
        /// </summary>
        internal void UpdateHighlighting()
        {
            if (DalviLin.mGame.GetSettingsData().mFlickerReduction == true)
            {
                mFlickerReductionOnText.SetEnabled(true);
                mFlickerReductionOffText.SetEnabled(false);
            }
            else
            {
                mFlickerReductionOnText.SetEnabled(false);
                mFlickerReductionOffText.SetEnabled(true);
            }
        }

        /// <summary>
        /// Rebuilds all four multipliers from the bar integers, not just the one that changed. A
        /// flicker toggle therefore also rewrites them, snapping any off-step saved value onto its
        /// step. Any accepted change, including the flicker toggle, reaches the trophy unlock.
        /// </summary>
        private void OnSettingsChange()
        {
            THSettingsData settingsData = DalviLin.mGame.GetSettingsData();

            // will unlock trophy for being on any of these bar settings
            if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Accessible))
            {
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Accessible);
            }

            // Worked example: enemy bar 11 gives 11 / 20 = 0.55, times 2.0 = 1.1, shown as "1.1".
            // Player bar 7 gives 0.35 * 4.0 = 1.4. Game speed bar 3 gives 0.3.
            float toMulti = mEnemyDamageBarValue / (float)MAX_ENEMY_DAMAGE_BAR;
            settingsData.mEnemyDamageMultiplier = toMulti * MAX_ENEMY_DAMAGE_SETTINGS;
            mEnemyDamageBar.SetHP(mEnemyDamageBarValue, MAX_ENEMY_DAMAGE_BAR);
            // The bar and its label are refreshed here, so the input code only has to change the
            // integer field and call this method.
            mEnemyDamageText.SetText(settingsData.mEnemyDamageMultiplier.ToString("0.#"));

            toMulti = mPlayerDamageBarValue / (float)MAX_PLAYER_DAMAGE_BAR;
            settingsData.mPlayerDamageMultiplier = toMulti * MAX_PLAYER_DAMAGE_SETTINGS;
            mPlayerDamageBar.SetHP(mPlayerDamageBarValue, MAX_PLAYER_DAMAGE_BAR);
            mPlayerDamageText.SetText(settingsData.mPlayerDamageMultiplier.ToString("0.#"));

            toMulti = mGameSpeedBarValue / (float)MAX_GAME_SPEED_BAR;
            settingsData.mGameSpeedMultiplier = toMulti * MAX_GAME_SPEED_SETTINGS;
            mGameSpeedBar.SetHP(mGameSpeedBarValue, MAX_GAME_SPEED_BAR);
            mGameSpeedText.SetText(settingsData.mGameSpeedMultiplier.ToString("0.#"));

            toMulti = mPlatformContrastBarValue / (float)MAX_PLATFORM_CONTRAST_BAR;
            settingsData.mPlatformContrast = toMulti * MAX_PLATFORM_CONTRAST_SETTINGS;
            mPlatformContrastBar.SetHP(mPlatformContrastBarValue, MAX_PLATFORM_CONTRAST_BAR);
            mPlatformContrastText.SetText(settingsData.mPlatformContrast.ToString("0.#"));

            // The contrast change is flagged to the tileset only when gameplay is active; outside
            // gameplay the new value just stays in the settings.
            if (DalviLin.IsGameplay())
            {
                DalviLin.GetGameplay().SetTilesetContrastDirty(true);
            }

            // Re-syncs the On/Off labels, because the flicker toggles also come through this
            // method.
            UpdateHighlighting();
        }

        /// <summary>
        /// Returns CONTINUE while the window stays open and CANCEL when it should close. Cancel,
        /// OK, Left and Right are tested as one else-if chain in that order, so at most one of them
        /// is handled per call.
        /// </summary>
        public override THConfigWindowResult GetInput(float elapsedFrames)
        {
            THSettingsData settingsData = DalviLin.mGame.GetSettingsData();

            switch (mState)
            {
                case THAccessibilityWindowState.MAKE_SELECTION:

                    // Changes are already live in the settings object; this is the only place they
                    // are written to disk.
                    if (DalviLin.mGame.mInput.CancelDepressed())
                    {
                        // ClearResults runs before the save, so the result checked below is read
                        // after this save.
                        THSaveManager.ClearResults();
                        DalviLin.mGame.GetSaveManager().SaveObject(settingsData, "Settings.xml");

                        // notify of save issues
                        if (THSaveManager.GetSaveResult() != THSaveResult.Ok)
                        {
                            // The dirty flag is cleared so that one save result is reported only
                            // once. Only out-of-disk-space shows a dialog; any other failure
                            // passes without a message here.
                            if (THSaveManager.mSaveResultDirty)
                            {
                                THSaveManager.mSaveResultDirty = false;

                                if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
                                {
                                    THSaveManager.DisplayOutOfSpaceDialog();
                                }
                            }
                        }

                        // The window closes with CANCEL whether or not the save succeeded.
                        return THConfigWindowResult.CANCEL;
                    }
                    else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
                    {
                        // flicker reduction swap
                        if (mCursorGroup.GetCurrentStop() == mFlickerReductionOnText)
                        {
                            // OK only toggles flicker reduction; on a slider stop, OK does
                            // nothing.
                            settingsData.mFlickerReduction = !settingsData.mFlickerReduction;
                            DalviLin.mGame.mAudio.mGenericSelectSound.Play();

                            OnSettingsChange();
                        }
                    }
                    else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Left))
                    {
                        // enemy dmg down
                        if (mCursorGroup.GetCurrentStop() == mEnemyDamageBar)
                        {
                            // At the floor, the value is left unchanged and only the invalid sound
                            // plays, so OnSettingsChange (and its trophy unlock and refresh) is
                            // skipped. The Math.Max below keeps the bar at 0 or above.
                            if (mEnemyDamageBarValue <= 0)
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            }
                            else
                            {
                                mEnemyDamageBarValue = Math.Max(mEnemyDamageBarValue - 1, 0);
                                OnSettingsChange();
                                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                            }
                        }
                        // player dmg down
                        else if (mCursorGroup.GetCurrentStop() == mPlayerDamageBar)
                        {
                            if (mPlayerDamageBarValue <= 0)
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            }
                            else
                            {
                                mPlayerDamageBarValue = Math.Max(mPlayerDamageBarValue - 1, 0);
                                OnSettingsChange();
                                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                            }
                        }
                        // game speed down
                        else if (mCursorGroup.GetCurrentStop() == mGameSpeedBar)
                        {
                            // Game speed floors at bar 1 instead of 0, so its multiplier can be
                            // lowered to 0.1 but never reaches 0.
                            if (mGameSpeedBarValue <= 1)
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            }
                            else
                            {
                                // Example: stepping from bar 2 gives bar 1, which OnSettingsChange
                                // writes as a speed of 0.1.
                                mGameSpeedBarValue = Math.Max(mGameSpeedBarValue - 1, 1);
                                OnSettingsChange();
                                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                            }
                        }
                        // platform constrat down
                        else if (mCursorGroup.GetCurrentStop() == mPlatformContrastBar)
                        {
                            if (mPlatformContrastBarValue <= 0)
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            }
                            else
                            {
                                mPlatformContrastBarValue = Math.Max(mPlatformContrastBarValue - 1, 0);
                                OnSettingsChange();
                                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                            }
                        }
                        else if (mCursorGroup.GetCurrentStop() == mFlickerReductionOnText)
                        {
                            // flicker reduction swap
                            settingsData.mFlickerReduction = !settingsData.mFlickerReduction;
                            // On the flicker row, Left toggles just as OK and Right do, so every
                            // direction flips the same setting.
                            DalviLin.mGame.mAudio.mGenericSelectSound.Play();

                            OnSettingsChange();
                        }
                    }
                    else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Right))
                    {
                        // enemy dmg up
                        if (mCursorGroup.GetCurrentStop() == mEnemyDamageBar)
                        {
                            // The cap is step 20, which OnSettingsChange maps to a 2.0 multiplier;
                            // at the cap only the invalid sound plays.
                            if (mEnemyDamageBarValue >= MAX_ENEMY_DAMAGE_BAR)
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            }
                            else
                            {
                                mEnemyDamageBarValue = Math.Min(mEnemyDamageBarValue + 1, MAX_ENEMY_DAMAGE_BAR);
                                OnSettingsChange();
                                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                            }
                        }
                        // player dmg up
                        else if (mCursorGroup.GetCurrentStop() == mPlayerDamageBar)
                        {
                            if (mPlayerDamageBarValue >= MAX_PLAYER_DAMAGE_BAR)
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            }
                            else
                            {
                                mPlayerDamageBarValue = Math.Min(mPlayerDamageBarValue + 1, MAX_PLAYER_DAMAGE_BAR);
                                OnSettingsChange();
                                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                            }
                        }
                        // game speed up
                        else if (mCursorGroup.GetCurrentStop() == mGameSpeedBar)
                        {
                            // Game speed tops out at bar 10, a multiplier of 1.0.
                            if (mGameSpeedBarValue >= MAX_GAME_SPEED_BAR)
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            }
                            else
                            {
                                mGameSpeedBarValue = Math.Min(mGameSpeedBarValue + 1, MAX_GAME_SPEED_BAR);
                                OnSettingsChange();
                                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                            }
                        }
                        // platform contrast up
                        else if (mCursorGroup.GetCurrentStop() == mPlatformContrastBar)
                        {
                            // The contrast cap of 20 steps maps to 2.0.
                            if (mPlatformContrastBarValue >= MAX_PLATFORM_CONTRAST_BAR)
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            }
                            else
                            {
                                mPlatformContrastBarValue = Math.Min(mPlatformContrastBarValue + 1, MAX_PLATFORM_CONTRAST_BAR);
                                OnSettingsChange();
                                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                            }
                        }
                        else if (mCursorGroup.GetCurrentStop() == mFlickerReductionOnText)
                        {
                            // flicker reduction swap
                            settingsData.mFlickerReduction = !settingsData.mFlickerReduction;
                            DalviLin.mGame.mAudio.mGenericSelectSound.Play();

                            OnSettingsChange();
                        }
                    }

                    // help text change
                    if (mCursorGroup.GetCurrentIndex() != mPreviousCursorIndex)
                    {
                        // Runs after the input branches on every MAKE_SELECTION call and reacts
                        // only to a change in the cursor index. mPreviousCursorIndex starts at -1,
                        // so the first call always sets the help text.
                        mPreviousCursorIndex = mCursorGroup.GetCurrentIndex();

                        if (mCursorGroup.GetCurrentStop() == mEnemyDamageBar)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("ENEMY_DAMAGE_MULTIPLIER_DESC"));
                        }
                        else if (mCursorGroup.GetCurrentStop() == mPlayerDamageBar)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("PLAYER_DAMAGE_MULTIPLIER_DESC"));
                        }
                        else if (mCursorGroup.GetCurrentStop() == mGameSpeedBar)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("GAME_SPEED_MULTIPLIER_DESC"));
                        }
                        else if (mCursorGroup.GetCurrentStop() == mPlatformContrastBar)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("PLATFORM_CONTRAST_DESC"));
                        }
                        else if (mCursorGroup.GetCurrentStop() == mFlickerReductionOnText || mCursorGroup.GetCurrentStop() == mFlickerReductionOffText)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("FLICKER_REDUCTION_DESC"));
                        }

                    }

                    break;

                // Ignores every input until the OK action reads as released, then returns to
                // normal selection.
                case THAccessibilityWindowState.AWAIT_OK_RELEASE:

                    // Wait for the OK button to be released
                    if (DalviLin.mGame.mInput.ActionUp(THInputActions.OK))
                    {
                        mState = THAccessibilityWindowState.MAKE_SELECTION;
                    }

                    break;
            }

            // Every path except cancel ends here, so the window stays open.
            return THConfigWindowResult.CONTINUE;
        }

        public override void Update(float elapsedFrames)
        {
            // The cursor group is updated before the base window update.
            mCursorGroup.Update(elapsedFrames);
            base.Update(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            // While the window is not visible, nothing is drawn, including the base window's
            // components.
            if (!mVisible)
                return;

            base.Draw(spriteBatch);
        }
    }
}
