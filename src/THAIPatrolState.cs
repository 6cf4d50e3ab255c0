/*
 * Calm patrol behaviour. On entry it clears the target's suspicion and restores base speed, cone
 * colour and vision multipliers. Rising suspicion hands off to investigation or aggro, each after
 * starting an opening emote, and a wound also leads to aggro. Arrivals and finished actions leave
 * the NPC idle, and UpdateEmote hides whatever one-shot emote was playing once it ends.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
   class THAIPatrolState : THAIState
   {
      protected const float PATROL_DISTANCE = 128.0f;
      /// <summary>
      /// OnEnter starts with this longer idle; arrivals and finished actions use IDLE_FRAMES.
      /// </summary>
      protected const float INITIAL_IDLE_FRAMES = 120.0f;
      protected const float IDLE_FRAMES = 64.0f;

      /// <summary>
      /// Idle length set by OnEnter and EnterIdle.
      /// </summary>
      protected float mIdleFrames;
      /// <summary>
      /// Current patrol destination; OnCollisionChanged passes it to RequestLocomote and overwrites
      /// it with the position that call returns.
      /// </summary>
      protected Vector2 mNextPatrolPosition;

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal THAIPatrolState(
         THAIComponent aiComponent,
         THAINPC character)
         : base (THAIStateType.PATROL, aiComponent, character)
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnEnter()
      {
         base.OnEnter();

         THDebug.Print(THLogPriority.DEBUG, "Entering patrol.");

         if (mAIComponent.TargetEnemy != null)
         {
            // Entering patrol clears suspicion, so the investigate threshold has to be crossed
            // again from that cleared state.
            mAIComponent.TargetEnemy.ClearSuspicion();
         }

         mNPC.GetLocomotorComponent().SetSpeedCategory(THLocomotorSpeedCategory.BASE);
         if (mAIComponent.ShowVisionCone())
         {
            mNPC.GetVisionCone().SetColor(THAIComponent.BASE_VISION_CONE_COLOR);
         }
         // Undo the 1.125 widening applied by the investigation and hunting states.
         mAIComponent.SetVisionRangeMultiplier(1.0f);
         mAIComponent.SetFOVMultiplier(1.0f);

         mIdleFrames = INITIAL_IDLE_FRAMES;
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      private void EnterAggro()
      {
         // If emotes are on, then play the emote.
         if (mAIComponent.ShowEmotes())
         {
            mNPC.GetAIEmote().SetPaused(false);
            mNPC.GetAIEmote().PlayAnimation("ExclamationOpen", true);
         }

         mNPC.PlayAdditionalSound("EnterAggro", mNPC.GetPosition());

         // Immediately force aggro, otherwise the emotes won't show up.
         mNPC.SetCoolDown(Math.Max(mNPC.GetCoolDown(), mAIComponent.GetDefaultCooldown()));
         // The cooldown is raised to at least the default before aggro, never lowered.
         mAIComponent.EnterAggro();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------
      
      private void EnterInvestigation()
      {
         // If emotes are on, then play the emote.
         if (mAIComponent.ShowEmotes())
         {
            // The emote is made visible here because this state's UpdateEmote hides it after a
            // one-shot ends.
            mNPC.GetAIEmote().SetVisible(true);
            mNPC.GetAIEmote().SetPaused(false);
            mNPC.GetAIEmote().PlayAnimation("SuspicionOpen", true);
         }

         mAIComponent.EnterInvestigation();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      private void EnterIdle(float idleFrames)
      {
         mIdleFrames = idleFrames;
         mNPC.EnterIdle();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnReachedLocomoteTarget(
         Vector2 targetPosition)
      {
         EnterIdle(IDLE_FRAMES);
         base.OnReachedLocomoteTarget(targetPosition);
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnActionFinished()
      {
         // Unlike the investigation and hunting states, no next action is requested here.
         EnterIdle(IDLE_FRAMES);
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnCollisionChanged()
      {
         base.OnCollisionChanged();

         // If we are moving then recompute our destination
         if (!(mNPC.GetState() == THAINPCState.IDLE))
         {
            // The same field is both the target and the out parameter, so after a collision change
            // the stored destination becomes whatever RequestLocomote reports back.
            mNPC.RequestLocomote(mNextPatrolPosition, out mNextPatrolPosition);
         }
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnSuspicionExceededAggroThreshold()
      {
         // The base hook runs before the state switch.
         base.OnSuspicionExceededAggroThreshold();
         EnterAggro();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnSuspicionExceededInvestigateThreshold()
      {
         base.OnSuspicionExceededInvestigateThreshold();
         EnterInvestigation();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnTakeDamage(
         THWeapon weapon, 
         THCharacter attacker, 
         ref THCollisionResults collisionResults,
         THDamageResult result)
      {
         if (result == THDamageResult.WOUNDED)
         {
            EnterAggro();
         }
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void UpdateEmote()
      {
         if (!mAIComponent.ShowEmotes())
         {
            return;
         }

         // Suspicion level of the AI
         float actualSuspicionLevel = mAIComponent.GetSuspicionLevel();

         THSprite emote = mNPC.GetAIEmote();

         // Close animations started when leaving investigation or hunting are hidden once they
         // finish.
         if (emote.GetVisible() && emote.IsFinished())
         {
            emote.SetVisible(false);
         }
      }
   }
}
