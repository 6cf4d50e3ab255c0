/*
 * Sets up AI for walking NPCs by creating their patrol, investigation, aggro, hunting and
 * path-debug states, using the left-right walking patrol as the patrol state.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THWalkingAIComponent : THAIComponent
    {
        internal THWalkingAIComponent(THAINPC npc, THAIData aiData)
            : base(npc, aiData)
        {
            mPatrolState = new THAIWalkingLeftRightPatrolState(this, npc);
			mInvestigationState = new THAIInvestigationState(this, npc);
			mAggroState = new THAIAggroState(this, npc);
			mHuntingState = new THAIHuntingState(this, npc);
            mPathDebugState = new THAIPathDebugState(this, npc);
        }
    }
}
