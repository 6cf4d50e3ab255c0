using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// Aids for the gameplay tests: start a new game from wherever the shared game is, walk the
	/// hero with held keys, and read what the running game shows. The small world
	/// (tools/world.json) lies one screen in from the map's top-left corner, so Room1 spans
	/// x 432-864 and Room2 x 864-1296 (pixels); the floor is at y 448.
	/// </summary>
	internal static class GameplayUtil
	{
		// World x positions (pixels) of the objects in tools/world.json.
		public const float ITEM_X = 816;            // ArmAmashilama, in Room1
		public const float FAST_TRAVEL_ITEM_X = 1120;   // ArmDun's centre, in InsideRoom1
		public const float SAVE_STATION2_X = 608;   // SaveStation2's centre, in Room1
		public const float ROOM2_X = 880;           // just past Room1's right edge
		public const float SAVE_STATION_X = 928;    // SaveStation1's centre, in Room2
		public const float DOOR_X = 1000;           // Door1's centre, in Room2

		/// <summary>
		/// Starts a new game as a player does: title, Start, empty slot 0 (the slots are cleared
		/// first), the helicopter intro, then dismisses the landing dialogue with OK. Returns
		/// when the hero takes input.
		/// </summary>
		public static void NewGame(GameHost host)
		{
			ToTitleWithSlot(host, null);
			Assert.True(host.Until(() => DalviLin.IsGameplay() && HasUIState<THCutsceneState>(), 30), "no landing dialogue: " + host.Invoke(() => Describe()));
			DismissUI(host);
		}

		/// <summary>
		/// Loads a player's save from slot 0 as a player does (title, Start, the slot): the default
		/// save standing at the named save station of the Outside layer, changed first by edit
		/// (items, avatar state). Returns when the hero has re-formed and woken at the station (the
		/// waking heroine takes no item use) and stands idle.
		/// </summary>
		public static void LoadGameAt(GameHost host, string room, string station, Action<THSaveData> edit = null)
		{
			ToTitleWithSlot(host, () =>
			{
				THSaveData save = new THSaveData();
				save.CopySaveData(DalviLin.mGame.GetDefaultSave());
				save.mSaveRoom = room;
				save.mSavePoint = station;
				edit?.Invoke(save);
				return save;
			});
			Assert.True(host.Until(() => IsFree() && Hero().GetStateType() == THHeroStates.IDLE, 30), "not at " + station + ": " + host.Invoke(() => Describe()));
		}

		/// <summary>
		/// Goes to the title (closing, as Cancel does, what a failed test may have left open: a pause
		/// menu keeps gameplay paused past the title), clears the slots, writes the save that
		/// makeSave gives (if any) to slot 0, and opens slot 0 from the slot screen.
		/// </summary>
		private static void ToTitleWithSlot(GameHost host, Func<THSaveData> makeSave)
		{
			for (int i = 0; i < 10 && host.Invoke(() => DalviLin.IsGameplay() && DalviLin.mGame.GetUIStateManager().GetStateCount() > 0); i++)
			{
				FrontEndUtil.Tap(host, Keys.Escape);
				FrontEndUtil.RunFor(host, 300);
			}
			FrontEndUtil.ToTitle(host);
			host.Invoke(() =>
			{
				for (int i = 0; i < THSaveManager.NUM_NORMAL_SAVES; i++)
				{
					DalviLin.mGame.GetSaveManager().DeleteGame(i);
				}
				if (makeSave != null)
				{
					DalviLin.mGame.GetSaveManager().SaveGame(makeSave(), 0);
				}
			});
			FrontEndUtil.Tap(host, Keys.Space);
			FrontEndUtil.WaitFor<THSelectSaveGameState>(host, "SELECT_LOAD_FILE");
			FrontEndUtil.Tap(host, Keys.Space);
		}

		/// <summary>Leaves the game in play (a new game if it is not), with the hero free.</summary>
		public static void Playing(GameHost host)
		{
			if (!host.Invoke(() => IsFree()))
			{
				NewGame(host);
			}
		}

		/// <summary>A new game whose hero has walked into Room2 and picked up the arm on the way (if wanted).</summary>
		public static void NewGameInRoom2(GameHost host, bool takeItem)
		{
			NewGame(host);
			if (takeItem)
			{
				TakeItem(host);
			}
			WalkTo(host, ROOM2_X);
		}

		/// <summary>
		/// A new game that takes the arm and saves at the station; the result box is closed with OK.
		/// Returns the text the result box showed.
		/// </summary>
		public static string NewGameSavedAtStation(GameHost host)
		{
			NewGameInRoom2(host, true);
			WalkTo(host, SAVE_STATION_X);
			Assert.True(host.Until(() => PromptFor("SaveStation1"), 5), Describe());
			FrontEndUtil.Tap(host, Keys.Up);
			Assert.True(host.Until(() => HasUIState<THApocalypseSaveStationSaveState>()
				&& FrontEndUtil.Field(UIState<THApocalypseSaveStationSaveState>(), "mSubState").ToString() == "MESSAGE_BOX", 5), Describe());
			string result = host.Invoke(() => FrontEndUtil.Text(FrontEndUtil.Field(UIState<THApocalypseSaveStationSaveState>(), "mMessageBox"), "mTextBlock"));
			FrontEndUtil.Tap(host, Keys.Space);
			Assert.True(host.Until(() => IsFree(), 5), Describe());
			return result;
		}

		/// <summary>Whether the gameplay runs a death state.</summary>
		public static bool Dying()
		{
			DalviLinStateManager states = DalviLin.GetGameplay().GetStateManager();
			return Enumerable.Range(0, states.GetStateCount()).Any(i => states.GetState(i) is THDeathState);
		}

		/// <summary>Walks to the arm in Room1 and takes it with Item1 (F) at its prompt.</summary>
		public static void TakeItem(GameHost host)
		{
			TakeItemAt(host, ITEM_X, "ArmAmashilama");
		}

		/// <summary>Walks to the named item, whose centre is at x, and takes it with Item1 (F) at its prompt.</summary>
		public static void TakeItemAt(GameHost host, float x, string item)
		{
			WalkTo(host, x - 4);
			FrontEndUtil.Tap(host, Keys.F);
			Assert.True(host.Invoke(() => HasUIState<THAcquireItemState>()), "no pickup: " + host.Invoke(() => Describe()));
			DismissUI(host);
			Assert.True(host.Invoke(() => DalviLin.mGame.GetCurrentSave().IsItemAcquired(item)), item);
		}

		/// <summary>
		/// Holds ItemSelect (R) and taps Right until the named item is the hero's selected usable
		/// item, lets go, and returns when the hero is free; UseSelected (T) then uses it.
		/// </summary>
		public static void SelectItem(GameHost host, string item)
		{
			Down(host, Keys.R);
			try
			{
				Assert.True(host.Until(() => HasUIState<THItemSelectState>(), 5), "no item select: " + host.Invoke(() => Describe()));
				for (int i = 0; i < 8 && host.Invoke(() => DalviLin.mGame.GetCurrentSave().GetLastSelectedItem(Hero().GetHeroType())) != item; i++)
				{
					FrontEndUtil.Tap(host, Keys.Right);
				}
				Assert.Equal(item, host.Invoke(() => DalviLin.mGame.GetCurrentSave().GetLastSelectedItem(Hero().GetHeroType())));
			}
			finally
			{
				Up(host, Keys.R);
			}
			Assert.True(host.Until(() => IsFree(), 5), host.Invoke(() => Describe()));
		}

		/// <summary>
		/// Taps Cancel (Escape), which closes dialogues and pop-ups as OK does, until no UI state
		/// is left; OK (Space) is also Jump, and the hero would jump once freed.
		/// </summary>
		public static void DismissUI(GameHost host)
		{
			for (int i = 0; i < 20 && !host.Invoke(() => IsFree()); i++)
			{
				FrontEndUtil.RunFor(host, 300);
				FrontEndUtil.Tap(host, Keys.Escape);
			}
			Assert.True(host.Invoke(() => IsFree()), "still busy: " + host.Invoke(() => Describe()));
		}

		/// <summary>
		/// Holds Right or Left until the hero reaches x; room transitions are walked through, and
		/// a dialogue on the way is dismissed with OK.
		/// </summary>
		public static void WalkTo(GameHost host, float x, double seconds = 15)
		{
			System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
			while (true)
			{
				Keys key = host.Invoke(() => Hero().GetPosition().X) < x ? Keys.Right : Keys.Left;
				Func<bool> reached = () => key == Keys.Right ? Hero().GetPosition().X >= x : Hero().GetPosition().X <= x;
				Down(host, key);
				try
				{
					host.Until(() => reached() || (HasUIState<DalviLinState>() && !HasUIState<THRoomTransition>()), Math.Max(0.1, seconds - clock.Elapsed.TotalSeconds));
				}
				finally
				{
					Up(host, key);
				}
				if (host.Invoke(() => reached()))
				{
					// let the run stop
					FrontEndUtil.RunFor(host, 300);
					return;
				}
				Assert.True(clock.Elapsed.TotalSeconds < seconds, "hero did not reach x " + x + ": " + host.Invoke(() => Describe()));
				Assert.True(host.Invoke(() => HasUIState<THCutsceneState>()), "walk stopped: " + host.Invoke(() => Describe()));
				DismissUI(host);
			}
		}

		// Opens the map screen with Map (Tab), pages with InventoryRight (PageDown) to the given
		// page and returns the window shown there.
		public static THWindow OpenScreenPage(GameHost host, THInventorySubScreen page)
		{
			FrontEndUtil.Tap(host, Keys.Tab);
			Assert.True(host.Invoke(() => HasUIState<THInventoryScreenState>()), host.Invoke(() => Describe()));
			FrontEndUtil.RunFor(host, 500);
			for (int i = 0; i < 6 && host.Invoke(() => (THInventorySubScreen)FrontEndUtil.Field(UIState<THInventoryScreenState>(), "mSubScreen")) != page; i++)
			{
				FrontEndUtil.Tap(host, Keys.PageDown);
				FrontEndUtil.RunFor(host, 500);
			}
			Assert.Equal(page, host.Invoke(() => (THInventorySubScreen)FrontEndUtil.Field(UIState<THInventoryScreenState>(), "mSubScreen")));
			return host.Invoke(() => (THWindow)FrontEndUtil.Field(UIState<THInventoryScreenState>(), "mCurrentWindow"));
		}

		public static THHero Hero()
		{
			return DalviLin.GetGameplay().GetHero();
		}

		public static THRoom Room()
		{
			return DalviLin.GetGameplay().GetCurrentRoom();
		}

		/// <summary>In gameplay, with no UI state up and the hero taking input.</summary>
		public static bool IsFree()
		{
			return DalviLin.IsGameplay() && DalviLin.mGame.GetUIStateManager().GetStateCount() == 0
				&& Hero() != null && !Hero().GetPaused() && !Hero().GetInputPaused() && !DalviLin.mGame.GetGameplayPaused();
		}

		public static bool HasUIState<T>()
		{
			return UIState<T>() != null;
		}

		public static T UIState<T>()
		{
			DalviLinStateManager ui = DalviLin.mGame.GetUIStateManager();
			for (int i = 0; i < ui.GetStateCount(); i++)
			{
				if (ui.GetState(i) is T state)
				{
					return state;
				}
			}
			return default(T);
		}

		/// <summary>The live projectiles in every render layer.</summary>
		public static int Projectiles()
		{
			int count = 0;
			THEffectsManager effects = DalviLin.GetGameplay().GetEffectsManager();
			foreach (THRenderLayer layer in Enum.GetValues(typeof(THRenderLayer)))
			{
				if (layer == THRenderLayer.COUNT)
				{
					continue;
				}
				for (int type = 0; type < (int)THRenderType.COUNT; type++)
				{
					List<THProjectile> list = effects.GetProjectiles(layer, (THRenderType)type);
					if (list != null)
					{
						count += list.Count(p => !p.IsDestroyed());
					}
				}
			}
			return count;
		}

		public static List<THNPC> Enemies()
		{
			return Room().GetNPCs().OfType<THNPC>().Where(n => n is THDaraga || n is THPotato).ToList();
		}

		public static void Down(GameHost host, Keys key)
		{
			host.Invoke(() => { if (!GameHost.GetKeyList().Contains(key)) GameHost.GetKeyList().Add(key); });
		}

		public static void Up(GameHost host, Keys key)
		{
			host.Invoke(() => { GameHost.GetKeyList().Remove(key); });
		}

		/// <summary>Whether the button prompt offers the named object (a door, the save station).</summary>
		public static bool PromptFor(string name)
		{
			DalviLinObject offered = (DalviLinObject)FrontEndUtil.Field(DalviLin.GetGameplay().GetButtonPrompt(), "mCurrentButtonPromptObject");
			return offered != null && offered.GetName() == name;
		}

		public static string Describe()
		{
			if (!DalviLin.IsGameplay())
			{
				return FrontEndUtil.DescribeState();
			}
			DalviLinStateManager ui = DalviLin.mGame.GetUIStateManager();
			List<string> names = new List<string>();
			for (int i = 0; i < ui.GetStateCount(); i++)
			{
				names.Add(ui.GetState(i).GetType().Name);
			}
			THHero hero = Hero();
			return "UI [" + string.Join(",", names) + "] room " + Room().GetName() + " hero " + (hero == null ? "none" : hero.GetPosition() + " " + hero.GetStateType());
		}
	}
}
