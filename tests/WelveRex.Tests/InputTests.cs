/*
 * Builds a new THInput for each test from default mappings, feeds it one frame of held keys at a
 * time through Frame, and checks what its action queries answer: ActionDown and ActionUp for the
 * held state, ActionDepressed and ActionReleased only on the frame the state changes. The input
 * tests run inside mHost.Invoke because RuleTestUtil's helpers must run on the game thread. The
 * last test builds settings outside it and only calls Initialize there.
 */
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// THInput built from THSettingsData's default mappings, reading keys injected into
	/// MonoGame's keyboard state (no game frame runs while they are held).
	/// </summary>
	[Collection("Game")]
	public class InputTests
	{
		private readonly GameHost mHost;

		public InputTests(GameHost host)
		{
			mHost = host;
		}

		/// <summary>
		/// Each call makes its own THSettingsData and THInput, so a remapping made in one test
		/// stays in that test's input.
		/// </summary>
		private static THInput MakeInput()
		{
			THSettingsData settings = new THSettingsData();
			settings.InitializeButtonMappings();
			settings.InitializeKeyMappings();
			return new THInput(settings);
		}

		/// <summary>
		/// The given keys, none if held is empty, are the whole keyboard state while Update(1f)
		/// runs, and the previous key list is put back afterwards. The lambda returns 0 only
		/// because WithKeys needs a result.
		/// </summary>
		private static void Frame(THInput input, params Keys[] held)
		{
			RuleTestUtil.WithKeys(held, () => { input.Update(1f); return 0; });
		}

		[Fact]
		public void MappedKeySetsEveryActionMappedToIt()
		{
			mHost.Invoke(() =>
			{
				THInput input = MakeInput();
				Frame(input, Keys.Space);

				// The defaults map Space to both Jump and OK.
				Assert.True(input.ActionDown(THInputActions.Jump));
				Assert.True(input.ActionDown(THInputActions.OK));
				Assert.False(input.ActionDown(THInputActions.Menu));
			});
		}

		[Fact]
		public void PressAndReleaseAreReportedOnlyOnTheirFrame()
		{
			mHost.Invoke(() =>
			{
				THInput input = MakeInput();

				// First frame with Space after none, so the press is reported.
				Frame(input, Keys.Space);
				Assert.True(input.ActionDepressed(THInputActions.Jump));

				// Still held: down, but no longer a fresh press.
				Frame(input, Keys.Space);
				Assert.True(input.ActionDown(THInputActions.Jump));
				Assert.False(input.ActionDepressed(THInputActions.Jump));

				// No keys: Space's release shows on this frame only.
				Frame(input);
				Assert.True(input.ActionReleased(THInputActions.Jump));
				Assert.True(input.ActionUp(THInputActions.Jump));
			});
		}

		[Fact]
		public void RemappedKeyTakesOverTheAction()
		{
			mHost.Invoke(() =>
			{
				THInput input = MakeInput();
				// Takes Jump off Space but leaves OK on it, so Space now sets OK alone.
				input.MapKeyAction(Keys.K, THInputActions.Jump);

				Frame(input, Keys.Space);
				Assert.False(input.ActionDown(THInputActions.Jump));
				Assert.True(input.ActionDown(THInputActions.OK));

				Frame(input, Keys.K);
				Assert.True(input.ActionDown(THInputActions.Jump));
			});
		}

		[Fact]
		public void SettingsWithoutMapKeysGetTheDefaultOnes()
		{
			THSettingsData settings = new THSettingsData();
			settings.mKeyMappings.Add(new THKeyMapping(Keys.Up, THInputActions.Up));
			settings.mButtonMappings.Add(new THButtonMapping(THButtons.DPadUp, THInputActions.Up));

			// The lists hold only the Up mappings, so the asserts below can pass only if
			// Initialize adds the missing defaults.
			mHost.Invoke(() => settings.Initialize());

			Assert.Contains(settings.mKeyMappings, m => m.mAction == THInputActions.OK && m.mKey == Keys.Space);
			Assert.Contains(settings.mKeyMappings, m => m.mAction == THInputActions.Cancel && m.mKey == Keys.Escape);
			Assert.Contains(settings.mKeyMappings, m => m.mAction == THInputActions.Zoom);
			Assert.Contains(settings.mButtonMappings, m => m.mAction == THInputActions.InventoryLeft);
			Assert.Contains(settings.mButtonMappings, m => m.mAction == THInputActions.OK && m.mButton == THButtons.A);
		}
	}
}
