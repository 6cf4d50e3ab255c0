using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// The gameplay jobs, played in the small world of tools/world.json with the default keys
	/// (THSettingsData.InitializeKeyMappings: arrows move, Space jumps and is OK, F is Item1 (the
	/// Blaster, and takes what a prompt offers), Up answers door and save prompts, Enter is Menu,
	/// Tab is Map, PageUp/PageDown page the map screen, Escape is Cancel). Each test gets the game
	/// into the state it needs (a new game where the world must be untouched) and leaves it in play.
	/// </summary>
	[Collection("Game")]
	public class GameplayTests
	{
		private readonly GameHost mHost;

		public GameplayTests(GameHost host)
		{
			mHost = host;
		}

		private string Describe()
		{
			return mHost.Invoke(() => GameplayUtil.Describe());
		}

		// A new game runs the helicopter intro and the landing dialogue, then the hero
		// stands in the first room and takes input, the intro's fade-in finished (the helicopter's
		// landing, Content/Spine/IndrasHeli.json, lasts at least the fade).
		[Fact]
		public void NewGameLandsHeroInFirstRoom()
		{
			FrontEndUtil.ToTitle(mHost);
			mHost.Invoke(() => { for (int i = 0; i < THSaveManager.NUM_NORMAL_SAVES; i++) DalviLin.mGame.GetSaveManager().DeleteGame(i); });
			FrontEndUtil.Tap(mHost, Keys.Space);
			FrontEndUtil.WaitFor<THSelectSaveGameState>(mHost, "SELECT_LOAD_FILE");
			FrontEndUtil.Tap(mHost, Keys.Space);

			Assert.True(mHost.Until(() => DalviLin.IsGameplay() && GameplayUtil.HasUIState<THIntroLoadState>(), 20), Describe());
			Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THCutsceneState>(), 20), Describe());
			GameplayUtil.DismissUI(mHost);

			mHost.Invoke(() =>
			{
				Assert.Equal("Room1", GameplayUtil.Room().GetName());
				Assert.Equal(THWorldLayerType.Outside, DalviLin.GetGameplay().GetCurrentWorldLayerType());
				THHero hero = GameplayUtil.Hero();
				Assert.IsType<THIndra>(hero);
				Assert.True(GameplayUtil.Room().GetPixelBoundsF().Contains(hero.GetPosition().X, hero.GetPosition().Y - 1), GameplayUtil.Describe());
				Assert.Equal(THHeroStates.IDLE, hero.GetStateType());
				Assert.Equal(1f, DalviLin.mGraphics.GetScreenBrightness());
				// every sound effect made by then found its event in SoundEffects.bank
				foreach (KeyValuePair<string, THSoundEffect> sound in (Dictionary<string, THSoundEffect>)FrontEndUtil.Field(DalviLin.mGame.mAudio, "mSoundEffects"))
				{
					Assert.True(sound.Value.GetNumInstances() > 0, sound.Key);
				}
			});
		}

		// Holding a direction runs, Space jumps and lands again, Down crouches.
		[Fact]
		public void HeroRunsJumpsAndCrouches()
		{
			GameplayUtil.Playing(mHost);
			// run toward the room's middle, away from any wall
			Vector2 start = mHost.Invoke(() => GameplayUtil.Hero().GetPosition());
			Keys way = mHost.Invoke(() => start.X < GameplayUtil.Room().GetPixelBoundsF().Center.X) ? Keys.Right : Keys.Left;
			bool ran = false;
			GameplayUtil.Down(mHost, way);
			FrontEndUtil.RunFor(mHost, 400, () => ran |= GameplayUtil.Hero().GetStateType() == THHeroStates.RUN);
			GameplayUtil.Up(mHost, way);
			FrontEndUtil.RunFor(mHost, 400);
			float moved = mHost.Invoke(() => GameplayUtil.Hero().GetPosition().X) - start.X;
			Assert.True(ran, Describe());
			Assert.True(way == Keys.Right ? moved > 16 : moved < -16, "moved " + moved);

			float floor = mHost.Invoke(() => GameplayUtil.Hero().GetPosition().Y);
			float top = floor;
			bool jumped = false;
			FrontEndUtil.Tap(mHost, () => { top = Math.Min(top, GameplayUtil.Hero().GetPosition().Y); jumped |= GameplayUtil.Hero().GetStateType() == THHeroStates.JUMP; }, Keys.Space);
			Assert.True(jumped && top < floor - 8, "jump top " + top + " floor " + floor);
			Assert.True(mHost.Until(() => GameplayUtil.Hero().GetStateType() == THHeroStates.IDLE, 5), Describe());
			Assert.Equal(floor, mHost.Invoke(() => GameplayUtil.Hero().GetPosition().Y), 1);

			GameplayUtil.Down(mHost, Keys.Down);
			FrontEndUtil.RunFor(mHost, 300);
			Assert.Equal(THHeroStates.CROUCH, mHost.Invoke(() => GameplayUtil.Hero().GetStateType()));
			GameplayUtil.Up(mHost, Keys.Down);
			Assert.True(mHost.Until(() => GameplayUtil.Hero().GetStateType() == THHeroStates.IDLE, 5), Describe());
		}

		// Item2 (S) fires the swap arm (ArmAnuman): a swarm swaps control in place to the
		// drone, which runs under the arrows while the heroine stays; the drone's Item1 (F,
		// ExitDroneNano) swaps control back to the heroine where the drone stands.
		[Fact]
		public void DroneSwapsInMovesAndSwapsBack()
		{
			GameplayUtil.NewGame(mHost);
			Vector2 indraAt = mHost.Invoke(() => GameplayUtil.Hero().GetPosition());
			FrontEndUtil.Tap(mHost, Keys.S);
			Assert.True(mHost.Until(() => GameplayUtil.Hero() is THDrone && GameplayUtil.IsFree(), 10), Describe());

			float droneX = mHost.Invoke(() => GameplayUtil.Hero().GetPosition().X);
			Keys way = mHost.Invoke(() => droneX < GameplayUtil.Room().GetPixelBoundsF().Center.X) ? Keys.Right : Keys.Left;
			GameplayUtil.Down(mHost, way);
			FrontEndUtil.RunFor(mHost, 400);
			GameplayUtil.Up(mHost, way);
			FrontEndUtil.RunFor(mHost, 300);
			float droneTo = mHost.Invoke(() => GameplayUtil.Hero().GetPosition().X);
			Assert.True(way == Keys.Right ? droneTo - droneX > 16 : droneTo - droneX < -16, "drone moved " + (droneTo - droneX));

			FrontEndUtil.Tap(mHost, Keys.F);
			Assert.True(mHost.Until(() => GameplayUtil.Hero() is THIndra && GameplayUtil.IsFree(), 10), Describe());
			Assert.Equal(droneTo, mHost.Invoke(() => GameplayUtil.Hero().GetPosition().X), 1);
			Assert.False(mHost.Invoke(() => DalviLin.GetGameplay().GetDrone().GetIsActiveHero()));
		}

		// The drone swapped in (S) reports its own jump height: the peak its own jump velocity and
		// gravity reach (v^2 / 2g = 56), not the heroine's (72 with the swap arm held).
		[Fact]
		public void DroneJumpHeightIsTheDrones()
		{
			GameplayUtil.NewGame(mHost);
			FrontEndUtil.Tap(mHost, Keys.S);
			Assert.True(mHost.Until(() => GameplayUtil.Hero() is THDrone && GameplayUtil.IsFree(), 10), Describe());
			mHost.Invoke(() =>
			{
				THHero drone = GameplayUtil.Hero();
				float v = drone.GetInitialJumpVelocity();
				Assert.Equal(v * v / (2f * drone.GetGravity()), drone.GetJumpHeight(), 1);
				Assert.NotEqual(drone.GetSaveData().GetIndraJumpHeight(), drone.GetJumpHeight());
			});
		}

		// Item1 fires the Blaster; its shots hurt the Potato in Room2 until it dies.
		[Fact]
		public void BlasterShotsKillThePotato()
		{
			GameplayUtil.NewGameInRoom2(mHost, false);
			THNPC potato = mHost.Invoke(() => GameplayUtil.Enemies().OfType<THPotato>().Single());
			int hitPoints = mHost.Invoke(() => potato.GetHitPoints());

			int shots = 0;
			FrontEndUtil.Tap(mHost, () => shots = Math.Max(shots, GameplayUtil.Projectiles()), Keys.F);
			Assert.True(shots > 0, "no projectile: " + Describe());

			// one shot per press
			bool hit = false;
			for (int i = 0; i < 60 && mHost.Invoke(() => GameplayUtil.Room().GetNPCs().Contains(potato)); i++)
			{
				FrontEndUtil.Tap(mHost, Keys.F);
				hit |= mHost.Invoke(() => potato.GetHitPoints() < hitPoints);
			}
			Assert.True(hit, "potato not hit: " + Describe());
			Assert.False(mHost.Invoke(() => GameplayUtil.Room().GetNPCs().Contains(potato)), "potato alive, hp " + mHost.Invoke(() => potato.GetHitPoints()));
		}

		// Holding ItemSelect (R) with a usable item (the Flare of DefaultSaveData) opens
		// the item select, which pauses play and selects the item; letting go closes it, and
		// UseSelected (T) fires the selected item.
		[Fact]
		public void ItemSelectChoosesTheUsedItem()
		{
			GameplayUtil.NewGame(mHost);
			Assert.Null(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().GetLastSelectedItem(THHeroType.Indra)));
			GameplayUtil.Down(mHost, Keys.R);
			try
			{
				Assert.True(mHost.Until(() => GameplayUtil.HasUIState<THItemSelectState>() && DalviLin.mGame.GetGameplayPaused(), 5), Describe());
				FrontEndUtil.RunFor(mHost, 300);
				Assert.Equal("Flare", mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().GetLastSelectedItem(THHeroType.Indra)));
			}
			finally
			{
				GameplayUtil.Up(mHost, Keys.R);
			}
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 5), Describe());

			int shots = 0;
			FrontEndUtil.Tap(mHost, () => shots = Math.Max(shots, GameplayUtil.Projectiles()), Keys.T);
			Assert.True(shots > 0, "no projectile: " + Describe());
		}

		// The enemies in Room2 move on their own.
		[Fact]
		public void EnemiesMove()
		{
			if (!mHost.Invoke(() => GameplayUtil.IsFree() && GameplayUtil.Room().GetName() == "Room2" && GameplayUtil.Enemies().Count > 0))
			{
				GameplayUtil.NewGameInRoom2(mHost, false);
			}
			var before = mHost.Invoke(() => GameplayUtil.Enemies().Select(n => (n, n.GetPosition())).ToList());
			FrontEndUtil.RunFor(mHost, 1000);
			foreach (var (npc, position) in before)
			{
				float distance = mHost.Invoke(() => Vector2.Distance(position, npc.GetPosition()));
				Assert.True(distance > 8, npc.GetType().Name + " moved " + distance);
			}
		}

		// An NPC queued with AddNPC (as spawners and shots do) joins the room after the update
		// pass; the enemies already updated that frame are not updated a second time.
		[Fact]
		public void QueuedNPCDoesNotUpdateTheOthersTwice()
		{
			GameplayUtil.NewGameInRoom2(mHost, false);
			mHost.Invoke(() =>
			{
				THRoom room = GameplayUtil.Room();
				THPotato potato = GameplayUtil.Enemies().OfType<THPotato>().Single();
				Vector2 before = potato.GetPosition();
				room.Update(1f);
				float step = Vector2.Distance(before, potato.GetPosition());

				THNPC added = DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetContent(), null, "Potato", potato.GetPosition(), false, false);
				room.AddNPC(added);
				before = potato.GetPosition();
				room.Update(1f);
				float stepWithAdd = Vector2.Distance(before, potato.GetPosition());

				Assert.Contains(added, room.GetNPCs());
				Assert.True(step > 0 && stepWithAdd < step * 1.5f, "potato moved " + step + " then " + stepWithAdd);
			});
		}

		// Walking off Room1's right edge scrolls to Room2; Up at the exterior door goes
		// Inside and Up again comes back Outside.
		[Fact]
		public void EdgeLeadsToNextRoomAndDoorLinksOutsideAndInside()
		{
			GameplayUtil.NewGame(mHost);
			bool transition = false;
			GameplayUtil.Down(mHost, Keys.Right);
			mHost.Until(() => { transition |= GameplayUtil.HasUIState<THRoomTransition>(); return GameplayUtil.HasUIState<THCutsceneState>(); }, 5);
			GameplayUtil.Up(mHost, Keys.Right);
			GameplayUtil.DismissUI(mHost);
			GameplayUtil.Down(mHost, Keys.Right);
			mHost.Until(() => { transition |= GameplayUtil.HasUIState<THRoomTransition>(); return GameplayUtil.Hero().GetPosition().X > GameplayUtil.ROOM2_X; }, 10);
			GameplayUtil.Up(mHost, Keys.Right);
			Assert.True(transition, Describe());
			Assert.Equal("Room2", mHost.Invoke(() => GameplayUtil.Room().GetName()));

			GameplayUtil.WalkTo(mHost, GameplayUtil.DOOR_X);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Door1"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Inside && GameplayUtil.IsFree(), 10), Describe());
			Assert.Equal("InsideRoom1", mHost.Invoke(() => GameplayUtil.Room().GetName()));

			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Door1Inside"), 5), Describe());
			// the door takes no new press for a few frames after the last one closed it
			FrontEndUtil.RunFor(mHost, 500);
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Outside && GameplayUtil.IsFree(), 10), Describe());
			Assert.Equal("Room2", mHost.Invoke(() => GameplayUtil.Room().GetName()));
		}

		// Item1 at the arm's prompt takes it: the pickup plays, the arm leaves the room and
		// the save holds it.
		[Fact]
		public void ItemIsTakenAtItsPrompt()
		{
			GameplayUtil.NewGame(mHost);
			Assert.False(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().IsItemAcquired("ArmAmashilama")));
			GameplayUtil.WalkTo(mHost, GameplayUtil.ITEM_X - 4);
			FrontEndUtil.Tap(mHost, Keys.F);
			Assert.True(mHost.Invoke(() => GameplayUtil.HasUIState<THAcquireItemState>()), Describe());
			GameplayUtil.DismissUI(mHost);
			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().IsItemAcquired("ArmAmashilama")));
			Assert.Empty(mHost.Invoke(() => GameplayUtil.Room().GetItems()));
		}

		// With the arm, Up at the save station saves there and the result box says so;
		// loading the slot afresh from the title puts the hero back at the station.
		[Fact]
		public void SaveStationSavesAndSlotLoadsThere()
		{
			string result = GameplayUtil.NewGameSavedAtStation(mHost);
			Assert.Equal("Game saved.", result);

			THSaveData saved = mHost.Invoke(() => DalviLin.mGame.GetSaveManager().LoadGame(0));
			Assert.Equal("SaveStation1", saved.GetSavePoint(THWorldLayerType.Outside));
			Assert.Equal("Room2", saved.GetSaveRoom(THWorldLayerType.Outside));

			FrontEndUtil.ToTitle(mHost);
			FrontEndUtil.Tap(mHost, Keys.Space);
			FrontEndUtil.WaitFor<THSelectSaveGameState>(mHost, "SELECT_LOAD_FILE");
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => DalviLin.IsGameplay() && GameplayUtil.HasUIState<THApocalypseSaveStationLoadState>(), 20), Describe());
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 20), Describe());
			mHost.Invoke(() =>
			{
				Assert.Equal("Room2", GameplayUtil.Room().GetName());
				Assert.Equal(GameplayUtil.SAVE_STATION_X, GameplayUtil.Hero().GetPosition().X, 1);
				Assert.True(DalviLin.mGame.GetCurrentSave().IsItemAcquired("ArmAmashilama"));
			});
		}

		// Menu (Enter) opens the pause menu, with its title and entries (UI.csv), and
		// pauses play; Cancel closes it and play goes on.
		[Fact]
		public void PauseMenuOpensAndCloses()
		{
			GameplayUtil.Playing(mHost);
			FrontEndUtil.Tap(mHost, Keys.Enter);
			Assert.True(mHost.Invoke(() => GameplayUtil.HasUIState<THPauseMenuState>() && DalviLin.mGame.GetGameplayPaused()), Describe());
			List<string> shown = mHost.Invoke(() => FrontEndUtil.Texts(FrontEndUtil.Field(GameplayUtil.UIState<THPauseMenuState>(), "mWindow")));
			FrontEndUtil.RunFor(mHost, 500);
			FrontEndUtil.Tap(mHost, Keys.Escape);
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 5), Describe());
			Assert.Empty(new[] { "PAUSED", "MAP", "INVENTORY", "OPTIONS", "BACK TO GAME", "QUIT TO TITLE" }.Except(shown));
		}

		private void CloseScreen()
		{
			FrontEndUtil.Tap(mHost, Keys.Escape);
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 5), Describe());
		}

		// After a save at the station, the InstaDeath region at Room1's left wall kills
		// the hero; the death sequence runs and the hero re-forms at the station with full health.
		[Fact]
		public void HeroDiesAndRespawnsAtSaveStation()
		{
			GameplayUtil.NewGameSavedAtStation(mHost);

			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Left, GameplayUtil.Dying, 20), Describe());
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 40), Describe());
			mHost.Invoke(() =>
			{
				THHero hero = GameplayUtil.Hero();
				Assert.Equal("Room2", GameplayUtil.Room().GetName());
				Assert.Equal(GameplayUtil.SAVE_STATION_X, hero.GetPosition().X, 1);
				Assert.Equal(hero.GetMaxHitPoints(), hero.GetHitPoints());
				Assert.Equal(1, DalviLin.mGame.GetCurrentSave().mNumDeaths);
			});
		}

		// Before any station save: the new game's save point is a checkpoint region, and the
		// hero respawns there.
		[Fact]
		public void HeroDyingBeforeAnySaveRespawnsAtTheCheckpoint()
		{
			GameplayUtil.NewGame(mHost);
			Assert.True(FrontEndUtil.HoldUntil(mHost, Keys.Left, GameplayUtil.Dying, 20), Describe());
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 40), Describe());
			mHost.Invoke(() =>
			{
				Assert.Equal("Room1", GameplayUtil.Room().GetName());
				Assert.Equal(GameplayUtil.Hero().GetMaxHitPoints(), GameplayUtil.Hero().GetHitPoints());
			});
		}

		// Map (Tab) opens the map screen; its map page shows the world the hero is in,
		// named over the map, with its labels and the next page's name (UI.csv).
		[Fact]
		public void MapScreenOpens()
		{
			GameplayUtil.Playing(mHost);
			THWindow window = GameplayUtil.OpenScreenPage(mHost, THInventorySubScreen.START);
			Assert.IsType<THMapWindow>(window);
			string[] layer = mHost.Invoke(() => new[] { DalviLin.GetGameplay().GetCurrentWorldLayerType().ToString().ToUpperInvariant(), FrontEndUtil.Text(window, "mWorldLayerName") });
			List<string> shown = mHost.Invoke(() => FrontEndUtil.Texts(window));
			CloseScreen();
			Assert.Equal(layer[0], layer[1]);
			Assert.Empty(new[] { "ITEMS", "MAP", "ZOOM", "SET REMINDER", "FAST TRAVEL", "LAYER", "INVENTORY" }.Except(shown));
		}

		// With ArmDun (taken in InsideRoom1), the map page's Item2 (S) on Room1's cell fast-travels
		// the hero from SaveStation1 in Room2 to SaveStation2 in Room1.
		[Fact]
		public void FastTravelLeadsToTheOtherStation()
		{
			GameplayUtil.NewGameInRoom2(mHost, false);
			GameplayUtil.WalkTo(mHost, GameplayUtil.DOOR_X);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Door1"), 5), Describe());
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Inside && GameplayUtil.IsFree(), 10), Describe());
			GameplayUtil.WalkTo(mHost, GameplayUtil.FAST_TRAVEL_ITEM_X - 4);
			FrontEndUtil.Tap(mHost, Keys.F);
			Assert.True(mHost.Invoke(() => GameplayUtil.HasUIState<THAcquireItemState>()), Describe());
			// The pickup panel names the arm (Items.csv).
			string name = mHost.Invoke(() => FrontEndUtil.Text(FrontEndUtil.Field(GameplayUtil.UIState<THAcquireItemState>(), "mItemMessage"), "mNameBlock"));
			GameplayUtil.DismissUI(mHost);
			Assert.Equal("TRAVEL ARM", name);
			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().GetHasFastTravel()));
			GameplayUtil.WalkTo(mHost, GameplayUtil.DOOR_X);
			Assert.True(mHost.Until(() => GameplayUtil.PromptFor("Door1Inside"), 5), Describe());
			FrontEndUtil.RunFor(mHost, 500);
			FrontEndUtil.Tap(mHost, Keys.Up);
			Assert.True(mHost.Until(() => DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Outside && GameplayUtil.IsFree(), 10), Describe());
			GameplayUtil.WalkTo(mHost, GameplayUtil.SAVE_STATION_X);

			GameplayUtil.OpenScreenPage(mHost, THInventorySubScreen.START);
			FrontEndUtil.Tap(mHost, Keys.Left);
			FrontEndUtil.RunFor(mHost, 300);
			FrontEndUtil.Tap(mHost, Keys.S);
			Assert.True(mHost.Until(() => Enumerable.Range(0, DalviLin.GetGameplay().GetStateManager().GetStateCount()).Any(i => DalviLin.GetGameplay().GetStateManager().GetState(i) is THFastTravelState), 5), Describe());
			Assert.True(mHost.Until(() => GameplayUtil.IsFree(), 30), Describe());
			mHost.Invoke(() =>
			{
				Assert.Equal("Room1", GameplayUtil.Room().GetName());
				Assert.Equal(GameplayUtil.SAVE_STATION2_X, GameplayUtil.Hero().GetPosition().X, 1);
			});
		}

		// The map screen's Inventory page, with its labels (UI.csv) and the name of the
		// item in the first slot (Items.csv).
		[Fact]
		public void InventoryPageOpens()
		{
			GameplayUtil.Playing(mHost);
			THWindow window = GameplayUtil.OpenScreenPage(mHost, THInventorySubScreen.INVENTORY);
			Assert.IsType<THInventoryWindow>(window);
			List<string> shown = mHost.Invoke(() => FrontEndUtil.Texts(window));
			string item = mHost.Invoke(() => FrontEndUtil.Text(window, "mDescriptiveText"));
			CloseScreen();
			Assert.Empty(new[] { "EQUIPMENT", "ITEMS", "EQUIPPED", "UPGRADES", "POWER-UPS", "EQUIP", "INFO", "MAP" }.Except(shown));
			Assert.NotEqual("", item);
		}

		// The Skills page appears once the hero holds the Amashilama arm, with its title
		// and its skill category (UI.csv, Skills.csv).
		[Fact]
		public void SkillsPageOpensWithTheArm()
		{
			if (!mHost.Invoke(() => GameplayUtil.IsFree() && DalviLin.mGame.GetCurrentSave().IsItemAcquired("ArmAmashilama")))
			{
				GameplayUtil.NewGame(mHost);
				GameplayUtil.TakeItem(mHost);
			}
			THWindow window = GameplayUtil.OpenScreenPage(mHost, THInventorySubScreen.SKILLS);
			Assert.IsType<THSkillWindow>(window);
			List<string> shown = mHost.Invoke(() => FrontEndUtil.Texts(window));
			string description = mHost.Invoke(() => FrontEndUtil.Text(window, "mDescriptiveText"));
			CloseScreen();
			Assert.Empty(new[] { "SKILLS", "BASIC" }.Except(shown));
			Assert.Equal("Skills that raise your health and nano points.", description);
		}

		// The map screen's Notes page, with its title (UI.csv).
		[Fact]
		public void NotesPageOpens()
		{
			GameplayUtil.Playing(mHost);
			THWindow window = GameplayUtil.OpenScreenPage(mHost, THInventorySubScreen.NOTES);
			Assert.IsType<THNotesWindow>(window);
			List<string> shown = mHost.Invoke(() => FrontEndUtil.Texts(window));
			CloseScreen();
			Assert.Contains("NOTES", shown);
		}

		// The secret code on the title (Up Up Down Down Left Right Left Right) gives a new
		// game the PasswordTool; its Password page takes a 12-character cheat code into slot 1,
		// and the password manager applies it (MaxHitPoints 6: 300 hit points).
		[Fact]
		public void SecretCodeGivesPasswordPageThatTakesACheat()
		{
			FrontEndUtil.ToTitle(mHost);
			mHost.Invoke(() =>
			{
				for (int i = 0; i < THSaveManager.NUM_NORMAL_SAVES; i++)
				{
					DalviLin.mGame.GetSaveManager().DeleteGame(i);
				}
			});
			foreach (Keys key in new[] { Keys.Up, Keys.Up, Keys.Down, Keys.Down, Keys.Left, Keys.Right, Keys.Left, Keys.Right })
			{
				FrontEndUtil.Tap(mHost, key);
			}
			for (int i = 0; i < 5 && mHost.Invoke(() => FrontEndUtil.TitleCursorIndex()) != 0; i++)
			{
				FrontEndUtil.Tap(mHost, Keys.Up);
			}
			FrontEndUtil.Tap(mHost, Keys.Space);
			FrontEndUtil.WaitFor<THSelectSaveGameState>(mHost, "SELECT_LOAD_FILE");
			FrontEndUtil.Tap(mHost, Keys.Space);
			Assert.True(mHost.Until(() => DalviLin.IsGameplay() && GameplayUtil.HasUIState<THCutsceneState>(), 30), Describe());
			GameplayUtil.DismissUI(mHost);
			Assert.True(mHost.Invoke(() => DalviLin.mGame.GetCurrentSave().IsItemAcquired("PasswordTool")));

			Assert.IsType<THPasswordWindow>(GameplayUtil.OpenScreenPage(mHost, THInventorySubScreen.PASSWORD));
			const string CHARACTERS = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
			string code = "AXIO" + THPasswordManager.LongToPassword8((2954754766UL << 9) | 6);
			FrontEndUtil.Tap(mHost, Keys.Space);
			foreach (char c in code)
			{
				int index = CHARACTERS.IndexOf(c);
				FrontEndUtil.Tap(mHost, index <= CHARACTERS.Length / 2 ? Keys.Up : Keys.Down, index <= CHARACTERS.Length / 2 ? index : CHARACTERS.Length - index);
				FrontEndUtil.Tap(mHost, Keys.Right);
			}
			FrontEndUtil.Tap(mHost, Keys.Space);
			mHost.Invoke(() =>
			{
				THSaveData save = DalviLin.mGame.GetCurrentSave();
				Assert.Equal(code, save.GetPassword(0).mPassword);
				Assert.True(save.GetPassword(0).mEnabled);
				Assert.True(save.mCheatsUsed);
				Assert.Equal(300, save.GetCheatValues().mMaxHitPoints);
			});
			CloseScreen();
		}

		// Walking into the Dialogue trigger region plays its cutscene: a dialogue
		// window with the line from Dialogue.csv, which OK closes.
		[Fact]
		public void TriggerRegionPlaysDialogue()
		{
			GameplayUtil.NewGame(mHost);
			GameplayUtil.Down(mHost, Keys.Right);
			bool started = mHost.Until(() => GameplayUtil.HasUIState<THCutsceneState>(), 5);
			GameplayUtil.Up(mHost, Keys.Right);
			Assert.True(started, Describe());
			FrontEndUtil.RunFor(mHost, 1000);
			string text = mHost.Invoke(() =>
			{
				object dialogueEvent = FrontEndUtil.Field(GameplayUtil.UIState<THCutsceneState>(), "mCurrentEvent");
				object window = FrontEndUtil.Field(dialogueEvent, "mDialogueWindow");
				return ((THTextBlock)FrontEndUtil.Field(window, "mTextBlock")).GetText();
			});
			Assert.Equal("Something lies ahead.", text);
			Assert.True(mHost.Invoke(() => GameplayUtil.Hero().GetInputPaused()));
			GameplayUtil.DismissUI(mHost);
		}

		// A dialogue page timed to 3 frames, updated one frame a tick, gives way to the next page
		// once its time has run out (Dialogue.csv lines).
		[Fact]
		public void TimedDialoguePageAdvancesWhenItsTimeRunsOut()
		{
			string text = mHost.Invoke(() =>
			{
				THDialogueWindow window = new THDialogueWindow(DalviLin.mGame.mContent, DalviLin.mGame.GetMediumFont(), true, false);
				List<THCutscenePage> pages = new List<THCutscenePage>
				{
					new THCutscenePage { mTextKey = "DLG_TALKROOMPERSON1_1", mDuration = 3 },
					new THCutscenePage { mTextKey = "DLG_TALKROOMPERSON2_1" },
				};
				window.Initialize(new RectangleF(0, 0, 200, 48), true, pages, false);
				for (int i = 0; i < 10; i++)
				{
					window.Update(1.0f);
				}
				return ((THTextBlock)FrontEndUtil.Field(window, "mTextBlock")).GetText();
			});
			Assert.Equal("The door leads to the portal. There is no way back.", text);
		}

		// The HUD draws the hero's health bar (top left of the UI buffer, in the health
		// colour).
		[Fact]
		public void HudShowsHealthBar()
		{
			GameplayUtil.Playing(mHost);
			FrontEndUtil.RunFor(mHost, 200);
			Color pixel = mHost.Invoke(() =>
			{
				RenderTarget2D ui = DalviLin.mGraphics.GetUIBuffer();
				Color[] data = new Color[ui.Width * ui.Height];
				ui.GetData(data);
				Vector2 bar = THHUD.INDRA_HEALTH_BAR_POS;
				return data[((int)bar.Y + 1) * ui.Width + (int)bar.X + 1];
			});
			Color expected = mHost.Invoke(() => (Color)FrontEndUtil.Field(FrontEndUtil.Field(DalviLin.GetGameplay().GetHUD(), "mIndraHealthBarUI"), "mColor"));
			Assert.True(Math.Abs(pixel.R - expected.R) < 8 && Math.Abs(pixel.G - expected.G) < 8 && Math.Abs(pixel.B - expected.B) < 8 && pixel.A > 200, "pixel " + pixel + " expected " + expected);
		}

		// A wall-trace shot (the WallTrace weapon's creator, built from test data) flying through
		// empty air in Room1 touches no character, so it keeps flying instead of detonating.
		[Fact]
		public void WallTraceShotThatHitsNoOneKeepsFlying()
		{
			GameplayUtil.Playing(mHost);
			mHost.Invoke(() =>
			{
				RuleTestUtil.ProvideSpriteSheet("RuleTestWallTrace.xml", "Projectiles",
					RuleTestUtil.SheetAnimation("WallTraceProj", 6, 3), RuleTestUtil.SheetAnimation("WallTrace", 6, 3));
				RuleTestUtil.ProvideXml("RuleTest/WallTraceWeapons.xml", typeof(THWeaponSettings),
					"<THWeaponSettings><THWeaponData mName=\"WallTrace\"><mSpriteSheet>RuleTestWallTrace.xml</mSpriteSheet>" +
					"<mProjectileAnimation>WallTraceProj</mProjectileAnimation><mProjectileSpeed>3</mProjectileSpeed><mDamage>10</mDamage>" +
					"<mBypassPhysics>true</mBypassPhysics><mProjectileCausesDamage>false</mProjectileCausesDamage></THWeaponData></THWeaponSettings>");
				THWeaponFactory factory = new THWeaponFactory(DalviLin.GetGameplay().GetContent());
				factory.LoadWeapons(DalviLin.GetGameplay().GetContent(), "RuleTest/WallTraceWeapons.xml");
				THWeapon weapon = factory.GetWeapon("WallTrace");
				Assert.IsType<THWallTrace>(weapon);

				THProjectile shot = weapon.CreateProjectile();
				THHero hero = GameplayUtil.Hero();
				shot.Fire(hero, THAllegiance.FRIEND, hero.GetPosition() - new Vector2(0, 64), 0f);
				shot.Update(1f);

				Assert.False(shot.IsDestroyed());
			});
		}

		// A queued animation asked to start past its last key frame (as THFungine queues Idle at
		// frame 2) starts on its last frame when the playing one ends, instead of reading one past it.
		[Fact]
		public void QueuedAnimationStartingPastItsEndHoldsItsLastFrame()
		{
			mHost.Invoke(() =>
			{
				THSprite sprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
				sprite.PlayAnimation("TwoFlash", true);
				int count = sprite.GetAnimation("SaveAnimation").GetKeyFrameCount();
				sprite.QueueAnimation("SaveAnimation", count);
				for (int i = 0; i < 60; i++)
				{
					sprite.Update(1.0f);
				}
				Assert.Equal("SaveAnimation", sprite.GetCurrentAnimationName());
				Assert.Equal(count - 1, sprite.GetKeyFrameIndex());
			});
		}
	}
}
