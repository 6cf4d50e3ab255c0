/*
 * Shows a keyboard-remapping window with three navigation entries (save, defaults, cancel) along
 * the top and, below them, action labels with their bound keys in three columns. Edits go to a
 * working THInput, mTempInput. A THSettingsData built from the game's settings at construction is
 * kept so that cancelling can reload and re-save it. Initialize must run before input is handled,
 * because it adds the cursor stops in the order the index lookups depend on: the three navigation
 * stops first, then one stop per action in mActionOrder order. GetInput runs a three-state
 * machine: move the cursor, wait for OK to be released, then take the next keyboard key as the new
 * binding.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
	class THKeyboardConfigWindow : THGenericConfigWindow
	{
		/// <summary>
		/// Says which part of the window the cursor is in: the navigation row or the key grid.
		/// </summary>
		enum THKeyboardConfigIconGroups
		{
			NAVIGATION,
			KEYS
		};

		/// <summary>
		/// States of the GetInput machine, entered in this order when a binding is remapped and
		/// ending back at MAKE_SELECTION.
		/// </summary>
		enum THKeyboardConfigWindowState
		{
			MAKE_SELECTION,
			/// <summary>
			/// Holds the remap until OK is released, so the OK press that picked the action is not
			/// taken as its new key.
			/// </summary>
			AWAIT_OK_RELEASE,
			AWAIT_INPUT_ASSIGNMENT
		};

		private const int NAVIGATION_COLS = 3;
		/// <summary>
		/// Row stride of the key grid; CursorPosToIndex and the remap selection both turn a grid
		/// position into an action index with column * KEY_ROWS + row.
		/// </summary>
		private const int KEY_ROWS = 8;
		private const int KEY_COLS = 3;
		private const int FRAME_BORDER = 6;

		private const int KEYS_X = 24;
		private const int KEY_SPACING_X = 30;
		private const int KEY_SPACING_Y = 20;
		private const int COLUMN_SPACING = 16;

		private const int TITLE_X = 16;
		private const int TITLE_Y = 16;

		private const int NAVIGATION_Y = 16;
		private const int NAV_SPACING = 16;

		private const string ICON_PATH = "Art/Textures/UI/Input/";

		private THCursorGroup mCursorGroup;
		private THUISprite mCursor;
		private THKeyboardConfigIconGroups mIconGroup;

		private THKeyboardConfigWindowState mState;

		private THWindowFrame mNavigationFrame;
		private THTextBlock mApplyText;
		private THTextBlock mDefaultsText;
		private THTextBlock mCancelText;
		private THTextBlock mHelpText;
		/// <summary>
		/// In the key grid X is the column and Y the row; in the navigation row X picks the entry
		/// and Y stays 0.
		/// </summary>
		private Point mCursorPos = Point.Zero;

		/// <summary>
		/// Set once any key is seen during AWAIT_INPUT_ASSIGNMENT, and cleared when a remap starts.
		/// </summary>
		private bool mKeyPressed;
		/// <summary>
		/// Working bindings that remaps and defaults change; they reach the live input only through
		/// Apply.
		/// </summary>
		private THInput mTempInput;

		/// <summary>
		/// Settings reloaded and saved to Settings.xml when the window is cancelled or backed out
		/// of.
		/// </summary>
		private THSettingsData mOrigSettings;

		private THFont mSmallFont;

		/// <summary>
		/// Display and stop order of the actions; the first eight fill column 0, the next eight
		/// column 1, and the rest column 2.
		/// </summary>
		private THInputActions[] mActionOrder = { THInputActions.Up, THInputActions.Down, THInputActions.Left, THInputActions.Right, THInputActions.Jump, THInputActions.Item1, THInputActions.Item2, THInputActions.Item3, THInputActions.Item4, THInputActions.Item5, THInputActions.UseSelected, THInputActions.Menu, THInputActions.Map, THInputActions.LockPosition, THInputActions.ItemSelect, THInputActions.InventoryLeft, THInputActions.InventoryRight, THInputActions.MapLeft, THInputActions.MapRight, THInputActions.Zoom, THInputActions.OK, THInputActions.Cancel };
		private THInputActions mCurrentAction = THInputActions.Up;

		private Keys mCurrentKey = Keys.W;

		/// <summary>
		/// Number of actions per key column; the last entry is filled in by the constructor.
		/// </summary>
		private int[] mColumnLength = { 8, 8, 0 };

		private Dictionary<THInputActions, THTextBlock> mActionToIcon = new Dictionary<THInputActions, THTextBlock>();

		public THKeyboardConfigWindow(ContentManager content, RectangleF bounds, bool startOpen)
			: base(content, bounds, startOpen)
		{
			// Doubles the frame's open rate before passing it as the open/close rate.
			mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2.0f);

			mCursorGroup = new THCursorGroup(this);
			mCursorGroup.SetEnableDisableSelections(false);

			// Gives the last column whatever is left after the first two: 22 actions - (8 + 8) =
			// 6.
			mColumnLength[NAVIGATION_COLS - 1] = mActionOrder.Length - (mColumnLength[0] + mColumnLength[1]);

			THLanguageOption mLanguage = DalviLin.mGame.GetLanguage();
			// Chinese and Japanese text use the medium font in place of the small one.
			if (mLanguage == THLanguageOption.Chinese || mLanguage == THLanguageOption.Japanese)
				mSmallFont = DalviLin.mGame.GetMediumFont();
			else
				mSmallFont = DalviLin.mGame.GetSmallFont();

			Vector2 mTitlePos = new Vector2(TITLE_X, TITLE_Y);

			mNavigationFrame = new THWindowFrame(DalviLin.mGame.mContent, new Rectangle(0, NAVIGATION_Y, 64, NAVIGATION_Y), true, false);
			mNavigationFrame.SetStyle(1, DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor, DalviLin.mGame.GetGameConstants().mFrameInnerBGColor, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT);

			AddComponent(mNavigationFrame);

			// The help line sits one key row above the bottom of the window, at the window width
			// less 12.
			mHelpText = new THTextBlock(mSmallFont, DalviLin.mGame.GetText().GetText("INPUT_HELP_SAVE"), new Vector2(0, (int)bounds.Height - KEY_SPACING_Y), (int)bounds.Width - (2 * 6), false, 1.0f);
			mHelpText.SetAlignment(THTextAlignment.Center);

			AddComponent(mHelpText);

			// mIconGroup still holds its default NAVIGATION here, so this only makes the help text
			// visible.
			SetIconGroup(mIconGroup);

			//create temporary state data
			mTempInput = new THInput(DalviLin.mGame.GetSettingsData());
			mOrigSettings = new THSettingsData(DalviLin.mGame.GetSettingsData());

		}

		/// <summary>
		/// Adds one action to the grid: a key-name block in the key colour, and to its right a
		/// label that becomes a cursor stop. Returns the label's width so Initialize can size the
		/// column.
		/// </summary>
		public float AddKey(THInputActions action, Vector2 position)
		{

			//first add the icon text block representing the key action
			Keys key = mTempInput.GetKeyFromAction(action);

			THTextBlock icon = new THTextBlock(mSmallFont, mTempInput.GetTextFromKey(key), position, 64, false, 1.0f);

			icon.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);

			// Kept per action so UpdateTextBlocks can rewrite the key name after a remap or a
			// reset to defaults.
			mActionToIcon[action] = icon;

			AddComponent(icon);

			//now add the text block that display's the action's purpose
			Vector2 text_position = position;
			text_position.X += 38;

			string textID = null;

			textID = "ACTION_" + action.ToString().ToUpperInvariant();

			THTextBlock actionText = new THTextBlock(mSmallFont, DalviLin.mGame.GetText().GetText(textID).ToUpper(), text_position, 432, false, 1.0f);
			// The label sits 38 pixels right of the key name; the -38 cursor offset shifts the
			// cursor back so it points at the key name.
			actionText.SetCursorOffset(new Vector2(-38, 0));

			// Stop order matters: CursorPosToIndex expects each action's stop at 3 + its index in
			// mActionOrder.
			mCursorGroup.AddStop(actionText);

			return actionText.GetBounds().Width;
		}

		/// <summary>
		/// Lays out the navigation row centred at the top with its frame, then three columns of
		/// keys below it. Each column is as wide as its widest label plus 38, rounded up to a
		/// multiple of 8.
		/// </summary>
		public override void Initialize()
		{
			mCursorGroup.Initialize("CursorSprite");
			mCursor = mCursorGroup.GetCursor();

			//create navigation text blocks
			Vector2 text_position = new Vector2(0, NAVIGATION_Y);

			mApplyText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("INPUT_SAVE"), text_position, 432, false, 1.0f);

			// The total includes NAV_SPACING after each of the three entries, trailing one
			// included, and is used both to centre the row and to size its frame.
			float frame_width = mApplyText.GetBounds().Width + NAV_SPACING;

			mDefaultsText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("INPUT_DEFAULTS"), text_position, 432, false, 1.0f);
			frame_width += mDefaultsText.GetBounds().Width + NAV_SPACING;

			mCancelText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("INPUT_CANCEL"), text_position, 432, false, 1.0f);
			frame_width += mCancelText.GetBounds().Width + NAV_SPACING;

			// Centres the row in the window, e.g. a 400-wide window and a 250-wide row start at X
			// = 75.
			text_position.X = (int)((mWindowFrame.GetBounds().Width - frame_width) / 2.0f);

			mApplyText.SetPosition(text_position);
			text_position.X += mApplyText.GetBounds().Width + NAV_SPACING;

			mDefaultsText.SetPosition(text_position);
			text_position.X += mDefaultsText.GetBounds().Width + NAV_SPACING;

			mCancelText.SetPosition(text_position);
			text_position.X += mCancelText.GetBounds().Width + NAV_SPACING;

			// The frame is as tall as the tallest entry plus FRAME_BORDER above and below.
			float max_height = Math.Max(Math.Max(mApplyText.GetBounds().Height, mDefaultsText.GetBounds().Height), mCancelText.GetBounds().Height);

			//resize the window frame
			RectangleF frame_bounds = mNavigationFrame.GetBounds();

			// Puts the frame FRAME_BORDER pixels up and left of the first entry, so the border
			// surrounds the text.
			frame_bounds.X = mApplyText.GetPosition().X - FRAME_BORDER;
			frame_bounds.Y = mApplyText.GetPosition().Y - FRAME_BORDER;

			frame_bounds.Height = FRAME_BORDER + max_height + FRAME_BORDER;
			frame_bounds.Width = FRAME_BORDER + frame_width + FRAME_BORDER;
			mNavigationFrame.SetBounds(frame_bounds);

			//prepare for highlighting
			UpdateHighlighting();

			//add navigation icons to the cursor group
			mCursorGroup.AddStop(mApplyText);
			mCursorGroup.AddStop(mDefaultsText);
			mCursorGroup.AddStop(mCancelText);

			//create icons and texts for key bindings
			Vector2 key_position = new Vector2(KEYS_X, frame_bounds.Bottom + 8.0f);
			// Key columns start 8 pixels under the navigation frame, with X rounded up to a
			// multiple of 8.
			key_position.X = THUtil.Ceil(key_position.X, 8.0f);

			float column0_width = 0.0f;
			float column1_width = 0.0f;
			float column2_width = 0.0f;

			key_position = new Vector2(key_position.X, key_position.Y);

			for (int i = 0; i < mColumnLength[0]; ++i)
			{
				THInputActions action = mActionOrder[i];

				column0_width= Math.Max(AddKey(action, key_position), column0_width);
				key_position.Y += KEY_SPACING_Y;
			}

			// Adds the key-name space to the widest label and rounds up, e.g. a 100-wide label
			// gives 138, then 144.
			column0_width = (KEY_SPACING_X + 8.0f) + column0_width;
			column0_width = THUtil.Ceil(column0_width, 8.0f);

			// The next column starts after this column's width plus COLUMN_SPACING, and Y goes
			// back up by the 8 rows just placed (8 * 20 = 160).
			key_position = new Vector2(key_position.X + column0_width + COLUMN_SPACING, key_position.Y - (KEY_SPACING_Y * mColumnLength[0]));

			for (int i = mColumnLength[0]; i < mColumnLength[0] + mColumnLength[1]; ++i)
			{
				THInputActions action = mActionOrder[i];

				column1_width = Math.Max(AddKey(action, key_position), column1_width);
				key_position.Y += KEY_SPACING_Y;
			}

			column1_width = (KEY_SPACING_X + 8.0f) + column1_width;
			column1_width = THUtil.Ceil(column1_width, 8.0f);

			key_position = new Vector2(key_position.X + column1_width + COLUMN_SPACING, key_position.Y - (KEY_SPACING_Y * mColumnLength[1]));

			for (int i = mColumnLength[0] + mColumnLength[1]; i < mActionOrder.Length; ++i)
			{
				THInputActions action = mActionOrder[i];

				column2_width = Math.Max(AddKey(action, key_position), column2_width);
				key_position.Y += KEY_SPACING_Y;
			}

			column2_width = (KEY_SPACING_X + 8.0f) + column2_width;
			column2_width = THUtil.Ceil(column2_width, 8.0f);
		}

		/// <summary>
		/// Turns a cursor position into a cursor-group stop index: a navigation entry keeps its X,
		/// and a key is offset past the three navigation stops.
		/// </summary>
		private int CursorPosToIndex(THKeyboardConfigIconGroups iconGroup, Point cursorPos)
		{
			int selection = 0;

			if (iconGroup == THKeyboardConfigIconGroups.NAVIGATION)
			{
				selection = cursorPos.X;
			}
			else
			{
				selection = NAVIGATION_COLS;
				// Example: column 2, row 5 gives 3 + 2*8 + 5 = 24, the stop for mActionOrder[21],
				// Cancel.
				selection += cursorPos.X * KEY_ROWS + cursorPos.Y;
			}

			return selection;
		}

		/// <summary>
		/// Records the group and shows the help text only in the navigation row; the remap prompt
		/// turns it back on while a key is awaited.
		/// </summary>
		private void SetIconGroup(THKeyboardConfigIconGroups group)
		{
			mIconGroup = group;

			if (group == THKeyboardConfigIconGroups.KEYS)
			{
				mHelpText.SetVisible(false);
				return;
			}

			mHelpText.SetVisible(true);

		}

		internal void UpdateHighlighting()
		{

		}

		/// <summary>
		/// Rewrites every key-name block from the working bindings.
		/// </summary>
		internal void UpdateTextBlocks()
		{
			for (int i = 0; i < mActionOrder.Length; ++i)
			{
				THInputActions action = mActionOrder[i];

                Keys key = mTempInput.GetKeyFromAction(action);

				mActionToIcon[action].SetText(mTempInput.GetTextFromKey(key));
			}
		}

		/// <summary>
		/// Handles one frame of input for the current state. Returns DONE after a successful save,
		/// CANCEL after a revert that did not fail with a full disk, and CONTINUE otherwise.
		/// </summary>
		public override THConfigWindowResult GetInput(float elapsedFrames)
		{
			switch (mState)
			{
				case THKeyboardConfigWindowState.MAKE_SELECTION:
					{
						//previous cursor position
						Point prevCursorPos = mCursorPos;
						THKeyboardConfigIconGroups prevIconGroup = mIconGroup;

						//handle navigation commands
						if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Right))
						{
							mCursorPos.X++;

							if (mIconGroup == THKeyboardConfigIconGroups.NAVIGATION)
							{
								if (mCursorPos.X >= NAVIGATION_COLS)
									mCursorPos.X = 0;
							}
							else if (mIconGroup == THKeyboardConfigIconGroups.KEYS)
							{
								if (mCursorPos.X >= KEY_COLS)
									mCursorPos.X = 0;

								// Keeps the row inside the shorter last column, e.g. row 7 moved
								// into column 2 (6 actions) becomes row 5.
								mCursorPos.Y = Math.Min(mCursorPos.Y, mColumnLength[mCursorPos.X] - 1);
							}
						}
						else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Left))
						{
							mCursorPos.X--;

							if (mIconGroup == THKeyboardConfigIconGroups.NAVIGATION)
							{
								if (mCursorPos.X < 0)
									mCursorPos.X = NAVIGATION_COLS - 1;
							}
							else if (mIconGroup == THKeyboardConfigIconGroups.KEYS)
							{
								if (mCursorPos.X < 0)
									mCursorPos.X = KEY_COLS - 1;

								mCursorPos.Y = Math.Min(mCursorPos.Y, mColumnLength[mCursorPos.X] - 1);
							}
						}
						else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Down))
						{
							// Down from the navigation row goes to the top-left key; Down past a
							// column's last row goes back to the first navigation entry.
							if (mIconGroup == THKeyboardConfigIconGroups.NAVIGATION)
							{
								//select the top left key
								mCursorPos.X = 0;
								mCursorPos.Y = 0;

								SetIconGroup(THKeyboardConfigIconGroups.KEYS);
							}
							else if (mIconGroup == THKeyboardConfigIconGroups.KEYS)
							{
								mCursorPos.Y++;

								if (mCursorPos.Y >= mColumnLength[mCursorPos.X])
								{
									//select the first navigation item
									mCursorPos.X = 0;
									mCursorPos.Y = 0;

									SetIconGroup(THKeyboardConfigIconGroups.NAVIGATION);
								}
							}

						}
						else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Up))
						{
							// Up from the navigation row also goes to the top-left key, and Up
							// from row 0 returns to the first navigation entry.
							if (mIconGroup == THKeyboardConfigIconGroups.NAVIGATION)
							{
								//select the top left key
								mCursorPos.X = 0;
								mCursorPos.Y = 0;

								SetIconGroup(THKeyboardConfigIconGroups.KEYS);
							}
							else if (mIconGroup == THKeyboardConfigIconGroups.KEYS)
							{
								mCursorPos.Y--;

								if (mCursorPos.Y < 0)
								{
									//select the first navigation item
									mCursorPos.X = 0;
									mCursorPos.Y = 0;

									SetIconGroup(THKeyboardConfigIconGroups.NAVIGATION);
								}
							}
						}

						//determine selection
						int selection = 0;

						// Moves the cursor only when the computed stop differs from the current
						// one.
						selection = CursorPosToIndex(mIconGroup, mCursorPos);

						//move the cursor if this is a new selection
						if (selection != mCursorGroup.GetCurrentIndex())
						{
							mCursorGroup.SetCursorAtStop(selection, true);
						}

						//update the cursor
						mCursorGroup.Update(elapsedFrames);

						//if the selection changed, display new help
						if (prevCursorPos != mCursorPos || prevIconGroup != mIconGroup)
						{
							// New help text is chosen only for navigation entries; in the key grid
							// SetIconGroup has already hidden it.
							if (mIconGroup == THKeyboardConfigIconGroups.NAVIGATION)
							{
								if (mCursorGroup.GetCurrentStop() == mApplyText)
								{
									mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_SAVE"));
								}
								else if (mCursorGroup.GetCurrentStop() == mDefaultsText)
								{
									mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_DEFAULTS"));
								}
								else if (mCursorGroup.GetCurrentStop() == mCancelText)
								{
									mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_CANCEL"));
								}

								mHelpText.SetVisible(true);
							}

						}

						//handle back
						if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Item3) || DalviLin.mGame.mInput.ActionDepressed(THInputActions.Back))
						{
							// Back (Item3 or Back) reverts like the Cancel entry: saves the
							// original settings, reloads their bindings into the live input, and
							// checks the save result.
							THSaveManager.ClearResults();

							DalviLin.mGame.GetSaveManager().SaveObject(mOrigSettings, "Settings.xml");

							//set the original settings
							DalviLin.mGame.mInput.LoadKeySettings(mOrigSettings);

							bool res = true;

							// Only a fresh, failed result is acted on; the dirty flag is cleared
							// once it has been read.
							if (THSaveManager.GetSaveResult() != THSaveResult.Ok && THSaveManager.mSaveResultDirty)
							{
								THSaveManager.mSaveResultDirty = false;

								if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
								{
									THSaveManager.DisplayOutOfSpaceDialog();
									res = false;
								}
							}

							// On a full disk the dialog is shown and the window stays open,
							// returning CONTINUE.
							if (res)
							{
								//if it's a gameplay, update the HUD
								if (DalviLin.IsGameplay())
									DalviLin.GetGameplay().GetHUD().UpdateItemButtons();

								return THConfigWindowResult.CANCEL;
							}
						}
						else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
						{
							//handle key selection
							if (mIconGroup == THKeyboardConfigIconGroups.NAVIGATION)
							{
								if (mCursorGroup.GetCurrentStop() == mApplyText)
								{
									//validate the settings before saving
									bool saveSuccess = true;

									//do not allow OK and CANCEL to be assigned to the same key
									if (mTempInput.GetKeyFromAction(THInputActions.OK) == mTempInput.GetKeyFromAction(THInputActions.Cancel))
										saveSuccess = false;

									// Saving is refused when OK and Cancel share a key; break
									// leaves the switch, so the window continues.
									if (!saveSuccess)
									{
										DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
										break;
									}

                                    THSaveManager.ClearResults();

									// Writes the working bindings into the game settings, then
									// loads them into the live input before checking the save
									// result.
									mTempInput.SaveSettings(DalviLin.mGame.GetSettingsData());
									DalviLin.mGame.mInput.LoadKeySettings(DalviLin.mGame.GetSettingsData());
									
									var res = true;

									if (THSaveManager.GetSaveResult() != THSaveResult.Ok && THSaveManager.mSaveResultDirty)
									{
										THSaveManager.mSaveResultDirty = false;

										if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
										{
											THSaveManager.DisplayOutOfSpaceDialog();
											res = false;
										}
									}

									if (res)
									{
										DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

										//if it's a gameplay, update the HUD
										if (DalviLin.IsGameplay())
											DalviLin.GetGameplay().GetHUD().UpdateItemButtons();

										return THConfigWindowResult.DONE;
									}
									else
									{
										DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
									}
								}
								else if (mCursorGroup.GetCurrentStop() == mDefaultsText)
								{
									//load defaults
									THSettingsData settings = new THSettingsData();
									// Defaults are built fresh and loaded into both the working
									// and the live bindings at once, without waiting for Apply.
									settings.InitializeKeyMappings();

									mTempInput.LoadKeySettings(settings);
									DalviLin.mGame.mInput.LoadKeySettings(settings);
									UpdateHighlighting();
									UpdateTextBlocks();
									DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
								}
								else if (mCursorGroup.GetCurrentStop() == mCancelText)
								{
                                    THSaveManager.ClearResults();

									// The Cancel entry follows the same revert path as Back,
									// including staying open on a full disk.
									DalviLin.mGame.GetSaveManager().SaveObject(mOrigSettings, "Settings.xml");

									//set the original settings
									DalviLin.mGame.mInput.LoadKeySettings(mOrigSettings);

									var res = true;

									if (THSaveManager.GetSaveResult() != THSaveResult.Ok && THSaveManager.mSaveResultDirty)
									{
										THSaveManager.mSaveResultDirty = false;

										if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
										{
											THSaveManager.DisplayOutOfSpaceDialog();
											res = false;
										}
									}

									if (res)
									{
										//if it's a gameplay, update the HUD
										if (DalviLin.IsGameplay())
											DalviLin.GetGameplay().GetHUD().UpdateItemButtons();
										return THConfigWindowResult.CANCEL;
									}
								}

								UpdateHighlighting();
							}
							else if (mIconGroup == THKeyboardConfigIconGroups.KEYS)
							{
								DalviLin.mGame.mAudio.mEnterTextSound.Play();

								//determine selection
								int keySelection = mCursorPos.X * KEY_ROWS + mCursorPos.Y;

								// Maps the grid position to mActionOrder with no navigation
								// offset, e.g. column 1, row 2 is index 10, UseSelected.
								mCurrentAction = mActionOrder[keySelection];

								mHelpText.SetText(DalviLin.mGame.GetText().GetText("INPUT_HELP_MAP"));
								mHelpText.SetVisible(true);

								mKeyPressed = false;
								// mKeyPressed is cleared so only a key seen after entering
								// AWAIT_INPUT_ASSIGNMENT counts.
								mState = THKeyboardConfigWindowState.AWAIT_OK_RELEASE;
							}
						}
					}
					break;
				case THKeyboardConfigWindowState.AWAIT_OK_RELEASE:
					{
						// Capture starts only after OK is up, so the press that opened the remap
						// is not bound.
						if (DalviLin.mGame.mInput.ActionUp(THInputActions.OK))
						{
							mState = THKeyboardConfigWindowState.AWAIT_INPUT_ASSIGNMENT;
						}
					}
					break;
				case THKeyboardConfigWindowState.AWAIT_INPUT_ASSIGNMENT:
					{
                        // Polls the raw keyboard for PlayerIndex.One rather than the action
                        // mapping, so any key can be bound.
                        KeyboardState kb = Keyboard.GetState(PlayerIndex.One);

                        foreach (Keys key in (Keys[])Enum.GetValues(typeof(Keys)))
                        {
                            // If several keys are held, the last one in Keys enum order is used.
                            if (kb.IsKeyDown(key))
                            {
                                mCurrentKey = key;
                                mKeyPressed = true;
                            }
                        }

                        if (mKeyPressed)
                        {
							// Only the working bindings change here; they reach the live input
							// when Apply is chosen.
							mTempInput.MapKeyAction(mCurrentKey, mCurrentAction);
							DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

							mHelpText.SetVisible(false);
							UpdateTextBlocks();
							mState = THKeyboardConfigWindowState.MAKE_SELECTION;
						}
					}
					break;
			}

			return THConfigWindowResult.CONTINUE;
		}

		/// <summary>
		/// Advances the cursor animation every frame, in addition to the update that GetInput
		/// makes.
		/// </summary>
		public override void Update(float elapsedFrames)
		{
			mCursorGroup.Update(elapsedFrames);
			base.Update(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch)
		{
			// Nothing is drawn while the window is hidden.
			if (!mVisible)
				return;

			base.Draw(spriteBatch);
		}
	}
}
