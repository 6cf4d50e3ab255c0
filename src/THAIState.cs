/*
 * Base for an NPC's behavioural states. It holds the owning AI component, the NPC and the state
 * type, and provides empty hooks that derived states override for suspicion thresholds, sightings,
 * damage, collisions, arrivals and finished actions. It counts frames spent in the state, reset in
 * OnEnter and advanced in Update, so overrides must call both base methods for that count to stay
 * correct. Its default ComputeDesiredAction prefers an in-range melee attack, then a ranged
 * choice, then a random melee attack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace WelveRex
{
   /// <summary>
   /// This class handles the major behavioral state of an NPC.
   /// </summary>
   class THAIState
   {
      protected THAIComponent		mAIComponent;
      protected THAINPC mNPC;
      protected THAIStateType		mType;
      /// <summary>
      /// Frames since OnEnter; the hunting state reads it to delay its roar.
      /// </summary>
      protected float           mFramesSinceEnter;


      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal THAIState(
         THAIStateType type,
         THAIComponent aiComponent,
         THAINPC character)
      {
         mAIComponent = aiComponent;
         mNPC = character;
         mType = type;
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------
      
      internal virtual void OnEnter()
      {
         mFramesSinceEnter = 0.0f;
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal virtual void Exit()
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal THAIStateType GetStateType()
      {
         return mType;
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal virtual float GetSuspicionDeclinePerFrame()
      {
         // Default decline; the investigation and hunting states return 0.1.
         return 0.2f;
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal virtual bool ComputeDesiredAction()
      {
         // Either action list may be null, and each is checked before use.
         List<THAIAction> meleeActions =
            mNPC.GetActions(THAIActionType.MELEE_ATTACK);

         // If any melee action is within range, use it 
         if (meleeActions != null)
         {
            // The first melee action in list order whose position computes and that is in range
            // wins, and its SetNextAction result is returned directly.
            foreach (THAIAction action in meleeActions)
            {
               if (action.ComputeDesiredPosition() &&
                  action.IsInRange())
                  return mAIComponent.SetNextAction(action);
            }
         }
         
         THFastRandom rand = mNPC.GetRandom();
         List<THAIAction> rangedActions =
            mNPC.GetActions(THAIActionType.RANGED_ATTACK);

         // Otherwise, do something ranged (or nothing)
         if (rangedActions != null)
         {
            // When ranged actions exist, the NPC's ranged choice is used; melee is only the
            // fallback when there are no ranged actions.
            THAIAction action = mNPC.ComputeRangedAction(rangedActions);
            return mAIComponent.SetNextAction(action);
         }
         else if (meleeActions != null)
         {
            // Random melee pick; the result of ComputeDesiredPosition is not checked, so the
            // action is set even if no position was found.
            int actionNum = rand.Next(0, meleeActions.Count);
            meleeActions[actionNum].ComputeDesiredPosition();
            return mAIComponent.SetNextAction(meleeActions[actionNum]);
         }

         // With neither a melee nor a ranged list, nothing is set.
         return false;
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal virtual void OnActionFinished()
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal virtual void OnCollision(
         ref THCollisionResults collisionResults)
      {
      }
      
      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal virtual void OnCollisionChanged()
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal virtual void OnSuspicionExceededAggroThreshold()
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal virtual void OnSuspicionDroppedBelowAggroThreshold()
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------
      
      internal virtual void OnSuspicionExceededInvestigateThreshold()
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      virtual internal void OnSuspicionDroppedBelowZeroThreshold()
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      virtual internal void OnReachedLocomoteTarget(
         Vector2 targetPosition)
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      virtual internal void OnTakeDamage(
         THWeapon weapon, 
         THCharacter attacker, 
         ref THCollisionResults collisionResults,
         THDamageResult result)
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      virtual internal void OnTargetSeen()
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      virtual internal void UpdateEmote()
      {
      }
      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      virtual internal void Update(
         float elapsedFrames)
      {
         // Accumulates elapsed frames, which may be fractional.
         mFramesSinceEnter += elapsedFrames;
      }
   }
}
