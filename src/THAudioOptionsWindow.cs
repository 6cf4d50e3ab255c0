/*
 * Presents an audio options panel with two adjustable levels, sound effects and music, each shown
 * as a label beside a bar out of 10. The constructor builds the heading, labels and bars.
 * Initialize must run afterwards to take the cursor, position everything and sync the bars.
 * GetInput is polled each frame. Up or down switches rows, and left or right changes the shared
 * settings object within 0 to 10 and applies it to the audio system at once. Cancel writes the
 * settings to disk and closes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	class THAudioOptionsWindow : THGenericConfigWindow
	{
		enum THAudioOptionsWindowState
		{
			MAKE_SELECTION
		}

		private const int TITLE_X = 0;
		private const int TITLE_Y = 16;
		private const int FRAME_BORDER = 8;
		/// <summary>
		/// Static, so it is read from the game constants once, the first time this class is
		/// touched, and DalviLin.mGame must already exist by then.
		/// </summary>
		public static Color SELECTION_COLOR = DalviLin.mGame.GetGameConstants().mHeadingColor;
		private const int MENU_Y = 48;
		private const int MENU_WIDTH = 256;
		private const int MENU_INDENT = 16;
		private const int VERTICAL_SPACING = 16;
		private const int SECTION_SPACING = 20;

		private THCursorGroup mCursorGroup;
		private THUISprite mCursor;
		private Point mCursorPos = Point.Zero;
		private int mPreviousCursorIndex = -1;
		private THAudioOptionsWindowState mState;
		private THTextBlock mHeadingText;
		private THTextBlock mSFXText;
		private THHealthBarUI mSFXVolume;
		private THTextBlock mMusicText;
		private THHealthBarUI mMusicVolume;

		public THAudioOptionsWindow(ContentManager content, RectangleF bounds, bool startOpen)
			: base(content, bounds, startOpen)
		{
			DalviLin.mGame.GetSettingsData();

			SetStyle(1,
					 DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
					 DalviLin.mGame.GetGameConstants().mFrameOuterBGColor,
					 THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
					 THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
					 0.0f, 0.0f);

			// Doubles the open/close rate that the base style set up.
			mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2.0f);
			mCursorGroup = new THCursorGroup(this);
			mCursorGroup.SetEnableDisableSelections(false);
			mCursorGroup.Initialize("CursorSprite");

			Vector2 loc = new Vector2(0, TITLE_Y);

			mHeadingText = new THTextBlock(DalviLin.mGame.GetHeadingFont(), DalviLin.mGame.GetText().GetText("AUDIO_TITLE").ToUpper(), loc, (int)bounds.Width - 16, false);
			mHeadingText.SetAlignment(THTextAlignment.Center);
			mHeadingText.SetColor(DalviLin.mGame.GetGameConstants().mHeadingColor);
			mHeadingText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
			AddComponent(mHeadingText);

			// Sound Effects
			mSFXText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("AUDIO_SFX"), Vector2.Zero, MENU_WIDTH, false);
			mSFXText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			// The SFX label is added first, so it is stop 0 and music is stop 1. GetInput toggles
			// between indexes with modulo 2 and identifies the row by comparing the current stop
			// with these label objects. The labels are registered only as cursor stops, not
			// through AddComponent like the bars.
			mCursorGroup.AddStop(mSFXText);

			mSFXVolume = new THHealthBarUI(content, "HealthFG", "HealthBG", 1.0f, Vector2.Zero);
			mSFXVolume.SetColor(Color.Red);
			mSFXVolume.SetHP(DalviLin.mGame.GetSettingsData().mSFXVolume, 10);
			AddComponent(mSFXVolume);

			// Music
			mMusicText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("AUDIO_MUSIC"), Vector2.Zero, MENU_WIDTH, false);
			mMusicText.SetTextEffects(THTextEffectsEnum.SHADOWED);
			mCursorGroup.AddStop(mMusicText);

			mMusicVolume = new THHealthBarUI(content, "HealthFG", "HealthBG", 1.0f, Vector2.Zero);
			mMusicVolume.SetColor(Color.Red);
			mMusicVolume.SetHP(DalviLin.mGame.GetSettingsData().mMusicVolume, 10);
			AddComponent(mMusicVolume);
		}

		public override void Initialize()
		{
			mCursor = mCursorGroup.GetCursor();

			// Starts on the SFX row before the layout runs. UpdateLayout re-seats the cursor on
			// whatever index is current, so the stop is set first.
			mCursorGroup.SetCursorAtStop(0, false);

			UpdateLayout();

			UpdateLevels();
		}

		internal void UpdateLayout()
		{
			// Both rows share one column: labels are left-aligned at menuX, bars start MENU_INDENT
			// past the wider label, and the block is centered. Example: labels 80 and 64 wide with
			// 100-wide bars give leftSize 80 and totalSize 196. In a 321-wide window the cast
			// applies before the integer division, so menuX is 125 / 2 = 62 before rounding with
			// FRAME_BORDER.
			float leftSize = Math.Max(mSFXText.GetBounds().Width, mMusicText.GetBounds().Width);
			float totalSize = Math.Max((leftSize + MENU_INDENT) + mSFXVolume.GetBounds().Width, (leftSize + MENU_INDENT) + mMusicVolume.GetBounds().Width);
			int menuX = (int)(mBounds.Width - totalSize) / 2;
			menuX = (int)THUtil.Round(menuX, FRAME_BORDER);
			int menuY = MENU_Y;

			mSFXText.SetPosition(new Vector2(menuX, menuY));
			mSFXVolume.SetPosition(new Vector2(menuX + leftSize + MENU_INDENT, menuY));
			menuY += 24;
			mMusicText.SetPosition(new Vector2(menuX, menuY));
			mMusicVolume.SetPosition(new Vector2(menuX + leftSize + MENU_INDENT, menuY));
			menuY += 24;

			mCursorGroup.SetCursorAtStop(mCursorGroup.GetCurrentIndex());
		}

		internal void UpdateLevels()
		{
			// Called after every change, so the new level is heard immediately. Writing to disk
			// happens only on cancel.
			mSFXVolume.SetHP(DalviLin.mGame.GetSettingsData().mSFXVolume, 10);
			mMusicVolume.SetHP(DalviLin.mGame.GetSettingsData().mMusicVolume, 10);

			DalviLin.mGame.mAudio.ApplySettings();
		}

		public override THConfigWindowResult GetInput(float elapsedFrames)
		{
			THSettingsData settingsData = DalviLin.mGame.GetSettingsData();

			switch (mState)
			{
				case THAudioOptionsWindowState.MAKE_SELECTION:

					// Cancel is handled first and returns at once. A move or level change pressed
					// in the same frame is therefore ignored.
					bool cancel = DalviLin.mGame.mInput.CancelDepressed();

					if (cancel)
					{
						// Clearing earlier results makes the check below reflect only this save.
						// The dirty flag is reset once read, so a failure is handled once. Only
						// out-of-disk-space shows a dialog, and the window returns CANCEL whether
						// or not the save succeeded.
						THSaveManager.ClearResults();
						DalviLin.mGame.GetSaveManager().SaveObject(settingsData, "Settings.xml");

						if (THSaveManager.GetSaveResult() != THSaveResult.Ok && THSaveManager.mSaveResultDirty == true)
						{
							THSaveManager.mSaveResultDirty = false;

							if (THSaveManager.GetSaveResult() == THSaveResult.OutOfDiskSpace)
							{
								THSaveManager.DisplayOutOfSpaceDialog();
							}
						}

						return THConfigWindowResult.CANCEL;
					}

					if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Up) ||
						DalviLin.mGame.mInput.ActionDepressed(THInputActions.Down))
					{
						// Up and down act the same: (index + 1) % 2 maps 0 to 1 and 1 to 0.
						mCursorGroup.SetCursorAtStop((mCursorGroup.GetCurrentIndex() + 1) % 2, true);
						mCursorGroup.Update(elapsedFrames);
					}

					var select = mCursorGroup.GetCurrentStop();

					// Left is tested before right, so when both fire in one frame only the
					// decrease happens.
					if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Left))
					{
						if (select == mSFXText)
						{
							// At a bound the value is re-clamped, the settings are re-applied and
							// the invalid sound plays instead of the select sound. The same
							// pattern is used for each level and direction, keeping both values
							// within 0 to 10.
							if (settingsData.mSFXVolume <= 0)
							{
								settingsData.mSFXVolume = 0;

								UpdateLevels();

								DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
							}
							else
							{
								settingsData.mSFXVolume -= 1;

								UpdateLevels();

								DalviLin.mGame.mAudio.mGenericSelectSound.Play();
							}
						}
						else if (select == mMusicText)
						{
							if (settingsData.mMusicVolume <= 0)
							{
								settingsData.mMusicVolume = 0;

								UpdateLevels();

								DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
							}
							else
							{
								settingsData.mMusicVolume -= 1;

								UpdateLevels();

								DalviLin.mGame.mAudio.mGenericSelectSound.Play();
							}
						}
					}
					else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Right))
					{
						if (select == mSFXText)
						{
							if (settingsData.mSFXVolume >= 10)
							{
								settingsData.mSFXVolume = 10;

								UpdateLevels();

								DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
							}
							else
							{
								settingsData.mSFXVolume += 1;

								UpdateLevels();

								DalviLin.mGame.mAudio.mGenericSelectSound.Play();
							}
						}
						else if (select == mMusicText)
						{
							if (settingsData.mMusicVolume >= 10)
							{
								settingsData.mMusicVolume = 10;

								UpdateLevels();

								DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
							}
							else
							{
								settingsData.mMusicVolume += 1;

								UpdateLevels();

								DalviLin.mGame.mAudio.mGenericSelectSound.Play();
							}
						}
					}

					break;

				default:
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
			// While hidden, nothing is drawn, including the base window.
			if (mVisible == false)
			{
				return;
			}

			base.Draw(spriteBatch);
		}
	}
}
