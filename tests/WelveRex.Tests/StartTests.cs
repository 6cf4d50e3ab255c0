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

		// The program starts, shows the company logo, then the title screen.
		[Fact]
		public void StartShowsLogoThenTitle()
		{
			Assert.True(mHost.Until(() => mHost.PrimaryStates.Contains(typeof(THTitleState)), 30), "state: " + DalviLin.GetPrimaryState());
			Assert.Equal(typeof(THCompanyLogoState), mHost.PrimaryStates[0]);
			Assert.Equal(typeof(THTitleState), mHost.PrimaryStates[1]);
		}
	}
}
