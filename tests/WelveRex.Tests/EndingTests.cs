using System;
using System.Linq;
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
		private const float MESSAGE_X = 2612;       // TalkRoomMessage region (x 2608-2624)
		private const float PERSON_X = 2744;        // TalkRoomPerson's centre
		private const float ANSIBLE_X = 2808;       // the Ansible terminal's centre
		private const float DOOR_X = 2904;          // TalkRoomDoor / TalkRoomDoorInside centre
		private const float DEMO_END_X = 2984;      // DemoEndTrigger region (x 2976-2992)
		private const float ENDING_X = 2824;        // EndingTrigger region in MeridianPortal (x 2816-2832)
		private const float NUKE_X = 2688;          // the Nuke's position (bottom centre) in MeridianPortal
		private const float SAFETY_X = 2488;        // SafetyTrigger region in DamagedEscapeShaft (x 2480-2496)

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

		// The text of the dialogue window the running cutscene shows.
		private string CutsceneText()
		{
			return mHost.Invoke(() =>
			{
				object dialogueEvent = FrontEndUtil.Field(GameplayUtil.UIState<THCutsceneState>(), "mCurrentEvent");
				object window = FrontEndUtil.Field(dialogueEvent, "mDialogueWindow");
				return ((THTextBlock)FrontEndUtil.Field(window, "mTextBlock")).GetText();
			});
		}

		private bool GameplayStateRuns<T>()
		{
			DalviLinStateManager states = DalviLin.GetGameplay().GetStateManager();
			return Enumerable.Range(0, states.GetStateCount()).Any(i => states.GetState(i) is T);
		}

		// Up at the person's prompt plays a cutscene; returns its line and closes it with Cancel.
		private string TalkToPerson()
		{
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("TalkRoomPerson"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THCutsceneState>(), 5), Describe());
			FrontEndUtil.RunFor(mHost, 1000);
			string text = CutsceneText();
			GameplayUtil.DismissUI(mHost);
			return text;
		}

		// Job 26: Up at the townsperson plays the first dialogue, then the second each time after.
		[Fact]
		public void PersonSaysTwoLinesInTurn()
		{
			LoadAtTalkRoom();
			GameplayUtil.WalkTo(mHost, PERSON_X - 4);
			Assert.Equal("Hello. Past this room the way is closed for now.", TalkToPerson());
			Assert.Equal("The door leads to the portal. There is no way back.", TalkToPerson());
			Assert.Equal("The door leads to the portal. There is no way back.", TalkToPerson());
		}

		// Job 26: Item1 (F) at the terminal's prompt plays its cutscene once; the prompt is gone after.
		[Fact]
		public void TerminalPlaysItsCutsceneOnce()
		{
			LoadAtTalkRoom();
			GameplayUtil.WalkTo(mHost, ANSIBLE_X - 4);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Ansible"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.F);
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THCutsceneState>(), 5), Describe());
			FrontEndUtil.RunFor(mHost, 1000);
			Assert.Equal("Portal armed. Entry is one way.", CutsceneText());
			GameplayUtil.DismissUI(mHost);
			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_TalkRoomTerminal")));

			FrontEndUtil.RunFor(mHost, 300);
			Assert.False(mHost.Invoke(() => GameplayUtil.PromptFor("Ansible")), Describe());
			FrontEndUtil.Tap(mHost, Keys.F);
			FrontEndUtil.RunFor(mHost, 300);
			Assert.False(mHost.Invoke(() => GameplayUtil.HasUIState<THCutsceneState>()), Describe());
		}

		// Job 26: the Message region at TalkRoom's left side opens a message box with its text
		// (Messages.csv), which pauses play; Cancel leaves it open, OK closes it.
		[Fact]
		public void MessageRegionShowsItsText()
		{
			LoadAtTalkRoom();
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Left, () => GameplayUtil.HasUIState<THMessageState>(), 5), Describe());
			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetGameplayPaused()));
			FrontEndUtil.RunFor(mHost, 1500);
			string text = mHost.Invoke(() => ((THMessageBox)FrontEndUtil.Field(GameplayUtil.UIState<THMessageState>(), "mMessageBox")).GetTextBlock().GetText());
			Assert.Equal("A person and a terminal are in this room.", text);

			FrontEndUtil.Tap(mHost, Keys.Escape);
			FrontEndUtil.RunFor(mHost, 500);
			Assert.True(mHost.Invoke(() => GameplayUtil.HasUIState<THMessageState>()), Describe());
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 5), Describe());
		}

		// Job 30: once the person has spoken, the DemoEnd region at TalkRoom's right side fades
		// out, types the THANK_YOU box and, on OK, returns to the title.
		[Fact]
		public void DemoEndRegionThanksThePlayerAndReturnsToTitle()
		{
			LoadAtTalkRoom(save => save.AddKeyPoint("DLG_TalkRoomPerson1"));
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Right, () => GameplayUtil.HasUIState<THDemoEndState>(), 10), Describe());
			Assert.True(mHost.Until(() => FrontEndUtil.Field(GameplayUtil.UIState<THDemoEndState>(), "mSubState").ToString() == "DISPLAY_MESSAGE", 5), Describe());
			THTextBlock text = mHost.Invoke(() => ((THMessageBox)FrontEndUtil.Field(GameplayUtil.UIState<THDemoEndState>(), "mMessageBox")).GetTextBlock());
			Assert.True(mHost.Until(() => text.TeletypeFinished(), 10), Describe());
			Assert.Equal("Thank you for playing.", mHost.Invoke(() => text.GetText()));
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => FrontEndUtil.IsTitleIdle(), 15), mHost.Invoke(() => FrontEndUtil.DescribeState()));
		}
	}
}
