/*
 * Declares leaderboard types: an entry class, a scope enum, and a manager whose UploadScore takes
 * a run's time, item and map percentages, death count and cheat flag, and whose DownloadScores
 * takes a board name, scope and index range.
 */
namespace WelveRex
{
	internal class THLeaderboardEntry
	{
	}
	internal class THLeaderboardManager
	{
		#region Type Declarations

		internal enum THLeaderboardScope
		{
		}

		#endregion

		internal void Init()
		{
		}

		internal void UploadScore(string name, int milliseconds, int itemPercent, int mapPercent, int deathCount, bool cheatsUsed)
		{
		}

		internal void DownloadScores(string leaderboardName, THLeaderboardScope scope, int startIndex, int numScores)
		{
		}
	}
}
