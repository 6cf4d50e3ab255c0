using Xunit;

namespace WelveRex.Tests
{
	[Collection("Game")]
	public class StartTests
	{
		private readonly GameHost mHost;

		public StartTests(GameHost host)
		{
			mHost = host;
		}

		// Job 1: the program starts, shows the company logo, then the title screen.
		[Fact]
		public void StartShowsLogoThenTitle()
		{
			Assert.True(mHost.Until(() => DalviLin.GetPrimaryState() is THTitleState, 30), "state: " + DalviLin.GetPrimaryState());
		}
	}
}
