using Xunit;

namespace WelveRex.Tests
{
	/// <summary>
	/// The game's text table, filled at start from the CSV files in its embedded content.
	/// START_TEXT is a key the title screen itself looks up.
	/// </summary>
	[Collection("Game")]
	public class TextTests
	{
		private readonly GameHost mHost;

		public TextTests(GameHost host)
		{
			mHost = host;
		}

		[Fact]
		public void KeyFromCsvIsFoundWhateverItsCase()
		{
			mHost.Invoke(() =>
			{
				THTextManager text = DalviLin.mGame.GetText();
				string value = text.GetText(THLanguageOption.English, "START_TEXT");

				Assert.False(string.IsNullOrEmpty(value));
				Assert.True(text.ContainsKey(THLanguageOption.English, "start_text"));
				Assert.Equal(value, text.GetText(THLanguageOption.English, "Start_Text"));
			});
		}

		[Fact]
		public void MissingKeyGivesEmptyText()
		{
			mHost.Invoke(() =>
			{
				THTextManager text = DalviLin.mGame.GetText();

				Assert.False(text.ContainsKey(THLanguageOption.English, "RULE_TEST_NO_SUCH_KEY"));
				Assert.Equal("", text.GetText(THLanguageOption.English, "RULE_TEST_NO_SUCH_KEY"));
			});
		}
	}
}
