using System;
using System.Text;

namespace WelveRex
{
	/// <summary>
	/// The program's start: registers the code pages (THFont asks for code page 437), then creates
	/// the game and runs it.
	/// </summary>
	internal static class Program
	{
		[STAThread]
		static void Main()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

			using (DalviLin game = new DalviLin())
			{
				game.Run();
			}
		}
	}
}
