using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// Cheat codes ("AXIO" + 8 base-36 characters carrying a 32-bit opcode and a 9-bit value) and
	/// the trophy manager's refusal to unlock anything on a save where cheats were used.
	/// Activating a code needs a running room, so only the code itself is tested here.
	/// </summary>
	[Collection("Game")]
	public class CheatTests
	{
		// THPasswordManager's MaxHitPoints opcode.
		private const ulong MaxHitPointsOpcode = 2954754766u;

		private readonly GameHost mHost;

		public CheatTests(GameHost host)
		{
			mHost = host;
		}

		[Fact]
		public void CheatPayloadSurvivesEncodingIntoEightCharacters()
		{
			ulong payload = (MaxHitPointsOpcode << 9) | 6;

			string code = THPasswordManager.LongToPassword8(payload);

			Assert.Equal(8, code.Length);
			Assert.Matches("^[0-9A-Z]{8}$", code);
			Assert.Equal(payload, THPasswordManager.Password8ToLong(code));
		}

		[Fact]
		public void ChangedCharacterDecodesToAnotherOpcode()
		{
			string code = THPasswordManager.LongToPassword8((MaxHitPointsOpcode << 9) | 6);
			string wrong = (code[0] == 'Z' ? 'Y' : 'Z') + code.Substring(1);

			ulong decoded = THPasswordManager.Password8ToLong(wrong);

			Assert.NotEqual(MaxHitPointsOpcode, (decoded >> 9) & 0xFFFFFFFFUL);
		}

		[Fact]
		public void TrophiesStayLockedOnceCheatsWereUsed()
		{
			mHost.Invoke(() =>
			{
				THTrophyManager trophies = new THTrophyManager();

				RuleTestUtil.WithSave(new THSaveData { mCheatsUsed = true }, () => { trophies.Unlock(THTrophies.Breach); return 0; });
				Assert.False(trophies.IsUnlocked(THTrophies.Breach));

				RuleTestUtil.WithSave(new THSaveData(), () => { trophies.Unlock(THTrophies.Breach); return 0; });
				Assert.True(trophies.IsUnlocked(THTrophies.Breach));
			});
		}
	}
}
