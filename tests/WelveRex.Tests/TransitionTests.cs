using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// The room transitions other than the screen edge and the exterior door, and the boss fight,
	/// played from SaveStation6 in TransitRoom (tools/world.json): the boss door in the wall
	/// between TransitRoom and BossRoom, the DeformedIndra boss in BossRoom, the freight elevator
	/// from TransitRoom to BossRoom, and the linked ports of PortRoom1 and PortRoom2 on the Inside
	/// layer (reached through Door2).
	/// </summary>
	[Collection("Game")]
	public class TransitionTests
	{
		// World x positions (pixels) of the objects in tools/world.json.
		private const float DOOR2_X = 3176;         // Door2's centre (TransitRoom, to PortRoom1 Inside)
		private const float ELEVATOR1_X = 3264;     // Elevator1's centre, in TransitRoom
		private const float ELEVATOR2_X = 3808;     // Elevator2's centre, in BossRoom
		private const float PORT1_X = 3304;         // Port1's centre, in PortRoom1
		private const float PORT2_X = 3688;         // Port2's centre, in PortRoom2
		private const string BOSS = "DeformedIndra";
		private const string AREA_TRACK = "AV2_8AggressiveLooped"; // Area1's track (Content/Areas/World.xml)

		private readonly GameHost mHost;

		public TransitionTests(GameHost host)
		{
			mHost = host;
		}

		private string Describe()
		{
			return mHost.Invoke(() => GameplayUtil.Describe());
		}

		// The name of the cutscene playing (not a stand-in for one with no data), or null.
		private static string Cutscene()
		{
			THCutsceneState cutscene = GameplayUtil.UIState<THCutsceneState>();
			return cutscene == null || cutscene is THDummyCutsceneState ? null : ((THCutsceneData)FrontEndUtil.Field(cutscene, "mCutsceneData")).mName;
		}

		// From SaveStation6 the hero walks right into the boss door; the door transition takes her
		// into BossRoom, where the boss's reveal cutscene plays. Returns with the reveal dismissed.
		// The save loaded is a speedrun's if asked.
		private void EnterBossRoom(bool speedrun = false)
		{
			GameplayUtil.LoadGameAt(mHost, "TransitRoom", "SaveStation6", save => save.mIsSpeedRun = speedrun);
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Right, () => GameplayUtil.HasUIState<THUdugDoorRoomTransition>(), 10), Describe());
			Assert.True(mHost.Until(() => Cutscene() == "DIALOGUE_DeformedIndraReveal", 20), Describe());
			Assert.Equal("BossRoom", mHost.Invoke(() => GameplayUtil.Room().GetName()));
			Assert.NotNull(mHost.Invoke(() => GameplayUtil.Room().GetNPC(BOSS) as THDeformedIndra));
			GameplayUtil.DismissUI(mHost);
		}

		// Boss door: walking into the door in the wall leads into the boss room, whose
		// unbeaten boss is revealed (the boss room's pause and roars, then the boss track).
		[Fact]
		public void BossDoorLeadsIntoTheBossRoom()
		{
			EnterBossRoom();
			mHost.Invoke(() =>
			{
				Assert.True(DalviLin.mGame.GetCurrentSave().IsCompleted("DIALOGUE_DeformedIndraReveal_COMPLETED"));
				Assert.Equal("DeformedIndraBoss", DalviLin.mGame.mAudio.GetCurrentTrack().mName);
				Assert.True(DalviLin.mGame.mAudio.IsMusicPlaying());
			});
		}

		// Once revealed, the boss takes the Blaster's shots (Item1) until it dies; its defeat
		// cutscene plays and the save records it beaten (in a speedrun, with a split under
		// the boss's display name), after which the drone (Item2) may go through the boss door out
		// of the boss room, where the area's track plays again, and back in.
		[Fact]
		public void BlasterBeatsTheBoss()
		{
			EnterBossRoom(true);
			THNPC boss = mHost.Invoke(() => GameplayUtil.Room().GetNPC(BOSS));
			int hitPoints = mHost.Invoke(() => boss.GetHitPoints());
			for (int i = 0; i < 60 && mHost.Invoke(() => boss.IsAlive() && !GameplayUtil.HasUIState<THCutsceneState>()); i++)
			{
				FrontEndUtil.Tap(mHost, Keys.F);
			}
			Assert.True(mHost.Until(() => Cutscene() == "DIALOGUE_DeformedIndraDefeat", 10), "boss hp " + mHost.Invoke(() => boss.GetHitPoints()) + " of " + hitPoints + ": " + Describe());
			Assert.False(mHost.Invoke(() => boss.IsAlive()));
			GameplayUtil.DismissUI(mHost);
			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().IsCompleted(BOSS)));
			Assert.Contains(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().mSpeedrunCheckpoints), c => c.mName == "DEFORMED INDRA");

			// the Blaster's cool-down, stopped by the cutscene, runs out before another item fires
			FrontEndUtil.RunFor(mHost, 500);
			FrontEndUtil.Tap(mHost, Keys.S);
			Assert.True(mHost.Until(() => GameplayUtil.Hero() is THDrone && GameplayUtil.IsFree(), 10), Describe());
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Left, () => GameplayUtil.Room().GetName() == "TransitRoom" && GameplayUtil.IsFree(), 15), Describe());
			Assert.True(mHost.Until(() => DalviLin.mGame.mAudio.GetCurrentTrack().mName == AREA_TRACK && DalviLin.mGame.mAudio.IsMusicPlaying() && DalviLin.mGame.mAudio.GetMusicVolume() == 1, 10), mHost.Invoke(() => DalviLin.mGame.mAudio.GetCurrentTrack().mName + " at volume " + DalviLin.mGame.mAudio.GetMusicVolume()));
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Right, () => GameplayUtil.Room().GetName() == "BossRoom" && GameplayUtil.IsFree(), 15), Describe());
			Assert.True(mHost.Invoke(() => GameplayUtil.Hero() is THDrone));
		}

		// Freight elevator: Up at Elevator1 rides to Elevator2 in BossRoom (the boss's
		// reveal, which plays there, is dismissed), and Up there rides back.
		[Fact]
		public void ElevatorRidesToTheOtherRoomAndBack()
		{
			GameplayUtil.LoadGameAt(mHost, "TransitRoom", "SaveStation6");
			GameplayUtil.WalkTo(mHost, ELEVATOR1_X);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Elevator1"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Invoke(() => GameplayUtil.HasUIState<THFreightElevatorTransition>()), Describe());
			Assert.True(mHost.Until(() => GameplayUtil.Room().GetName() == "BossRoom" && GameplayUtil.IsFree(), 40), Describe());
			Assert.Equal(ELEVATOR2_X, mHost.Invoke(() => GameplayUtil.Hero().GetPosition().X), 1);
			Assert.True(mHost.Until(() => Cutscene() == "DIALOGUE_DeformedIndraReveal", 5), Describe());
			GameplayUtil.DismissUI(mHost);

			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Elevator2"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => GameplayUtil.Room().GetName() == "TransitRoom" && GameplayUtil.IsFree(), 40), Describe());
			Assert.Equal(ELEVATOR1_X, mHost.Invoke(() => GameplayUtil.Hero().GetPosition().X), 1);
		}

		// Linked ports: through Door2 to PortRoom1 (Inside), Up at Port1 carries the hero to
		// Port2 in PortRoom2, and Up there carries her back.
		[Fact]
		public void LinkedPortsCarryTheHeroBetweenRooms()
		{
			GameplayUtil.LoadGameAt(mHost, "TransitRoom", "SaveStation6");
			GameplayUtil.WalkTo(mHost, DOOR2_X);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Door2"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Inside && GameplayUtil.IsFree(), 10), Describe());
			Assert.Equal("PortRoom1", mHost.Invoke(() => GameplayUtil.Room().GetName()));

			GameplayUtil.WalkTo(mHost, PORT1_X);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Port1"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Invoke(() => GameplayUtil.HasUIState<THUpstreamPortTransition>()), Describe());
			Assert.True(mHost.Until(() => GameplayUtil.Room().GetName() == "PortRoom2" && GameplayUtil.IsFree(), 30), Describe());
			Assert.Equal(PORT2_X, mHost.Invoke(() => GameplayUtil.Hero().GetPosition().X), 1);

			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Port2"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => GameplayUtil.Room().GetName() == "PortRoom1" && GameplayUtil.IsFree(), 30), Describe());
			Assert.Equal(PORT1_X, mHost.Invoke(() => GameplayUtil.Hero().GetPosition().X), 1);
		}
	}
}
