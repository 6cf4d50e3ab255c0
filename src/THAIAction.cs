/*
 * Base class for one NPC AI action. It holds the action's data record, the owning NPC, a desired
 * position and facing, range limits, an optional weapon, a lifecycle state and a cooldown. The
 * constructor looks up the weapon by name through the gameplay weapon factory. Begin, Execute, End
 * and Finish are called in that order; each sets mState and fires its optional delegate, and Begin
 * and Finish also report to the NPC. End restarts the cooldown, and Update counts it down each
 * frame and drives the weapon, aiming a laser at the AI component's target enemy.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    internal abstract class THAIAction {

        /// <summary>
        /// The record this action was built from; name, type, muzzle name, turret angles and
        /// cooldown are read from it on each use rather than copied.
        /// </summary>
        protected THAIActionData mActionData;
        protected THAINPC mNPC;

        /// <summary>
        /// The spot and facing the NPC should take before acting; ComputeDesiredPosition fills
        /// them, and the setters let other code overwrite them.
        /// </summary>
        protected Vector2 mPosition;

        protected THFacingDirs mFacing;

        /// <summary>
        /// Copied from the action data once in the constructor, so later edits to the data record
        /// do not reach these values, while subclasses can change them.
        /// </summary>
        protected float mMinRange;
        protected float mMaxRange;

        protected THWeaponData mWeaponData;
        protected THWeapon mWeapon;

        internal THAIActionDelegate OnBegin {
            get;
            set;
        }

        internal THAIActionDelegate OnExecute {
            get;
            set;
        }

        internal THAIActionDelegate OnEnd {
            get;
            set;
        }

        /// <summary>
        /// mState changes only in the lifecycle methods; mCoolDown is set by End and counted down
        /// to zero by Update.
        /// </summary>
        protected THActionState mState;
        protected float mCoolDown;


        // ============================================================
        // ============================================================
        internal THAIAction( THAIActionData actionData, THAINPC npc, ContentManager content ) {
            mActionData = actionData;
            mNPC = npc;

            mMinRange = actionData.mMinRange;
            mMaxRange = actionData.mMaxRange;

            // With no weapon name, mWeaponData and mWeapon both stay null; Update and Shutdown
            // check mWeapon before touching it.
            if ( !string.IsNullOrEmpty( mActionData.mWeapon ) ) {
                THWeaponFactory factory = DalviLin.GetGameplay().GetWeaponFactory();

                mWeaponData = factory.GetWeaponData( mActionData.mWeapon );
                // have to create the weapon here for lasers because they're animated sprites.
                if ( mWeaponData.mType == THWeaponType.LASER ) {
                    // A laser gets its own instance, built with the content manager; any other
                    // type takes whatever GetWeapon returns for the name.
                    mWeapon = DalviLin.GetGameplay().GetWeaponFactory().CreateWeapon( content , mActionData.mWeapon );
                }
                else {
                    mWeapon = factory.GetWeapon( mActionData.mWeapon );
                }
            }
        }

        internal void OnRoomEnter( THRoom room ) {
            // Non-laser weapons are fetched from the factory again on every room entry, while a
            // laser keeps the instance built in the constructor.
            if ( mWeaponData != null && mWeaponData.mType != THWeaponType.LASER ) {
                mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon( mActionData.mWeapon );
            }
        }


        internal void Shutdown() {
            if ( mWeapon != null ) {
                mWeapon.Shutdown();
            }
        }

        // ============================================================
        // ============================================================
        internal virtual bool ComputeDesiredPosition() {
            // Default: stand where the NPC already is, keep its facing, and always report success.
            mPosition = mNPC.GetPosition();
            mFacing = mNPC.GetFacing();
            return true;
        }


        // ============================================================
        // ============================================================
        internal THAIActionData GetActionData() {
            return mActionData;
        }

        internal string GetName() {
            return mActionData.mName;
        }

        internal THAIActionType GetActionType() {
            return mActionData.mActionType;
        }

        internal THActionState GetActionState() {
            return mState;
        }

        internal THWeapon GetWeapon() {
            return mWeapon;
        }

        internal string GetMuzzleName() {
            return mActionData.mMuzzleName;
        }

        internal Vector2 GetWorldMuzzlePos() {
            // World-space muzzle point from the NPC sprite's attachment named in the data;
            // GetLocalMuzzlePos gives the same attachment as an offset from the NPC.
            return mNPC.GetSprite().GetAttachmentPoint( mActionData.mMuzzleName );
        }

        internal Vector2 GetLocalMuzzlePos() {
            return mNPC.GetSprite().GetAttachmentOffset( mActionData.mMuzzleName );
        }

        internal Vector2 GetDesiredPosition() {
            return mPosition;
        }

        internal THFacingDirs GetDesiredFacing() {
            return mFacing;
        }

        internal void SetDesiredPosition( Vector2 position ) {
            mPosition = position;
        }

        internal void SetDesiredFacing( THFacingDirs facing ) {
            mFacing = facing;
        }

        // ============================================================
        // ============================================================
        internal virtual void Begin() {

            // The NPC is told before the OnBegin delegate runs, so the delegate already sees the
            // NPC's reaction.
            mState = THActionState.BEGIN;

            mNPC.OnActionBegin( this );

            if ( OnBegin != null ) {
                OnBegin( this );
            }
        }


        internal virtual void Execute() {

            mState = THActionState.EXECUTE;

            if ( OnExecute != null ) {
                OnExecute( this );
            }
        }

        internal virtual void End() {

            mState = THActionState.END;

            // The cooldown starts when the action ends, not when it begins. For example, mCoolDown
            // 60 with Update called at 1 frame each time reaches 0 after 60 updates.
            mCoolDown = mActionData.mCoolDown;

            if ( OnEnd != null ) {
                OnEnd( this );
            }
        }

        // this is our last chance to clean up before we go back to our ai component and
        // tell it we're done.
        internal virtual void Finish() {

            // No delegate fires here; only the NPC is notified that the action is finished.
            mState = THActionState.FINISHED;

            mNPC.OnActionFinished( this );
        }


        // ============================================================
        // ============================================================
        internal virtual bool IsInRange() {
            // Base actions are always in range; the melee and ranged subclasses override this.
            return true;
        }


        // ============================================================
        // ============================================================
        internal float GetCoolDown() {
            return mCoolDown;
        }

        // ============================================================
        // ============================================================
        internal virtual void Update( float elapsedFrames ) {

            mCoolDown -= elapsedFrames;
            // Clamped at zero, so a large elapsed step cannot drive the cooldown negative.
            if ( mCoolDown < 0f ) {
                mCoolDown = 0f;
            }

            // weapon may be null
            if ( mWeapon != null ) {
                // A laser must be aimed and told whether to fire; any other weapon only needs the
                // elapsed time.
                if ( mWeaponData.mType == THWeaponType.LASER ) {
                    bool attackWithLaser = false;
                    float aimingAngle;
                    Vector2 muzzlePos = GetWorldMuzzlePos();

                    if ( mNPC.GetAIComponent().TargetEnemy != null ) {
                        // The laser fires only while a target exists and the action is in EXECUTE;
                        // in every other case it is still updated, with the attack flag false.
                        if ( mState == THActionState.EXECUTE ) {
                            attackWithLaser = true;
                        }

                        Vector2 vectorToTarget = mNPC.GetAIComponent().TargetEnemy.mLastKnownBounds.mCenter - muzzlePos;
                        vectorToTarget.Normalize();

                        // The unit vector from muzzle to the target's last known center is held
                        // inside the data's turret angles, which are converted from degrees and
                        // applied for the NPC's current facing.
                        THUtil.ClampAimingVector( vectorToTarget , THUtil.DegreesToRadians( mActionData.mMinTurretAngle ) , THUtil.DegreesToRadians( mActionData.mMaxTurretAngle ) , mNPC.GetFacing() , out vectorToTarget );
                        aimingAngle = THUtil.GetAngleFromVector( vectorToTarget );
                    }
                    else {
                        // Without a target, the laser points along the muzzle attachment's own
                        // angle.
                        aimingAngle = mNPC.GetSprite().GetAttachmentAngle( mActionData.mMuzzleName );
                    }

                    // The muzzle position and the aiming angle are each passed twice, with zero
                    // velocity and no sprite flip.
                    mWeapon.Update( elapsedFrames , attackWithLaser , (THCharacter)mNPC , muzzlePos , muzzlePos , Vector2.Zero , aimingAngle , aimingAngle , SpriteEffects.None );
                }
                else {
                    mWeapon.Update( elapsedFrames );
                }
            }
        }
    }
}
