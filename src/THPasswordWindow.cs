using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Paused page where codes are typed into the save's password slots, one 12-character code per
    /// row. Up/down picks a character cell in the grid, left/right a column; OK starts editing the
    /// row, where up/down change the character under the cursor, left/right move along the row,
    /// OK stores the row and Cancel drops the changes. A stored row counts (is enabled) only when
    /// all 12 characters are filled; the password manager is told after every change.
    /// </summary>
    class THPasswordWindow : THWindow
    {
        private const int PASSWORD_ROWS = THSaveData.MAX_PASSWORDS;
        private const int PASSWORD_COLS = THPasswordManager.PASSWORD_LENGTH;
        private const int GROUP_SIZE = 4;
        private const int GROUP_SPACING = 8;
        private const int CHAR_SPACING = 4;
        private const int ROW_HEIGHT = 20;
        private const int FRAME_BORDER = 12;
        private const int LABEL_WIDTH = 20;
        private const int PASSWORD_FRAME_X = 72;
        private const int PASSWORD_FRAME_Y = 56;
        private const int PASSWORD_FRAME_WIDTH = 240;
        private const int PASSWORD_FRAME_HEIGHT = 120;

        /// <summary>
        /// Characters a cell cycles through; the first marks an empty cell.
        /// </summary>
        private const string CHARACTERS = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const char EMPTY_CHARACTER = '-';

        private static readonly Color ENABLED_COLOR = Color.White;
        private static readonly Color DISABLED_COLOR = Color.Gray;
        private static readonly Color EDIT_COLOR = Color.Yellow;

        private THCursorGroup mCursorGroup;
        private THWindowFrame mPasswordFrame;
        private THTextBlock[,] mCharacterText;
        private char[][] mCodes;
        private Point mCursorPos = Point.Zero;
        private bool mEditing = false;

        public THPasswordWindow(ContentManager content, RectangleF bounds, bool startOpen)
            : base(content, bounds, startOpen, false)
        {
            this.SetStyle(
                1,
                DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
                DalviLin.mGame.GetGameConstants().mFrameOuterBGColor,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                0,
                0);
            // Opens and closes at twice the default rate, like the other pages.
            this.mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2.0f);

            mCursorGroup = new THCursorGroup(this);
            // The cursor alone marks the selected cell; the colours show each row's state.
            mCursorGroup.SetEnableDisableSelections(false);

            mPasswordFrame = new THWindowFrame(
                DalviLin.mGame.mContent,
                new RectangleF(PASSWORD_FRAME_X, PASSWORD_FRAME_Y, PASSWORD_FRAME_WIDTH, PASSWORD_FRAME_HEIGHT),
                true,
                false);
            mPasswordFrame.SetStyle(
                1,
                DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor,
                DalviLin.mGame.GetGameConstants().mFrameInnerBGColor,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                0,
                0);
            this.AddComponent(mPasswordFrame);
        }

        internal void Initialize()
        {
            DalviLin.mGame.SetGameplayPaused(true);

            mCursorGroup.Initialize("WeaponSelectCursor");

            THFont font = DalviLin.mGame.GetMediumFont();
            float charWidth = 0;
            foreach (char c in CHARACTERS)
            {
                charWidth = Math.Max(charWidth, font.MeasureWidth(c.ToString()));
            }
            Vector2 cursorOffset = new Vector2(charWidth * 0.5f, font.GetLineHeight() * 0.5f);

            // Load the codes from the save's slots; a short or empty code is padded with empty
            // cells.
            mCodes = new char[PASSWORD_ROWS][];
            for (int row = 0; row < PASSWORD_ROWS; row++)
            {
                mCodes[row] = LoadCode(row);
            }

            mCharacterText = new THTextBlock[PASSWORD_ROWS, PASSWORD_COLS];
            for (int row = 0; row < PASSWORD_ROWS; row++)
            {
                float y = PASSWORD_FRAME_Y + FRAME_BORDER + row * ROW_HEIGHT;

                // Slot number
                THTextBlock label = new THTextBlock(
                    font,
                    (row + 1).ToString(),
                    new Vector2(PASSWORD_FRAME_X + FRAME_BORDER, y),
                    LABEL_WIDTH,
                    false,
                    1.0f);
                this.AddComponent(label);

                // Stops are added row by row, so a cell's stop index is row * PASSWORD_COLS + col.
                for (int col = 0; col < PASSWORD_COLS; col++)
                {
                    float x = PASSWORD_FRAME_X + FRAME_BORDER + LABEL_WIDTH +
                        col * (charWidth + CHAR_SPACING) + (col / GROUP_SIZE) * GROUP_SPACING;
                    THTextBlock character = new THTextBlock(
                        font,
                        mCodes[row][col].ToString(),
                        new Vector2(x, y),
                        (int)Math.Ceiling(charWidth) + CHAR_SPACING,
                        false,
                        1.0f);
                    character.SetCursorOffset(cursorOffset);
                    mCharacterText[row, col] = character;
                    mCursorGroup.AddStop(character);
                }
                UpdateRowColors(row);
            }

            mCursorGroup.SetCursorAtStop(0);
            mCursorPos.X = 0;
            mCursorPos.Y = 0;
            mEditing = false;
        }

        /// <summary>
        /// Returns true when the player leaves the password page.
        /// </summary>
        public bool GetInput(float elapsedFrames)
        {
            if (mEditing)
            {
                GetEditInput();
                return false;
            }

            if (DalviLin.mGame.mInput.CancelDepressed() ||
                DalviLin.mGame.mInput.ActionDepressed(THInputActions.Map))
            {
                return true;
            }

            // Handle up/down/left/right directions, wrapping at the edges.
            if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Right))
            {
                mCursorPos.X = (mCursorPos.X + 1) % PASSWORD_COLS;
            }
            else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Left))
            {
                mCursorPos.X = (mCursorPos.X + PASSWORD_COLS - 1) % PASSWORD_COLS;
            }
            else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Down))
            {
                mCursorPos.Y = (mCursorPos.Y + 1) % PASSWORD_ROWS;
            }
            else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Up))
            {
                mCursorPos.Y = (mCursorPos.Y + PASSWORD_ROWS - 1) % PASSWORD_ROWS;
            }

            int newCursorPos = CursorPosToIndex(mCursorPos);
            if (newCursorPos != mCursorGroup.GetCurrentIndex())
            {
                mCursorGroup.SetCursorAtStop(newCursorPos, true);
            }

            if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
            {
                DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                mEditing = true;
                UpdateRowColors(mCursorPos.Y);
            }

            return false;
        }

        /// <summary>
        /// Input while a row is being edited.
        /// </summary>
        private void GetEditInput()
        {
            int row = mCursorPos.Y;

            if (DalviLin.mGame.mInput.CancelDepressed())
            {
                // Drop the changes: the row goes back to the code in the save.
                DalviLin.mGame.mAudio.mGenericBackSound.Play();
                mCodes[row] = LoadCode(row);
                mEditing = false;
                UpdateRowText(row);
                UpdateRowColors(row);
                return;
            }

            if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
            {
                DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                mEditing = false;
                StoreCode(row);
                UpdateRowColors(row);
                return;
            }

            int col = mCursorPos.X;
            if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Up))
            {
                int index = CHARACTERS.IndexOf(mCodes[row][col]);
                mCodes[row][col] = CHARACTERS[(index + 1) % CHARACTERS.Length];
                mCharacterText[row, col].SetText(mCodes[row][col].ToString());
                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
            }
            else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Down))
            {
                int index = CHARACTERS.IndexOf(mCodes[row][col]);
                mCodes[row][col] = CHARACTERS[(index + CHARACTERS.Length - 1) % CHARACTERS.Length];
                mCharacterText[row, col].SetText(mCodes[row][col].ToString());
                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
            }
            else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Right))
            {
                mCursorPos.X = Math.Min(col + 1, PASSWORD_COLS - 1);
            }
            else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Left))
            {
                mCursorPos.X = Math.Max(col - 1, 0);
            }

            int newCursorPos = CursorPosToIndex(mCursorPos);
            if (newCursorPos != mCursorGroup.GetCurrentIndex())
            {
                mCursorGroup.SetCursorAtStop(newCursorPos, true);
                UpdateRowColors(row);
            }
        }

        private int CursorPosToIndex(Point cursorPos)
        {
            return (cursorPos.Y * PASSWORD_COLS) + cursorPos.X;
        }

        /// <summary>
        /// The slot's code as PASSWORD_COLS cells; characters outside CHARACTERS become empty
        /// cells.
        /// </summary>
        private char[] LoadCode(int row)
        {
            string password = DalviLin.mGame.GetCurrentSave().GetPassword(row).mPassword.ToUpperInvariant();
            char[] code = new char[PASSWORD_COLS];
            for (int i = 0; i < PASSWORD_COLS; i++)
            {
                code[i] = (i < password.Length && CHARACTERS.IndexOf(password[i]) >= 0) ? password[i] : EMPTY_CHARACTER;
            }
            return code;
        }

        /// <summary>
        /// Writes the row into its save slot and lets the password manager apply the change. The
        /// slot is enabled only when no cell is empty; an all-empty row clears the slot. A code
        /// that acts once (a cutscene, a track, a room passcode) is disabled again after it has
        /// acted, so entering it again makes it act again.
        /// </summary>
        private void StoreCode(int row)
        {
            THPasswordSaveEntry entry = DalviLin.mGame.GetCurrentSave().GetPassword(row);
            string code = new string(mCodes[row]);
            bool complete = code.IndexOf(EMPTY_CHARACTER) < 0;

            entry.mPassword = code.Trim(EMPTY_CHARACTER).Length == 0 ? "" : code;
            entry.mEnabled = complete;

            THPasswordManager passwordManager = DalviLin.GetGameplay().GetPasswordManager();
            passwordManager.OnPasswordsChanged();

            if (complete && passwordManager.IsInstantaneous(code))
            {
                entry.mEnabled = false;
                passwordManager.OnPasswordsChanged();
            }
        }

        private void UpdateRowText(int row)
        {
            for (int col = 0; col < PASSWORD_COLS; col++)
            {
                mCharacterText[row, col].SetText(mCodes[row][col].ToString());
            }
        }

        /// <summary>
        /// Enabled slots are drawn in full colour and the others greyed; while editing, the cell
        /// under the cursor is highlighted.
        /// </summary>
        private void UpdateRowColors(int row)
        {
            bool enabled = DalviLin.mGame.GetCurrentSave().GetPassword(row).mEnabled;
            for (int col = 0; col < PASSWORD_COLS; col++)
            {
                Color color = enabled ? ENABLED_COLOR : DISABLED_COLOR;
                if (mEditing && row == mCursorPos.Y && col == mCursorPos.X)
                {
                    color = EDIT_COLOR;
                }
                mCharacterText[row, col].SetColor(color);
            }
        }

        public override void Update(float elapsedFrames)
        {
            mCursorGroup.Update(elapsedFrames);

            base.Update(elapsedFrames);
        }
    }
}
