/*
 * Keeps the ordered set of running game states and drives them each frame. New states are
 * initialized as soon as they are added, but they wait in a pending list until the next Update
 * merges them into the active list. Update then runs every unpaused state and collects those whose
 * Update returns false. It shuts each of those down and swaps in the follow-up state it names.
 * Draw passes walk the active list in order, and the cutscene queries look only at active states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class DalviLinStateManager
    {
        /// <summary>
        /// Active states, in the order they are updated and drawn.
        /// </summary>
        private List<DalviLinState> mStateList;
        /// <summary>
        /// States added since the last Update; merged into mStateList at the start of the next one.
        /// </summary>
        private List<DalviLinState> mStatesToAdd;
        /// <summary>
        /// States whose Update returned false during the current Update; emptied at its end.
        /// </summary>
        private List<DalviLinState> mStatesToRemove;

        public DalviLinStateManager()
        {
            mStateList = new List<DalviLinState>(4);
            mStatesToAdd = new List<DalviLinState>(4);
            mStatesToRemove = new List<DalviLinState>(4);
        }

        /// <summary>
        /// Initialize runs immediately, but the state only starts updating on the next Update call.
        /// A THPrimaryState also becomes DalviLin.mPrimaryState at this point.
        /// </summary>
        internal void AddState(DalviLinState state)
        {
            THDebug.PrintVerbose(THLogPriority.DEBUG, "Adding new state: " + state.ToString());
            if (state is THPrimaryState) DalviLin.mPrimaryState = (THPrimaryState)state;
            state.Initialize();
            mStatesToAdd.Add(state);
        }

        /// <summary>
        /// Removes straight from the active list without calling Shutdown and without touching the
        /// pending list, so a state added in the same frame stays queued.
        /// </summary>
        internal void RemoveState( DalviLinState state )
        {
            THDebug.PrintVerbose( THLogPriority.DEBUG, "removing state." );
            mStateList.Remove( state );
        }

        /// <summary>
        /// Only active states get Shutdown; pending states are dropped without it.
        /// </summary>
        internal void ShutdownAll()
        {
            THDebug.PrintVerbose(THLogPriority.DEBUG, "Shutting down all states.");
            foreach (DalviLinState state in mStateList)
            {
                state.Shutdown();
            }

            mStateList.Clear();
            mStatesToAdd.Clear();
        }

        /// <summary>
        /// Clears both lists without calling Shutdown on any state.
        /// </summary>
        internal void RemoveAll()
        {
            THDebug.PrintVerbose(THLogPriority.DEBUG, "Removing all states.");         
            mStateList.Clear();
            mStatesToAdd.Clear();
        }

        /// <summary>
        /// Only asks cutscenes to end; they leave the list when their own Update returns false.
        /// </summary>
        internal void EndAllCutscenes()
        {
            for (int i = 0; i < mStateList.Count; ++i)
            {
                THCutsceneState cutscene = mStateList[i] as THCutsceneState;
                if (cutscene != null) cutscene.RequestEnd();
            }
        }

        /// <summary>
        /// Pending states are not checked, so a cutscene added this frame is not reported until
        /// after the next Update merges it.
        /// </summary>
        internal bool IsInCutscene()
        {
            for (int i = 0; i < mStateList.Count; ++i)
            {
                THCutsceneState cutscene = mStateList[i] as THCutsceneState;
                if (cutscene != null) return true;
            }

            return false;
        }

        internal void OnRoomDeactivate()
        {
            for (int i = 0; i < mStateList.Count; ++i)
            {
                mStateList[i].OnRoomDeactivate();
            }
        }

        public int GetStateCount() { return mStateList.Count; }

        public DalviLinState GetState(int index) { return mStateList[index]; }

        /// <summary>
        /// Exact type match, so a subclass of stateType does not count. Pending states are
        /// included, so a state of that type is found even before Update merges it.
        /// </summary>
        internal bool ContainsStateOfType(Type stateType)
        {
            for (int i = 0; i < mStateList.Count; ++i)
            {
                if (mStateList[i].GetType() == stateType) return true;
            }

            for (int i = 0; i < mStatesToAdd.Count; ++i)
            {
                if (mStatesToAdd[i].GetType() == stateType) return true;
            }

            return false;
        }

        internal void Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // Merging first means a state added since the last call is updated in this same call.
            foreach (DalviLinState state in mStatesToAdd)
            {
                mStateList.Add(state);
            }
            mStatesToAdd.Clear();



            foreach (DalviLinState state in mStateList)
            {
                // Paused states are skipped here but are still drawn by Draw.
                if (!state.GetPaused())
                {
                    if (!state.Update(elapsedFrames, elapsedMusicFrames))
                    {
                        THDebug.PrintVerbose(THLogPriority.DEBUG, "State.Update returned false.  Adding state to remove list: " + state.ToString());

                        //add state to be killed at the end of the update
                        mStatesToRemove.Add(state);
                    }
                }
            }

            // Removal happens after the loop because changing mStateList inside a foreach over it
            // throws.
            foreach (DalviLinState state in mStatesToRemove)
            {
                THDebug.PrintVerbose(THLogPriority.DEBUG, "Removing state " + state.ToString());
                mStateList.Remove(state);
                state.Shutdown();

                //pop the next state as defined by this state...keeps from us having to design elaborate backsets in a single type
                DalviLinState nextState = state.GetNextState();

                if (nextState != null)
                {
                    THDebug.PrintVerbose(THLogPriority.DEBUG, "State had next state defined: " + nextState.ToString());
                    // The follow-up state is initialized and appended but not updated until the
                    // next call; a primary state again becomes DalviLin.mPrimaryState.
                    if (nextState is THPrimaryState) DalviLin.mPrimaryState = (THPrimaryState)nextState;
                    nextState.Initialize();
                    mStateList.Add(nextState);
                }
            }

            mStatesToRemove.Clear();
        }

        /// <summary>
        /// Runs for every active state, paused or not, in list order.
        /// </summary>
        internal void DrawToCustomRenderTargets(SpriteBatch spriteBatch)
        {
            for (int i = 0; i < mStateList.Count; ++i)
            {
                mStateList[i].DrawToCustomRenderTargets(spriteBatch);
            }
        }

        internal void Draw(SpriteBatch spriteBatch)
        {
            for (int i = 0; i < mStateList.Count; ++i)
            {
                mStateList[i].Draw(spriteBatch);
            }
        }
    }
}
