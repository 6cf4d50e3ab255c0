using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// The Breach jobs, played in ToolRoom2 of tools/world.json (Outside, tiles 81-107) and the
	/// Breach room at the same place (BreachToolRoom2): the drone's portal there and back, the
	/// reveal pulse (ArmKi) on the hidden portal high in the room, the attractor pulling that
	/// portal down to the heroine, and the drone's rift (ArmHalam) into the Breach. Each test
	/// loads the default save at SaveStation4 and takes the tool it needs from the floor with
	/// Item1 (F) at its prompt; a usable tool is picked with ItemSelect (R held, Right) and used
	/// with UseSelected (T).
	/// </summary>
	[Collection("Game")]
	public class BreachTests
	{
		// World x positions (pixels) of the objects in ToolRoom2 (json x + 432).
		private const float HIDDEN_PORTAL_X = 1880;     // BreachPortalHidden's centre, high up (y 272-304)
		private const float ARM_KI_X = 1960;            // ArmKi's centre
		private const float ATTRACTOR_X = 2008;         // BreachAttractor's centre
		private const float ARM_HALAM_X = 2056;         // ArmHalam's centre
		private const float PORTAL_X = 2120;            // BreachPortal1's centre, on the floor (and its twin in the Breach)

		private readonly GameHost mHost;

		public BreachTests(GameHost host)
		{
			mHost = host;
		}

		private string Describe()
		{
			return mHost.Invoke(() => GameplayUtil.Describe());
		}

		private static THBreachPortal Portal(string name)
		{
			return GameplayUtil.Room().GetGameObjects().OfType<THBreachPortal>().Single(p => p.GetName() == name);
		}

		// Up at the portal in the Breach room brings the drone back out to ToolRoom2.
		private void TakePortalBack()
		{
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("BreachPortal1Breach"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Outside && GameplayUtil.IsFree(), 15), Describe());
			mHost.Invoke(() =>
			{
				Assert.Equal("ToolRoom2", GameplayUtil.Room().GetName());
				Assert.IsType<THDrone>(GameplayUtil.Hero());
			});
		}

		// The drone (Item2, S, swaps to it in place) takes the portal in ToolRoom2 with
		// Up: it glitches into the Breach room at the same place, which is drawn through the Breach
		// composite with the technique of the room's parallax set, and the Breach trophy unlocks;
		// Up at the portal there brings it back out to ToolRoom2.
		[Fact]
		public void DroneTakesThePortalIntoTheBreachAndBack()
		{
			GameplayUtil.LoadGameAt(mHost, "ToolRoom2", "SaveStation4");
			mHost.Invoke(() => DalviLin.mGame.GetTrophyManager().UpdateTrophyStatus(THTrophies.Breach, false));
			FrontEndUtil.Tap(mHost, Keys.S);
			Assert.True(mHost.Until(() => GameplayUtil.Hero() is THDrone && GameplayUtil.IsFree(), 10), Describe());
			GameplayUtil.WalkTo(mHost, PORTAL_X - 2);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("BreachPortal1"), 5), Describe());

			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Invoke(() => GameplayUtil.HasUIState<THBreachPortalTransition>()), Describe());
			Assert.True(mHost.Until(() => DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Breach && GameplayUtil.IsFree(), 15), Describe());
			FrontEndUtil.RunFor(mHost, 300);
			mHost.Invoke(() =>
			{
				Assert.Equal("BreachToolRoom2", GameplayUtil.Room().GetName());
				Assert.IsType<THDrone>(GameplayUtil.Hero());
				Assert.True(DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Breach));
				// DrawBreachComposite sets the Breach effect's technique from the room's set
				THBreachEffectParams breach = DalviLin.mGraphics.GetBreachEffectParams();
				Assert.Same(DalviLin.GetGameplay().GetParallaxSet("TaigaBreach").GetBreachEffectParams(), breach);
				Assert.Equal(breach.mTechnique, DalviLin.mGraphics.GetBreachEffect().CurrentTechnique.Name);
			});

			TakePortalBack();
		}

		// ArmKi, taken from the floor and used, sends out the reveal pulse, which shows
		// the hidden portal high in the room.
		[Fact]
		public void ArmKiRevealsTheHiddenPortal()
		{
			GameplayUtil.LoadGameAt(mHost, "ToolRoom2", "SaveStation4");
			GameplayUtil.TakeItemAt(mHost, ARM_KI_X, "ArmKi");
			Assert.False(mHost.Invoke(() => Portal("BreachPortalHidden").GetVisible()));

			GameplayUtil.SelectItem(mHost, "ArmKi");
			FrontEndUtil.Tap(mHost, Keys.T);
			Assert.True(mHost.Until(() => Portal("BreachPortalHidden").GetVisible(), 5), Describe());
			// the pulse fades and ends
			Assert.True(mHost.Until(() => !(bool)FrontEndUtil.Field(DalviLin.GetGameplay(), "mVisionEffectEnabled"), 10), Describe());
		}

		// The BreachAttractor, taken from the floor and used below the hidden portal,
		// pulls that portal (the nearest) down to the heroine until it arrives.
		[Fact]
		public void AttractorPullsThePortalDown()
		{
			GameplayUtil.LoadGameAt(mHost, "ToolRoom2", "SaveStation4");
			GameplayUtil.TakeItemAt(mHost, ATTRACTOR_X, "BreachAttractor");
			GameplayUtil.WalkTo(mHost, HIDDEN_PORTAL_X);
			float startY = mHost.Invoke(() => Portal("BreachPortalHidden").GetBoundingRect().Bottom);

			GameplayUtil.SelectItem(mHost, "BreachAttractor");
			FrontEndUtil.Tap(mHost, Keys.T);
			Assert.True(mHost.Until(() => Portal("BreachPortalHidden").GetBoundingRect().Bottom > startY + 8, 5), "portal did not move: " + Describe());
			Assert.True(mHost.Until(() => !GameplayUtil.Hero().GetItem("BreachAttractor").RequiresUpdate(), 10), "pull did not end: " + Describe());
			mHost.Invoke(() =>
			{
				RectangleF portal = Portal("BreachPortalHidden").GetBoundingRect();
				Vector2 hero = GameplayUtil.Hero().GetWorldCollisionBounds().mCenter;
				Assert.True(Vector2.Distance(portal.GetBottomCenter() - new Vector2(0, 8), hero) <= 4, "portal at " + portal + ", hero at " + hero);
			});
		}

		// ArmHalam, taken from the floor by the heroine, is the drone's usable item:
		// the drone (swapped in with S) uses it to open a rift that takes it into the Breach room
		// at the same place, and Up at the portal there brings it back out to ToolRoom2.
		[Fact]
		public void DroneRiftsIntoTheBreachAndTakesThePortalBack()
		{
			GameplayUtil.LoadGameAt(mHost, "ToolRoom2", "SaveStation4");
			GameplayUtil.TakeItemAt(mHost, ARM_HALAM_X, "ArmHalam");
			FrontEndUtil.Tap(mHost, Keys.S);
			Assert.True(mHost.Until(() => GameplayUtil.Hero() is THDrone && GameplayUtil.IsFree(), 10), Describe());

			GameplayUtil.SelectItem(mHost, "ArmHalam");
			FrontEndUtil.Tap(mHost, Keys.T);
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THBreachPortalTransition>(), 5), Describe());
			Assert.True(mHost.Until(() => DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Breach && GameplayUtil.IsFree(), 15), Describe());
			mHost.Invoke(() =>
			{
				Assert.Equal("BreachToolRoom2", GameplayUtil.Room().GetName());
				Assert.IsType<THDrone>(GameplayUtil.Hero());
			});

			GameplayUtil.WalkTo(mHost, PORTAL_X - 2);
			TakePortalBack();
		}
	}
}
