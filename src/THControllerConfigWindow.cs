/*
 * Runs a controller remapping window with two parts: a row of five navigation choices (save,
 * defaults, the left-stick-mirrors-D-pad toggle, icon style and cancel) and below it a
 * three-column grid that lists each action beside the icon of its current button. GetInput is
 * called repeatedly and moves through three states: choosing with the cursor, waiting for OK to be
 * released, then capturing the next gamepad button for the chosen action. Remaps go into
 * mTempInput and only reach the game's settings and live input when the save choice is taken.
 * Cancelling saves and reloads mOrigSettings instead. Initialize must run after the constructor,
 * because it creates the cursor stops in the order the index mapping relies on.
 */
namespace WelveRex
{
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;



internal class THControllerConfigWindow : THGenericConfigWindow
{
    /// <summary>
    /// Which part of the window the cursor is in, the navigation row or the action grid; it decides
    /// how mCursorPos is read.
    /// </summary>
    private enum THControllerConfigIconGroups
    {
        NAVIGATION,
        BUTTONS,
    };

    /// <summary>
    /// Input state for GetInput: MAKE_SELECTION, then AWAIT_OK_RELEASE and AWAIT_INPUT_ASSIGNMENT
    /// once a grid action is chosen, then back to MAKE_SELECTION.
    /// </summary>
    private enum THControllerConfigWindowState
    {
        MAKE_SELECTION,
        AWAIT_OK_RELEASE,
        AWAIT_INPUT_ASSIGNMENT,
    };

    /// <summary>
    /// Must equal the number of navigation stops added in Initialize: navigation X wraps at this
    /// value, and the grid's stop indices start right after it.
    /// </summary>
    private const int NAVIGATION_COLS = 5;
    /// <summary>
    /// Rows per grid column, used both for the column lengths and to turn a column and row into an
    /// index into mActionOrder.
    /// </summary>
    private const int BUTTON_ROWS = 9;
    private const int BUTTON_COLS = 3;

    private const int FRAME_BORDER = 6;
    private const int BUTTONS_X = 24;

    private const int BUTTON_SPACING_X = 24;
    private const int BUTTON_SPACING_Y = 18;
    private const int COLUMN_SPACING = 16;

    private const int TITLE_X = 16;
    private const int TITLE_Y = 16;

    private const int NAVIGATION_Y = 16;
    private const int NAV_SPACING = 16;

    /// <summary>
    /// Limit on the summed elapsedFrames values while waiting for a button; reaching it abandons
    /// the assignment.
    /// </summary>
    private const float INPUT_WAIT_TIME = 300;
    private const string ICON_PATH = "Art/Textures/UI/Input/";

    private THCursorGroup mCursorGroup;
    private THWindowFrame mNavigationFrame;

    // UI Selections
    private THTextBlock mApplyText;
    private THTextBlock mDefaultsText;
    private THUITexturedQuad mLeftAnalogDPadIcon;
    private THTextBlock mIconStyleText;
    private THTextBlock mCancelText;

    private THTextBlock mHelpText;
    private THUISprite mCursor;

    /// <summary>
    /// In NAVIGATION, X is the navigation item (0 to 4) and Y stays 0; in BUTTONS, X is the grid
    /// column and Y the row.
    /// </summary>
    private Point mCursorPos = Point.Zero;

    /// <summary>
    /// Grid order, filled column by column with nine entries per column, so entry X * BUTTON_ROWS +
    /// Y appears at column X, row Y.
    /// </summary>
    private THInputActions[] mActionOrder = new THInputActions[]
    {
        THInputActions.Up,
        THInputActions.Down,
        THInputActions.Left,
        THInputActions.Right,
        THInputActions.Jump,
        THInputActions.Item1,
        THInputActions.Item2,
        THInputActions.Item3,
        THInputActions.Item4,
        THInputActions.Item5,
        THInputActions.UseSelected,
        THInputActions.Menu,
        THInputActions.Map,
        THInputActions.LockPosition,
        THInputActions.ItemSelect,
        THInputActions.InventoryLeft,
        THInputActions.InventoryRight,
        THInputActions.MapLeft,
        THInputActions.MapRight,
        THInputActions.Zoom,
        THInputActions.AimUp,
        THInputActions.AimDown,
        THInputActions.AimLeft,
        THInputActions.AimRight,
        THInputActions.OK,
        THInputActions.Cancel
     };

    private THInputActions mCurrentAction = THInputActions.Up;
    private THButtons mCurrentButton = THButtons.DPadUp;

    /// <summary>
    /// Filled by AddButton and read by UpdateIcons, which looks up every action in mActionOrder, so
    /// UpdateIcons needs Initialize to have run first.
    /// </summary>
    private Dictionary<THInputActions, THUITexturedQuad> mActionToIcon = new Dictionary<THInputActions, THUITexturedQuad>();
    /// <summary>
    /// Actions per column; the constructor sets the third entry to the remainder, 26 - 18 = 8.
    /// </summary>
    private int[] mColumnLength = new int[] { BUTTON_ROWS, BUTTON_ROWS, 0 };
    private THControllerConfigIconGroups mIconGroup = THControllerConfigIconGroups.NAVIGATION;
    private THControllerConfigWindowState mState = THControllerConfigWindowState.MAKE_SELECTION;

    /// <summary>
    /// Set when AWAIT_INPUT_ASSIGNMENT sees a pressed button; cleared just before each new
    /// assignment starts.
    /// </summary>
    private bool mButtonPressed = false;
    private THLanguageOption mLanguage;
    private THInput mTempInput;
    /// <summary>
    /// Settings built when the window is constructed; both cancel paths save them and reload them
    /// into live input.
    /// </summary>
    private THSettingsData mOrigSettings;
    private THFont mSmallFont;

    /// <summary>
    /// Running sum of elapsedFrames during AWAIT_INPUT_ASSIGNMENT, compared with INPUT_WAIT_TIME.
    /// </summary>
    private float mWaitSecs = 0.0f;

    public THControllerConfigWindow(ContentManager content, RectangleF bounds, bool startOpen) : base(content, bounds, startOpen)
    {
        mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2);

        mCursorGroup = new THCursorGroup(this);
        // Turned off so that moving the cursor never changes a stop's enabled flag; the left-stick
        // icon's enabled flag shows whether that setting is on, see UpdateHighlighting.
        mCursorGroup.SetEnableDisableSelections(false);
        mColumnLength[2] = mActionOrder.Length - (mColumnLength[0] + mColumnLength[1]);

        mLanguage = DalviLin.mGame.GetLanguage();

        // Chinese and Japanese get the medium font for help text and action labels; other
        // languages get the small font.
        if(mLanguage == THLanguageOption.Chinese || mLanguage == THLanguageOption.Japanese)
        {
            mSmallFont = DalviLin.mGame.GetMediumFont();
        }
        else
        {
            mSmallFont = DalviLin.mGame.GetSmallFont();
        }

        Vector2 selectionPos = new Vector2(TITLE_X, TITLE_Y);
        // Placeholder rectangle; Initialize replaces it with bounds fitted around the navigation
        // items.
        mNavigationFrame = new THWindowFrame(
            DalviLin.mGame.mContent,
            new RectangleF(0, NAVIGATION_Y, 64, 16),
            true,
            false);
        mNavigationFrame.SetStyle(1, DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor, DalviLin.mGame.GetGameConstants().mFrameInnerBGColor,
            THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
            0, 0);
        AddComponent(mNavigationFrame);

        // The help line sits 20 units above the window's bottom, is 12 narrower than the window
        // and is centred.
        mHelpText = new THTextBlock(mSmallFont, DalviLin.mGame.GetText().GetText("INPUT_HELP_SAVE"), new Vector2(0, (int)bounds.Height - 20), 
            (int)bounds.Width - 12, false);
        mHelpText.SetAlignment(THTextAlignment.Center);
        AddComponent(mHelpText);

        // Shows the help text, because the cursor starts in the navigation group.
        SetIconGroup(mIconGroup);

        // mTempInput collects the remaps; AddButton and UpdateIcons read button mappings from it,
        // so it must exist before Initialize.
        mTempInput = new THInput(DalviLin.mGame.GetSettingsData());
        mOrigSettings = new THSettingsData(DalviLin.mGame.GetSettingsData());
    }

    /// <summary>
    /// Adds one grid row for an action: an icon for its current button, plus a label that becomes
    /// the next cursor stop. Returns the label width so the caller can size the column.
    /// </summary>
    public float AddButton(THInputActions action, Vector2 position)
    {
        THButtons button = mTempInput.GetButtonFromAction(action);
        string iconFile = ICON_PATH + DalviLin.mGame.mInput.GetIconFromButton(button);

        THUITexturedQuad buttonIcon = new THUITexturedQuad(DalviLin.mGame.mContent, iconFile);
        mActionToIcon[action] = buttonIcon;

        // The icon's bottom edge lands at position.Y + 18: a 16-high icon on a row at Y = 40 goes
        // to Y = 42.
        Vector2 iconPos = position;
        iconPos.Y += BUTTON_SPACING_Y;
        iconPos.Y -= buttonIcon.GetBounds().Height;
        buttonIcon.SetPosition(iconPos);
        AddComponent(buttonIcon);

        // The label starts 24 + (24 - 16) = 32 right of the row start and is raised by the medium
        // font's line height, although it is drawn in mSmallFont.
        Vector2 selectionPos = position;
        selectionPos.X += BUTTON_SPACING_X + (BUTTON_SPACING_X - 16);
        selectionPos.Y += (BUTTON_SPACING_Y - DalviLin.mGame.GetMediumFont().GetLineHeight());

        string key = null;
        // The text key comes from the enum name, so ItemSelect looks up ACTION_ITEMSELECT.
        key = "ACTION_" + action.ToString().ToUpperInvariant();
        string actionName = DalviLin.mGame.GetText().GetText(key);

        THTextBlock actionText = new THTextBlock(mSmallFont, actionName, selectionPos, 432, false);
        // Offsets the cursor 32 to the left, the same distance the label was pushed right of the
        // row start.
        actionText.SetCursorOffset(new Vector2(-32, 0));

        // Stops are appended in call order, and that order must match CursorPosToIndex.
        mCursorGroup.AddStop(actionText);
        return actionText.GetBounds().Width;
    }
	    
    /// <summary>
    /// Builds the navigation row and the action grid. Cursor stops are added in a fixed order: the
    /// five navigation items as 0 to 4, then each action label from 5 upward in mActionOrder order.
    /// </summary>
    public override void Initialize()
    {
        mCursorGroup.Initialize("CursorSprite");
        mCursor = mCursorGroup.GetCursor();

        Vector2 selectionPos = new Vector2(0, NAVIGATION_Y);

        // First pass: create each navigation item and add its width plus NAV_SPACING to navCols,
        // giving the row's total width including the trailing spacing.
        mApplyText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("INPUT_SAVE"), selectionPos, 432, false);
        float navCols = mApplyText.GetBounds().Width + NAV_SPACING;

        mDefaultsText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("INPUT_DEFAULTS"), selectionPos, 432, false);
        navCols += mDefaultsText.GetBounds().Width + NAV_SPACING;

        mLeftAnalogDPadIcon = new THUITexturedQuad(DalviLin.mGame.mContent, ICON_PATH + "X360/LeftAnalogEqualsDPad");
        AddComponent(mLeftAnalogDPadIcon);
        navCols += mLeftAnalogDPadIcon.GetBounds().Width + NAV_SPACING;

        mIconStyleText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("INPUT_ICON_STYLE"), selectionPos, 432, false);
        navCols += mIconStyleText.GetBounds().Width + NAV_SPACING;

        mCancelText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("INPUT_CANCEL"), selectionPos, 432, false);
        navCols += mCancelText.GetBounds().Width + NAV_SPACING;

        // Centres the row. With widths 40, 50, 16, 60 and 40, navCols = 206 + 5 * 16 = 286, and a
        // 400-wide window gives X = 57.
        selectionPos.X = (int)((mWindowFrame.GetBounds().Width - navCols) / 2);

        // Second pass: place each item at the running X, then advance by its width plus
        // NAV_SPACING.
        mApplyText.SetPosition(selectionPos);
        selectionPos.X += mApplyText.GetBounds().Width + NAV_SPACING;

        mDefaultsText.SetPosition(selectionPos);
        selectionPos.X += mDefaultsText.GetBounds().Width + NAV_SPACING;

        mLeftAnalogDPadIcon.SetPosition(selectionPos);
        selectionPos.X += mLeftAnalogDPadIcon.GetBounds().Width + NAV_SPACING;

        mIconStyleText.SetPosition(selectionPos);
        selectionPos.X += mIconStyleText.GetBounds().Width + NAV_SPACING;

        mCancelText.SetPosition(selectionPos);
        selectionPos.X += mCancelText.GetBounds().Width + NAV_SPACING;

        // Row height is the tallest of Apply, Defaults, Cancel and the left-stick icon.
        float navRows = Math.Max(Math.Max(Math.Max(
            mApplyText.GetBounds().Height, mDefaultsText.GetBounds().Height), 
            mCancelText.GetBounds().Height), 
            mLeftAnalogDPadIcon.GetBounds().Height);

        // Fits the navigation frame around the row with a FRAME_BORDER margin, starting from
        // Apply's position.
        RectangleF bounds = mNavigationFrame.GetBounds();
        bounds.X = mApplyText.GetPosition().X - FRAME_BORDER;
        bounds.Y = mApplyText.GetPosition().Y - FRAME_BORDER;
        bounds.Height = FRAME_BORDER + navRows + FRAME_BORDER;
        bounds.Width = FRAME_BORDER + navCols + FRAME_BORDER;
        mNavigationFrame.SetBounds(bounds);

        // Sets the icon's enabled state before it becomes a stop; AddStop leaves it as is because
        // enabling and disabling selections is off.
        UpdateHighlighting();

        mCursorGroup.AddStop(mApplyText);
        mCursorGroup.AddStop(mDefaultsText);
        mCursorGroup.AddStop(mLeftAnalogDPadIcon);
        mCursorGroup.AddStop(mIconStyleText);
        mCursorGroup.AddStop(mCancelText);

        // The grid starts 8 below the navigation frame.
        Vector2 buttonsPos = new Vector2(BUTTONS_X, bounds.Bottom + 8);
        buttonsPos.X = THUtil.Ceil(buttonsPos.X, 8);
        float columnWidth = 0;
        selectionPos = new Vector2(buttonsPos.X, buttonsPos.Y);
        // Column 0 takes actions 0 to 8. Its width is the widest label plus 32 for the icon area,
        // passed through THUtil.Ceil with 8.
        for (int i = 0; i < mColumnLength[0]; i++)
        {
            THInputActions action = mActionOrder[i];
            columnWidth = Math.Max(this.AddButton(action, selectionPos), columnWidth);
            selectionPos.Y += BUTTON_SPACING_Y;
        }
        columnWidth = 32 + columnWidth;
        columnWidth = THUtil.Ceil(columnWidth, 8);

        float columnWidth2 = 0;
        // Column 1 starts one column width plus COLUMN_SPACING to the right and takes actions 9 to
        // 17.
        selectionPos = new Vector2(buttonsPos.X + columnWidth + COLUMN_SPACING, buttonsPos.Y);
        for (int i = mColumnLength[0]; i < mColumnLength[0] + mColumnLength[1]; i++)
        {
            THInputActions action = mActionOrder[i];
            columnWidth2 = Math.Max(this.AddButton(action, selectionPos), columnWidth2);
            selectionPos.Y += BUTTON_SPACING_Y;
        }
        columnWidth2 = 32 + columnWidth2;
        columnWidth2 = THUtil.Ceil(columnWidth2, 8);

        float columnWidth3 = 0;
        // Column 2 takes the remaining actions, 18 to 25.
        selectionPos = new Vector2(buttonsPos.X + columnWidth + COLUMN_SPACING + columnWidth2 + COLUMN_SPACING, buttonsPos.Y);
        for (int i = mColumnLength[0] + mColumnLength[1]; i < mActionOrder.Length; i++)
        {
            THInputActions action = mActionOrder[i];
            columnWidth3 = Math.Max(this.AddButton(action, selectionPos), columnWidth3);
            selectionPos.Y += BUTTON_SPACING_Y;
        }
        columnWidth3 = 32 + columnWidth3;
        columnWidth3 = THUtil.Ceil(columnWidth3, 8);

    }

    /// <summary>
    /// Turns a cursor position into a cursor-group stop index. Navigation positions map directly to
    /// 0 to 4. Grid positions skip those five, so column 2, row 3 gives 5 + 2 * 9 + 3 = 26, the
    /// label for mActionOrder[21], AimDown.
    /// </summary>
    private int CursorPosToIndex(THControllerConfigIconGroups iconGroup, Point cursorPos)
	{
        int cursorIndex = 0;
        if(iconGroup == THControllerConfigIconGroups.NAVIGATION)
        {
            cursorIndex = cursorPos.X;
        }
        else
        {
            cursorIndex = NAVIGATION_COLS;
            cursorIndex += (cursorPos.X * BUTTON_ROWS) + cursorPos.Y;
        }
        return cursorIndex;
    }
	
	/// <summary>
	/// Help text is hidden while the cursor is in the grid and shown in the navigation row.
	/// </summary>
	private void SetIconGroup(THControllerConfigIconGroups group)
    {
		mIconGroup = group;
        if(group == THControllerConfigIconGroups.BUTTONS)
        {
			mHelpText.SetVisible(false);
        }
        else
        {
			mHelpText.SetVisible(true);
        }
    }
	
    /// <summary>
    /// Shows the game's live left-stick-mirrors-D-pad setting as the enabled state of its icon.
    /// </summary>
    internal void UpdateHighlighting()
    {
        if (DalviLin.mGame.GetSettingsData().mLeftAnalogEqualsDPad)
        {
            mLeftAnalogDPadIcon.SetEnabled(true);
        }
        else
        {
            mLeftAnalogDPadIcon.SetEnabled(false);
        }
    }

    /// <summary>
    /// Reloads every grid icon for the button now mapped in mTempInput and the current icon style,
    /// keeping each icon's bottom edge fixed. An icon at Y = 100 with height 16 has its bottom at
    /// 116; a new 20-high texture moves it to Y = 96.
    /// </summary>
    internal void UpdateIcons()
    {
        for (int i = 0; i < mActionOrder.Length; i++)
        {
            THInputActions action = mActionOrder[i];
            THButtons button = mTempInput.GetButtonFromAction(action);
            string iconFile = ICON_PATH + DalviLin.mGame.mInput.GetIconFromButton(button);
            THUITexturedQuad icon = mActionToIcon[action];
            Vector2 iconPos = icon.GetPosition();
            iconPos.Y += icon.GetBounds().Height;
            Texture2D newTexture = DalviLin.mGame.mContent.Load<Texture2D>(iconFile);
            icon.SetTexture(newTexture);
            iconPos.Y -= newTexture.Height;
            icon.SetPosition(iconPos);
        }
    }

	/// <summary>
	/// Handles one step of input. Returns DONE after a successful save, CANCEL after a successful
	/// cancel, and CONTINUE otherwise.
	/// </summary>
	public override THConfigWindowResult GetInput(float elapsedFrames)
    {
		switch (mState)
        {
            case THControllerConfigWindowState.MAKE_SELECTION:
                // The last position and group are kept so the help text is only rewritten when the
                // selection moved.
                Point lastCursorPos = mCursorPos;
                THControllerConfigIconGroups lastIconGroup = mIconGroup;

                // Right and Left wrap within the current group. In the grid, the row is clamped to
                // the new column's length, so moving from column 1, row 8 into column 2 lands on
                // row 7.
                if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Right))
                {
                    mCursorPos.X++;
                    if (mIconGroup == THControllerConfigIconGroups.NAVIGATION)
                    {
                        if (mCursorPos.X >= NAVIGATION_COLS)
                            mCursorPos.X = 0;
                    }
                    else if (mIconGroup == THControllerConfigIconGroups.BUTTONS)
                    {
                        if (mCursorPos.X >= BUTTON_COLS)
                            mCursorPos.X = 0;
                        mCursorPos.Y = Math.Min(mCursorPos.Y, mColumnLength[mCursorPos.X] - 1);
                    }
                }
                else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Left))
                {
                    mCursorPos.X--;
                    if (mIconGroup == THControllerConfigIconGroups.NAVIGATION)
                    {
                        if (mCursorPos.X < 0)
                            mCursorPos.X = NAVIGATION_COLS - 1;
                    }
                    else if (mIconGroup == THControllerConfigIconGroups.BUTTONS)
                    {
                        if (mCursorPos.X < 0)
                            mCursorPos.X = BUTTON_COLS - 1;
                        mCursorPos.Y = Math.Min(mCursorPos.Y, mColumnLength[mCursorPos.X] - 1);
                    }
                }
                else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Down))
                {
                    // Down or Up from the navigation row enters the grid at its top-left. Going
                    // past a column's end, or above row 0, returns to the first navigation item.
                    if (mIconGroup == THControllerConfigIconGroups.NAVIGATION)
                    {
                        mCursorPos.X = 0;
                        mCursorPos.Y = 0;
                        SetIconGroup(THControllerConfigIconGroups.BUTTONS);
                    }
                    else if (mIconGroup == THControllerConfigIconGroups.BUTTONS)
                    {
                        mCursorPos.Y++;
                        // Uses this column's own length: stepping down from row 7 of column 2
                        // reaches 8 and returns to the navigation row.
                        if (mCursorPos.Y >= mColumnLength[mCursorPos.X])
                        {
                            mCursorPos.X = 0;
                            mCursorPos.Y = 0;
                            SetIconGroup(THControllerConfigIconGroups.NAVIGATION);
                        }
                    }
                }
                else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Up))
                {
                    if (mIconGroup == THControllerConfigIconGroups.NAVIGATION)
                    {
                        mCursorPos.X = 0;
                        mCursorPos.Y = 0;
                        SetIconGroup(THControllerConfigIconGroups.BUTTONS);
                    }
                    else if (mIconGroup == THControllerConfigIconGroups.BUTTONS)
                    {
                        mCursorPos.Y--;
                        if (mCursorPos.Y < 0)
                        {
                            mCursorPos.X = 0;
                            mCursorPos.Y = 0;
                            SetIconGroup(THControllerConfigIconGroups.NAVIGATION);
                        }
                    }
                }

                // The cursor moves only when the index changed; that move also plays the select
                // sound.
                int cursorIndex = CursorPosToIndex(mIconGroup, mCursorPos);
                if (cursorIndex != mCursorGroup.GetCurrentIndex())
                {
                    mCursorGroup.SetCursorAtStop(cursorIndex, true);
                }

                mCursorGroup.Update(elapsedFrames);

                // Help text is rewritten only when the cursor moved or changed group, and only in
                // the navigation row; in the grid it stays hidden.
                if ((lastCursorPos != mCursorPos || lastIconGroup != mIconGroup))
                {
                    if (mIconGroup == THControllerConfigIconGroups.NAVIGATION)
                    {
                        if (mCursorGroup.GetCurrentStop() == mApplyText)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_SAVE"));
                        }
                        else if (mCursorGroup.GetCurrentStop() == mDefaultsText)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_DEFAULTS"));
                        }
                        else if (mCursorGroup.GetCurrentStop() == mLeftAnalogDPadIcon)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_LEFT_ANALOG_MIRRORS_DPAD"));
                        }
                        else if (mCursorGroup.GetCurrentStop() == mIconStyleText)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_ICON_STYLE"));
                        }
                        else if (mCursorGroup.GetCurrentStop() == mCancelText)
                        {
                            mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_CANCEL"));
                        }

                        mHelpText.SetVisible(true);
                    }
                }

                // Cancel button: clear old save results so the check below sees only this save,
                // write mOrigSettings to Settings.xml and reload it into live input.
                if (DalviLin.mGame.mInput.CancelDepressed())
                {
                    // Load back in old values
                    THSaveManager.ClearResults();
                    DalviLin.mGame.GetSaveManager().SaveObject(mOrigSettings, "Settings.xml");
                    DalviLin.mGame.mInput.LoadButtonSettings(mOrigSettings);
                    bool saveOk = true;
                    // Only an out-of-disk-space result keeps the window open, after the dialog is
                    // shown. Any other failed result just has its dirty flag cleared, and the
                    // window still closes.
                    if (THSaveManager.GetSaveResult() != THSaveResult.Ok && THSaveManager.mSaveResultDirty)
                    {
                        THSaveManager.mSaveResultDirty = false;
                        if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
                        {
                            THSaveManager.DisplayOutOfSpaceDialog();
                            saveOk = false;
                        }
                    }
                    if (saveOk)
                    {
                        if (DalviLin.IsGameplay())
                        {
                            // During gameplay the HUD's item buttons are refreshed to match the
                            // reloaded mapping.
                            DalviLin.GetGameplay().GetHUD().UpdateItemButtons();
                        }
                        return THConfigWindowResult.CANCEL;
                    }
                }
                else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
                {
                    if (mIconGroup == THControllerConfigIconGroups.NAVIGATION)
                    {
                        if (mCursorGroup.GetCurrentStop() == mApplyText)
                        {
                            bool isValid = true;
                            // Saving is refused while OK and Cancel share one button: the invalid
                            // sound plays and the window stays open.
                            if (mTempInput.GetButtonFromAction(THInputActions.OK) == mTempInput.GetButtonFromAction(THInputActions.Cancel))
                            {
                                isValid = false;
                            }
                            if (!isValid)
                            {
                                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                                break;
                            }
                            else
                            {
                                THSaveManager.ClearResults();
                                // Remaps are written into the game's settings data, then live
                                // input reloads from it; the same save-result check as for cancel
                                // follows.
                                mTempInput.SaveSettings(DalviLin.mGame.GetSettingsData());
                                DalviLin.mGame.mInput.LoadButtonSettings(DalviLin.mGame.GetSettingsData());

                                bool saveOk = true;
                                if (THSaveManager.GetSaveResult() != THSaveResult.Ok && THSaveManager.mSaveResultDirty)
                                {
                                    THSaveManager.mSaveResultDirty = false;
                                    if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
                                    {
                                        THSaveManager.DisplayOutOfSpaceDialog();
                                        saveOk = false;
                                    }
                                }

                                if (saveOk)
                                {
                                    DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                                    if (DalviLin.IsGameplay())
                                    {
                                        DalviLin.GetGameplay().GetHUD().UpdateItemButtons();
                                    }
                                    return THConfigWindowResult.DONE;
                                }
                                else
                                {
                                    // Out of disk space: play the invalid sound and keep the
                                    // window open.
                                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                                }
                            }
                        }
						else if (mCursorGroup.GetCurrentStop() == mDefaultsText)
                        {
                            // Default mappings go into both mTempInput and live input at once, and
                            // the icons are refreshed; cancelling afterwards reloads mOrigSettings
                            // into live input.
                            THSettingsData defaultInput = new THSettingsData();
                            defaultInput.InitializeButtonMappings();
                            mTempInput.LoadButtonSettings(defaultInput);
                            
                            DalviLin.mGame.mInput.LoadButtonSettings(defaultInput);
                            UpdateHighlighting();
                            UpdateIcons();
                            DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                        }
						else if (mCursorGroup.GetCurrentStop() == mIconStyleText)
                        {
                            // Toggle icon style
                            THControllerIconStyle iconStyle = DalviLin.mGame.GetSettingsData().mIconStyle;
                            // Steps through the icon styles and wraps around after the last one,
                            // COUNT - 1.
                            iconStyle = (THControllerIconStyle)(iconStyle + 1);
                            if(iconStyle >= THControllerIconStyle.COUNT)
                            {
                                iconStyle = THControllerIconStyle.XBox360;
                            }
                            // The new style goes straight into the game's settings and live input,
                            // not into mTempInput.
                            DalviLin.mGame.GetSettingsData().mIconStyle = iconStyle;
                            DalviLin.mGame.mInput.SetIconStyle(iconStyle);
                            UpdateIcons();
                            DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                        }
						else if (mCursorGroup.GetCurrentStop() == mLeftAnalogDPadIcon)
                        {
                            // Flips the setting directly in the game's settings; the
                            // UpdateHighlighting call after this block refreshes the icon's state.
                            DalviLin.mGame.GetSettingsData().mLeftAnalogEqualsDPad = !DalviLin.mGame.GetSettingsData().mLeftAnalogEqualsDPad;
                            DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                        }   
                        else if (mCursorGroup.GetCurrentStop() == mCancelText)
                        {
                            // Load back in old values
                            DalviLin.mGame.GetSaveManager().SaveObject(mOrigSettings, "Settings.xml");
                            // Same reload and save-result handling as the Cancel button path.
                            DalviLin.mGame.mInput.LoadButtonSettings(mOrigSettings);
                            bool saveOk = true;
                            if (THSaveManager.GetSaveResult() != THSaveResult.Ok && THSaveManager.mSaveResultDirty)
                            {
                                THSaveManager.mSaveResultDirty = false;
                                if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
                                {
                                    THSaveManager.DisplayOutOfSpaceDialog();
                                    saveOk = false;
                                }
                            }
                            if (saveOk)
                            {
                                if (DalviLin.IsGameplay())
                                {
                                    DalviLin.GetGameplay().GetHUD().UpdateItemButtons();
                                }
                                return THConfigWindowResult.CANCEL;
                            }
                        }
                        // Runs after every navigation choice, so the left-stick icon matches the
                        // settings after Defaults or the toggle.
                        UpdateHighlighting();
                    }
                    else if (mIconGroup == THControllerConfigIconGroups.BUTTONS)
                    {
                        // Await button press.
                        DalviLin.mGame.mAudio.mEnterTextSound.Play();
                        // Grid index without the five navigation stops: column 1, row 2 picks
                        // mActionOrder[11], Menu.
                        int index = mCursorPos.X * BUTTON_ROWS + mCursorPos.Y;
                        mCurrentAction = mActionOrder[index];
                        mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_MAP"));
                        mHelpText.SetVisible(true);
                        mButtonPressed = false;
                        // Waits for OK to be released first; otherwise the OK button that is still
                        // held would be captured as the new mapping.
                        mState = THControllerConfigWindowState.AWAIT_OK_RELEASE;
                    }
                }
                break;
            case THControllerConfigWindowState.AWAIT_OK_RELEASE:
                {
                    // Capture begins only once OK is up, with the wait timer reset.
                    if (DalviLin.mGame.mInput.ActionUp(THInputActions.OK))
                    {
                        mState = THControllerConfigWindowState.AWAIT_INPUT_ASSIGNMENT;
                        mWaitSecs = 0.0f;
                    }
				}
				break;

            case THControllerConfigWindowState.AWAIT_INPUT_ASSIGNMENT:
                {
                    // Checks every XNA button. If several are down, the last one in enum order
                    // wins. The value is cast straight to THButtons, so their numeric values are
                    // expected to match.
                    GamePadState gamePadState = THInput.GetGamePadState();

                    Buttons[] allButtons = (Buttons[])Enum.GetValues(typeof(Buttons));
                    foreach(Buttons button in allButtons)
                    {
                        if (gamePadState.IsButtonDown(button))
                        {
                            mCurrentButton = (THButtons)button;
                            mButtonPressed = true;
                        }
                    }
                    if (mButtonPressed)
                    {
                        // Only mTempInput changes; live input keeps its mapping until the save
                        // choice.
                        mTempInput.MapButtonAction(mCurrentButton, mCurrentAction);
                        DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                        mHelpText.SetVisible(false);
                        UpdateIcons();
                        mState = THControllerConfigWindowState.MAKE_SELECTION;
                    }
                    else
                    {
                        // No button yet: add elapsedFrames, and once the sum reaches 300, give up
                        // with the invalid sound and leave the mapping unchanged.
                        mWaitSecs += elapsedFrames;
                        if (mWaitSecs >= INPUT_WAIT_TIME)
                        {
                            mWaitSecs = 0;
                            DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                            mHelpText.SetVisible(false);
                            mState = THControllerConfigWindowState.MAKE_SELECTION;
                        }
                    }
                }
                break;
        }
        return THConfigWindowResult.CONTINUE;
    }
	
    /// <summary>
    /// Ticks the cursor group even outside GetInput; its Update only places the cursor at stop 0
    /// while nothing is selected.
    /// </summary>
    public override void Update(float elapsedFrames)
    {
        mCursorGroup.Update(elapsedFrames);
        base.Update(elapsedFrames);
    }

    /// <summary>
    /// Draws nothing while hidden; otherwise drawing is left to the base window.
    /// </summary>
    public override void Draw(SpriteBatch spriteBatch)
    {
        if (mVisible == false)
        {
            return;
        }

        base.Draw(spriteBatch);
    }   
}
} //namespace WelveRex
