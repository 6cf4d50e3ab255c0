using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// Starts the real game once for the test run, on a thread of its own (the GL context belongs
	/// to the thread that made it), and lets tests run frames and hold keys as a player would.
	/// Settings and saves go to a fresh home folder.
	/// </summary>
	public sealed class GameHost : IDisposable
	{
		private readonly BlockingCollection<Action> mWork = new BlockingCollection<Action>();
		private readonly Thread mThread;

		public string Home { get; }

		internal DalviLin Game { get; private set; }

		/// <summary>
		/// The primary states the game has shown since it started, in order (a state's type is
		/// added each time the primary state changes), so the start can be checked whatever test
		/// ran first.
		/// </summary>
		internal List<Type> PrimaryStates { get; } = new List<Type>();

		public GameHost()
		{
			Home = Path.Combine(Path.GetTempPath(), "welverex-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Home);
			Environment.SetEnvironmentVariable("HOME", Home);
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

			mThread = new Thread(() => { foreach (Action action in mWork.GetConsumingEnumerable()) action(); });
			mThread.IsBackground = true;
			mThread.Start();
			Invoke(() => { Game = new DalviLin(); RunOneFrame(); });
		}

		/// <summary>Runs code on the game's thread and waits for it; an exception is thrown again here.</summary>
		public T Invoke<T>(Func<T> func)
		{
			T result = default(T);
			Exception error = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				mWork.Add(() =>
				{
					try { result = func(); }
					catch (Exception e) { error = e; }
					done.Set();
				});
				done.Wait();
			}
			if (error != null)
			{
				throw new Exception("on the game thread", error);
			}
			return result;
		}

		public void Invoke(Action action)
		{
			Invoke(() => { action(); return 0; });
		}

		public void Frames(int count)
		{
			Invoke(() => { for (int i = 0; i < count; i++) RunOneFrame(); });
		}

		/// <summary>
		/// Runs frames until the condition holds, for at most the given seconds (the game times itself
		/// by the clock); false if it never does.
		/// </summary>
		public bool Until(Func<bool> condition, double seconds)
		{
			return Invoke(() =>
			{
				System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
				while (!condition())
				{
					if (clock.Elapsed.TotalSeconds > seconds) return false;
					RunOneFrame();
					Thread.Sleep(1);
				}
				return true;
			});
		}

		private void RunOneFrame()
		{
			Game.RunOneFrame();
			Type state = DalviLin.GetPrimaryState()?.GetType();
			if (state != null && (PrimaryStates.Count == 0 || PrimaryStates[PrimaryStates.Count - 1] != state))
			{
				PrimaryStates.Add(state);
			}
		}

		/// <summary>Runs frames for the given seconds of the clock.</summary>
		public void Run(double seconds)
		{
			System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
			Until(() => clock.Elapsed.TotalSeconds >= seconds, seconds + 5);
		}

		/// <summary>
		/// Holds a key for the given number of game updates. The game updates at most 60 times a
		/// second whatever the frame rate, so the key is held for that long on the clock.
		/// </summary>
		public void Hold(Keys key, int updates)
		{
			Invoke(() => { if (!GetKeyList().Contains(key)) GetKeyList().Add(key); });
			Run(updates / 60.0);
			Invoke(() => GetKeyList().Remove(key));
		}

		/// <summary>Presses and releases a key, then lets a few updates pass.</summary>
		public void Press(Keys key)
		{
			Hold(key, 3);
			Run(3 / 60.0);
		}

		// MonoGame's SDL keyboard reads the keys held from this list, which the window's key events fill
		// (the platform hands its list over when the game is made).
		internal static List<Keys> GetKeyList()
		{
			FieldInfo field = typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static);
			List<Keys> keys = (List<Keys>)field.GetValue(null);
			if (keys == null)
			{
				keys = new List<Keys>();
				field.SetValue(null, keys);
			}
			return keys;
		}

		public void Dispose()
		{
			mWork.CompleteAdding();
		}
	}

	[CollectionDefinition("Game")]
	public class GameCollection : ICollectionFixture<GameHost>
	{
	}
}
