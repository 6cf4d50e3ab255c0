/*
 * Builds the state set for a flying NPC. A non-empty PatrolPath property on its map object selects
 * a path patrol on that path. Otherwise the AI data's patrol type picks a left-right or
 * intro-spotter patrol, and this constructor assigns no patrol state for any other type. The
 * investigation, aggro, hunting and path-debug states follow.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
   class THFlyingAIComponent : THAIComponent
   {
      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal THFlyingAIComponent(
         THAINPC npc,
         THAIData aiData)
         : base (npc, aiData)
      {
         string patrolPath = 
            npc.GetMapObject().GetProperty("PatrolPath");
         // A null or empty property both count as no path.
         bool patrol = !string.IsNullOrEmpty(patrolPath);
         
         // Patrol states
         if (patrol)
         {
            mPatrolState = new THAIFlyingPathPatrolState(
               this, npc, patrolPath);
         }
         else
         {
            switch (aiData.mPatrolType)
            {
               case THPatrolType.LEFT_RIGHT_LOOP:
                  mPatrolState = new THAIFlyingLeftRightPatrolState(this, npc);
                  break;

               case THPatrolType.INTRO_SPOTTER:
                  mPatrolState = new THIntroSpotterPatrolState(this, npc);
                  break;
            }
         }

         // Aggro State
         mInvestigationState = new THAIInvestigationState(this, npc);
         mAggroState = new THAIAggroState(this, npc);
         mHuntingState = new THAIHuntingState(this, npc);

         // Must be after patrol state
         mPathDebugState = new THAIPathDebugState(this, npc);
      } 
   }
}
