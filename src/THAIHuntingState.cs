/*
 * Drives an NPC that has lost sight of its target. It runs at top speed through a series of
 * guessed points around the target's last known position, pausing at each one to turn back and
 * forth before picking the next. ComputeDesiredAction places the first point along the target's
 * estimated heading, swings each later point by a random 45 to 135 degrees, and writes the result
 * into the first investigate action. Update's idle branch counts looks and asks the AI component
 * for the next point. Seeing the target or being wounded hands off to aggro, and suspicion falling
 * to zero hands off to patrol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
   class THAIHuntingState : THAIState
   {
      /// <summary>
      /// Idle length passed to EnterIdle whenever a hunt point is reached or an action ends; it is
      /// stored in mIdleFrames, while the turning pause itself is timed by LOOK_FRAMES and
      /// NUM_LOOKS.
      /// </summary>
      private const float IDLE_FRAMES = 64.0f;

      private float mIdleFrames;

      /// <summary>
      /// Unit heading chosen for the first hunt point; later points only read the signs of its X
      /// and Y to decide which way to rotate.
      /// </summary>
      private Vector2 mEnemyGuessDirection;
      /// <summary>
      /// Angle of the latest hunt direction, in THUtil's angle convention; each point after the
      /// first adds 45 to 135 degrees to it.
      /// </summary>
      private float mNextHuntingAngle;
      /// <summary>
      /// Count of hunt points computed since entering; zero selects the heading-based first point,
      /// and it only advances when a target enemy exists.
      /// </summary>
      private int mHuntPositionNum;

      private bool mPlayedConfusedSound = false;

      // Initial looking
      private float mLookTicks;
      /// <summary>
      /// Looks left in the current idle round. It starts at 0 on entry, so the first idle frame
      /// skips turning, picks the next hunt point at once and refills the count to NUM_LOOKS.
      /// </summary>
      private int mNumLooks;
      /// <summary>
      /// Returned by GetSuspicionDeclinePerFrame; half of THAIState's 0.2 default.
      /// </summary>
      private float HUNTING_SUSPICION_DECLINE_PER_FRAME = 0.1f;
      private const float LOOK_FRAMES = 45.0f;
      private const int NUM_LOOKS = 3;

      /// <summary>
      /// OnTargetSeen plays the roar only once mFramesSinceEnter reaches this, so a target spotted
      /// again within 120 frames of entering the hunt triggers aggro silently.
      /// </summary>
      private float MIN_AGGRO_ROAR_FRAMES = 120.0f;

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal THAIHuntingState(THAIComponent aiComponent, THAINPC character)
         : base (THAIStateType.HUNTING, aiComponent, character)
      {
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnEnter()
      {
         // The base call resets mFramesSinceEnter, which the roar delay depends on.
         base.OnEnter();

         THDebug.Print(THLogPriority.DEBUG, "Entering hunting.");

         if (mAIComponent.TargetEnemy != null)
         {
            // Every entry raises the target's suspicion to 99, so the hunt starts near full
            // suspicion and OnSuspicionDroppedBelowZeroThreshold only fires after it has declined
            // all the way.
            mAIComponent.TargetEnemy.mSuspicionLevel = 99.0f;
         }

         // Reset per-hunt counters; mHuntPositionNum 0 makes the next ComputeDesiredAction use the
         // heading-based first point.
         mPlayedConfusedSound = false;
         mIdleFrames = 0.0f;
         mHuntPositionNum = 0;
         mNumLooks = 0;
         mLookTicks = 0.0f;

         mNPC.GetLocomotorComponent().SetSpeedCategory(THLocomotorSpeedCategory.MAX);

         if (mAIComponent.ShowVisionCone())
         {
            mNPC.GetVisionCone().SetColor(THAIComponent.AGGRO_VISION_CONE_COLOR);
         }

         // Same widened vision as investigation; patrol restores both multipliers to 1.0.
         mAIComponent.SetVisionRangeMultiplier(1.125f);
         mAIComponent.SetFOVMultiplier(1.125f);
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      internal void EnterIdle(
         float idleFrames)
      {
         mIdleFrames = idleFrames;
         // Once the NPC is idle, Update's idle branch runs the looking round.
         mNPC.EnterIdle();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      private void EnterPatrol()
      {
         // If emotes are on, then play the emote.
         if (mAIComponent.ShowEmotes())
         {
            // Unpausing lets the close animation play through; the UpdateEmote methods only set
            // frames by hand while the emote is paused.
            mNPC.GetAIEmote().SetPaused(false);
            mNPC.GetAIEmote().PlayAnimation("ExclamationClose", true);
         }

         mNPC.PlayAdditionalSound("GiveUp", mNPC.GetPosition());

         // The give-up sound and emote are started before the state switch.
         mAIComponent.EnterPatrol();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      private void EnterAggro()
      {
         mAIComponent.EnterAggro();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal float GetSuspicionDeclinePerFrame()
      {
         return HUNTING_SUSPICION_DECLINE_PER_FRAME;
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnTargetSeen()
      {
         // If we're attacking, then play a fun sound
         if (mFramesSinceEnter >= MIN_AGGRO_ROAR_FRAMES)
         {
            // The sound is gated by time in this state, but aggro is entered either way.
            mNPC.PlayAdditionalSound("EnterAggro", mNPC.GetPosition());
         }
         // Aggro is entered before base.OnTargetSeen runs.
         EnterAggro();

         base.OnTargetSeen();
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
         // Only a WOUNDED result escalates; any other damage result leaves the hunt running.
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
         // Reaching a hunt point makes the NPC idle, which lets Update's looking logic run.
         EnterIdle(IDLE_FRAMES);
         base.OnReachedLocomoteTarget(targetPosition);
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnActionFinished()
      {
         // After an action the NPC idles and the next hunt point is requested straight away,
         // without a looking round.
         EnterIdle(IDLE_FRAMES);
         mAIComponent.ComputeNextActionAndBeginLocomote();
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnCollisionChanged()
      {
         base.OnCollisionChanged();

         // If we are moving due to the need to reach an action then recompute our destination
         if (!(mNPC.GetState() == THAINPCState.IDLE))
         {
            // The collision layout changed. In any state but IDLE, including ACTION, the path to
            // the current action's position is requested again, and the adjusted target returned
            // in discard is ignored.
            THAIAction action = mAIComponent.GetNextAction();
            Vector2 discard;

            mNPC.RequestLocomote(action.GetDesiredPosition(), out discard);
         }
      }

      // ------------------------------------------------------------
      // 
      // ------------------------------------------------------------

      override internal void OnSuspicionDroppedBelowZeroThreshold()
      {
         EnterPatrol();
         base.OnSuspicionDroppedBelowZeroThreshold();
      }

      override internal bool ComputeDesiredAction()
      {
         // When there is no target enemy this stays the NPC's own position and mHuntPositionNum
         // does not change.
         Vector2 actionPosition = mNPC.GetPosition();

         if (mAIComponent.TargetEnemy != null)
         {
            // Figure out an effective position to move toward.
            THOpponentInfo opponentInfo = mAIComponent.TargetEnemy;
            Vector2 enemyAverageVelocity = opponentInfo.mLastKnownAverageVelocity;

            // This is a direction, not a velocity: the vector from where this NPC stood at the
            // last sighting to the target's last known position.
            Vector2 lastSeenVelocity = opponentInfo.mLastKnownPosition - opponentInfo.mOurPositionAtLastKnown;
            Vector2 enemyVelocity = opponentInfo.mLastKnownVelocity;

            int huntPosition = mHuntPositionNum;

            if (huntPosition == 0)
            {
               // Our rule for first spot is enemy direction.
               if (enemyAverageVelocity != Vector2.Zero)
               {
                  // Fallback order: averaged velocity, then that sighting vector, then facing. A
                  // horizontally flipped sprite counts as facing left (-1,0); otherwise (1,0) is
                  // used.
                  mEnemyGuessDirection = Vector2.Normalize(enemyAverageVelocity);
               }
               else if (lastSeenVelocity != Vector2.Zero)
               {
                  // Our enemyGuessDirection has to be changed.
                  mEnemyGuessDirection = Vector2.Normalize(lastSeenVelocity);
               }
               else if (opponentInfo.mLastFrameFlip == SpriteEffects.FlipHorizontally)
               {
                  mEnemyGuessDirection = new Vector2(-1.0f, 0.0f);
               }
               else
               {
                  mEnemyGuessDirection = new Vector2(1.0f, 0.0f);
               }
               // Seeds the angle that later hunt points rotate from.
               mNextHuntingAngle = THUtil.GetAngleFromVector(mEnemyGuessDirection);

               // Example: last known position (100,50), guess (1,0) and hunt distance 200 give
               // (300,50) before snapping.
               actionPosition = opponentInfo.mLastKnownPosition +
                  mEnemyGuessDirection * mAIComponent.GetHuntDistance();

               // Walkers snap to a standable spot, searching above or below with the argument 4.
               // Flyers are first shifted by the enemy's last known centre offset and then snapped
               // to a flyable spot.
               if (mNPC.GetNPCData().mLocomotorData.mLocomotorType == THLocomotorType.WALKING)
               {
                  actionPosition = 
                     mNPC.GetLocomotorComponent().FindFirstStandablePositionAboveOrBelow(
                     actionPosition, 4);
               }
               else
               {
                  actionPosition.Y -= mAIComponent.LastKnownEnemyCenterOffset.Y;
                  actionPosition = 
                     mNPC.GetLocomotorComponent().FindFirstFlyablePositionAboveOrBelow(
                     actionPosition, 4);
               }
            }
            else
            {
               // Go 45 or 135 degrees in one direction or other
               float addAngle = 1.0f;

               // The rotation sign is +1 when X and Y share a sign, with zero counting as
               // positive, and -1 otherwise: (1,0) gives +1 and (-0.6,0.8) gives -1. The sign is
               // the same for the whole hunt, because mEnemyGuessDirection only changes on the
               // first point.
               if (mEnemyGuessDirection.X >= 0.0f)
               {
                  if (mEnemyGuessDirection.Y >= 0.0f)
                  {
                     addAngle = 1.0f;
                  }
                  else
                  {
                     addAngle = -1.0f;
                  }
               }
               else if (mEnemyGuessDirection.Y >= 0.0f)
               {
                  addAngle = -1.0f;
               }
               else
               {
                  addAngle = 1.0f;
               }

               // Get 45 or 135 degrees to add to our hunting angle.
               mNextHuntingAngle += addAngle *
                   MathHelper.Lerp(MathHelper.PiOver4, MathHelper.PiOver4 + MathHelper.PiOver2,
                   DalviLin.mGame.GetDateTimeRandom().NextFloat());
               // With a random fraction t the step is π/4 + t·π/2, so 45 to 135 degrees. Steps
               // accumulate: starting at 0, steps of 90 and then 60 put the third point at 150
               // degrees.
               Vector2 huntDirection = THUtil.GetVectorFromAngle(mNextHuntingAngle);
               // Every point is measured from the target's last known position, not from the NPC,
               // so the hunt circles that spot at GetHuntDistance.
               actionPosition = opponentInfo.mLastKnownPosition + 
                  huntDirection * mAIComponent.GetHuntDistance();

               if (mNPC.GetNPCData().mLocomotorData.mLocomotorType == THLocomotorType.WALKING)
               {
                  actionPosition =
                     mNPC.GetLocomotorComponent().FindFirstStandablePositionAboveOrBelow(
                     actionPosition, 4);
               }
               else
               {
                  actionPosition.Y -= mAIComponent.LastKnownEnemyCenterOffset.Y;
                  actionPosition =
                     mNPC.GetLocomotorComponent().FindFirstFlyablePositionAboveOrBelow(
                     actionPosition, 4);
               }
            }

            // Update our "sass" indicating where we are hunting.
            mHuntPositionNum++;
         }

         // The first INVESTIGATE action carries the hunt points, so the list must hold at least
         // one action.
         List<THAIAction> investigates = mNPC.GetActions(THAIActionType.INVESTIGATE);

         // Set the investigate action to a place quite next to the target enemy.
         investigates[0].SetDesiredPosition(actionPosition);
         investigates[0].SetDesiredFacing(THFacingDirs.None);

         // The result is whatever SetNextAction reports for the updated action.
         return mAIComponent.SetNextAction(investigates[0]);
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
         float suspicionLevel = mAIComponent.GetSuspicionLevel();

         THSprite emote = mNPC.GetAIEmote();

         if (emote.GetPaused())
         {
            // Make the animation run off the normal suspicion level, we're
            // just paused for now.
            float numAnimationFrames = (float)emote.GetKeyFrameCount() - 1;
            // The frame is suspicion/100, capped at 1, spread over keyframes 0 to count-1. For
            // example, 50 suspicion with 9 keyframes shows frame (int)(8*0.5)=4, and 100 or more
            // shows the last frame.
            float suspicionLevelScaler = Math.Min(suspicionLevel / 100.0f, 1.0f);
            int animationFrameToDisplay = (int)(numAnimationFrames * suspicionLevelScaler);
            emote.SetFrameIndex(animationFrameToDisplay);
         }
         else
         {
            // While unpaused, the last-started animation plays out. When it finishes, Exclamation
            // is loaded and paused so that the branch above sets its frames.
            if (emote.IsFinished())
            {
               emote.PlayAnimation("Exclamation", true);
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
         THAINPCState state = mNPC.GetState();

         // Only IDLE has work here; moving and acting wait for OnReachedLocomoteTarget or
         // OnActionFinished.
         switch (state)
         {
            case THAINPCState.ACTION:
               break;
            case THAINPCState.LOCOMOTION:
               break;
            case THAINPCState.IDLE:
               if (!mPlayedConfusedSound)
               {
                  mPlayedConfusedSound = true;
               }

               // Looking round: mLookTicks is left at or below zero after the previous round, so
               // the first facing flip comes on the first idle frame. The second flip comes 45
               // frames later, and after another 45 the next hunt point is requested and the count
               // refilled.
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

                     // Adding rather than assigning keeps any overshoot, so uneven frame steps do
                     // not stretch the cadence.
                     mLookTicks += LOOK_FRAMES;
                  }
                  else
                  {
                     mAIComponent.ComputeNextActionAndBeginLocomote();
                     mNumLooks = NUM_LOOKS;
                  }
               }
               break;

            default:
               break;
         }

         // base.Update advances mFramesSinceEnter, which the roar delay in OnTargetSeen reads.
         base.Update(elapsedFrames);
      }
   }
}
