/*
 * Drives a private DalviLinStateManager with StepState, a state that logs each Initialize, Update
 * and Shutdown call to a shared list and finishes after a set number of updates. The tests then
 * check the log order and the manager's counts. Each test runs on the game thread through
 * mHost.Invoke. The primary-state test changes the static DalviLin.mPrimaryState, so it saves the
 * old value and restores it in finally, even when an assertion fails.
 */
using System.Collections.Generic;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// DalviLinStateManager on its own (not the game's): states join on the next update, a state
	/// whose Update returns false is shut down and its next state takes over, and a primary state
	/// that takes over becomes DalviLin's primary state.
	/// </summary>
	[Collection("Game")]
	public class StateManagerTests
	{
		private readonly GameHost mHost;

		public StateManagerTests(GameHost host)
		{
			mHost = host;
		}

		private class StepState : DalviLinState
		{
			public readonly List<string> mLog;
			public readonly string mName;
			/// <summary>
			/// Updates left before Update returns false; the default int.MaxValue keeps the state
			/// running.
			/// </summary>
			public int mFramesLeft;

			public StepState(string name, List<string> log, int frames = int.MaxValue, DalviLinState next = null)
			{
				mName = name;
				mLog = log;
				mFramesLeft = frames;
				// The state the manager brings in once this one's Update returns false.
				mNextState = next;
			}

			public override void Initialize()
			{
				mLog.Add(mName + ".Initialize");
			}

			public override void Shutdown()
			{
				base.Shutdown();
				mLog.Add(mName + ".Shutdown");
			}

			public override bool Update(float elapsedFrames, float elapsedMusicFrames)
			{
				mLog.Add(mName + ".Update");
				// Decrements first: with frames 1 the value drops to 0, so the first Update
				// already returns false.
				return --mFramesLeft > 0;
			}
		}

		[Fact]
		public void AddedStateInitializesAtOnceButRunsFromNextUpdate()
		{
			mHost.Invoke(() =>
			{
				List<string> log = new List<string>();
				DalviLinStateManager manager = new DalviLinStateManager();
				manager.AddState(new StepState("A", log));

				// Initialize has already run and ContainsStateOfType finds the state, yet the
				// count is 0, so the type check also sees states still waiting to join.
				Assert.Equal(new[] { "A.Initialize" }, log);
				Assert.Equal(0, manager.GetStateCount());
				Assert.True(manager.ContainsStateOfType(typeof(StepState)));

				manager.Update(1f, 1f);
				Assert.Equal(1, manager.GetStateCount());
				Assert.Equal(new[] { "A.Initialize", "A.Update" }, log);
			});
		}

		[Fact]
		public void FinishedStateHandsOverToItsNextState()
		{
			mHost.Invoke(() =>
			{
				List<string> log = new List<string>();
				StepState b = new StepState("B", log);
				StepState a = new StepState("A", log, frames: 1, next: b);
				DalviLinStateManager manager = new DalviLinStateManager();
				manager.AddState(a);

				manager.Update(1f, 1f);
				// All in one Update: A returns false, shuts down and B initializes in its place,
				// but B's first Update waits for the next call.
				Assert.Equal(new[] { "A.Initialize", "A.Update", "A.Shutdown", "B.Initialize" }, log);
				Assert.True(a.IsFinished());
				Assert.Same(b, manager.GetState(0));
				Assert.Equal(1, manager.GetStateCount());

				manager.Update(1f, 1f);
				Assert.Equal("B.Update", log[log.Count - 1]);
			});
		}

		[Fact]
		public void PausedStateIsSkippedButKept()
		{
			mHost.Invoke(() =>
			{
				List<string> log = new List<string>();
				StepState a = new StepState("A", log, frames: 1);
				DalviLinStateManager manager = new DalviLinStateManager();
				manager.AddState(a);
				// With frames 1, A would finish on its first Update, so a count of 1 after two
				// updates shows it was never updated.
				a.SetPaused(true);

				manager.Update(1f, 1f);
				manager.Update(1f, 1f);
				Assert.DoesNotContain("A.Update", log);
				Assert.Equal(1, manager.GetStateCount());
			});
		}

		[Fact]
		public void PrimaryStateTakingOverBecomesTheGamesPrimaryState()
		{
			mHost.Invoke(() =>
			{
				THPrimaryState previous = DalviLin.mPrimaryState;
				try
				{
					THPrimaryState first = new THPrimaryState();
					THPrimaryState second = new THPrimaryState();
					DalviLinStateManager manager = new DalviLinStateManager();

					manager.AddState(first);
					// Adding a THPrimaryState makes it DalviLin's primary state at once, before
					// any Update.
					Assert.Same(first, DalviLin.GetPrimaryState());

					manager.AddState(new StepState("A", new List<string>(), frames: 1, next: second));
					manager.Update(1f, 1f);
					Assert.Same(second, DalviLin.GetPrimaryState());
				}
				finally
				{
					DalviLin.mPrimaryState = previous;
				}
			});
		}
	}
}
