using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// Talking, the terminal, the message pop-up, the demo end, the escape and the ending, played in
	/// TalkRoom (Outside, a player's save at SaveStation5) and in the Inside rooms behind its door
	/// (tools/world.json): MeridianPortal with the Nuke and the ending region, DamagedEscapeShaft
	/// with the Safety region, DrushkaRoomEnding and Afterworld.
	/// </summary>
	[Collection("Game")]
	public class EndingTests
	{
		// World x positions (pixels; json x + 432) of the objects in TalkRoom and the Inside rooms.
		private const float PERSON_X = 2744;        // TalkRoomPerson's centre
		private const float ANSIBLE_X = 2808;       // the Ansible terminal's centre
		private const float DOOR_X = 2904;          // TalkRoomDoor / TalkRoomDoorInside centre
		private const float NUKE_X = 2688;          // the Nuke's position (bottom centre) in MeridianPortal
		private const float SAFETY_X = 2488;        // SafetyTrigger region in DamagedEscapeShaft (x 2480-2496)
		private const float DARKROOM_LEFT_X = 2160; // left edge of DarkRoom (left of TalkRoom); ToolRoom2 lies to its left

		private readonly GameHost mHost;

		public EndingTests(GameHost host)
		{
			mHost = host;
		}

		private string Describe()
		{
			return mHost.Invoke(() => GameplayUtil.Describe());
		}

		private void LoadAtTalkRoom(Action<THSaveData> edit = null)
		{
			GameplayUtil.LoadGameAt(mHost, "TalkRoom", "SaveStation5", edit);
		}

		// The text block of the dialogue window the running cutscene displays past its fade-in
		// (on the game thread; null while no dialogue is displayed).
		private static THTextBlock CutsceneTextBlock()
		{
			THCutsceneState cutscene = GameplayUtil.UIState<THCutsceneState>();
			THCutsceneDialogueEvent dialogueEvent = cutscene == null ? null : FrontEndUtil.Field(cutscene, "mCurrentEvent") as THCutsceneDialogueEvent;
			if (dialogueEvent == null || FrontEndUtil.Field(dialogueEvent, "mSubState").ToString() != "DISPLAY_CURRENT_DIALOGUE")
			{
				return null;
			}
			return (THTextBlock)FrontEndUtil.Field(FrontEndUtil.Field(dialogueEvent, "mDialogueWindow"), "mTextBlock");
		}

		// Waits until the running cutscene's dialogue has typed its text, and returns the text.
		private string CutsceneText()
		{
			Assert.True(mHost.Until(() => Typed(CutsceneTextBlock()), 10), Describe());
			return mHost.Invoke(() => CutsceneTextBlock().GetText());
		}

		// Whether the text block holds text and has typed all of it.
		private static bool Typed(THTextBlock text)
		{
			return text != null && !string.IsNullOrEmpty(text.GetText()) && text.TeletypeFinished();
		}

		// Up at the person's prompt plays a cutscene; returns its line and closes it with Cancel.
		private string TalkToPerson()
		{
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("TalkRoomPerson"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THCutsceneState>(), 5), Describe());
			string text = CutsceneText();
			GameplayUtil.DismissUI(mHost);
			return text;
		}

		// Up at the townsperson plays the first dialogue, then the second each time after.
		[Fact]
		public void PersonSaysTwoLinesInTurn()
		{
			LoadAtTalkRoom();
			GameplayUtil.WalkTo(mHost, PERSON_X - 4);
			Assert.Equal("Hello. Past this room the way is closed for now.", TalkToPerson());
			Assert.Equal("The door leads to the portal. There is no way back.", TalkToPerson());
			Assert.Equal("The door leads to the portal. There is no way back.", TalkToPerson());
		}

		// Item1 (F) at the terminal's prompt plays its cutscene once; the prompt is gone after.
		[Fact]
		public void TerminalPlaysItsCutsceneOnce()
		{
			LoadAtTalkRoom();
			GameplayUtil.WalkTo(mHost, ANSIBLE_X - 4);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Ansible"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.F);
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THCutsceneState>(), 5), Describe());
			Assert.Equal("Portal armed. Entry is one way.", CutsceneText());
			GameplayUtil.DismissUI(mHost);
			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_TalkRoomTerminal")));

			FrontEndUtil.RunFor(mHost, 300);
			Assert.False(mHost.Invoke(() => GameplayUtil.PromptFor("Ansible")), Describe());
			FrontEndUtil.Tap(mHost, Keys.F);
			FrontEndUtil.RunFor(mHost, 300);
			Assert.False(mHost.Invoke(() => GameplayUtil.HasUIState<THCutsceneState>()), Describe());
		}

		// The Message region at TalkRoom's left side (x 2608-2624) opens a message box with
		// its text (Messages.csv), which pauses play; Cancel leaves it open, OK closes it.
		[Fact]
		public void MessageRegionShowsItsText()
		{
			LoadAtTalkRoom();
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Left, () => GameplayUtil.HasUIState<THMessageState>(), 5), Describe());
			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetGameplayPaused()));
			THTextBlock text = mHost.Invoke(() => ((THMessageBox)FrontEndUtil.Field(GameplayUtil.UIState<THMessageState>(), "mMessageBox")).GetTextBlock());
			Assert.True(mHost.Until(() => Typed(text), 10), Describe());
			Assert.Equal("A person and a terminal are in this room.", mHost.Invoke(() => text.GetText()));

			FrontEndUtil.Tap(mHost, Keys.Escape);
			FrontEndUtil.RunFor(mHost, 500);
			Assert.True(mHost.Invoke(() => GameplayUtil.HasUIState<THMessageState>()), Describe());
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 5), Describe());
		}

		// Once the person has spoken, the DemoEnd region at TalkRoom's right side
		// (x 2976-2992) fades out, types the THANK_YOU box and, on OK, returns to the title. The
		// hero first goes out through DarkRoom to ToolRoom2 and back (the message region's key
		// point is done, so it stays shut): TalkRoom is left (a room stays active until the room
		// after it is left) and entered again, and its region still fires once.
		[Fact]
		public void DemoEndRegionThanksThePlayerAndReturnsToTitle()
		{
			LoadAtTalkRoom(save =>
			{
				save.AddKeyPoint("DLG_TalkRoomPerson1");
				save.AddKeyPoint("MSG_TalkRoom");
			});
			GameplayUtil.WalkTo(mHost, DARKROOM_LEFT_X - 8);
			mHost.Invoke(() =>
			{
				Assert.Equal("ToolRoom2", GameplayUtil.Room().GetName());
				Assert.False(DalviLin.GetGameplay().GetCurrentWorldLayer().GetRoom("TalkRoom").GetActivated());
			});
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Right, () => GameplayUtil.HasUIState<THDemoEndState>(), 20), Describe());
			Assert.Equal("TalkRoom", mHost.Invoke(() => GameplayUtil.Room().GetName()));
			Assert.Equal(1, mHost.Invoke(() =>
			{
				DalviLinStateManager ui = DalviLin.mGame.GetUIStateManager();
				return Enumerable.Range(0, ui.GetStateCount()).Count(i => ui.GetState(i) is THDemoEndState);
			}));
			Assert.True(mHost.Until(() => FrontEndUtil.Field(GameplayUtil.UIState<THDemoEndState>(), "mSubState").ToString() == "DISPLAY_MESSAGE", 5), Describe());
			THTextBlock text = mHost.Invoke(() => ((THMessageBox)FrontEndUtil.Field(GameplayUtil.UIState<THDemoEndState>(), "mMessageBox")).GetTextBlock());
			Assert.True(mHost.Until(() => text.TeletypeFinished(), 10), Describe());
			Assert.Equal("Thank you for playing.", mHost.Invoke(() => text.GetText()));
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => FrontEndUtil.IsTitleIdle(), 15), mHost.Invoke(() => FrontEndUtil.DescribeState()));
		}

		// Through TalkRoom's door into MeridianPortal (the inside door has no power: the way in is
		// one way), then left into the ending region (x 2816-2832): THEndingState's blast passes
		// and, Safety not reached, the escape starts at the Nuke. Returns when the hero is free in
		// the escape.
		private void StartEscape(Action<THSaveData> edit = null)
		{
			LoadAtTalkRoom(edit);
			GameplayUtil.WalkTo(mHost, DOOR_X);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("TalkRoomDoor"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => GameplayUtil.Room().GetName() == "MeridianPortal" && GameplayUtil.IsFree(), 10), Describe());
			Assert.False(mHost.Invoke(() => GameplayUtil.PromptFor("TalkRoomDoorInside")), Describe());
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Left, () => GameplayUtil.HasUIState<THEndingState>(), 10), Describe());
			Assert.True(mHost.Until(() => DalviLin.GetGameplay().IsEscapeSequence() && GameplayUtil.IsFree(), 20), Describe());
		}

		// The ending region starts the escape at the Nuke: the countdown runs from 3600
		// frames with the alarm, the emergency lighting and the escape song (AV2_11Battle), and
		// saving from the pause menu is refused (the game stays in play, slot 0 keeps the save it
		// was loaded from).
		[Fact]
		public void EndingRegionStartsTheEscapeCountdown()
		{
			StartEscape();
			mHost.Invoke(() =>
			{
				Assert.Equal("MeridianPortal", GameplayUtil.Room().GetName());
				Assert.Equal(NUKE_X, GameplayUtil.Hero().GetPosition().X, 1);
				Assert.True(DalviLin.GetGameplay().UseEmergencyLighting());
				Assert.True(DalviLin.GetGameplay().GetCountDownFrames() > 3400, "countdown " + DalviLin.GetGameplay().GetCountDownFrames());
				Assert.Equal("AV2_11Battle", DalviLin.mGame.mAudio.GetCurrentTrack()?.mName);
			});
			Assert.True(mHost.Until(() => DalviLin.mGame.mAudio.IsMusicPlaying(), 5), Describe());
			THSoundEffect alarm = mHost.Invoke(() => (THSoundEffect)FrontEndUtil.Field(DalviLin.GetGameplay(), "mAlarm"));
			float before = mHost.Invoke(() => DalviLin.GetGameplay().GetCountDownFrames());
			int beeps = 0;
			float lastBeep = mHost.Invoke(() => (float)FrontEndUtil.Field(alarm, "mLastFramePlayed"));
			FrontEndUtil.RunFor(mHost, 2500, () =>
			{
				float played = (float)FrontEndUtil.Field(alarm, "mLastFramePlayed");
				if (played != lastBeep)
				{
					beeps++;
					lastBeep = played;
				}
			});
			float after = mHost.Invoke(() => DalviLin.GetGameplay().GetCountDownFrames());
			Assert.InRange(before - after, 120, 180);
			Assert.InRange(beeps, 2, 3);

			THSaveData slot = mHost.Invoke(() => DalviLin.mGame.GetSaveManager().LoadGame(0));
			FrontEndUtil.Tap(mHost, Keys.Enter);
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THPauseMenuState>(), 5), Describe());
			FrontEndUtil.RunFor(mHost, 500);
			for (int i = 0; i < 8 && mHost.Invoke(() => ((THSequentialCursorGroup)FrontEndUtil.Field(GameplayUtil.UIState<THPauseMenuState>(), "mCursorGroup")).GetCurrentStop() != FrontEndUtil.Field(GameplayUtil.UIState<THPauseMenuState>(), "mBackToTitle")); i++)
			{
				FrontEndUtil.Tap(mHost, Keys.Down);
			}
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => FrontEndUtil.Field(GameplayUtil.UIState<THPauseMenuState>(), "mSubState").ToString() == "SAVE_EXIT", 5), Describe());
			FrontEndUtil.RunFor(mHost, 500);
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 10), Describe());
			mHost.Invoke(() =>
			{
				Assert.True(DalviLin.GetGameplay().IsEscapeSequence());
				Assert.Equal(slot.mSaveRoom, DalviLin.mGame.GetSaveManager().LoadGame(0).mSaveRoom);
				Assert.Equal(slot.mEffectiveFrames, DalviLin.mGame.GetSaveManager().LoadGame(0).mEffectiveFrames);
			});
		}

		// Runs the escape clock out. The test sets the frames left to one second's worth (60) rather
		// than waiting the minute the countdown runs from its start (3600 frames at 60 updates a
		// second); the countdown then runs down and expires as it does from any other value.
		private void RunCountdownOut()
		{
			mHost.Invoke(() => DalviLin.GetGameplay().SetCountDownFrames(60));
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THEndingState>(), 5), Describe());
		}

		// The final score screen types its lines (time, items, map, deaths) and returns them as
		// label + value; OK then fades it out and the title follows.
		private string[] ReadFinalScoreThenLeave()
		{
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THFinalScoreState>(), 40), Describe());
			THFinalScoreState score = mHost.Invoke(() => GameplayUtil.UIState<THFinalScoreState>());
			Assert.True(mHost.Until(() => (int)FrontEndUtil.Field(score, "mCurrentLabel") == 4, 40), Describe());
			string[] lines = mHost.Invoke(() => new[] { "mElapsedTime", "mItemPercent", "mMapPercent", "mDeathCount" }
				.Select(name => ((THTextBlock)FrontEndUtil.Field(score, name + "Label")).GetText() + ((THTextBlock)FrontEndUtil.Field(score, name + "Text")).GetText())
				.ToArray());
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => FrontEndUtil.IsTitleIdle(), 15), mHost.Invoke(() => FrontEndUtil.DescribeState()));
			return lines;
		}

		// When the countdown runs out before Safety is reached, the ending's blast
		// passes and the escape starts again at the Nuke with a full countdown.
		[Fact]
		public void EscapeRunningOutBeforeSafetyRestartsAtTheNuke()
		{
			StartEscape();
			GameplayUtil.WalkTo(mHost, NUKE_X + 48);
			RunCountdownOut();
			Assert.True(mHost.Until(() => !GameplayUtil.HasUIState<THEndingState>() && GameplayUtil.IsFree(), 20), Describe());
			mHost.Invoke(() =>
			{
				Assert.True(DalviLin.GetGameplay().IsEscapeSequence());
				Assert.True(DalviLin.GetGameplay().GetCountDownFrames() > 3400, "countdown " + DalviLin.GetGameplay().GetCountDownFrames());
				Assert.Equal("MeridianPortal", GameplayUtil.Room().GetName());
				Assert.Equal(NUKE_X, GameplayUtil.Hero().GetPosition().X, 1);
				Assert.False(DalviLin.mGame.GetCurrentSave().IsCompleted("Safety"));
			});
		}

		// The Safety region on the way out (DamagedEscapeShaft) gives the key point; when the
		// countdown then runs out, the default save (its avatar NANO: it holds ArmAnuman) goes to the
		// final score with the time, items, map and deaths, and from there to the title.
		[Fact]
		public void EscapeRunningOutAfterSafetyShowsTheFinalScore()
		{
			StartEscape();
			GameplayUtil.WalkTo(mHost, SAFETY_X - 8);
			mHost.Invoke(() =>
			{
				Assert.Equal("DamagedEscapeShaft", GameplayUtil.Room().GetName());
				Assert.True(DalviLin.mGame.GetCurrentSave().IsCompleted("Safety"));
				Assert.Equal(THAvatarState.NANO, DalviLin.mGame.GetCurrentSave().GetAvatarState());
			});
			RunCountdownOut();
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THFinalScoreState>(), 20), Describe());
			Assert.False(mHost.Invoke(() => GameplayUtil.HasUIState<THCreditsState>()));
			string time = mHost.Invoke(() => THUtil.FramesToString((long)Math.Round(DalviLin.mGame.GetSettingsData().mLastEffectiveTimeFrames), true));
			string[] lines = ReadFinalScoreThenLeave();
			Assert.Equal("TIME:" + time, lines[0]);
			Assert.Equal("ITEMS: 00%", lines[1]);
			Assert.Matches(@"^MAP: \d\d%$", lines[2]);
			Assert.Equal("DEATHS: 0", lines[3]);
		}

		// A player's save past the GateBreaker without ArmAnuman (avatar TRAPPED_AS_DRONE,
		// not NANO) and holding every counted item escapes the same way, then wakes in
		// DamagedEscapeShaft where IndraSleeping lay, sees the Damu cutscenes, the Drushka cutscene
		// in DrushkaRoomEnding, the credits (skipped with OK), the post-credits scene in Afterworld
		// (80 % of the items or more) and the final score.
		[Fact]
		public void SaveNotNanoWakesUpAndRollsTheCreditsBeforeTheFinalScore()
		{
			StartEscape(save =>
			{
				save.mItems.RemoveAll(item => item.mName == "ArmAnuman" || item.mName == "ExitDroneNano");
				save.mEquippedItems = save.mEquippedItems.Select(name => name == "ArmAnuman" ? null : name).ToArray();
				save.mDroneEquippedItems = new string[save.mDroneEquippedItems.Length];
				foreach (string name in DalviLin.mGame.GetItemFactory().GetNonConsumableItemNames())
				{
					save.mItems.Add(new THItemRecord { mName = name });
				}
				save.AddKeyPoint("GateBreaker");
			});
			Assert.Equal(THAvatarState.TRAPPED_AS_DRONE, mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().GetAvatarState()));
			GameplayUtil.WalkTo(mHost, SAFETY_X - 8);
			Vector2 sleeping = mHost.Invoke(() => GameplayUtil.Room().GetNPC("IndraSleeping").GetPosition());
			RunCountdownOut();

			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THCutsceneState>(), 30), Describe());
			mHost.Invoke(() =>
			{
				Assert.Equal("DamagedEscapeShaft", GameplayUtil.Room().GetName());
				Assert.Equal(sleeping, GameplayUtil.Hero().GetPosition());
			});
			foreach (string line in new[] { "You made it out.", "Rest now. It is over.", "Welcome back." })
			{
				Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THCutsceneState>(), 20), Describe());
				Assert.Equal(line, CutsceneText());
				FrontEndUtil.Tap(mHost, Keys.Escape);
				Assert.True(mHost.Until(() => !GameplayUtil.HasUIState<THCutsceneState>(), 5), Describe());
			}
			Assert.Equal("DrushkaRoomEnding", mHost.Invoke(() => GameplayUtil.Room().GetName()));

			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THCreditsState>()
				&& FrontEndUtil.Field(GameplayUtil.UIState<THCreditsState>(), "mSubState").ToString() == "SCROLL_CREDITS", 30), Describe());
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THPostCreditsState>(), 10), Describe());
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THCutsceneState>(), 10), Describe());
			Assert.Equal("This is not the end.", CutsceneText());
			Assert.Equal("Afterworld", mHost.Invoke(() => GameplayUtil.Room().GetName()));
			Assert.Equal("AV2_AfterworldWind", mHost.Invoke(() => DalviLin.mGame.mAudio.GetCurrentTrack()?.mName));
			FrontEndUtil.Tap(mHost, Keys.Escape);

			string[] lines = ReadFinalScoreThenLeave();
			Assert.Equal("ITEMS: 100%", lines[1]);
		}
	}
}
