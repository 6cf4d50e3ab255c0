/*
 * Runs the save-slot selection screen as a substate machine that advances by one step on each
 * Update call. Initialize loads the parallax background and camera, then calls
 * InitializeSaveSlots. That method loads three slots from the save manager, builds one window per
 * slot plus the COPY, CLEAR and EXIT labels, and lays them out. Update slides the windows in,
 * handles loading, creating, copying and deleting slots, then slides and fades out. Draw renders
 * everything into a pooled render target. mCursorPosition indexes mCursorPositions and
 * mCursorStops, and its values 0–2 also index mSaveData and mSaveWindows. Initialize must run
 * before Update or Draw.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
	/// <summary>
	/// A screen state whose Update returns false once it reaches LOAD_NEXT. Every path into
	/// SLIDE_OUT or FADE_OUT first assigns mNextState, so by then the next state is ready.
	/// </summary>
	internal class THSelectSaveGameState : THPrimaryState
	{
		/// <summary>
		/// Kept so that the title or gameplay state created on leaving can be given the same device
		/// manager and content.
		/// </summary>
		private GraphicsDeviceManager mDeviceManager;

		private ContentManager mContent;

		/// <summary>
		/// Offscreen target that Draw renders into and returns. RebuildRenderTargets takes it from
		/// the pool and Shutdown gives it back.
		/// </summary>
		private RenderTarget2D mDrawBuffer;

		private THParallaxSet mParallaxSet;

		/// <summary>
		/// One window per save slot; the list index equals the slot number. Copy and delete replace
		/// single entries in place.
		/// </summary>
		private List<THSaveGameWindow> mSaveWindows;

		/// <summary>
		/// A single box slot shared by the corrupted-save notice and the delete and copy
		/// confirmations. FILE_ERROR, CONFIRM_DELETE and CONFIRM_COPY call UpdateLoop on it
		/// directly, so it must be set before entering those substates.
		/// </summary>
		private THMessageBox mConfirmBox;

		/// <summary>
		/// While set, this window is updated and drawn every frame; Update drops it once IsFinished
		/// reports true.
		/// </summary>
		private THControllerConfigWindow mInputConfigWindow;

		private THTextBlock mHeadingText;

		private THTextBlock mCopyText;

		private THTextBlock mClearText;

		private THTextBlock mExitText;

		private THSprite mCursor;

		/// <summary>
		/// Starts at SAVE1, the enum default. It is a value from 0 to 5 during menu navigation and
		/// is kept within 0–2 while a slot is being picked.
		/// </summary>
		private THSelectSaveGameState.CursorPositionEnum mCursorPosition;

		/// <summary>
		/// The source slot of a copy. ScrollCursor skips it while the target is being chosen, and
		/// it selects which arrow is drawn.
		/// </summary>
		private THSelectSaveGameState.CursorPositionEnum mCopyFromPosition;

		/// <summary>
		/// Arrow drawn between adjacent slots. It is left unflipped when the target is above the
		/// source and flipped vertically when the target is below.
		/// </summary>
		private THSprite mCopyArrowSmall;

		/// <summary>
		/// Arrow drawn between SAVE1 and SAVE3, with the same flip rule as the small arrow.
		/// </summary>
		private THSprite mCopyArrowLarge;

		/// <summary>
		/// Update and InitializeSaveSlots write these timings as literals (30, 20, 10, 5 and 432)
		/// rather than reading the constants.
		/// </summary>
		private const float FADE_OUT_DURATION = 30f;

		private const float SLIDE_IN_DURATION = 20f;

		private const float SLIDE_OFFSET_BASE_FRAMES = 10f;

		private const float SLIDE_OFFSET_FRAMES = 5f;

		/// <summary>
		/// 432 is also the layout width used to centre the windows, the heading and the label row,
		/// so windows begin the slide-in at the layout's right edge.
		/// </summary>
		private const float SLIDE_START_X = 432f;

		private const float PAUSE_DURATION = 30f;

		private const int MARGIN_X = 16;

		private const int MARGIN_Y = 8;

		private const int HERO_X = 24;

		private const int HERO_Y = 40;

		private const int NEW_GAME_X = 104;

		private const int NEW_GAME_Y = 24;

		private const int HEALTH_BAR_X = 56;

		private const int HEALTH_BAR_Y = 8;

		private const int AREA_X = 56;

		private const int TIME_X = 56;

		private const float WINDOW_SPACING = 4f;

		/// <summary>
		/// Bounds of the slot 0 window. Slot i sits at Y + i * (Height + 4). InitializeSaveSlots
		/// widens Width to the widest window and recentres X.
		/// </summary>
		private RectangleF mDefaultSaveWindowBounds;

		/// <summary>
		/// Target X for windows leaving in SLIDE_OUT. It is reset to minus the widest window width,
		/// so each window ends entirely left of X = 0.
		/// </summary>
		private float mSlideEndX = -288f;

		/// <summary>
		/// Frames elapsed in the fade-in; the brightness ramp divides it by mMaxSlideCount.
		/// </summary>
		private float mFadeCount;

		/// <summary>
		/// Frame counter shared by the slide-in and the slide-out. It is reset to 0 when a slot is
		/// chosen, so the slide-out starts from the beginning.
		/// </summary>
		private float mSlideCount;

		/// <summary>
		/// Set to 30 + 5 * (windows - 1), which is 40 for three windows. It bounds the fade-in
		/// ramp, the slide-in and the slide-out.
		/// </summary>
		private float mMaxSlideCount;

		/// <summary>
		/// Six entries in CursorPositionEnum order: the three slot windows, then the COPY, CLEAR
		/// and EXIT labels.
		/// </summary>
		private Vector2[] mCursorPositions;

		/// <summary>
		/// Parallel to mCursorPositions. Only the stop under the cursor is kept enabled, which is
		/// how the current choice is highlighted.
		/// </summary>
		private THUIComponent[] mCursorStops;

		/// <summary>
		/// A null entry marks an empty slot, which is drawn as a blank window and started as a new
		/// game when picked.
		/// </summary>
		private THSaveData[] mSaveData;

		/// <summary>
		/// One flag per window, so the slide sound plays only once per window during the slide-in.
		/// </summary>
		private bool[] mWhooshPlayed;

		/// <summary>
		/// When true, a newly created game also receives the PasswordTool item.
		/// </summary>
		private bool mKonamiEntered;

		private THSelectSaveGameState.THSelectSaveGameSubState mSubState;

		protected static RectangleF DIFFICULTY_BOUNDS;

		public static Vector2 E3_LABEL_POS;

		/// <summary>
		/// Sizes the arrays to six cursor stops and three slots. The starting bounds are replaced
		/// in InitializeSaveSlots after the windows are measured.
		/// </summary>
		public THSelectSaveGameState(GraphicsDeviceManager deviceManager, ContentManager content, bool konamiEntered)
		{
			this.mDeviceManager = deviceManager;
			this.mContent = content;
			this.mDefaultSaveWindowBounds = new RectangleF(96f, (float)40, 288f, (float)52);
			this.mCursorPositions = new Vector2[6];
			this.mCursorStops = new THUIComponent[6];
			this.mSaveData = new THSaveData[3];
			this.mWhooshPlayed = new bool[3];
			this.mKonamiEntered = konamiEntered;
		}

		/// <summary>
		/// Resets the fade, allocates the draw buffer, loads the first background set from the XML,
		/// centres the camera on the draw area and builds the slots before entering FADE_IN.
		/// </summary>
		public override void Initialize()
		{
			this.SetPaused(false);
			this.mFadeCount = (float)0;
			this.RebuildRenderTargets();
			DalviLin.mGame.GetBackgroundEffect().CurrentTechnique = DalviLin.mGame.GetBackgroundEffect().Techniques["DefaultTechnique"];
			THParallaxXML tHParallaxXML = (THParallaxXML)THXMLDataLoader.Deserialize("Content/Art/Backgrounds/XML/OptionsScreensBackgrounds.xml", typeof(THParallaxXML));
			// If the XML holds no set, mParallaxSet stays null. Update allows for that, but Draw
			// and Shutdown call it directly.
			if (tHParallaxXML.mBackgroundSets.Count > 0)
			{
				THParallaxSetData tHParallaxSetDatum = tHParallaxXML.mBackgroundSets[0];
				this.mParallaxSet = THParallaxSet.Create(this.mContent, tHParallaxSetDatum);
			}
			this.mCamera = new THCamera();
			this.mCamera.SetBounds(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
			this.mCamera.SetPosition((float)(DalviLin.mGraphics.GetDrawWidth() / 2), (float)(DalviLin.mGraphics.GetDrawHeight() / 2));
			THDebug.PrintVerbose(THLogPriority.DEBUG, "Initializing save slots.");
			this.InitializeSaveSlots();
			this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.FADE_IN;
		}

		public override void Shutdown()
		{
			this.mParallaxSet.Shutdown();
			THRenderTargetPool.Free(ref this.mDrawBuffer);
			base.Shutdown();
		}

		/// <summary>
		/// Frees the old target before allocating, so a rebuild after a resolution change does not
		/// keep two buffers. DiscardContents fits here because Draw repaints the whole buffer each
		/// frame.
		/// </summary>
		public override void RebuildRenderTargets()
		{
			THRenderTargetPool.Free(ref this.mDrawBuffer);
			this.mDrawBuffer = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "SelectSaveGameState_DrawBuffer", RenderTargetUsage.DiscardContents);
		}

		/// <summary>
		/// Loads the slots and lays out the screen. The whole body sits in a try, so an exception
		/// is logged as a warning and the screen is left with whatever was built up to that point.
		/// </summary>
		internal void InitializeSaveSlots()
		{
			try
			{
				this.mSaveWindows = new List<THSaveGameWindow>();
				THDebug.PrintVerbose(THLogPriority.DEBUG, "Creating save data slots.");
				// Results are cleared before the three loads, and the load flag is read only after
				// all of them have run.
				THSaveManager.ClearResults();
				this.mHeadingText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("LOAD_GAME"), new Vector2((float)0, (float)8), 432, false, 1f);
				this.mHeadingText.SetAlignment(THTextAlignment.Center);
				this.mHeadingText.SetColor(DalviLin.mGame.GetGameConstants().mHeadingColor);
				RectangleF rectangleF = this.mDefaultSaveWindowBounds;
				// Starts at the default width of 288 and becomes the widest of the three windows,
				// so every window ends up the same width.
				int num1 = (int)rectangleF.Width;
				for (int i = 0; i < 3; i++)
				{
					// A slot that returns null stays empty, and its window is built with null
					// data.
					this.mSaveData[i] = DalviLin.mGame.GetSaveManager().LoadGame(i);
					if (this.mSaveData[i] != null)
					{
						this.mSaveData[i].Initialize();
						this.mSaveData[i].RestoreHitPoints();
					}
					THSaveGameWindow tHSaveGameWindow = new THSaveGameWindow(this.mContent, rectangleF, this.mSaveData[i]);
					num1 = (int)Math.Max((float)num1, tHSaveGameWindow.GetBounds().Width);
					this.mSaveWindows.Add(tHSaveGameWindow);
					this.mCursorStops[i] = tHSaveGameWindow;
				}
				// Example: if the widest window is 300, X = (432 - 300) / 2 = 66 and mSlideEndX =
				// -300.
				this.mDefaultSaveWindowBounds.Width = (float)num1;
				this.mDefaultSaveWindowBounds.X = (float)((432 - num1) / 2);
				this.mSlideEndX = (float)(-num1);
				rectangleF = this.mDefaultSaveWindowBounds;
				// Stacks the windows Height + 4 = 56 apart, giving Y values of 40, 96 and 152. The
				// cursor sits on each window's left edge, 3 pixels above its vertical centre.
				for (int j = 0; j < this.mSaveWindows.Count; j++)
				{
					this.mSaveWindows[j].UpdateBounds((Rectangle)rectangleF);
					this.mCursorPositions[j] = new Vector2(rectangleF.Left, rectangleF.Center.Y - 3f);
					rectangleF.Y = rectangleF.Y + (this.mDefaultSaveWindowBounds.Height + 4f);
				}
				// After the loop Y has stepped once more, to 40 + 3 * 56 = 208, so the label row
				// sits at 216.
				float y = rectangleF.Y + (float)8;
				// For three windows this is 30 + 5 * 2 = 40 frames, exactly when the last window
				// finishes sliding in (10 + 5 * 2 + 20).
				this.mMaxSlideCount = (float)30 + (float)5 * (float)(this.mSaveWindows.Count - 1);
				// The X positions passed here are replaced right away by the centred layout below.
				this.mCopyText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("COPY"), new Vector2((float)136, y), 2147483647, false, 1f);
				this.mClearText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("CLEAR"), new Vector2((float)216, y), 2147483647, false, 1f);
				this.mExitText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("EXIT"), new Vector2((float)312, y), 2147483647, false, 1f);
				// Centres the row of three labels separated by gaps of 16. Example: widths 40, 50
				// and 36 give a total of 158, so the row starts at (432 - 158) / 2 = 137.
				float width = this.mCopyText.GetBounds().Width + (float)16 + this.mClearText.GetBounds().Width + (float)16 + this.mExitText.GetBounds().Width;
				int num2 = (432 - (int)width) / 2;
				this.mCopyText.SetPosition(new Vector2((float)num2, y));
				num2 = num2 + ((int)this.mCopyText.GetBounds().Width + 16);
				this.mClearText.SetPosition(new Vector2((float)num2, y));
				num2 = num2 + ((int)this.mClearText.GetBounds().Width + 16);
				this.mExitText.SetPosition(new Vector2((float)num2, y));
				this.mCursorPositions[3] = this.mCopyText.GetPosition();
				this.mCursorStops[3] = this.mCopyText;
				this.mCursorPositions[4] = this.mClearText.GetPosition();
				this.mCursorStops[4] = this.mClearText;
				this.mCursorPositions[5] = this.mExitText.GetPosition();
				this.mCursorStops[5] = this.mExitText;
				// Disables every stop, then enables only the one under the cursor, so a single
				// item is highlighted.
				for (int k = 0; k < (int)this.mCursorStops.Length; k++)
				{
					this.mCursorStops[k].SetEnabled(false);
				}
				this.mCursorStops[(int)this.mCursorPosition].SetEnabled(true);
				this.mCursor = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
				this.mCursor.PlayAnimation("CursorSprite", true);
				this.mCursor.SetPosition(this.mCursorPositions[(int)this.mCursorPosition]);
				this.mCursor.SetLockToBeat(true);
				// The cursor stays hidden until the slide-in ends.
				this.mCursor.SetVisible(false);
				this.mCopyArrowSmall = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
				this.mCopyArrowSmall.PlayAnimation("CopyArrowSmall", true);
				this.mCopyArrowSmall.SetLockToBeat(true);
				this.mCopyArrowSmall.SetVisible(false);
				this.mCopyArrowLarge = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
				this.mCopyArrowLarge.PlayAnimation("CopyArrowLarge", true);
				this.mCopyArrowLarge.SetLockToBeat(true);
				this.mCopyArrowLarge.SetVisible(false);
				// The corrupted-save box is opened now, but Update only runs it after the fade-in,
				// in FILE_ERROR.
				if (THSaveManager.mLoadResultDirty)
				{
					THSaveManager.mLoadResultDirty = false;
					if (THSaveManager.GetLoadResult() == THSaveResult.Corrupted)
					{
						this.mConfirmBox = new THMessageBox(DalviLin.mGame.GetText().GetText("PS4_SAVE_CORRUPTED"), THMessageBoxFlags.OK, THMessageBoxFlags.OK, DalviLin.mGame.mContent, new RectangleF(148f, 48f, 192f, 32f));
						this.mConfirmBox.Initialize();
						this.mConfirmBox.SkipTeletype();
						this.mConfirmBox.Open(true);
					}
				}
			}
			catch (Exception exception)
			{
				THDebug.PrintException(THLogPriority.WARN, "Caught exception initializing save slots.", exception);
			}
		}

		/// <summary>
		/// Moves the cursor one step per press, wrapping within 0 to max_positions - 1. Left or Up
		/// is checked first, so only one direction is applied per call. skip_blanks reads
		/// mSaveData, so it is only passed with max_positions of 3. The loop ends only when some
		/// position passes both skip tests, and callers enable skip_blanks only after finding at
		/// least one filled slot.
		/// </summary>
		internal void ScrollCursor(int max_positions, bool skip_blanks, bool skip_position, int position_to_skip)
		{
			if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Left) || DalviLin.mGame.mInput.ActionDepressed(THInputActions.Up))
			{
				// The old stop is disabled before moving so that only the new one is highlighted.
				this.mCursorStops[(int)this.mCursorPosition].SetEnabled(false);
				do
				{
					this.mCursorPosition = this.mCursorPosition - 1;
					if (this.mCursorPosition < THSelectSaveGameState.CursorPositionEnum.SAVE1)
					{
						this.mCursorPosition = (THSelectSaveGameState.CursorPositionEnum)(max_positions - 1);
					}
				}
				while ((skip_blanks && this.mSaveData[(int)this.mCursorPosition] == null) || (skip_position && (int)this.mCursorPosition == position_to_skip));
				this.mCursor.SetPosition(this.mCursorPositions[(int)this.mCursorPosition]);
				this.mCursorStops[(int)this.mCursorPosition].SetEnabled(true);
				// Plays even if the cursor wraps back to where it started. Example: with only
				// SAVE1 filled and skip_blanks set, Up visits SAVE3, then SAVE2, then stops on
				// SAVE1.
				DalviLin.mGame.mAudio.mGenericSelectSound.Play();
				return;
			}
			if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Right) || DalviLin.mGame.mInput.ActionDepressed(THInputActions.Down))
			{
				this.mCursorStops[(int)this.mCursorPosition].SetEnabled(false);
				do
				{
					this.mCursorPosition = this.mCursorPosition + 1;
					if ((int)this.mCursorPosition >= max_positions)
					{
						this.mCursorPosition = THSelectSaveGameState.CursorPositionEnum.SAVE1;
					}
				}
				while ((skip_blanks && this.mSaveData[(int)this.mCursorPosition] == null) || (skip_position && (int)this.mCursorPosition == position_to_skip));
				this.mCursor.SetPosition(this.mCursorPositions[(int)this.mCursorPosition]);
				this.mCursorStops[(int)this.mCursorPosition].SetEnabled(true);
				DalviLin.mGame.mAudio.mGenericSelectSound.Play();
			}
		}

		/// <summary>
		/// The disk write comes first. The in-memory slot and its window are only replaced when
		/// SaveGame reports Ok, so a failed copy leaves the target slot showing its old
		/// contents.
		/// </summary>
		internal void DoCopy(int copyFromIndex, int copyToIndex)
		{
			bool flag = true;
			THSaveManager.ClearResults();
			DalviLin.mGame.GetSaveManager().SaveGame(this.mSaveData[copyFromIndex], copyToIndex);
			if (THSaveManager.GetSaveResult() != THSaveResult.Ok)
			{
				flag = false;
				// The dirty flag is cleared once the failure has been handled here.
				THSaveManager.mSaveResultDirty = false;
				if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
				{
					THSaveManager.DisplayOutOfSpaceDialog();
				}
			}
			if (flag)
			{
				// The target gets its own THSaveData object instead of the source's reference.
				THSaveData tHSaveDatum = new THSaveData();
				tHSaveDatum.CopySaveData(this.mSaveData[copyFromIndex]);
				this.mSaveData[copyToIndex] = tHSaveDatum;
				this.mSaveData[copyToIndex].Initialize();
				this.mSaveData[copyToIndex].RestoreHitPoints();
				RectangleF rectangleF = this.mDefaultSaveWindowBounds;
				// Rebuilds the window at the target slot's Y; for slot 2 that is 40 + 2 * 56 =
				// 152.
				rectangleF.Y = rectangleF.Y + (float)copyToIndex * (this.mDefaultSaveWindowBounds.Height + 4f);
				THSaveGameWindow tHSaveGameWindow = new THSaveGameWindow(this.mContent, rectangleF, this.mSaveData[copyToIndex]);
				this.mSaveWindows[copyToIndex] = tHSaveGameWindow;
				this.mCursorStops[copyToIndex] = tHSaveGameWindow;
				tHSaveGameWindow.SetEnabled(true);
				// Only a successful copy sets the substate here; on failure it is left to the
				// caller.
				this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
			}
			this.mCopyArrowSmall.SetVisible(false);
			this.mCopyArrowLarge.SetVisible(false);
			// mCursorPosition is still the target slot, so the cursor reappears there.
			this.mCursor.SetPosition(this.mCursorPositions[(int)this.mCursorPosition]);
			DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
			this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("LOAD_GAME"));
			this.mCursor.SetVisible(true);
		}

		/// <summary>
		/// Background, windows and any config window are updated on every call whatever the
		/// substate. Then one substate step runs, and the cursor and arrows are animated last.
		/// </summary>
		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			if (this.mParallaxSet != null)
			{
				this.mParallaxSet.Update(elapsedFrames, this.mCamera, (RectangleF)DalviLin.mGraphics.GetDrawBounds());
			}
			if (this.mSaveWindows != null)
			{
				for (int i = 0; i < this.mSaveWindows.Count; i++)
				{
					this.mSaveWindows[i].Update(elapsedFrames);
				}
			}
			if (this.mInputConfigWindow != null)
			{
				this.mInputConfigWindow.Update(elapsedFrames);
				if (this.mInputConfigWindow.IsFinished())
				{
					this.mInputConfigWindow = null;
				}
			}
			THSelectSaveGameState.THSelectSaveGameSubState tHSelectSaveGameSubState = this.mSubState;
			switch (tHSelectSaveGameSubState)
			{
				case THSelectSaveGameState.THSelectSaveGameSubState.FADE_IN:
				{
					// Brightness is mFadeCount / mMaxSlideCount, clamped; with 40 frames the
					// screen is at half brightness after 20.
					this.mFadeCount = this.mFadeCount + elapsedFrames;
					float single = this.mFadeCount / this.mMaxSlideCount;
					single = MathHelper.Clamp(single, 0f, 1f);
					DalviLin.mGraphics.SetScreenBrightness(single);
					this.mSlideCount = this.mSlideCount + elapsedFrames;
					for (int j = 0; j < this.mSaveWindows.Count; j++)
					{
						// Window j waits 10 + 5j frames, then slides for 20. Window 0 moves over
						// frames 10–30 and window 2 over frames 20–40.
						float item = (this.mSlideCount - 10f - (float)j * 5f) / 20f;
						item = MathHelper.Clamp(item, 0f, 1f);
						Vector2 position = this.mSaveWindows[j].GetPosition();
						float single1 = MathHelper.SmoothStep(432f, this.mDefaultSaveWindowBounds.X, item);
						// The sound fires when a window passes the midpoint of its slide.
						if (item > 0.5f && !this.mWhooshPlayed[j])
						{
							THDebug.PrintVerbose(THLogPriority.DEBUG, "Playing slide whoosh sound.");
							this.mWhooshPlayed[j] = true;
							DalviLin.mGame.mAudio.mWindowSlideSound.Play();
						}
						position.X = single1;
						this.mSaveWindows[j].SetPosition(position);
					}
					if (this.mSlideCount >= this.mMaxSlideCount)
					{
						this.mCursor.SetVisible(true);
					}
					// Both counters start at 0 and grow by the same amount, so they reach the
					// limit together. A pending corrupted-save box is shown before the menu
					// becomes usable.
					if (this.mFadeCount >= this.mMaxSlideCount && this.mSlideCount >= this.mMaxSlideCount)
					{
						if (this.mConfirmBox != null)
						{
							this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.FILE_ERROR;
							break;
						}
						else
						{
							this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
							break;
						}
					}
					else
					{
						break;
					}
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.FILE_ERROR:
				{
					// OK and CANCEL both close the notice and open the menu. Any other result
					// keeps the box polling on later frames.
					THMessageboxResult tHMessageboxResult = this.mConfirmBox.UpdateLoop(elapsedFrames);
					if (tHMessageboxResult == THMessageboxResult.OK)
					{
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
						this.mConfirmBox = null;
						break;
					}
					else if (tHMessageboxResult == THMessageboxResult.CANCEL)
					{
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
						this.mConfirmBox = null;
						break;
					}
					else
					{
						break;
					}
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE:
				{
					// Cancel behaves like choosing EXIT.
					if (DalviLin.mGame.mInput.CancelDepressed())
					{
						DalviLin.mGame.mAudio.mDialogCloseSound.Play();
						this.mNextState = new THTitleState(this.mDeviceManager, this.mContent, false);
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.FADE_OUT;
						break;
					}
					else
					{
						// Navigation covers all six stops; empty slots are not skipped here.
						this.ScrollCursor(6, false, false, 0);
						if (DalviLin.mGame.mInput.OKDepressed())
						{
							THSelectSaveGameState.CursorPositionEnum cursorPositionEnum = this.mCursorPosition;
							switch (cursorPositionEnum)
							{
								case THSelectSaveGameState.CursorPositionEnum.SAVE1:
								case THSelectSaveGameState.CursorPositionEnum.SAVE2:
								case THSelectSaveGameState.CursorPositionEnum.SAVE3:
								{
									int num = (int)this.mCursorPosition;
									// A filled slot becomes the current save, and the other
									// windows slide out before gameplay starts.
									if (this.mSaveData[num] != null)
									{
										DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
										DalviLin.mGame.SetCurrentSave(this.mSaveData[num]);
										DalviLin.mGame.SetCurrentSaveIndex(num);
										this.mSlideCount = 0f;
										this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SLIDE_OUT;
										this.mNextState = new THGameplayState(this.mDeviceManager, this.mContent);
										break;
									}
									else
									{
										// An empty slot is first written to disk with the default
										// save. The in-memory slot is filled only when that write
										// reports Ok.
										THSaveManager.ClearResults();
										DalviLin.mGame.GetSaveManager().SaveGame(DalviLin.mGame.GetDefaultSave(), num);
										bool flag = true;
										if (THSaveManager.GetSaveResult() != THSaveResult.Ok)
										{
											flag = false;
											THSaveManager.mSaveResultDirty = false;
											if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
											{
												THSaveManager.DisplayOutOfSpaceDialog();
											}
										}
										if (!flag)
										{
											DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
											break;
										}
										else
										{
											DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
											// The slot gets its own copy, so play does not change
											// the default save object.
											this.mSaveData[num] = new THSaveData();
											this.mSaveData[num].CopySaveData(DalviLin.mGame.GetDefaultSave());
											this.mSaveData[num].Initialize();
											this.mSaveData[num].RestoreHitPoints();
											// The item is added after the disk write, so at this
											// point only the in-memory save carries it.
											if (this.mKonamiEntered)
											{
												THItemData items = DalviLin.mGame.GetItemFactory().GetItemData("PasswordTool");
												this.mSaveData[num].AddItemToDictionary(items.mItemRecord);
											}
											DalviLin.mGame.SetCurrentSave(this.mSaveData[num]);
											DalviLin.mGame.SetCurrentSaveIndex(num);
											this.mSlideCount = 0f;
											this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SLIDE_OUT;
											this.mNextState = new THGameplayState(this.mDeviceManager, this.mContent);
											break;
										}
									}
								}
								// Moves the cursor to the first filled slot, which is an initial
								// source. If every slot is empty, nothing happens: no sound plays
								// and the menu stays as it is.
								case THSelectSaveGameState.CursorPositionEnum.COPY:
								{
									bool flag1 = false;
									int num1 = 0;
									while (num1 < (int)this.mSaveData.Length)
									{
										if (this.mSaveData[num1] == null)
										{
											num1++;
										}
										else
										{
											flag1 = true;
											this.mCursorStops[(int)this.mCursorPosition].SetEnabled(false);
											this.mCursorPosition = (THSelectSaveGameState.CursorPositionEnum)num1;
											this.mCopyFromPosition = this.mCursorPosition;
											this.mCursor.SetPosition(this.mCursorPositions[(int)this.mCursorPosition]);
											this.mCursorStops[(int)this.mCursorPosition].SetEnabled(true);
											break;
										}
									}
									if (flag1)
									{
										DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
										this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("COPY_FROM_FILE"));
										this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_COPY_FROM_FILE;
										break;
									}
									else
									{
										break;
									}
								}
								// Same search as COPY, but for the slot to delete.
								case THSelectSaveGameState.CursorPositionEnum.CLEAR:
								{
									bool flag2 = false;
									int num2 = 0;
									while (num2 < (int)this.mSaveData.Length)
									{
										if (this.mSaveData[num2] == null)
										{
											num2++;
										}
										else
										{
											flag2 = true;
											this.mCursorStops[(int)this.mCursorPosition].SetEnabled(false);
											this.mCursorPosition = (THSelectSaveGameState.CursorPositionEnum)num2;
											this.mCursor.SetPosition(this.mCursorPositions[(int)this.mCursorPosition]);
											this.mCursorStops[(int)this.mCursorPosition].SetEnabled(true);
											break;
										}
									}
									if (flag2)
									{
										DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
										this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("DELETE_FILE"));
										this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_DELETE_FILE;
										break;
									}
									else
									{
										break;
									}
								}
								case THSelectSaveGameState.CursorPositionEnum.EXIT:
								{
									DalviLin.mGame.mAudio.mDialogCloseSound.Play();
									this.mNextState = new THTitleState(this.mDeviceManager, this.mContent, false);
									this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.FADE_OUT;
									break;
								}
							}
						}
						break;
					}
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.SELECT_DELETE_FILE:
				{
					// Cancel restores the heading; the cursor stays on the slot it was on.
					if (DalviLin.mGame.mInput.CancelDepressed())
					{
						DalviLin.mGame.mAudio.mDialogCloseSound.Play();
						this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("LOAD_GAME"));
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
						break;
					}
					else
					{
						// Only filled slots can be chosen for deletion.
						this.ScrollCursor(3, true, false, 0);
						if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
						{
							this.mCursor.SetVisible(false);
							// Yes/no box with NO as the default.
							this.mConfirmBox = new THMessageBox(DalviLin.mGame.GetText().GetText("DELETE_CONFIRMATION"), THMessageBoxFlags.YES | THMessageBoxFlags.NO, THMessageBoxFlags.NO, this.mContent);
							this.mConfirmBox.Initialize();
							this.mConfirmBox.Open(true);
							this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.CONFIRM_DELETE;
							break;
						}
						else
						{
							break;
						}
					}
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.CONFIRM_DELETE:
				{
					// Any result other than OK, CANCEL or NO keeps the box open for another frame.
					THMessageboxResult tHMessageboxResult1 = this.mConfirmBox.UpdateLoop(elapsedFrames);
					if (tHMessageboxResult1 != THMessageboxResult.OK)
					{
						if (tHMessageboxResult1 == THMessageboxResult.CANCEL || tHMessageboxResult1 == THMessageboxResult.NO)
						{
							this.mCursor.SetVisible(true);
							this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("LOAD_GAME"));
							this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
							this.mConfirmBox = null;
							break;
						}
						else
						{
							break;
						}
					}
					else
					{
						this.mCursor.SetVisible(true);
						// Removes the file, empties the in-memory slot and puts a blank window at
						// the same slot position.
						int num3 = (int)this.mCursorPosition;
						DalviLin.mGame.GetSaveManager().DeleteGame(num3);
						this.mSaveData[num3] = null;
						RectangleF rectangleF = this.mDefaultSaveWindowBounds;
						rectangleF.Y = rectangleF.Y + (float)num3 * (this.mDefaultSaveWindowBounds.Height + 4f);
						THSaveGameWindow tHSaveGameWindow = new THSaveGameWindow(this.mContent, rectangleF, null);
						this.mSaveWindows[num3] = tHSaveGameWindow;
						this.mCursorStops[num3] = tHSaveGameWindow;
						tHSaveGameWindow.SetEnabled(true);
						DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
						this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("LOAD_GAME"));
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
						this.mConfirmBox = null;
						break;
					}
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.SELECT_COPY_FROM_FILE:
				{
					if (DalviLin.mGame.mInput.CancelDepressed())
					{
						DalviLin.mGame.mAudio.mDialogCloseSound.Play();
						this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("LOAD_GAME"));
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
						break;
					}
					else
					{
						this.ScrollCursor(3, true, false, 0);
						if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
						{
							// Fixes the source, then moves the cursor to the next slot, wrapping
							// from SAVE3 to SAVE1, so the starting target always differs from the
							// source.
							this.mCopyFromPosition = this.mCursorPosition;
							this.mCursorStops[(int)this.mCopyFromPosition].SetEnabled(false);
							this.mCursorPosition = this.mCursorPosition + 1;
							if (this.mCursorPosition >= THSelectSaveGameState.CursorPositionEnum.COPY)
							{
								this.mCursorPosition = THSelectSaveGameState.CursorPositionEnum.SAVE1;
							}
							this.mCursorStops[(int)this.mCursorPosition].SetEnabled(true);
							DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
							this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("COPY_TO_FILE"));
							this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_COPY_TO_FILE;
							// The regular cursor is hidden while choosing the target; the copy
							// arrows show the choice instead.
							this.mCursor.SetVisible(false);
							break;
						}
						else
						{
							break;
						}
					}
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.SELECT_COPY_TO_FILE:
				{
					// Backing out hides the arrows and shows the cursor again at the selected
					// target slot.
					if (DalviLin.mGame.mInput.CancelDepressed())
					{
						DalviLin.mGame.mAudio.mDialogCloseSound.Play();
						this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("LOAD_GAME"));
						this.mCopyArrowSmall.SetVisible(false);
						this.mCopyArrowLarge.SetVisible(false);
						this.mCursor.SetPosition(this.mCursorPositions[(int)this.mCursorPosition]);
						this.mCursor.SetVisible(true);
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
						break;
					}
					else
					{
						// Any slot except the source can be a target, including empty ones.
						this.ScrollCursor(3, false, true, (int)this.mCopyFromPosition);
						this.mCopyArrowSmall.SetPosition(this.mCursorPositions[(int)this.mCursorPosition]);
						this.mCopyArrowLarge.SetPosition(this.mCursorPositions[(int)this.mCursorPosition]);
						// Arrows are set again every frame: the small arrow for adjacent slots and
						// the large one between SAVE1 and SAVE3. They are flipped vertically when
						// the target lies below the source.
						if (this.mCopyFromPosition == THSelectSaveGameState.CursorPositionEnum.SAVE1)
						{
							if (this.mCursorPosition == THSelectSaveGameState.CursorPositionEnum.SAVE2)
							{
								this.mCopyArrowSmall.SetFlip(SpriteEffects.FlipVertically);
								this.mCopyArrowSmall.SetVisible(true);
								this.mCopyArrowLarge.SetVisible(false);
							}
							else if (this.mCursorPosition == THSelectSaveGameState.CursorPositionEnum.SAVE3)
							{
								this.mCopyArrowLarge.SetFlip(SpriteEffects.FlipVertically);
								this.mCopyArrowLarge.SetVisible(true);
								this.mCopyArrowSmall.SetVisible(false);
							}
						}
						else if (this.mCopyFromPosition == THSelectSaveGameState.CursorPositionEnum.SAVE2)
						{
							this.mCopyArrowSmall.SetVisible(true);
							this.mCopyArrowLarge.SetVisible(false);
							if (this.mCursorPosition == THSelectSaveGameState.CursorPositionEnum.SAVE1)
							{
								this.mCopyArrowSmall.SetFlip(SpriteEffects.None);
							}
							else if (this.mCursorPosition == THSelectSaveGameState.CursorPositionEnum.SAVE3)
							{
								this.mCopyArrowSmall.SetFlip(SpriteEffects.FlipVertically);
							}
						}
						else if (this.mCopyFromPosition == THSelectSaveGameState.CursorPositionEnum.SAVE3)
						{
							if (this.mCursorPosition == THSelectSaveGameState.CursorPositionEnum.SAVE2)
							{
								this.mCopyArrowSmall.SetFlip(SpriteEffects.None);
								this.mCopyArrowSmall.SetVisible(true);
								this.mCopyArrowLarge.SetVisible(false);
							}
							else if (this.mCursorPosition == THSelectSaveGameState.CursorPositionEnum.SAVE1)
							{
								this.mCopyArrowLarge.SetFlip(SpriteEffects.None);
								this.mCopyArrowLarge.SetVisible(true);
								this.mCopyArrowSmall.SetVisible(false);
							}
						}
						if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
						{
							int num4 = (int)this.mCopyFromPosition;
							int num5 = (int)this.mCursorPosition;
							// An empty target is copied at once. A filled one first asks for a
							// yes/no confirmation that defaults to NO.
							if (this.mSaveData[num5] == null)
							{
								this.DoCopy(num4, num5);
								break;
							}
							else
							{
								this.mCursor.SetVisible(false);
								this.mConfirmBox = new THMessageBox(DalviLin.mGame.GetText().GetText("COPY_CONFIRMATION"), THMessageBoxFlags.YES | THMessageBoxFlags.NO, THMessageBoxFlags.NO, this.mContent);
								this.mConfirmBox.Initialize();
								this.mConfirmBox.Open(true);
								this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.CONFIRM_COPY;
								break;
							}
						}
						else
						{
							break;
						}
					}
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.CONFIRM_COPY:
				{
					THMessageboxResult tHMessageboxResult2 = this.mConfirmBox.UpdateLoop(elapsedFrames);
					if (tHMessageboxResult2 == THMessageboxResult.OK)
					{
						// Whether or not DoCopy succeeds, the box is closed and the main menu
						// is shown again.
						this.DoCopy((int)this.mCopyFromPosition, (int)this.mCursorPosition);
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
						this.mConfirmBox = null;
					}
					else if (tHMessageboxResult2 == THMessageboxResult.CANCEL || tHMessageboxResult2 == THMessageboxResult.NO)
					{
						// Declining hides the arrows and returns to the menu without copying. Any
						// other result keeps the box open.
						this.mCopyArrowSmall.SetVisible(false);
						this.mCopyArrowLarge.SetVisible(false);
						this.mCursor.SetVisible(true);
						this.mHeadingText.SetText(DalviLin.mGame.GetText().GetText("LOAD_GAME"));
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.SELECT_LOAD_FILE;
						this.mConfirmBox = null;
					}
					break;
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.SLIDE_OUT:
				{
					// The chosen window stays in place. Every other window k starts after 5k
					// frames and slides left over 20, so window 2 finishes by frame 30 and the
					// screen holds still until frame 40.
					this.mSlideCount = this.mSlideCount + elapsedFrames;
					for (int k = 0; k < this.mSaveWindows.Count; k++)
					{
						if (k != (int)this.mCursorPosition)
						{
							float item1 = (this.mSlideCount - (float)k * 5) / 20f;
							item1 = MathHelper.Clamp(item1, 0f, 1f);
							Vector2 vector2 = this.mSaveWindows[k].GetPosition();
							vector2.X = MathHelper.SmoothStep(this.mDefaultSaveWindowBounds.X, this.mSlideEndX, item1);
							this.mSaveWindows[k].SetPosition(vector2);
						}
					}
					if (this.mSlideCount >= this.mMaxSlideCount)
					{
						// The music fade uses the same 30 frames as the screen fade that follows.
						this.mFadeCount = 30f;
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.FADE_OUT;
						DalviLin.mGame.mAudio.FadeOutSong(30f);
					}
					break;
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.FADE_OUT:
				{
					// Brightness falls by 1/30 per frame from its current value, so from full it
					// takes 30 frames. The clamp makes it land exactly on 0, which the equality
					// test relies on.
					float screenBrightness = DalviLin.mGraphics.GetScreenBrightness();
					screenBrightness = screenBrightness - elapsedFrames / 30f;
					screenBrightness = MathHelper.Clamp(screenBrightness, 0f, 1f);
					DalviLin.mGraphics.SetScreenBrightness(screenBrightness);
					if (screenBrightness == 0f)
					{
						this.mSubState = THSelectSaveGameState.THSelectSaveGameSubState.LOAD_NEXT;
					}
					break;
				}
				case THSelectSaveGameState.THSelectSaveGameSubState.LOAD_NEXT:
				{
					// Returns before the sprite updates below; the false result is the state's
					// signal to switch to mNextState.
					return false;
				}
			}
			// The cursor and arrows are created in InitializeSaveSlots together with the window
			// list.
			if (this.mSaveWindows != null)
			{
				this.mCursor.Update(elapsedFrames);
				this.mCopyArrowSmall.Update(elapsedFrames);
				this.mCopyArrowLarge.Update(elapsedFrames);
			}
			return true;
		}

		public override RenderTarget2D Draw(SpriteBatch spriteBatch)
		{
			DalviLin.mGame.mAudio.GetBeatCount();
			// All drawing goes to mDrawBuffer, which is returned for the caller to composite.
			DalviLin.mGraphics.SetRenderTarget(this.mDrawBuffer);
			this.mParallaxSet.Draw(spriteBatch, this.mCamera, new RectangleF((float)0, (float)0, (float)this.mCamera.GetPixelBounds().Width, (float)this.mCamera.GetPixelBounds().Height), 1f);
			if (this.mSaveWindows != null)
			{
				// Windows issue their own draw calls, so they are drawn outside the batches below.
				for (int i = 0; i < this.mSaveWindows.Count; i++)
				{
					this.mSaveWindows[i].Draw(spriteBatch);
				}
				// The heading and the labels use different blend states, so each needs its own
				// batch.
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone);
				this.mHeadingText.Draw(spriteBatch);
				spriteBatch.End();
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone);
				this.mCopyText.Draw(spriteBatch);
				this.mClearText.Draw(spriteBatch);
				this.mExitText.Draw(spriteBatch);
				this.mCursor.Draw(spriteBatch);
				this.mCopyArrowSmall.Draw(spriteBatch);
				this.mCopyArrowLarge.Draw(spriteBatch);
				spriteBatch.End();
			}
			// Message boxes and the config window are drawn last so they appear over the menu.
			if (this.mConfirmBox != null)
			{
				this.mConfirmBox.Draw(spriteBatch);
			}
			if (this.mInputConfigWindow != null)
			{
				this.mInputConfigWindow.Draw(spriteBatch);
			}
			return this.mDrawBuffer;
		}

		/// <summary>
		/// Sets the static layout values once for the class.
		/// </summary>
		static THSelectSaveGameState()
		{
			THSelectSaveGameState.DIFFICULTY_BOUNDS = new RectangleF(144f, 48f, 192f, 32f);
			THSelectSaveGameState.E3_LABEL_POS = new Vector2((float)136, (float)8);
		}

		/// <summary>
		/// Order matters: values 0–2 double as slot indices, 3–5 are the label stops, and
		/// NUMPOSITIONS equals the six-entry array length.
		/// </summary>
		private enum CursorPositionEnum
		{
			SAVE1,
			SAVE2,
			SAVE3,
			COPY,
			CLEAR,
			EXIT,
			NUMPOSITIONS
		}

		/// <summary>
		/// These values are only compared for equality, so their order has no effect.
		/// </summary>
		private enum THSelectSaveGameSubState
		{
			FADE_IN,
			FILE_ERROR,
			SELECT_LOAD_FILE,
			SLIDE_OUT,
			FADE_OUT,
			SELECT_COPY_FROM_FILE,
			SELECT_COPY_TO_FILE,
			CONFIRM_COPY,
			SELECT_DELETE_FILE,
			CONFIRM_DELETE,
			LOAD_NEXT,
			EXIT
		}
	}
}
