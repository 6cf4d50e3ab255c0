using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// The hack and glitch tools, played in ToolRoom1 of tools/world.json: the hack arm
	/// (ArmMushhus) and the glitch ray (AddressDisruptor1) lie there as items, with the Snares
	/// they work on and a glitchable block. Each test loads a player's save at SaveStation3.
	/// </summary>
	[Collection("Game")]
	public class HackToolTests
	{
		// World x positions (pixels; tools/world.json x + 432) in ToolRoom1.
		private const float HACK_ARM_X = 1432;      // ArmMushhus's centre
		private const float DISRUPTOR_X = 1464;     // AddressDisruptor1's centre
		private const float BETWEEN_SNARES_X = 1548;  // HackSnare's and GlitchSnare's centres lie 52 px either side
		private const float BEAM_SPOT_X = 1568;     // GlitchSnare, VisualSnare and GlitchBlock1 lie 32 to 88 px to the right
		private const int GLITCH_BLOCK_TILE_X = 76 + 27, GLITCH_BLOCK_TILE_Y = 12 + 15;   // GlitchBlock1's tile, with the map's margin

		private readonly GameHost mHost;

		public HackToolTests(GameHost host)
		{
			mHost = host;
		}

		private string Describe()
		{
			return mHost.Invoke(() => GameplayUtil.Describe());
		}

		private static THNPC Npc(string name)
		{
			return GameplayUtil.Room().GetNPCs().OfType<THNPC>().FirstOrDefault(n => n.GetNPCData().mName == name);
		}

		// Hack: the hack arm taken in ToolRoom1 goes on Item5 (Q) by itself. Holding Q marks the
		// Snare in reach; letting go opens the targeting state (play paused) with the Snare's
		// hacking window; OK applies its hack (SLOW), which takes its nano points and slows the
		// Snare to half speed. A looped sound paused with play plays on afterwards.
		[Fact]
		public void HackArmSlowsTheSnare()
		{
			GameplayUtil.LoadGameAt(mHost, "ToolRoom1", "SaveStation3");
			GameplayUtil.TakeItemAt(mHost, HACK_ARM_X, "ArmMushhus");
			THHackingTool tool = mHost.Invoke(() => GameplayUtil.Hero().GetEquippedItem(4) as THHackingTool);
			Assert.NotNull(tool);
			THNPC snare = mHost.Invoke(() => Npc("HackSnare"));
			float nanoPoints = mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().GetNanoPoints());
			Assert.True(nanoPoints >= 100, "nano points " + nanoPoints);
			THSoundEffect loop = PlayLoop();

			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Q, () => tool.GetNPCList().Any(e => e.mNPC == snare), 5), "not marked: " + Describe());
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THHackTargetingState>() && DalviLin.mGame.GetGameplayPaused() && Paused(loop), 5), Describe());
			Assert.Same(snare, mHost.Invoke(() => FrontEndUtil.Field(GameplayUtil.UIState<THHackTargetingState>(), "mCurrentNPC")));
			Assert.True(mHost.Until(() => FrontEndUtil.Field(GameplayUtil.UIState<THHackTargetingState>(), "mWindow") is THNPCHackingWindow, 5), Describe());
			FrontEndUtil.RunFor(mHost, 300);
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 5), Describe());

			Assert.False(mHost.Invoke(() => Paused(loop)), "the looped sound stays paused");
			mHost.Invoke(() =>
			{
				Assert.Equal(nanoPoints - 100, DalviLin.mGame.GetCurrentSave().GetNanoPoints());
				Assert.True(snare.HasStatusHack(THHackEffectType.SLOW));
				Assert.Equal(0.5f, snare.GetTimeScale());
			});
		}

		// Hack cancelled with Left in the same frame: between HackSnare and GlitchSnare both are
		// marked; Cancel (Escape) and Left pressed together close the window and open no other, so
		// targeting ends and play goes on.
		[Fact]
		public void CancelWithLeftInTheSameFrameEndsTargeting()
		{
			GameplayUtil.LoadGameAt(mHost, "ToolRoom1", "SaveStation3");
			GameplayUtil.TakeItemAt(mHost, HACK_ARM_X, "ArmMushhus");
			THHackingTool tool = mHost.Invoke(() => GameplayUtil.Hero().GetEquippedItem(4) as THHackingTool);
			Assert.NotNull(tool);
			GameplayUtil.WalkTo(mHost, BETWEEN_SNARES_X);

			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Q, () => tool.GetNPCList().Count > 1, 5), "not marked: " + Describe());
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THHackTargetingState>()
				&& FrontEndUtil.Field(GameplayUtil.UIState<THHackTargetingState>(), "mWindow") is THNPCHackingWindow, 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Escape, Keys.Left);
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 5), Describe());
		}

		// Hacking menu: opened on HackSnare while a looped sound plays, it pauses play and that
		// sound; cancelled (Escape), it closes and the sound plays on.
		[Fact]
		public void CancelledHackingMenuResumesLoopedSounds()
		{
			GameplayUtil.LoadGameAt(mHost, "ToolRoom1", "SaveStation3");
			THSoundEffect loop = PlayLoop();
			mHost.Invoke(() => DalviLin.mGame.AddUIState(new THHackingState(Npc("HackSnare"), null)));
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THHackingState>() && DalviLin.mGame.GetGameplayPaused() && Paused(loop), 5), Describe());
			FrontEndUtil.RunFor(mHost, 300);
			FrontEndUtil.Tap(mHost, Keys.Escape);
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 5), Describe());
			Assert.False(mHost.Invoke(() => Paused(loop)), "the looped sound stays paused");
		}

		// A looped sound (the waterfall) set playing, as a room's loops play while the tools pause
		// play.
		private THSoundEffect PlayLoop()
		{
			return mHost.Invoke(() =>
			{
				THSoundEffect sound = DalviLin.mGame.mAudio.mWaterfallSound;
				sound.SetLooped(true);
				sound.Play();
				sound.Resume();
				return sound;
			});
		}

		private static bool Paused(THSoundEffect sound)
		{
			((System.Collections.Generic.List<FMOD.Studio.EventInstance>)FrontEndUtil.Field(sound, "mInstances"))[0].getPaused(out bool paused);
			return paused;
		}

		// Glitch ray: AddressDisruptor1, taken in ToolRoom1, is put on Item3 (D) in the equipment
		// screen (Map, the Inventory page, OK on it, then D). Holding its slot's key (D) powers its
		// beam; held to the right it turns GlitchSnare into its corrupted variant, gives VisualSnare
		// its glitch visual and glitches the block, which opens.
		[Fact]
		public void GlitchRayCorruptsWhatItIsHeldOn()
		{
			GameplayUtil.LoadGameAt(mHost, "ToolRoom1", "SaveStation3");
			GameplayUtil.TakeItemAt(mHost, DISRUPTOR_X, "AddressDisruptor1");

			THInventoryWindow window = (THInventoryWindow)GameplayUtil.OpenScreenPage(mHost, THInventorySubScreen.INVENTORY);
			for (int i = 0; i < 8 && mHost.Invoke(() => (string)FrontEndUtil.Field(window, "mHighlightedItem")) != "AddressDisruptor1"; i++)
			{
				FrontEndUtil.Tap(mHost, Keys.Right);
			}
			Assert.Equal("AddressDisruptor1", mHost.Invoke(() => (string)FrontEndUtil.Field(window, "mHighlightedItem")));
			FrontEndUtil.Tap(mHost, Keys.Space);
			FrontEndUtil.Tap(mHost, Keys.D);
			FrontEndUtil.Tap(mHost, Keys.Escape);
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 5), Describe());
			Assert.IsType<THGlitchRay>(mHost.Invoke(() => GameplayUtil.Hero().GetEquippedItem(2)));

			GameplayUtil.WalkTo(mHost, BEAM_SPOT_X);
			THNPC glitchSnare = mHost.Invoke(() => Npc("GlitchSnare"));
			THNPC visualSnare = mHost.Invoke(() => Npc("VisualSnare"));
			int blockIndex = mHost.Invoke(() => GLITCH_BLOCK_TILE_Y * DalviLin.GetGameplay().GetCurrentTileMapGroup().mWidthTiles + GLITCH_BLOCK_TILE_X);
			THGlitchableTile block = mHost.Invoke(() => GameplayUtil.Room().GetGlitchableTile(blockIndex));
			Assert.NotNull(block);
			Assert.False(mHost.Invoke(() => DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(blockIndex)));

			Func<bool> done = () => Npc("THSnareGrass") != null && FrontEndUtil.Field(visualSnare, "mGlitchVisual") != null
				&& DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(blockIndex);
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.D, done, 10), Describe());
			mHost.Invoke(() =>
			{
				Assert.False(GameplayUtil.Room().GetNPCs().Contains(glitchSnare) && glitchSnare.IsAlive());
				Assert.True(Npc("THSnareGrass").IsGlitched(THGlitchType.ADDRESS));
				Assert.True(visualSnare.IsGlitched(THGlitchType.ADDRESS));
			});
		}
	}
}
