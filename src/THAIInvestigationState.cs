/*
 * Runs an NPC's wary phase between patrol and aggro. The NPC first freezes in surprise facing the
 * enemy, then sneaks toward positions supplied by the investigate action and turns left and right
 * while idle. A think timer with a random start limits how often a visible but distant target
 * prompts a new destination. mLastSeenFrames decides when a renewed sighting earns a shorter
 * second surprise. A target seen inside aggro range, suspicion passing the aggro threshold or a
 * wound switches to aggro, and an idle looking round that ends without a sighting switches back to
 * patrol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
   class THAIInvestigationState : THAIState
   {
      /// <summary>
      /// SURPRISED waits out mMaxSurpriseTicks of idle time; INVESTIGATING moves, looks around and
      /// reacts to sightings.
      /// </summary>
      enum THAIInvestigateSubState
      {
         SURPRISED,
         INVESTIGATING
      }

      // Timer to control how long we wait between think cycles. The
      // offset is randomized over the max. The timer is used to trigger
      // changes in the action we need to take. Changing actions is 
      // the time when we might also begin an interrupted locomote.
      private float mThinkFrames;

      // Surprise when we first see an enemy.
      private const float SUBSEQUENT_SURPRISE_FRACTION = 0.5f;
      /// <summary>
      /// Length of the current surprise: the full mSurpriseFrames on entry, half of it for a repeat
      /// surprise.
      /// </summary>
      private float mMaxSurpriseTicks;
      /// <summary>
      /// Idle frames spent surprised so far; zero also means the Confused sound has not yet played.
      /// </summary>
      private float mSurpriseTicks;
      private THAIInvestigateSubState mSubState;
      /// <summary>
      /// Returned by GetSuspicionDeclinePerFrame; half of THAIState's 0.2 default.
      /// </summary>
      private float INVESTIGATE_SUSPICION_DECLINE_PER_FRAME = 0.1f;

      // Initial looking
      private const float LOOK_FRAMES = 60.0f;
      private const int NUM_LOOKS = 3;
      private float mLookTicks;
      /// <summary>
      /// Counts down from NUM_LOOKS; the round gives up when it reaches zero.
      /// </summary>
      private int mNumLooks;

      // Time to show surprise if seen again.
      private const float LAST_SEEN_REACTION_FRAMES = 120.0f;
      /// <summary>
      /// Frames since the target was last seen, updated at the end of Update after the sub-state
      /// logic has read it. OnEnter does not reset it, so its value carries over between
      /// investigations.
      /// </summary>
      private float mLastSeenFrames;

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal THAIInvestigationState(
         THAIComponent aiComponent,
         THAINPC character)
         : base (THAIStateType.INVESTIGATION, aiComponent, character)
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnEnter()
      {
         // The base call resets mFramesSinceEnter.
         base.OnEnter();

         THDebug.Print(THLogPriority.DEBUG, "Entering investigation.");

         // Turn this down so we are not constantly thinking.
         mThinkFrames = DalviLin.mGame.GetDateTimeRandom().NextFloat() *
            mAIComponent.GetAIData().mThinkFrames;

         // Sneak speed and the suspicion cone colour mark this state; the random think offset
         // above spreads the first think over up to one think period.
         mNPC.GetLocomotorComponent().SetSpeedCategory(THLocomotorSpeedCategory.SNEAK);
         if (mAIComponent.ShowVisionCone())
         {
            mNPC.GetVisionCone().SetColor(THAIComponent.SUSPICION_VISION_CONE_COLOR);
         }

         // Investigation increases enemy vision.
         mAIComponent.SetVisionRangeMultiplier(1.125f);
         mAIComponent.SetFOVMultiplier(1.125f);

         // Surprise
         EnterSurprise(mAIComponent.GetAIData().mSurpriseFrames);
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void Exit()
      {
         // Base first, then the NPC's own hook for leaving investigation.
         base.Exit();
         mNPC.OnExitInvestigation();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------
      
      internal void EnterSurprise(float frames)
      {
         // Need to cancel the location if we are entering this
         // if we were already in the middle of a locomote action.
         mNPC.CancelLocomote();

         // Surprise behavior.
         mSubState = THAIInvestigateSubState.SURPRISED;
         // Restart the surprise timer; Update only advances it while the NPC is idle.
         mMaxSurpriseTicks = frames;
         mSurpriseTicks = 0.0f;
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal void EnterIdle()
      {
         // Every idle entry starts a fresh looking round of NUM_LOOKS looks, LOOK_FRAMES apart.
         mNumLooks = NUM_LOOKS;
         mLookTicks = LOOK_FRAMES;

         mNPC.EnterIdle();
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
            // Unpausing lets SuspicionToExclamation play from its start instead of holding a
            // suspicion-driven frame.
            mNPC.GetAIEmote().PlayAnimation("SuspicionToExclamation", true);
         }

         mNPC.PlayAdditionalSound("EnterAggro", mNPC.GetPosition());

         // Immediately force aggro, otherwise the emotes won't show up.
         mNPC.SetCoolDown(Math.Max(mNPC.GetCoolDown(), mAIComponent.GetDefaultCooldown()));
         // The Math.Max above raises the cooldown to at least the default and never shortens a
         // longer one.
         mAIComponent.EnterAggro();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      private void EnterPatrol()
      {
         // If emotes are on, then play the emote.
         if (mAIComponent.ShowEmotes())
         {
            mNPC.GetAIEmote().SetPaused(false);
            // SuspicionClose plays unpaused; patrol's UpdateEmote hides the emote once it
            // finishes.
            mNPC.GetAIEmote().PlayAnimation("SuspicionClose", true);
         }

         mAIComponent.EnterPatrol();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal float GetSuspicionDeclinePerFrame()
      {
         return INVESTIGATE_SUSPICION_DECLINE_PER_FRAME;
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal bool ComputeDesiredAction()
      {
         // The investigate action picks its own position. The && skips SetNextAction when none can
         // be computed, so this call then returns false and sets no action.
         List<THAIAction> investigates = mNPC.GetActions(THAIActionType.INVESTIGATE);

          // If we can compute an investigate, then use it.
          return (investigates[0].ComputeDesiredPosition() &&
             mAIComponent.SetNextAction(investigates[0]));
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------
      override internal void OnActionFinished()
      {
         // After an action, reset the looking round and immediately request the next destination.
         EnterIdle();
         mAIComponent.ComputeNextActionAndBeginLocomote();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnCollisionChanged()
      {
         base.OnCollisionChanged();

         // If we are moving due to the need to reach an action then recompute our destination
         switch (mNPC.GetState())
         {
            // After a collision change, only a locomoting NPC requests its path to the next
            // action's position again. Idle and acting NPCs are left alone, and the adjusted
            // target is discarded.
            case THAINPCState.IDLE:
               break;
            case THAINPCState.ACTION:
               break;

            default:
               THAIAction action = mAIComponent.GetNextAction();
               Vector2 discard;

               mNPC.RequestLocomote(action.GetDesiredPosition(), out discard);
               break;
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

      override internal void OnTakeDamage(
         THWeapon weapon,
         THCharacter attacker,
         ref THCollisionResults collisionResults,
         THDamageResult result)
      {
         // Only a WOUNDED result escalates; any other damage result is ignored.
         if (result == THDamageResult.WOUNDED)
         {
            EnterAggro();
         }
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnReachedLocomoteTarget(
         Vector2 targetPosition)
      {
         // Both outcomes start a fresh idle looking round before the base hook runs.
         if (mAIComponent.IsInNextActionRange())
         {
            EnterIdle();
         }
         else
         {
            EnterIdle();
         }

         base.OnReachedLocomoteTarget(targetPosition);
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

         if (emote.GetPaused())
         {
            // Make the animation run off a scaled suspicion level, where suspicion
            // between 0.0 and 5.0 all render at 0.0. Suspicion above 5 ranges from
            // 0.0 to 1.0 on a smooth ramp up to a maximum of 95

            float maxVisibleSuspicionLevel = 95.0f;
            // Example: suspicion 52.5 gives (52.5-5)/95 = 0.5, so with 11 keyframes the frame is
            // (int)(10*0.5) = 5. Suspicion 3 clamps to frame 0, and 100 or more clamps to the last
            // frame.
            float suspicionLevelToShow = actualSuspicionLevel - 5.0f;

            suspicionLevelToShow /= maxVisibleSuspicionLevel;
            suspicionLevelToShow = MathHelper.Clamp(suspicionLevelToShow, 0.0f, 1.0f);

            int animationFrameToDisplay = (int)((emote.GetKeyFrameCount() - 1) * suspicionLevelToShow);
            emote.SetFrameIndex(animationFrameToDisplay);
         }
         else
         {
            // Once the unpaused one-shot ends, Suspicion is loaded and paused so the branch above
            // maps suspicion to its frames.
            if (emote.IsFinished())
            {
               emote.PlayAnimation("Suspicion", true);
               emote.SetPaused(true);
            }
         }
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void Update(
         float elapsedFrames)
      {
         bool doThink = false;

         // Think timer: adding the period back keeps the overshoot, so with a period of 30 a value
         // of -2 becomes 28. doThink only gates re-planning when the target is seen while idle.
         mThinkFrames -= elapsedFrames;
         if (mThinkFrames <= 0.0f)
         {
            doThink = true;
            mThinkFrames += mAIComponent.GetAIData().mThinkFrames;
         }

         switch (mSubState)
         {
            case THAIInvestigateSubState.SURPRISED:
               // Surprise only ticks while idle; a moving or acting NPC stays SURPRISED until it
               // goes idle.
               switch (mNPC.GetState())
               {
                  case THAINPCState.ACTION:
                     break;

                  case THAINPCState.LOCOMOTION:
                     break;

                  case THAINPCState.IDLE:
                     // The NPC turns toward the enemy on every surprised idle frame.
                     mNPC.FaceEnemy();
                     // Seeing the target inside aggro range cuts the surprise short.
                     if (mNPC.IsInAggroRange() && mAIComponent.TargetSeenThisFrame)
                     {
                        EnterAggro();
                     }
                     else
                     {
                        if (mSurpriseTicks == 0.0f)
                        {
                           mNPC.PlayAdditionalSound("Confused", mNPC.GetPosition());
                        }
                        mSurpriseTicks += elapsedFrames;

                        // Example: with mSurpriseFrames 60 at one frame per update, surprise ends
                        // after 60 idle frames, and a repeat surprise ends after 30. Leaving
                        // surprise primes the looking counters and starts moving to the
                        // investigate position.
                        if (mSurpriseTicks >= mMaxSurpriseTicks)
                        {
                           mSubState = THAIInvestigateSubState.INVESTIGATING;

                           // Get ready to enter the looking behavior.
                           mNumLooks = NUM_LOOKS;
                           mLookTicks = LOOK_FRAMES;

                           mAIComponent.ComputeNextActionAndBeginLocomote();
                        }
                     }

                     break;

                  default:
                     break;
               }
               break;

            case THAIInvestigateSubState.INVESTIGATING:
               switch (mNPC.GetState())
               {
                  case THAINPCState.ACTION:
                  case THAINPCState.LOCOMOTION:
                     // While moving or acting, a sighting outside aggro range only matters if the
                     // target had gone unseen for at least 120 frames. It then restarts a
                     // half-length surprise, which cancels the locomote.
                     if (mAIComponent.TargetSeenThisFrame)
                     {
                        if (mNPC.IsInAggroRange())
                        {
                           EnterAggro();

                        }
                        else
                        {
                           // If you surprise the character once, you get it again.
                           if (mLastSeenFrames >= LAST_SEEN_REACTION_FRAMES)
                           {
                              EnterSurprise(mAIComponent.GetAIData().mSurpriseFrames * SUBSEQUENT_SURPRISE_FRACTION);
                           }
                        }
                     }
                     break;

                  case THAINPCState.IDLE:
                     // Looking round with 3 looks 60 frames apart: the NPC flips facing at 60 and
                     // 120 idle frames, and at 180 plays GiveUp and returns to patrol. A sighting
                     // pauses the countdown but does not reset it.
                     if (!mAIComponent.TargetSeenThisFrame)
                     {
                        // Handle the looking
                        mLookTicks -= elapsedFrames;
                        if (mLookTicks <= 0.0f)
                        {
                           mNumLooks--;
                           if (mNumLooks > 0)
                           {
                              if (mNPC.GetFacing() == THFacingDirs.Right)
                              {
                                 mNPC.SetFacing(THFacingDirs.Left);
                              }
                              else
                              {
                                 mNPC.SetFacing(THFacingDirs.Right);
                              }

                              // Adding LOOK_FRAMES keeps the overshoot from the frame that crossed
                              // zero.
                              mLookTicks += LOOK_FRAMES;
                           }
                           else if (mNumLooks <= 0)
                           {
                              mNPC.PlayAdditionalSound("GiveUp", mNPC.GetPosition());
                              EnterPatrol();
                           }
                        }
                     }
                     else
                     {
                        // An idle sighting escalates inside aggro range. Otherwise it may trigger
                        // a repeat surprise, and on think frames it also re-plans toward the
                        // investigate position.
                        if (mNPC.IsInAggroRange())
                        {
                           EnterAggro();

                        }
                        else
                        {
                           // If you surprise the character once, you get it again.
                           if (mLastSeenFrames >= LAST_SEEN_REACTION_FRAMES)
                           {
                              EnterSurprise(mAIComponent.GetAIData().mSurpriseFrames * SUBSEQUENT_SURPRISE_FRACTION);
                           }

                           if (doThink)
                           {
                              mAIComponent.ComputeNextActionAndBeginLocomote();
                           }
                        }
                     }
                     break;

                  default:
                     break;
               }
               break;

            default:
               break;
         }

         // This runs after the sub-state logic, so the 120-frame checks above see the gap before
         // this frame's sighting resets it.
         if (!mAIComponent.TargetSeenThisFrame)
         {
            mLastSeenFrames += elapsedFrames;
         }
         else
         {
            mLastSeenFrames = 0.0f;
         }

         // The base call advances mFramesSinceEnter.
         base.Update(elapsedFrames);
      }
   }
}
