using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    internal class THAIFlyingRangedAttackAction : THAIRangedAttackAction {

        /// <summary>
        /// Factory entry registered by name in THAIActionFactory; the string there must match this
        /// class name for data-driven creation.
        /// </summary>
        public static THAIAction Create( THAIActionData actionData , THAINPC npc , ContentManager content ) {
            THAIFlyingRangedAttackAction action = new THAIFlyingRangedAttackAction( actionData , npc , content );
            return action;
        }

        // ============================================================
        // ============================================================
        internal THAIFlyingRangedAttackAction( THAIActionData actionData , THAINPC npc , ContentManager content )
            : base( actionData , npc , content ) {
        }

        /// <summary>
        /// Tries one aiming direction: first the preferred distance, then steps of 36 units through
        /// [minRange, maxRange] starting from the end given by distanceSearchSign. Sets mPosition
        /// and returns true on the first flyable, in-range candidate.
        /// </summary>
        private bool TestAttackAngle( THFacingDirs facing , Vector2 enemyCenter , Vector2 vectorFROMEnemy , float desiredDistanceToEnemy , float minRange , float maxRange , float distanceSearchSign , Vector2 muzzleOffset , THLocomotorComponent locomotor ) {
            Vector2 candidatePos;
            Vector2 dir;
            

            // compute distance from enemy centerTO muzzle
            candidatePos = enemyCenter + ( vectorFROMEnemy * desiredDistanceToEnemy ) - muzzleOffset;

            // The muzzle offset is subtracted so the muzzle, not the character origin, lands at
            // the projected point.
            if ( locomotor.GetFlyable( candidatePos ) ) {
                // The range check passes 0 as the minimum and mMaxRange as the maximum, so only
                // the outer range, the turret angle and line of sight can reject here.
                if ( THAIRangedAttackAction.IsInRange( mNPC , candidatePos , GetLocalMuzzlePos() , 0f , mMaxRange , mActionData.mMinTurretAngle , mActionData.mMaxTurretAngle , facing ) ) {
                    mPosition = candidatePos;
                    return true;
                }
            }

            // A positive sign walks outward from minRange and a negative sign walks inward from
            // maxRange. For example, minRange 20 and maxRange 120 walking outward tests 20, 56,
            // 92, and 128 ends the loop.
            float distanceIncrement = 36f * distanceSearchSign;

            float startDistance;
            if ( distanceSearchSign > 0f ) {
                startDistance = minRange;
            }
            else {
                startDistance = maxRange;
            }

            // If minRange is greater than maxRange the loop never runs and the method returns
            // false.
            float distanceToEnemy = startDistance;

            // now project our muzzle position out by the distance to our enemy and again test
            // the resulting position for suitability.
            while ( distanceToEnemy >= minRange && distanceToEnemy <= maxRange ) {

                candidatePos = enemyCenter + ( vectorFROMEnemy * distanceToEnemy ) - muzzleOffset;

                if ( locomotor.GetFlyable( candidatePos ) ) {
                    if ( THAIRangedAttackAction.IsInRange( mNPC , candidatePos , GetLocalMuzzlePos() , 0f , mMaxRange , mActionData.mMinTurretAngle , mActionData.mMaxTurretAngle , facing ) ) {
                        mPosition = candidatePos;
                        return true;
                    }
                }

                distanceToEnemy += distanceIncrement;
            }

            return false;
        }


        // ============================================================
        // ============================================================
        internal override bool ComputeDesiredPosition() {
            // find & store the enemy, who will be the subject of our attack.
            THOpponentInfo enemy = mNPC.GetAIComponent().TargetEnemy;
            // With no target there is nothing to aim at, so the action reports failure and leaves
            // mPosition and mFacing unchanged.
            if ( enemy == null ) {
                return false;
            }

            // project the desired min and max attack range back along the angles we're working with.
            Vector2 myPos = mNPC.GetPosition();
            // Sets a default so mPosition holds the current position if no candidate is found.
            mPosition = myPos;
            Vector2 myCenter = mNPC.GetWorldCollisionBounds().mCenter;

            Vector2 enemyCenter = enemy.mLastKnownBounds.mCenter;

            // compute what our turret angles expand to in our local coordinate space.
            float minAngle = MathHelper.ToRadians( mActionData.mMinTurretAngle );
            float maxAngle = MathHelper.ToRadians( mActionData.mMaxTurretAngle );
            Vector2 minVector = THUtil.GetVectorFromAngle( minAngle );
            Vector2 maxVector = THUtil.GetVectorFromAngle( maxAngle );

            // determine whether our enemy is in front of us if we're right-facing, first.
            if ( enemyCenter.X >= myCenter.X ) {

                if ( ComputeDesiredPosition( THFacingDirs.Right , myPos , enemyCenter , minAngle , maxAngle , minVector , maxVector ) ) {
                    mFacing = THFacingDirs.Right;
                    return true;
                }
                if ( ComputeDesiredPosition( THFacingDirs.Left , myPos , enemyCenter , minAngle , maxAngle , minVector , maxVector ) ) {
                    mFacing = THFacingDirs.Left;
                    return true;
                }

            }
            else { // left facing test first

                if ( ComputeDesiredPosition( THFacingDirs.Left , myPos , enemyCenter , minAngle , maxAngle , minVector , maxVector ) ) {
                    mFacing = THFacingDirs.Left;
                    return true;
                }
                if ( ComputeDesiredPosition( THFacingDirs.Right , myPos , enemyCenter , minAngle , maxAngle , minVector , maxVector ) ) {
                    mFacing = THFacingDirs.Right;
                    return true;
                }
            }
            return false;
        }

        // ============================================================
        // ============================================================
        internal bool ComputeDesiredPosition( THFacingDirs facing , Vector2 charPos , Vector2 enemyCenter , float minAngle , float maxAngle , Vector2 minVector , Vector2 maxVector ) {

            // Facing left mirrors the turret cone across the vertical axis. Mirroring swaps which
            // bound is min and which is max, and angles are wrapped into [0, 2π) so the later
            // search compares them on one scale.
            if ( facing == THFacingDirs.Left ) {
                Vector2 tempVec = new Vector2( -minVector.X , minVector.Y );
                minVector = new Vector2( -maxVector.X , maxVector.Y );
                maxVector = tempVec;

                minAngle = THUtil.GetAngleFromVector( minVector );
                if ( minAngle < 0f ) {
                    minAngle += MathHelper.TwoPi;
                }
                maxAngle = THUtil.GetAngleFromVector( maxVector );
                if ( maxAngle < 0f ) {
                    maxAngle += MathHelper.TwoPi;
                }
            }

            // we need to know where our muzzle is within local space
            Vector2 localMuzzlePos = GetLocalMuzzlePos();
            // The attachment offset is stored for the sprite's current facing, so it is mirrored
            // when the facing under test differs.
            if ( mNPC.GetSprite().GetFacing() != facing ) {
                localMuzzlePos.X = -localMuzzlePos.X;
            }

            Vector2 worldMuzzlePos = charPos + localMuzzlePos;

            // not sure if we need to do another check since the sprite's facing may not match
            // the desired facing.
            Vector2 vectorFROMEnemy = enemyCenter - worldMuzzlePos;
            float distToEnemy = vectorFROMEnemy.Length();
            // Divides by zero when the muzzle sits exactly on the enemy center, which makes the
            // vector NaN.
            vectorFROMEnemy = vectorFROMEnemy / distToEnemy;

            float distanceSearchStart;
            float angleSearchStart, angleSearchEnd;
            Vector2 desiredAngleFROMEnemy;
            float desiredDistanceToEnemy;
            float distanceSearchSign;

            // these represent vertical bounds. We are trying to get our muzzle in a reasonable range, not just the char.
            float minRange = mMinRange + 4;
            float maxRange = mMaxRange - 4;


            // The enemy counts as in front only when the direction from enemy to muzzle matches
            // the tested facing. Otherwise the search falls back to the min bound at minimum
            // range.
            if ( facing == THFacingDirs.Left && vectorFROMEnemy.X < 0f ||
                facing == THFacingDirs.Right && vectorFROMEnemy.X > 0) {


                // A zero-width cone has only one direction to try.
                if ( minAngle == maxAngle ) {

                    desiredAngleFROMEnemy = maxVector;
                    angleSearchStart = minAngle;
                    angleSearchEnd = maxAngle;
                }
                else {

                    // the idea is to try and find the straight line between us and the enemy. If we can
                    // project one of the vectors back and hit it, that is the angle we want to use. 

                    Vector2 vMinTurretAngle = THUtil.GetLeftHandNormal( minVector );
                    Vector2 vMaxTurretAngle = THUtil.GetRightHandNormal( maxVector );

                    float maxDot = Vector2.Dot( vectorFROMEnemy , vMinTurretAngle );
                    float minDot = Vector2.Dot( vectorFROMEnemy , vMaxTurretAngle );

                    // now determine which one is closer.
                    if ( maxDot > 0f ) {
                        desiredAngleFROMEnemy = minVector;
                    }
                    else if ( minDot > 0f ) {
                        desiredAngleFROMEnemy = maxVector;
                    }
                    else {
                        desiredAngleFROMEnemy = vectorFROMEnemy;
                    }

                    // in this case, we'll just start searching based on the angle we're closest too.
                    if ( maxDot > minDot ) {
                        angleSearchStart = minAngle;
                        angleSearchEnd = maxAngle;
                    }
                    else {
                        angleSearchStart = maxAngle;
                        angleSearchEnd = minAngle;
                    }
                }

                // Clamps the preferred distance into the range. The search then steps away from
                // the violated bound, so a too-close enemy searches outward and a too-far one
                // searches inward.
                if ( distToEnemy < minRange ) {

                    desiredDistanceToEnemy = minRange;
                    distanceSearchSign = 1f;
                }
                else if ( distToEnemy > maxRange ) {

                    desiredDistanceToEnemy = maxRange;
                    distanceSearchSign = -1f;
                }
                else {
                    desiredDistanceToEnemy = distToEnemy;
                    distanceSearchSign = 1f;
                }
            }
            else {

                angleSearchStart = minAngle;
                angleSearchEnd = maxAngle;
                desiredAngleFROMEnemy = minVector;
                desiredDistanceToEnemy = minRange;
                distanceSearchSign = 1f;
            }


            // we're going to look forward from the turret's standing position.
            Vector2 vAimingVector = -desiredAngleFROMEnemy;

            // how far from the enemy center do we have to be along the vector to our nearest projection?
            // note this isn't the actual distance to the enemy, since the muzzle is not in the same position.

            THLocomotorComponent loco = mNPC.GetLocomotorComponent();
            // The preferred direction is tried before any angle sweep.
            if ( TestAttackAngle( facing , enemyCenter , vAimingVector , desiredDistanceToEnemy , minRange , maxRange , distanceSearchSign , localMuzzlePos , loco ) ) {
                return true;
            }

            // The sweep uses equal steps of at most 15°. For example, a 40° cone gives ceil(40/15)
            // = 3 steps of about 13.3°.
            float angleDiff = System.Math.Abs( angleSearchEnd - angleSearchStart );

            float maxAngleDelta;
            float angleIncrement = MathHelper.ToRadians( 15f );

            // for now, just limit it to the delta. That's the fastest it can be.
            if ( angleDiff <= angleIncrement ) {
                maxAngleDelta = angleDiff;
            }
            else {
                float angleCount = (float)System.Math.Ceiling( angleDiff / angleIncrement );
                maxAngleDelta = angleDiff / angleCount;
            }

            // a single turret angle has already been tested above.
            if ( maxAngleDelta <= 0f ) {
                return false;
            }


            // The loop direction follows the start and end order chosen above. Float accumulation
            // can skip the exact end angle.
            if ( angleSearchStart <= angleSearchEnd ) {
                for ( float testAngle = angleSearchStart; testAngle <= angleSearchEnd; testAngle += maxAngleDelta ) {
                    // for now, just subdivide the range

                    desiredAngleFROMEnemy = THUtil.GetVectorFromAngle( testAngle );

                    // we're going to look forward from the turret's standing position.
                    vAimingVector = -desiredAngleFROMEnemy;
                    if ( TestAttackAngle( facing , enemyCenter , vAimingVector , desiredDistanceToEnemy , minRange , maxRange , distanceSearchSign , localMuzzlePos , loco ) ) {
                        return true;
                    }
                }
            }
            else {

                for ( float testAngle = angleSearchStart ; testAngle >= angleSearchEnd ; testAngle -= maxAngleDelta ) {
                    // for now, just subdivide the range
                    desiredAngleFROMEnemy = THUtil.GetVectorFromAngle( testAngle );

                    // we're going to look forward from the turret's standing position.
                    vAimingVector = -desiredAngleFROMEnemy;
                    if ( TestAttackAngle( facing , enemyCenter , vAimingVector , desiredDistanceToEnemy , minRange , maxRange , distanceSearchSign , localMuzzlePos , loco ) ) {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
