// Stand-in for the online-service wrapper THEpic (sign-in and achievements), written from its
// callers DalviLin and THTrophyManager. No online service is rebuilt: there is no sign-in, and
// the "service" is the set of achievements unlocked during this run, which it reports back to
// THTrophyManager on request. Whether an unlock may happen at all (cheats) is decided by
// THTrophyManager before it calls UnlockAchievement.

using System;
using System.Collections.Generic;

namespace WelveRex
{
    internal class THEpic
    {
        private HashSet<string> mUnlockedAchievements = new HashSet<string>();
        private bool mInitialized = false;

        internal void Initialize()
        {
            mInitialized = true;
            THDebug.Print(THLogPriority.INFO, "THEpic: no online service; achievements are kept for this run only.");
        }

        /// <summary>
        /// There is no service whose callbacks would need pumping.
        /// </summary>
        internal void Update(float elapsedFrames)
        {
        }

        internal void Shutdown()
        {
            mInitialized = false;
        }

        /// <summary>
        /// Reports every achievement the service holds as unlocked to the trophy manager.
        /// </summary>
        internal void UpdateTrophyManagerWithAchievements()
        {
            if (!mInitialized)
            {
                return;
            }
            THTrophyManager trophyManager = DalviLin.mGame.GetTrophyManager();
            foreach (string achievement in mUnlockedAchievements)
            {
                THTrophies trophy;
                if (Enum.TryParse<THTrophies>(achievement, out trophy))
                {
                    trophyManager.UpdateTrophyStatus(trophy, true);
                }
            }
        }

        internal void UnlockAchievement(string achievementName)
        {
            if (!mInitialized)
            {
                return;
            }
            if (mUnlockedAchievements.Add(achievementName))
            {
                THDebug.Print(THLogPriority.INFO, "THEpic: achievement '" + achievementName + "' unlocked.");
            }
        }
    }
}
