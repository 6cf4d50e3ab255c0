/*
 * Tracks which trophies are unlocked and mirrors unlocks to the object returned by GetEpic when
 * one exists. The constructor marks every trophy locked. Init then asks that object to update this
 * manager with its achievements. Unlock is the gameplay path and UpdateTrophyStatus is the sync
 * path.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    internal class THTrophyManager
    {
        // for the counters
        internal const int MAX_BUBBLES_BURST = 1000;
        /// <summary>
        /// Upper limits for the trophy counters of bricks destroyed and weeds whacked.
        /// </summary>
        internal const int MAX_BRICKS_DESTROYED = 500;
        internal const int MAX_WEEDS_WHACKED = 1000;

        private Dictionary<THTrophies, bool> mIsUnlocked = new Dictionary<THTrophies, bool>();
        bool mTrophiesDirty = false;
        bool mTrophiesRequested = false;

        public THTrophyManager ()
        {
            // Seeding every enum value means IsUnlocked never misses a key for a defined trophy.
            foreach(THTrophies trophy in Enum.GetValues(typeof(THTrophies)))
            {
                mIsUnlocked[trophy] = false;
            }
        }

        internal void Init()
        {
            THEpic epic =  DalviLin.mGame.GetEpic();
            if(epic != null)
            {
                epic.UpdateTrophyManagerWithAchievements();
            }
        }

        public bool IsUnlocked(THTrophies trophyId)
        {
            return mIsUnlocked[trophyId];
        }

        internal void Unlock(THTrophies trophyId)
        {
            // Saves with cheats used never unlock anything, either locally or on the platform.
            if(DalviLin.mGame.GetCurrentSave() != null && DalviLin.mGame.GetCurrentSave().mCheatsUsed)
            {
                return;
            }
            THEpic epic =  DalviLin.mGame.GetEpic();
            if(epic != null)
            {
                // The platform achievement id is the trophy's enum name.
                epic.UnlockAchievement(trophyId.ToString());
            }
            mIsUnlocked[trophyId] = true;
        }

        internal void UpdateTrophyStatus(THTrophies trophyId, bool unlocked)
        {
            // Sets the status directly, with no cheat check and no platform call, so it can load
            // existing status without unlocking anything again.
            mIsUnlocked[trophyId] = unlocked;
            THDebug.Print(THLogPriority.INFO, "Initializing achievement '" + trophyId + "' unlocked status to " + unlocked);
        }

        internal void Update(float elapsedFrames)
        {
            if(mTrophiesDirty)
            {
            }
        }
    }
}
