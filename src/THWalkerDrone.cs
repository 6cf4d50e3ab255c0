/*
 * A walking drone with two ranged attacks: a mouth weapon that fires a counted volley, and a laser
 * cannon that fires for a fixed duration. The constructor routes each ranged action's begin,
 * execute and end callbacks to its own handlers, which start the matching animations and set up
 * shot counters. Each update then drives the active action: it executes once the wind-up animation
 * finishes, counts shots or time, and finishes once the wind-down animation ends. Walking plays
 * footstep sounds on set key frames, and the cannon's laser is drawn as part of the drone's
 * weapons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THWalkerDrone))]
    class THWalkerDrone : THAINPC
    {
        /// <summary>
        /// Shots left in the current mouth volley. It is set when an attack executes and forced to
        /// zero when the target is lost.
        /// </summary>
        int mShotsRemaining;
        /// <summary>
        /// Frames until the next mouth shot. It starts at zero so the first shot fires on the first
        /// execute update.
        /// </summary>
        float mShotCooldown;

        /// <summary>
        /// Frames left of cannon firing, counted down during EXECUTE.
        /// </summary>
        float mShotDuration;

        THAIAction mMouthFireAction;
        THAIAction mCannonAction;
        List<THAIAction> mRangedActions;

        THNPCLaser mCannonWeapon;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THWalkerDrone", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THWalkerDrone(content, npcData, position, mapObject);
        }

        public THWalkerDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {
            mRangedActions = GetActions(THAIActionType.RANGED_ATTACK);

            for (int i = 0; i < mRangedActions.Count; ++i)
            {
                // The actions are split by weapon type: a laser becomes the cannon and anything
                // else the mouth attack. With several non-laser actions, the last one in the list
                // is the one kept.
                if (mRangedActions[i].GetWeapon().GetWeaponType() == THWeaponType.LASER)
                {
                    mCannonAction = mRangedActions[i];
                    mCannonAction.OnBegin = BeginCannonAttack;
                    mCannonAction.OnExecute = ExecuteCannonAttack;
                    mCannonAction.OnEnd = EndCannonAttack;

                    // The cannon weapon is kept only so DrawWeapons can draw its beam. It stays
                    // null if the cast fails or there is no laser action.
                    mCannonWeapon = mCannonAction.GetWeapon() as THNPCLaser;
                }
                else
                {
                    mMouthFireAction = mRangedActions[i];
                    mMouthFireAction.OnBegin = BeginMouthAttack;
                    mMouthFireAction.OnExecute = ExecuteMouthAttack;
                    mMouthFireAction.OnEnd = EndMouthAttack;
                }
            }

            mSprite.PlayAnimation("Idle", true);
            mSprite.SetPosition(position);
        }

        internal override void EnterIdle()
        {
            // Idle is not restarted when the drone is already idle, so the loop does not jump back
            // to its first frame, nor while turning, so the turn animation is not cut off.
            if (mState != THAINPCState.IDLE && !mIsTurning)
            {
                mSprite.PlayAnimation("Idle", true);
            }

            base.EnterIdle();
        }

        internal override void OnJump()
        {
            InterruptTurning();
            mSprite.PlayAnimation("ToJump", true);
            // The take-off animation plays first and the looping jump follows it through the
            // queue. Landing below works the same way, ending in Idle.
            mSprite.QueueAnimation("Jump");
            base.OnJump();
        }

        internal override void OnFall()
        {
            InterruptTurning();
            mSprite.PlayAnimation("Fall", true);
            base.OnFall();
        }

        internal override void OnLand()
        {
            InterruptTurning();
            mSprite.PlayAnimation("Land", true);
            mSprite.QueueAnimation("Idle");
            base.OnLand();
        }

        internal override void OnWalk()
        {
            if (!mIsTurning)
            {
                bool reset = false;

                // The walk cycle restarts only when entering WALK from another state. Repeated
                // calls while walking continue the current cycle.
                if (mState != THAINPCState.WALK)
                {
                    reset = true;
                }

                THLocomotorSpeedCategory speed = mLocomotorComponent.GetSpeedCategory();
                // Speed categories other than the three listed leave the current animation
                // unchanged.
                switch (speed)
                {
                    case THLocomotorSpeedCategory.MEDIUM:
                    case THLocomotorSpeedCategory.CONSTANT:
                        mSprite.PlayAnimation("Walk", reset);
                        break;

                    case THLocomotorSpeedCategory.MAX:
                        mSprite.PlayAnimation("Run", reset);
                        break;
                }

               
            }

            base.OnWalk();
        }

        void BeginMouthAttack(THAIAction action)
        {
            InterruptTurning();
            mSprite.PlayAnimation("ToFire", true);
        }

        void ExecuteMouthAttack(THAIAction action)
        {
            mShotsRemaining = action.GetActionData().mShotsPerVolley;
            mShotCooldown = 0.0f;
        }

        void EndMouthAttack(THAIAction action)
        {
            mSprite.PlayAnimation("FromFire", true);
        }

        void BeginCannonAttack(THAIAction action)
        {
            InterruptTurning();
            // The cannon's fire sound plays at the muzzle when the wind-up begins, not when the
            // beam starts.
            action.GetWeapon().GetFireSoundEffect().Play(action.GetWorldMuzzlePos());
            mSprite.PlayAnimation("ToFireCannon", true);
        }

        void ExecuteCannonAttack(THAIAction action)
        {
            mSprite.PlayAnimation("FireCannon", true);
            mShotsRemaining = action.GetActionData().mShotsPerVolley;

            // The cannon stops after a time limit, not a shot count; mShotDuration controls how
            // long EXECUTE lasts.
            mShotDuration = action.GetActionData().mShotDuration;
            mShotCooldown = 0.0f;
        }

        void EndCannonAttack(THAIAction action)
        {
            mSprite.PlayAnimation("FromFireCannon", true);
        }

        public override void SetPosition(Vector2 position)
        {
            // A position outside the tile map only prints a debug message; the drone is still
            // moved there.
            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().Contains(position))
            {
                THDebug.Print("Position is out of bound!");
            }
            base.SetPosition(position);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                switch (mState)
                {
                    case THAINPCState.WALK:
                        // Footsteps are tied to the walk cycle's key frames and checked only on
                        // the update where a new frame begins, so each step sounds once.
                        if (mSprite.IsNewFrame())
                        {
                            THLocomotorSpeedCategory category = mLocomotorComponent.GetSpeedCategory();


                            switch (category)
                            {
                                case THLocomotorSpeedCategory.MEDIUM:
                                case THLocomotorSpeedCategory.CONSTANT:
                                    {
                                        // Key frames 1 and 4 match the walk cycle's footfalls; 2
                                        // and 5 below match the run cycle.
                                        if (mSprite.GetKeyFrameIndex() == 1 || mSprite.GetKeyFrameIndex() == 4)
                                        {
                                            PlayAdditionalSound("FootStep", mPosition);
                                        }
                                    }
                                    break;

                                case THLocomotorSpeedCategory.MAX:
                                    {
                                        if (mSprite.GetKeyFrameIndex() == 2 || mSprite.GetKeyFrameIndex() == 5)
                                        {
                                            PlayAdditionalSound("FootStep", mPosition);
                                        }
                                    }
                                    break;
                            }
                        }
                        break;

                    case THAINPCState.ACTION:
                        {
                            THAIAction action = mAIComponent.GetNextAction();
                            switch (action.GetActionState())
                            {
                                case THActionState.BEGIN:
                                    // BEGIN waits for the wind-up animation set by the begin
                                    // handler to finish before executing.
                                    if (mSprite.IsFinished())
                                    {
                                        action.Execute();
                                    }
                                    break;

                                case THActionState.EXECUTE:
                                    {
                                        // Losing the target finishes the action at once and skips
                                        // the END stage and its wind-down animation. The break
                                        // leaves the action-state switch.
                                        if (mAIComponent.TargetEnemy == null)
                                        {
                                            mShotsRemaining = 0;
                                            action.Finish();
                                            break;
                                        }

                                        if (action == mMouthFireAction)
                                        {
                                            if (mShotsRemaining > 0)
                                            {
                                                mShotCooldown -= elapsedFrames;

                                                if (mShotCooldown <= 0.0f)
                                                {
                                                    mSprite.PlayAnimation("Fire", true);

                                                    // The aim uses the target's last known bounds centre
                                                    // and is clamped to the action's turret range. That
                                                    // range is given in degrees and converted to radians
                                                    // for the current facing.
                                                    Vector2 enemyCenter = mAIComponent.TargetEnemy.mLastKnownBounds.mCenter;
                                                    Vector2 spawnPos = action.GetWorldMuzzlePos();
                                                    Vector2 angleVec = enemyCenter - spawnPos;
                                                    angleVec.Normalize();

                                                    THAIActionData data = action.GetActionData();
                                                    THUtil.ClampAimingVector(angleVec,
                                                                             THUtil.DegreesToRadians(data.mMinTurretAngle),
                                                                             THUtil.DegreesToRadians(data.mMaxTurretAngle),
                                                                             mFacing,
                                                                             out angleVec);
                                                    float angle = THUtil.GetAngleFromVector(angleVec);
                                                    action.GetWeapon().Fire(this, action.GetMuzzleName(), GetAllegiance(), angle);
                                                    // The cooldown is increased by the shot interval
                                                    // rather than reset to it, so any overshoot carries
                                                    // over. Example: at -0.5 with 10 frames per shot it
                                                    // becomes 9.5, which keeps the average rate steady.
                                                    mShotCooldown += action.GetActionData().mFramesPerShot;
                                                    mShotsRemaining--;
                                                }
                                            }
                                            else
                                            {
                                                // After the last shot, the action waits for the Fire
                                                // animation to finish before ending, so the final
                                                // shot's animation is not cut short.
                                                if (!mSprite.IsFinished())
                                                {
                                                    break;
                                                }
                                                action.End();
                                            }
                                        }
                                        else
                                        {
                                            mShotDuration -= elapsedFrames;
                                            if (mShotDuration <= 0.0f)
                                            {
                                                action.End();
                                            }
                                        }
                                    }
                                    break;

                                case THActionState.END:
                                    // END waits for the wind-down animation from the end handler
                                    // to finish before finishing the action.
                                    if (mSprite.IsFinished())
                                    {
                                        action.Finish();
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void DrawWeapons(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, THCamera camera)
        {
            if (mCannonWeapon != null)
            {
                // The cannon laser is drawn in the foreground before the base weapons.
                mCannonWeapon.DrawFG(spriteBatch, camera);
            }
            base.DrawWeapons(spriteBatch, camera);
        }
    }
}
