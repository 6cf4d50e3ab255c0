/*
 * Aggro state of the NPC AI. On entry it sets the target's suspicion to 200, randomises the think
 * timer, switches to maximum speed, widens vision range and field of view, and stops any movement.
 * Each Update counts the think timer down. An idle NPC with a target faces it and attacks when the
 * next action is in range, or replans on think frames. A moving or acting NPC attacks
 * opportunistically when the target is seen this frame and in range. TryToDoAction checks
 * cooldowns, range and a fresh visibility test before beginning an action. The state drops to
 * hunting when planning fails or the enemy cannot be found, and to patrol when the target is gone
 * or suspicion falls below the aggro threshold.
 */
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using WelveRex;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    internal class THAIAggroState : THAIState {
        #region Type Declarations

        /// <summary>
        /// Outcome of TryToDoAction; Update acts only on CANNOT_FIND_ENEMY and EXECUTED, and treats
        /// every other value alike.
        /// </summary>
        enum THAIActionResult
        {
            NONE,
            SCHEDULED_NEW_ACTION,
            CANNOT_FIND_ENEMY,
            EXECUTED,
        }

        #endregion


        /// <summary>
        /// Zero, so suspicion does not decay while this state is active.
        /// </summary>
        private const float AGGRO_SUSPICION_DECLINE_PER_FRAME = 0f;

        /// <summary>
        /// Frames left until the next think. It starts at a random fraction of one think period, so
        /// NPCs that enter aggro together do not all think on the same frame.
        /// </summary>
        private float mThinkFrames;


        // ============================================================
        // ============================================================
        internal THAIAggroState( THAIComponent aiComponent , THAINPC character ) : base( THAIStateType.AGGRO , aiComponent , character ) {

        }

        // ============================================================
        // ============================================================
        internal override void OnEnter() {

            base.OnEnter();

            THDebug.Print( THLogPriority.DEBUG , "Entering aggro." );

            if ( mAIComponent.TargetEnemy != null ) {
                // Sets the current target's suspicion to a fixed 200 on entry.
                mAIComponent.TargetEnemy.mSuspicionLevel = 200f; 
            }

            // shake up what frame we think
            mThinkFrames = DalviLin.mGame.GetDateTimeRandom().NextFloat() * mAIComponent.GetAIData().mThinkFrames;
            mNPC.GetLocomotorComponent().SetSpeedCategory( THLocomotorSpeedCategory.MAX );

            if ( mAIComponent.ShowVisionCone() ) {
                mNPC.GetVisionCone().SetColor( THAIComponent.AGGRO_VISION_CONE_COLOR );
            }

            // Aggro sees 1.25 times farther and wider; TryToDoAction's visibility check uses these
            // widened values.
            mAIComponent.SetVisionRangeMultiplier( 1.25f );
            mAIComponent.SetFOVMultiplier( 1.25f );

            // Drops any path left over from the previous state, so the next plan starts from where
            // the NPC stands.
            mNPC.CancelLocomote();
        }

        internal override void Exit() {
            base.Exit();

            mNPC.OnExitAggro();
        }

        // ============================================================
        // ============================================================
        internal override void OnSuspicionDroppedBelowAggroThreshold() {

            // The give-up sound plays at the NPC's position before the switch to patrol; the base
            // handler runs last.
            mNPC.PlayAdditionalSound( "GiveUp" , mNPC.GetPosition() , 1f );
            EnterPatrol();

            base.OnSuspicionDroppedBelowAggroThreshold();
        }

        internal void EnterIdle() {
            mNPC.EnterIdle();
        }

        private void EnterPatrol() {

            // When emotes are shown, the paused emote is resumed to play its closing animation as
            // the NPC leaves aggro.
            if ( mAIComponent.ShowEmotes() ) {
                mNPC.GetAIEmote().SetPaused( false );
                mNPC.GetAIEmote().PlayAnimation( "ExclamationClose" , true );
            }

            mAIComponent.EnterPatrol();
        }

        private void EnterHunting() {
            mAIComponent.EnterHunting();
        }

        internal override float GetSuspicionDeclinePerFrame() {
            return AGGRO_SUSPICION_DECLINE_PER_FRAME;
        }

        // ============================================================
        // ============================================================
        internal override void OnActionFinished() {

            // by getting into idle after the action has finished, we're giving the npc
            // a chance to look at the enemy, etc. and then decide what to do next
            EnterIdle();

            // The NPC goes idle first; if no next action can be planned, it falls back to hunting.
            if ( !mAIComponent.ComputeNextActionAndBeginLocomote() ) {
                EnterHunting();
            }
        }

        // ============================================================
        // ============================================================
        internal override void OnCollisionChanged() {

            base.OnCollisionChanged();

            THAINPCState charState = mNPC.GetState();

            // After a collision change, only a moving NPC re-requests a path to its next action's
            // desired position. Idle and acting NPCs are left alone, and the adjusted position
            // returned through newPos is ignored.
            switch ( charState ) {

                case THAINPCState.IDLE:
                    break;

                case THAINPCState.ACTION:
                    break;

                default:
                    THAIAction nextAction = mAIComponent.GetNextAction();
                    Vector2 newPos;
                    mNPC.RequestLocomote( nextAction.GetDesiredPosition() , out newPos );
                    break;
            }
        }

        // ============================================================
        // ============================================================
        internal override void OnReachedLocomoteTarget( Vector2 targetPosition ) {
            // Arriving in range of the next action makes the NPC idle, and the IDLE branch of
            // Update then attacks. Otherwise it replans, or hunts when planning fails. The base
            // handler runs in both cases.
            if ( mAIComponent.IsInNextActionRange() ) {
                EnterIdle();
            }
            else if ( !mAIComponent.ComputeNextActionAndBeginLocomote() ) {
                EnterHunting();
            }
            base.OnReachedLocomoteTarget( targetPosition );
        }

        // ============================================================
        // ============================================================
        private THAIActionResult TryToDoAction( float elapsedFrames , bool opportunityOnly ) {

            // The NPC's own cooldown is checked first, then the next action's; either one above
            // zero gives NONE.
            if ( mNPC.GetCoolDown() <= 0f ) {

                // The NPC faces the enemy even when the action then turns out not to run.
                mNPC.FaceEnemy();

                THAIAction nextAction = mAIComponent.GetNextAction();
                if ( nextAction.GetCoolDown() > 0f ) {
                    return THAIActionResult.NONE;
                }

                switch ( nextAction.GetActionType() ) {

                    // An investigate action is not begun here; a new plan and path are scheduled
                    // instead.
                    case THAIActionType.INVESTIGATE:
                        mAIComponent.ComputeNextActionAndBeginLocomote();
                        return THAIActionResult.SCHEDULED_NEW_ACTION;

                    // Melee falls through to the ranged case, so both share the same range and
                    // visibility checks.
                    case THAIActionType.MELEE_ATTACK:

                    case THAIActionType.RANGED_ATTACK:

                        if ( mAIComponent.TargetEnemy == null ) {
                            return THAIActionResult.CANNOT_FIND_ENEMY;
                        }

                        // When the action is out of range, control breaks out of the switch and
                        // the result is NONE.
                        if ( nextAction.IsInRange() ) {
                            THCharacter target = mAIComponent.TargetEnemy.mCharacter;

                            // Facing is forced only for deliberate attacks and not for
                            // opportunistic ones during movement. THFacingDirs.None is skipped.
                            if ( opportunityOnly == false && nextAction.GetDesiredFacing() != THFacingDirs.None ) {
                                mNPC.SetFacing( nextAction.GetDesiredFacing() );
                                mNPC.GetSprite().SetFacing( nextAction.GetDesiredFacing() );
                            }

                            // HACK - our position, vision range, fov, etc. may have changed since we computed our desired position
                            // do NOT make a decision in ANY state based on assumptions from a previous state.

                            float dist;
                            THCollidable hurtBounds = target.GetWorldHurtBounds();
                            // Visibility is tested again with the current eye position, angle,
                            // vision range and field of view, instead of trusting what was true
                            // when the position was chosen.
                            bool found = mAIComponent.IsEnemyVisible( hurtBounds , mNPC.GetEyePosition() , mNPC.GetEyeAngle() , mAIComponent.GetVisionRange() , mAIComponent.GetFOV() , out dist );

                            if ( found ) {
                                // The sighting is recorded before Begin, so the action starts with
                                // the enemy's current bounds and distance.
                                mAIComponent.UpdateKnownEnemy( 0f , target , hurtBounds , dist );
                                nextAction.Begin();
                                return THAIActionResult.EXECUTED;
                            }
                            else {

                                THDebug.Print( "Reached location " + nextAction.GetDesiredPosition() + " but could not see the enemy." );
                                return THAIActionResult.CANNOT_FIND_ENEMY;
                            }
                        }
                        break;

                    case THAIActionType.NONE:
                        mAIComponent.ComputeNextActionAndBeginLocomote();
                        return THAIActionResult.SCHEDULED_NEW_ACTION;

                    // BASIC actions are never started by this state and yield NONE.
                    case THAIActionType.BASIC:
                        break;
                }
            }

            return THAIActionResult.NONE;
        }

        // ============================================================
        // ============================================================
        internal override void UpdateEmote() {

            if ( !mAIComponent.ShowEmotes() ) {
                return;
            }

            float suspicion = mAIComponent.GetSuspicionLevel();

            THSprite emote = mNPC.GetAIEmote();
            // A paused emote is held on its last keyframe. Once an unpaused animation finishes, it
            // switches to the looping exclamation and pauses it.
            if ( emote.GetPaused() ) {
                emote.SetFrameIndex( emote.GetKeyFrameCount() - 1 );
            }
            else if ( emote.IsFinished() ) {
                emote.PlayAnimation( "Exclamation" , true );
                emote.SetPaused( true );
            }
        }



        // ============================================================
        // ============================================================
        internal override void Update( float elapsedFrames ) {

            bool thinkThisFrame = false;

            mThinkFrames -= elapsedFrames;
            // The period is added rather than reset, so overshoot carries over. For example, a
            // period of 30, a timer of 2 and 5 elapsed frames give -3, then 27.
            if ( mThinkFrames <= 0f ) {
                thinkThisFrame = true;
                mThinkFrames += mAIComponent.GetAIData().mThinkFrames;
            }

            THAINPCState thcState = mNPC.GetState();
            switch ( thcState ) {

                case THAINPCState.IDLE:
                    // An idle NPC with no target leaves aggro for patrol.
                    if ( mAIComponent.TargetEnemy != null ) {
                        mNPC.FaceEnemy();

                        if ( mAIComponent.IsInNextActionRange() ) {
                            // unless we are chasing (which is when this ready flag is false) we're going to go ahead
                            // and just attack opportunistically.
                            if ( TryToDoAction( elapsedFrames , false ) == THAIActionResult.CANNOT_FIND_ENEMY ) {
                                EnterHunting();
                            }
                        }
                        else {
                            // Out of range, the NPC replans only on think frames, which limits how
                            // often paths are recomputed.
                            if ( thinkThisFrame ) {
                                if ( !mAIComponent.ComputeNextActionAndBeginLocomote() ) {
                                    EnterHunting();
                                }
                            }
                        }
                    }
                    else {
                        EnterPatrol();
                    }
                    break;

                case THAINPCState.ACTION:
                case THAINPCState.LOCOMOTION:
                    // While moving or acting, an attack is tried only when the target was seen
                    // this frame. It is opportunistic, so facing is not forced.
                    if ( mAIComponent.TargetSeenThisFrame && mAIComponent.IsInNextActionRange() ) {
                        // Any result other than EXECUTED leads to a replan, but only on a think
                        // frame.
                        if ( TryToDoAction( elapsedFrames , true ) != THAIActionResult.EXECUTED ) {
                            if ( thinkThisFrame ) {
                                mAIComponent.ComputeNextActionAndBeginLocomote();
                            }
                        }
                    }
                    else {

                        if ( thinkThisFrame ) {
                            mAIComponent.ComputeNextActionAndBeginLocomote();
                        }
                    }
                    break;

                default:
                    break;
            }

            // The base update runs after this state's logic on every frame.
            base.Update( elapsedFrames );
        }
    }
}
