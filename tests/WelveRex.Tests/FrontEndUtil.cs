using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// Aids for the front-end tests: bring the shared game back to an idle title menu with the
	/// cursor on Start, tap keys for a span of the game's clock, and read a state's private
	/// fields (sub-states, cursors). Methods taking a GameHost are called from the test thread, the
	/// others on the game thread.
	/// </summary>
	internal static class FrontEndUtil
	{
		/// <summary>
		/// Returns to the title menu from the logo, the front-end screens or gameplay, waits until
		/// the menu takes input and puts the cursor back on Start (stop 0). Escape backs out of
		/// the front-end screens as a player would; gameplay is left the way the pause menu does.
		/// </summary>
		public static void ToTitle(GameHost host)
		{
			System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
			while (!host.Invoke(() => IsTitleIdle()))
			{
				Assert.True(clock.Elapsed.TotalSeconds < 20, "no way back to the title from " + host.Invoke(() => DescribeState()));
				host.Invoke(() =>
				{
					if (DalviLin.IsGameplay())
					{
						DalviLin.GetGameplay().ScheduleShutdown(new THTitleState(DalviLin.mGraphics.GetDeviceManager(), DalviLin.mGame.mContent, true));
					}
				});
				bool inMenu = host.Invoke(() => InMenuSubState());
				if (inMenu)
				{
					// The keyboard window backs out on Item3 (D), the others on Cancel.
					Tap(host, host.Invoke(() => DalviLin.GetPrimaryState() is THOptionsState && FrontEndUtil.Field(DalviLin.GetPrimaryState(), "mGenericConfigWindow") is THKeyboardConfigWindow) ? Keys.D : Keys.Escape);
				}
				else
				{
					host.Frames(5);
				}
			}
			// The cursor group wraps, so Up from any stop reaches Start within four presses.
			for (int i = 0; i < 4 && host.Invoke(() => TitleCursorIndex()) != 0; i++)
			{
				Tap(host, Keys.Up);
			}
			Assert.Equal(0, host.Invoke(() => TitleCursorIndex()));
		}

		/// <summary>
		/// The name of the primary state's sub-state (or "" when it has none), e.g. "IDLE".
		/// </summary>
		public static string SubState()
		{
			object state = DalviLin.GetPrimaryState();
			if (state == null)
			{
				return "";
			}
			for (Type type = state.GetType(); type != null; type = type.BaseType)
			{
				FieldInfo field = type.GetField("mSubState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (field != null)
				{
					object value = field.GetValue(state);
					return value == null ? "" : value.ToString();
				}
			}
			return "";
		}

		public static string DescribeState()
		{
			object state = DalviLin.GetPrimaryState();
			string text = (state == null ? "null" : state.GetType().Name) + "/" + SubState();
			if (state is THSelectSaveGameState)
			{
				text += " cursor " + Field(state, "mCursorPosition");
			}
			return text;
		}

		public static bool IsTitleIdle()
		{
			return DalviLin.GetPrimaryState() is THTitleState && SubState() == "IDLE";
		}

		public static int TitleCursorIndex()
		{
			return ((THCursorGroup)Field(DalviLin.GetPrimaryState(), "mCursorGroup")).GetCurrentIndex();
		}

		// Front-end sub-states that read Cancel (a config window in Options reads it too).
		private static bool InMenuSubState()
		{
			string sub = SubState();
			return !(DalviLin.GetPrimaryState() is THTitleState) && !(DalviLin.GetPrimaryState() is THGameplayState)
				&& (sub.StartsWith("SELECT_") || sub == "MAKE_SELECTION" || sub == "CONFIG_WINDOW");
		}

		/// <summary>Reads a field of an object, private or not, declared on its class or a base.</summary>
		public static object Field(object target, string name)
		{
			for (Type type = target.GetType(); type != null; type = type.BaseType)
			{
				FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (field != null)
				{
					return field.GetValue(target);
				}
			}
			throw new MissingFieldException(target.GetType().Name, name);
		}

		/// <summary>The text that a text block field of a state, window or box holds.</summary>
		public static string Text(object target, string name)
		{
			return ((THTextBlock)Field(target, name)).GetText();
		}

		/// <summary>
		/// The texts of the text blocks a window holds (its labels, title and cursor stops), and of
		/// those in any window among its components.
		/// </summary>
		public static List<string> Texts(object window)
		{
			List<string> texts = new List<string>();
			foreach (object component in (System.Collections.IEnumerable)Field(window, "mComponents"))
			{
				if (component is THTextBlock block)
				{
					texts.Add(block.GetText());
				}
				else if (component is THWindow)
				{
					texts.AddRange(Texts(component));
				}
			}
			return texts;
		}

		/// <summary>
		/// Presses and releases keys together as a player taps them: held for TAP_MS of the
		/// game's clock, then released for as long. The game batches fast render frames into one
		/// update per 1/60 s (DalviLin.Update, MAX_FRAMERATE), so a hold counted in frames can
		/// end before any update has seen the key; a hold counted in time cannot.
		/// </summary>
		public static void Tap(GameHost host, params Keys[] keys)
		{
			Tap(host, null, keys);
		}

		/// <summary>Taps keys as above, calling afterFrame (on the game thread) after every frame.</summary>
		public static void Tap(GameHost host, Action afterFrame, params Keys[] keys)
		{
			host.Invoke(() => { foreach (Keys key in keys) if (!GameHost.GetKeyList().Contains(key)) GameHost.GetKeyList().Add(key); });
			RunFor(host, TAP_MS, afterFrame);
			host.Invoke(() => { foreach (Keys key in keys) GameHost.GetKeyList().Remove(key); });
			RunFor(host, TAP_MS, afterFrame);
		}

		// About three game updates.
		public const int TAP_MS = 50;

		/// <summary>Runs frames for the given milliseconds, calling the check after each frame.</summary>
		public static void RunFor(GameHost host, int milliseconds, Action afterFrame = null)
		{
			System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
			host.Until(() =>
			{
				if (afterFrame != null)
				{
					afterFrame();
				}
				return clock.ElapsedMilliseconds >= milliseconds;
			}, milliseconds / 1000.0 + 5);
		}

		/// <summary>
		/// Holds a key down until the condition holds (checked before each frame), for at most the
		/// given seconds; the key is released without running another frame. False if the
		/// condition never held.
		/// </summary>
		public static bool HoldUntil(GameHost host, Keys key, Func<bool> condition, double seconds)
		{
			host.Invoke(() => { if (!GameHost.GetKeyList().Contains(key)) GameHost.GetKeyList().Add(key); });
			try
			{
				return host.Until(condition, seconds);
			}
			finally
			{
				host.Invoke(() => GameHost.GetKeyList().Remove(key));
			}
		}

		/// <summary>Taps a key the given number of times.</summary>
		public static void Tap(GameHost host, Keys key, int times)
		{
			for (int i = 0; i < times; i++)
			{
				Tap(host, key);
			}
		}

		/// <summary>Runs frames until the primary state is of the given type and in the given sub-state.</summary>
		public static void WaitFor<T>(GameHost host, string subState, double seconds = 20)
		{
			Assert.True(host.Until(() => DalviLin.GetPrimaryState() is T && SubState() == subState, seconds),
				"wanted " + typeof(T).Name + "/" + subState + ", state: " + host.Invoke(() => DescribeState()));
		}
	}
}
