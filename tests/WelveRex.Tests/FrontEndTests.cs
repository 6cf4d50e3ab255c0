using System;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// The front-end jobs, driven through the running game with the default keys as a player
	/// would press them (THSettingsData.InitializeKeyMappings: arrows move, Space is OK, Escape is
	/// Cancel, Enter is Menu). Each test starts from the idle title menu with the cursor on Start
	/// and ends back there. Title menu stops: 0 Start, 1 Options, 2 Speedrun, 3 Exit.
	/// </summary>
	[Collection("Game")]
	public class FrontEndTests
	{
		private readonly GameHost mHost;

		public FrontEndTests(GameHost host)
		{
			mHost = host;
		}

		private void AssertSubState(string expected)
		{
			Assert.True(mHost.Invoke(() => FrontEndUtil.SubState()) == expected, "wanted " + expected + ", state: " + mHost.Invoke(() => FrontEndUtil.DescribeState()));
		}

		private THSaveManager Saves()
		{
			return DalviLin.mGame.GetSaveManager();
		}

		// The cursor wraps both ways and OK opens the screen of the entry under it.
		[Fact]
		public void TitleMenuCursorWrapsAndOKOpensTheChosenScreen()
		{
			FrontEndUtil.ToTitle(mHost);

			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.Equal(3, mHost.Invoke(() => FrontEndUtil.TitleCursorIndex()));
			FrontEndUtil.Tap(mHost, Keys.Down);
			Assert.Equal(0, mHost.Invoke(() => FrontEndUtil.TitleCursorIndex()));
			FrontEndUtil.Tap(mHost, Keys.Down);
			Assert.Equal(1, mHost.Invoke(() => FrontEndUtil.TitleCursorIndex()));

			FrontEndUtil.Tap(mHost, Keys.Space);
			FrontEndUtil.WaitFor<THOptionsState>(mHost, "MAKE_SELECTION");

			FrontEndUtil.ToTitle(mHost);
		}

		// While the title menu sits idle, the title song's timeline marker (Music.bank:
		// at the song's start, so the song is started over here) pans into the story scroll;
		// Cancel fades the scroll out and the title menu comes back, the song still playing.
		[Fact]
		public void SongMarkerOnIdleTitleStartsStoryScrollAndCancelReturns()
		{
			FrontEndUtil.ToTitle(mHost);
			mHost.Invoke(() =>
			{
				DalviLin.mGame.mAudio.StopSong();
				DalviLin.mGame.mAudio.PlaySong("AV2_8AggressiveLooped", true);
			});

			FrontEndUtil.WaitFor<THTitleState>(mHost, "TRANSITION_TO_CUTSCENE", 5);
			FrontEndUtil.WaitFor<THTitleScrollState>(mHost, "SCROLL_CREDITS", 10);
			// The story rises up the screen.
			float before = mHost.Invoke(() => ((Microsoft.Xna.Framework.Vector2)FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mTitleScrollScrollPos")).Y);
			FrontEndUtil.RunFor(mHost, 300);
			float after = mHost.Invoke(() => ((Microsoft.Xna.Framework.Vector2)FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mTitleScrollScrollPos")).Y);
			Assert.True(after < before, "scroll " + before + " -> " + after);

			FrontEndUtil.Tap(mHost, Keys.Escape);
			FrontEndUtil.WaitFor<THTitleState>(mHost, "IDLE", 5);
			Assert.True(mHost.Invoke(() => DalviLin.mGame.mAudio.IsMusicPlaying()));
		}

		// Up Up Down Down Left Right Left Right on the title plays the code: the
		// ButtonMasher trophy unlocks and the save screen is told, so a new game gets the
		// password tool.
		[Fact]
		public void SecretCodeOnTitleUnlocksTrophyAndReachesSaveScreen()
		{
			FrontEndUtil.ToTitle(mHost);
			// A key outside the code starts it over, whatever earlier presses left behind.
			FrontEndUtil.Tap(mHost, Keys.Escape);

			foreach (Keys key in new[] { Keys.Up, Keys.Up, Keys.Down, Keys.Down, Keys.Left, Keys.Right, Keys.Left, Keys.Right })
			{
				FrontEndUtil.Tap(mHost, key);
			}

			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.ButtonMasher)));
			Assert.Equal(0, mHost.Invoke(() => FrontEndUtil.TitleCursorIndex()));
			FrontEndUtil.Tap(mHost, Keys.Space);
			FrontEndUtil.WaitFor<THSelectSaveGameState>(mHost, "SELECT_LOAD_FILE");
			Assert.True(mHost.Invoke(() => (bool)FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mKonamiEntered")));

			FrontEndUtil.ToTitle(mHost);
		}

		// Start opens the slot screen; a filled slot is copied into an empty one, the copy
		// is cleared after a Yes, and Exit returns to the title. Picking a slot (load or new game)
		// leads into gameplay and is left to the gameplay tests.
		[Fact]
		public void SaveSlotScreenCopiesAndClearsSlotsAndExitsToTitle()
		{
			FrontEndUtil.ToTitle(mHost);
			mHost.Invoke(() =>
			{
				for (int i = 0; i < THSaveManager.NUM_NORMAL_SAVES; i++)
				{
					Saves().DeleteGame(i);
				}
				Saves().SaveGame(DalviLin.mGame.GetDefaultSave(), 0);
			});
			try
			{
				FrontEndUtil.Tap(mHost, Keys.Space);
				FrontEndUtil.WaitFor<THSelectSaveGameState>(mHost, "SELECT_LOAD_FILE");
				// The labels (UI.csv): the heading, the menu, the empty slot's NEW GAME and the
				// filled slot's item and map percentages.
				mHost.Invoke(() =>
				{
					object state = DalviLin.GetPrimaryState();
					Assert.Equal("LOAD GAME", FrontEndUtil.Text(state, "mHeadingText"));
					Assert.Equal("COPY CLEAR EXIT", FrontEndUtil.Text(state, "mCopyText") + " " + FrontEndUtil.Text(state, "mClearText") + " " + FrontEndUtil.Text(state, "mExitText"));
					System.Collections.IList slots = (System.Collections.IList)FrontEndUtil.Field(state, "mSaveWindows");
					Assert.Equal("NEW GAME", FrontEndUtil.Text(slots[1], "mNewGameText"));
					Assert.StartsWith("ITEMS ", FrontEndUtil.Text(slots[0], "mItemPercentText"));
					Assert.StartsWith("MAP ", FrontEndUtil.Text(slots[0], "mMapPercentText"));
				});

				// Stops: 0-2 slots, 3 Copy, 4 Clear, 5 Exit. Copy starts on the filled slot 0 and
				// offers slot 1 as the target.
				FrontEndUtil.Tap(mHost, Keys.Down, 3);
				FrontEndUtil.Tap(mHost, Keys.Space);
				AssertSubState("SELECT_COPY_FROM_FILE");
				Assert.Equal("COPY WHICH FILE?", mHost.Invoke(() => FrontEndUtil.Text(DalviLin.GetPrimaryState(), "mHeadingText")));
				FrontEndUtil.Tap(mHost, Keys.Space);
				AssertSubState("SELECT_COPY_TO_FILE");
				Assert.Equal("COPY TO WHICH FILE?", mHost.Invoke(() => FrontEndUtil.Text(DalviLin.GetPrimaryState(), "mHeadingText")));
				FrontEndUtil.Tap(mHost, Keys.Space);
				AssertSubState("SELECT_LOAD_FILE");
				Assert.NotNull(mHost.Invoke(() => Saves().LoadGame(1)));

				// The cursor is back on slot 1; Clear is three stops further and starts on slot 0,
				// Down moves to the next filled slot, 1. The box types its question out (a press
				// before the end only finishes the typing), defaults to No; Left picks Yes.
				FrontEndUtil.Tap(mHost, Keys.Down, 3);
				FrontEndUtil.Tap(mHost, Keys.Space);
				AssertSubState("SELECT_DELETE_FILE");
				Assert.Equal("CLEAR WHICH FILE?", mHost.Invoke(() => FrontEndUtil.Text(DalviLin.GetPrimaryState(), "mHeadingText")));
				FrontEndUtil.Tap(mHost, Keys.Down);
				FrontEndUtil.Tap(mHost, Keys.Space);
				AssertSubState("CONFIRM_DELETE");
				Assert.Equal("Clear this file? It cannot be undone.", mHost.Invoke(() => FrontEndUtil.Text(FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mConfirmBox"), "mTextBlock")));
				Assert.True(mHost.Until(() => ((THMessageBox)FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mConfirmBox")).GetTextBlock().TeletypeFinished(), 5));
				FrontEndUtil.Tap(mHost, Keys.Left);
				FrontEndUtil.Tap(mHost, Keys.Space);
				FrontEndUtil.WaitFor<THSelectSaveGameState>(mHost, "SELECT_LOAD_FILE", 5);
				Assert.Null(mHost.Invoke(() => Saves().LoadGame(1)));
				Assert.NotNull(mHost.Invoke(() => Saves().LoadGame(0)));

				// Cursor on slot 1: four stops down is Exit.
				FrontEndUtil.Tap(mHost, Keys.Down, 4);
				FrontEndUtil.Tap(mHost, Keys.Space);
				FrontEndUtil.WaitFor<THTitleState>(mHost, "IDLE");
			}
			finally
			{
				FrontEndUtil.ToTitle(mHost);
				mHost.Invoke(() => { Saves().DeleteGame(0); Saves().DeleteGame(1); });
			}
		}

		// Options opens each of its five windows and backs out of it, switches the
		// language and back, and on leaving writes Settings.xml with the changed audio level.
		[Fact]
		public void OptionsOpensEachWindowSwitchesLanguageAndSavesSettings()
		{
			FrontEndUtil.ToTitle(mHost);
			FrontEndUtil.Tap(mHost, Keys.Down);
			FrontEndUtil.Tap(mHost, Keys.Space);
			FrontEndUtil.WaitFor<THOptionsState>(mHost, "MAKE_SELECTION");
			int sfxBefore = mHost.Invoke(() => DalviLin.mGame.GetSettingsData().mSFXVolume);

			Type[] windows = { typeof(THControllerConfigWindow), typeof(THKeyboardConfigWindow), typeof(THVideoOptionsWindow), typeof(THAudioOptionsWindow), typeof(THAccessibilityWindow) };
			for (int i = 0; i < windows.Length; i++)
			{
				Assert.Equal(i, mHost.Invoke(() => OptionsCursor().GetCurrentIndex()));
				FrontEndUtil.Tap(mHost, Keys.Space);
				AssertSubState("CONFIG_WINDOW");
				Assert.IsType(windows[i], mHost.Invoke(() => FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mGenericConfigWindow")));
				if (windows[i] == typeof(THAudioOptionsWindow))
				{
					// The sound-effects bar is first; Left lowers it one step.
					FrontEndUtil.Tap(mHost, Keys.Left);
				}
				// The keyboard window leaves Escape free for remapping and backs out on Item3 (D).
				FrontEndUtil.Tap(mHost, windows[i] == typeof(THKeyboardConfigWindow) ? Keys.D : Keys.Escape);
				Assert.True(mHost.Until(() => FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mGenericConfigWindow") == null, 5), windows[i].Name + " did not close");
				FrontEndUtil.Tap(mHost, Keys.Down);
			}
			Assert.Equal(sfxBefore - 1, mHost.Invoke(() => DalviLin.mGame.GetSettingsData().mSFXVolume));

			// Below the menu: the language row, English first, then Russian.
			Assert.Equal(5, mHost.Invoke(() => OptionsCursor().GetCurrentIndex()));
			FrontEndUtil.Tap(mHost, Keys.Right);
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.Equal(THLanguageOption.Russian, mHost.Invoke(() => DalviLin.mGame.GetLanguage()));
			FrontEndUtil.Tap(mHost, Keys.Left);
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.Equal(THLanguageOption.English, mHost.Invoke(() => DalviLin.mGame.GetLanguage()));

			FrontEndUtil.Tap(mHost, Keys.Escape);
			FrontEndUtil.WaitFor<THTitleState>(mHost, "IDLE");
			THSettingsData saved = mHost.Invoke(() => (THSettingsData)Saves().LoadObject(typeof(THSettingsData), "Settings.xml"));
			Assert.Equal(sfxBefore - 1, saved.mSFXVolume);
			Assert.True(saved.mLanguageSet);
			Assert.Equal(THLanguageOption.English, saved.mLanguage);

			FrontEndUtil.ToTitle(mHost);
		}

		private static THCursorGroup OptionsCursor()
		{
			return (THCursorGroup)FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mCursorGroup");
		}

		// With a speedrun saved in slot 3, the speedrun screen offers Continue first and
		// its timer keeps running while the menu is open; Cancel returns to the title. Go and
		// Continue lead into gameplay and are left to the gameplay tests.
		[Fact]
		public void SpeedrunScreenOffersSavedRunWithRunningTimer()
		{
			FrontEndUtil.ToTitle(mHost);
			mHost.Invoke(() =>
			{
				THSaveData run = new THSaveData();
				run.CopySaveData(DalviLin.mGame.GetDefaultSave());
				run.mIsSpeedRun = true;
				run.mEffectiveFrames = 600;
				Saves().SaveGame(run, THSaveManager.SPEEDRUN_SAVE);
			});
			try
			{
				FrontEndUtil.Tap(mHost, Keys.Down, 2);
				FrontEndUtil.Tap(mHost, Keys.Space);
				FrontEndUtil.WaitFor<THSpeedrunState>(mHost, "MAKE_SELECTION");

				mHost.Invoke(() =>
				{
					object state = DalviLin.GetPrimaryState();
					Assert.Same(FrontEndUtil.Field(state, "mContinueText"), ((THCursorGroup)FrontEndUtil.Field(state, "mCursorGroup")).GetCurrentStop());
					// The labels (UI.csv): heading, menu and the best and last times; none is blank.
					Assert.Equal("CONTINUE", FrontEndUtil.Text(state, "mContinueText"));
					Assert.Equal("NEW RUN", FrontEndUtil.Text(state, "mGoText"));
					System.Collections.Generic.List<string> shown = FrontEndUtil.Texts(FrontEndUtil.Field(state, "mWindow"));
					Assert.Contains("SPEEDRUN", shown);
					Assert.Contains(shown, text => text.StartsWith("BEST TIME: "));
					Assert.Contains(shown, text => text.StartsWith("LAST TIME: "));
					Assert.DoesNotContain("", shown);
				});
				double before = mHost.Invoke(() => ((THSaveData)FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mSpeedRunSave")).mEffectiveFrames);
				FrontEndUtil.RunFor(mHost, 200);
				double after = mHost.Invoke(() => ((THSaveData)FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mSpeedRunSave")).mEffectiveFrames);
				Assert.True(before >= 600 && after > before, "timer " + before + " -> " + after);

				FrontEndUtil.Tap(mHost, Keys.Escape);
				FrontEndUtil.WaitFor<THTitleState>(mHost, "IDLE");
			}
			finally
			{
				FrontEndUtil.ToTitle(mHost);
				mHost.Invoke(() => Saves().DeleteGame(THSaveManager.SPEEDRUN_SAVE));
			}
		}

		// One Alt+Enter press, held as long as a player holds keys, switches fullscreen
		// once, on the device and in the saved settings, and is not taken as Menu/OK.
		[Fact]
		public void AltEnterTogglesFullscreenOncePerPress()
		{
			FrontEndUtil.ToTitle(mHost);
			bool before = mHost.Invoke(() => DalviLin.mGame.GetSettingsData().mFullscreen);
			try
			{
				int toggles = 0;
				bool last = before;
				FrontEndUtil.Tap(mHost, () =>
				{
					bool now = DalviLin.mGame.GetSettingsData().mFullscreen;
					if (now != last)
					{
						toggles++;
						last = now;
					}
				}, Keys.LeftAlt, Keys.Enter);

				Assert.Equal(1, toggles);

				Assert.Equal(!before, mHost.Invoke(() => DalviLin.mGame.GetSettingsData().mFullscreen));
				Assert.Equal(!before, mHost.Invoke(() => DalviLin.mGraphics.GetDeviceManager().IsFullScreen));
				Assert.Equal(!before, mHost.Invoke(() => ((THSettingsData)Saves().LoadObject(typeof(THSettingsData), "Settings.xml")).mFullscreen));
				Assert.True(mHost.Invoke(() => FrontEndUtil.IsTitleIdle()), "state: " + mHost.Invoke(() => FrontEndUtil.DescribeState()));
			}
			finally
			{
				mHost.Invoke(() => DalviLin.mGraphics.SetFullScreen(before));
			}
		}

		// An unlock reaches the online service, and the service reports it back when the
		// trophy manager asks it on start, even after the local flag was lost.
		[Fact]
		public void UnlockedTrophyComesBackFromTheOnlineService()
		{
			mHost.Invoke(() =>
			{
				THTrophyManager trophies = DalviLin.mGame.GetTrophyManager();
				RuleTestUtil.WithSave(new THSaveData(), () => { trophies.Unlock(THTrophies.Pacifist); return 0; });
				trophies.UpdateTrophyStatus(THTrophies.Pacifist, false);

				trophies.Init();

				Assert.True(trophies.IsUnlocked(THTrophies.Pacifist));
			});
		}

		// Exit on the title ends the game: MonoGame raises Exiting and the game shuts the
		// online service down. The test cancels the exit so the shared game keeps running, and
		// puts the service back.
		[Fact]
		public void ExitOnTitleEndsTheGame()
		{
			FrontEndUtil.ToTitle(mHost);
			THEpic epic = mHost.Invoke(() => DalviLin.mGame.GetEpic());
			bool exiting = false;
			EventHandler<Microsoft.Xna.Framework.ExitingEventArgs> onExiting = (sender, args) => { exiting = true; args.Cancel = true; };
			mHost.Invoke(() => mHost.Game.Exiting += onExiting);
			try
			{
				FrontEndUtil.Tap(mHost, Keys.Up);
				Assert.Equal(3, mHost.Invoke(() => FrontEndUtil.TitleCursorIndex()));
				// The game is not stepped again until the service is back (Update uses it).
				Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Space, () => exiting, 2), "Exiting was not raised");
				Assert.Null(mHost.Invoke(() => DalviLin.mGame.GetEpic()));
			}
			finally
			{
				mHost.Invoke(() =>
				{
					mHost.Game.Exiting -= onExiting;
					typeof(DalviLin).GetField("mEpic", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(DalviLin.mGame, epic);
					epic.Initialize();
				});
				FrontEndUtil.ToTitle(mHost);
			}
		}
	}
}
