using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// The tools of DarkRoom (tools/world.json; an unlit room, its LightSwitch never turned on):
	/// the nano cloud (ArmTilhar), the drone's silk line (ArmEskiri) and the flashlight, each
	/// picked up from the floor with F at its prompt (THHero.AcquireItem equips the two arms, on
	/// Indra's Item4 (E) and the drone's Item3 (D); the flashlight is a usable item, chosen with
	/// ItemSelect (R) and used with UseSelected (T)). Each test loads a save at SaveStation7.
	/// </summary>
	[Collection("Game")]
	public class ToolTests
	{
		// World x positions (pixels) of the DarkRoom objects.
		private const float NANO_CLOUD_ITEM_X = 2312;   // ArmTilhar's centre
		private const float SILK_LINE_ITEM_X = 2360;    // ArmEskiri's centre
		private const float FLASHLIGHT_ITEM_X = 2408;   // Flashlight's centre
		private const float LEDGE_X = 2512;             // left edge of the platform (tiles 130-133, row 10)
		private const float LEDGE_Y = 400;              // its top
		private const float ZIP_FROM_X = 2460;          // where the drone stands to cast the line

		private readonly GameHost mHost;

		public ToolTests(GameHost host)
		{
			mHost = host;
		}

		private string Describe()
		{
			return mHost.Invoke(() => GameplayUtil.Describe());
		}

		// ArmTilhar, taken, sits on E; E turns the heroine into the nano cloud (body set hidden,
		// NANOCLOUD state), the arrows drift it, and E once it swirls forms her back while nano
		// points remain (a NanoPoints skill gives the pool).
		[Fact]
		public void NanoCloudFormsDriftsAndFormsBack()
		{
			GameplayUtil.LoadGameAt(mHost, "DarkRoom", "SaveStation7", save => save.mSkills.Add("NanoPoints1"));
			GameplayUtil.TakeItemAt(mHost, NANO_CLOUD_ITEM_X, "ArmTilhar");
			Assert.Equal("ArmTilhar", mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().GetEquippedItems(THHeroType.Indra)[3]));

			THWeapon cloud = mHost.Invoke(() => GameplayUtil.Hero().GetItem("ArmTilhar"));
			float startY = mHost.Invoke(() => GameplayUtil.Hero().GetPosition().Y);
			FrontEndUtil.Tap(mHost, Keys.E);
			Assert.True(mHost.Until(() => GameplayUtil.Hero().GetStateType() == THHeroStates.NANOCLOUD, 2), Describe());
			Assert.False(mHost.Invoke(() => GameplayUtil.Hero().GetVisible()));

			// Up drifts the cloud until it swirls (E forms her back only then)
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Up, () => FrontEndUtil.Field(cloud, "mState").ToString() == "SWIRL"
				&& startY - GameplayUtil.Hero().GetPosition().Y > 8, 3), "no drift: " + Describe());
			Assert.Equal(THHeroStates.NANOCLOUD, mHost.Invoke(() => GameplayUtil.Hero().GetStateType()));

			FrontEndUtil.Tap(mHost, Keys.E);
			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().GetNanoPoints() > 0), "pool ran dry");
			Assert.NotEqual(THHeroStates.NANOCLOUD, mHost.Invoke(() => GameplayUtil.Hero().GetStateType()));
			Assert.True(mHost.Until(() => GameplayUtil.Hero().GetVisible() && GameplayUtil.Hero().GetStateType() == THHeroStates.IDLE, 5), Describe());
		}

		// ArmEskiri, taken by the heroine, sits on the drone's D; as the drone (swapped in with S),
		// holding D casts the line, which latches on the platform's ledge; letting go zips the
		// drone along it up onto the platform.
		[Fact]
		public void SilkLineOpensAndDroneZips()
		{
			GameplayUtil.LoadGameAt(mHost, "DarkRoom", "SaveStation7");
			GameplayUtil.TakeItemAt(mHost, SILK_LINE_ITEM_X, "ArmEskiri");
			Assert.Equal("ArmEskiri", mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().GetEquippedItems(THHeroType.Drone)[2]));
			GameplayUtil.WalkTo(mHost, ZIP_FROM_X);
			FrontEndUtil.Tap(mHost, Keys.S);
			Assert.True(mHost.Until(() => GameplayUtil.Hero() is THDrone && GameplayUtil.IsFree(), 10), Describe());
			THDrone drone = mHost.Invoke(() => (THDrone)GameplayUtil.Hero());

			bool zipped = false;
			GameplayUtil.Down(mHost, Keys.D);
			try
			{
				Assert.True(mHost.Until(() => drone.mSilkLine.IsActive(), 2), "no line: " + Describe());
				Assert.True(mHost.Until(() => FrontEndUtil.Field(drone.mSilkLine, "mState").ToString() == "CHARGE", 2), "no latch: " + Describe());
			}
			finally
			{
				GameplayUtil.Up(mHost, Keys.D);
			}
			mHost.Until(() => (zipped |= drone.GetStateType() == THHeroStates.ZIP) && drone.GetStateType() == THHeroStates.IDLE, 5);
			Assert.True(zipped, "no zip: " + Describe());
			Vector2 at = mHost.Invoke(() => drone.GetPosition());
			Assert.True(at.X > LEDGE_X && Math.Abs(at.Y - LEDGE_Y) < 1, "drone at " + at + ": " + Describe());
		}

		// The flashlight, taken, is chosen in the item select (R held, Right) and T toggles it off
		// and on again (it shines at first, as the room is unlit).
		[Fact]
		public void FlashlightToggles()
		{
			GameplayUtil.LoadGameAt(mHost, "DarkRoom", "SaveStation7");
			Assert.False(mHost.Invoke(() => GameplayUtil.Room().GetLit()));
			GameplayUtil.TakeItemAt(mHost, FLASHLIGHT_ITEM_X, "Flashlight");
			Assert.True(mHost.Invoke(() => GameplayUtil.Hero().GetFlashlight().GetOnOff()));

			GameplayUtil.SelectItem(mHost, "Flashlight");

			FrontEndUtil.Tap(mHost, Keys.T);
			Assert.False(mHost.Invoke(() => GameplayUtil.Hero().GetFlashlight().GetOnOff()));
			FrontEndUtil.Tap(mHost, Keys.T);
			Assert.True(mHost.Invoke(() => GameplayUtil.Hero().GetFlashlight().GetOnOff()));
		}
	}
}
