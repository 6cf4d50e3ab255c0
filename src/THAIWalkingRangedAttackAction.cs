using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    internal class THAIWalkingRangedAttackAction : THAIRangedAttackAction {

        /// <summary>
        /// Factory entry registered by name in THAIActionFactory.
        /// </summary>
        public static THAIAction Create( THAIActionData actionData , THAINPC npc , ContentManager content ) {
            THAIWalkingRangedAttackAction action = new THAIWalkingRangedAttackAction( actionData , npc , content );
            return action;
        }

        // ============================================================
        // ============================================================
        internal THAIWalkingRangedAttackAction( THAIActionData actionData , THAINPC npc , ContentManager content ) : base(actionData , npc , content) {
        }

        // ============================================================
        // ============================================================
        private bool ComputeRangedAttackPosition( Vector2 targetPosition , THCollidable targetBounds , float minRange , float maxRange , bool nearestOnly , out Vector2 outPosition , out THFacingDirs outFacing ) {
            // by default, stay put.
            Vector2 startPos = mNPC.GetPosition();
            outPosition = startPos;

            float rangeWidth = maxRange - minRange;

            // ok - try to find a position
            
            float xMin, xMax;
            // find the left/right that guarantees not facing the target.
            THLocomotorComponent loco = mNPC.GetLocomotorComponent();
            // When the target is to the left the NPC faces left, and xMax holds the far-side band
            // origin. For example, target x 100 with range 20–80 gives xMin 120 and xMax 20.
            if ( targetPosition.X < startPos.X ) { 
                xMin = targetPosition.X + minRange;
                outFacing = THFacingDirs.Left;
                xMax = targetPosition.X - maxRange; 
            }
            else {
                xMin = targetPosition.X - maxRange;
                outFacing = THFacingDirs.Right;
                xMax = targetPosition.X + minRange;
            }

            // target position will already have the enemy's height, so just align it to the local ground to figure out
            // where the enemy stands in terms of floor location.
            Vector2 enemyGroundPos = loco.FindFirstStandablePositionAtOrBelow( targetPosition , 4 );


            // The vertical extent of the band comes from the turret angles projected over
            // maxRange. Math.Tan takes radians, while these fields are converted from degrees
            // elsewhere.
            float dy = maxRange * (float)System.Math.Tan( System.Math.Abs( mActionData.mMaxTurretAngle ) );
            float yMin = maxRange * (float)System.Math.Tan( System.Math.Abs( mActionData.mMinTurretAngle ) );
            RectangleF testRect = new RectangleF( xMin , enemyGroundPos.Y - dy , rangeWidth , dy + yMin );

            Vector2 localMuzzlePos = GetLocalMuzzlePos();
            if ( loco.FindNearestStandablePositionInRange( startPos , testRect , localMuzzlePos , minRange , maxRange , mActionData.mMinTurretAngle , mActionData.mMaxTurretAngle , outFacing , out outPosition ) ) {
                return true;
            }

            if ( !nearestOnly ) {
                // if we can't do our nearest, try what's at the other max range.
                testRect.X = xMax;

                // if we did NOT find the nearest position, just flip the direction we're facing and go with the other one.
                if ( outFacing == THFacingDirs.Left ) {
                    outFacing = THFacingDirs.Right;
                }
                else {
                    outFacing = THFacingDirs.Left;
                }

                if ( loco.FindNearestStandablePositionInRange( startPos , testRect , localMuzzlePos , minRange , maxRange , mActionData.mMinTurretAngle , mActionData.mMaxTurretAngle , outFacing , out outPosition ) ) {
                    return true;
                }
            }

            return false;
        }


        // ============================================================
        // ============================================================
        internal override bool ComputeDesiredPosition() {

            // HACK - paying a lot of attention to just me being able to see the guy, not him being able to see me.
            mMinRange = mActionData.mMinRange;

            THOpponentInfo target = mNPC.GetAIComponent().TargetEnemy;
            if ( target == null ) {
                return false;
            }

            if ( ComputeRangedAttackPosition( target.mLastKnownPosition , target.mLastKnownBounds , mMinRange , mMaxRange , true , out mPosition , out mFacing ) ) {
                return true;
            }

            // Retries with a minimum of 8 and allows the far-side search. The lowered value stays
            // in effect for IsInRange until the next recompute.
            mMinRange = 8f;

            return ComputeRangedAttackPosition( target.mLastKnownPosition , target.mLastKnownBounds , mMinRange , mMaxRange , false , out mPosition , out mFacing );
        }
    }
}
