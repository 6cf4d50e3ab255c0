/*
 * Chooses where a walking melee attacker should stand. ComputeDesiredPosition returns true on
 * every path. With no target, or when the AI component's last known enemy distance already lies
 * within the range widened by half the target's width, the NPC stays put with its current facing.
 * Otherwise it aims for the middle of the widened range on the side the enemy was last seen from,
 * snapped to nearby standable ground.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    internal class THAIWalkingMeleeAttackAction : THAIMeleeAttackAction {

        public static THAIAction Create( THAIActionData actionData , THAINPC npc , ContentManager content ) {
            THAIWalkingMeleeAttackAction action = new THAIWalkingMeleeAttackAction( actionData , npc , content );
            return action;
        }


        // ============================================================
        // ============================================================
        internal THAIWalkingMeleeAttackAction( THAIActionData actionData , THAINPC npc , ContentManager content ) : base( actionData , npc , content ) {
        }

        // ============================================================
        // ============================================================
        internal override bool ComputeDesiredPosition() {

            Vector2 npcPos = mNPC.GetPosition();
            float minRange = mMinRange;
            float maxRange = mMaxRange;

            THOpponentInfo enemy = mNPC.GetAIComponent().TargetEnemy;
            if ( enemy == null ) {
                mPosition = npcPos;
                mFacing = mNPC.GetFacing();
                return true;
            }

            // extend the ranges out by the size of the enemy - we're going to measure against their center point.
            float enemyExtents = enemy.mLastKnownBounds.GetExtents().X * 0.5f;
            // The same widening as the melee range test. For example, a range of 10–40 and extents
            // X of 20 give 20–50.
            minRange += enemyExtents;
            maxRange += enemyExtents;

            // This check uses the AI component's stored distance, whereas IsInRange measures the
            // live distance between the characters, so the two can disagree for a moment.
            float lastKnownDistanceToEnemy = mNPC.GetAIComponent().LastKnownEnemyDistance;
            if ( lastKnownDistanceToEnemy >= minRange && lastKnownDistanceToEnemy <= maxRange ) {
                mPosition = npcPos;
                mFacing = mNPC.GetFacing();
                return true;
            }

            // Starts from the enemy's last known position and moves along X only. For example, a
            // widened range of 20–50 gives a middle of 35. When the last known offset's X is
            // negative, an enemy at x=100 gives a goal at x=135, facing left; otherwise the goal
            // is x=65, facing right.
            Vector2 enemyPos = enemy.mLastKnownPosition;

            float middleRange = ( minRange + maxRange ) * 0.5f;
            if ( mNPC.GetAIComponent().LastKnownEnemyOffset.X < 0f ) {
                enemyPos.X += middleRange;
                mFacing = THFacingDirs.Left;
            }
            else {
                enemyPos.X -= middleRange;
                mFacing = THFacingDirs.Right;
            }

            // The goal is snapped to a standable spot above or below it, searched with a limit of
            // 2 passed to the locomotor.
            mPosition = mNPC.GetLocomotorComponent().FindFirstStandablePositionAboveOrBelow( enemyPos , 2 );

            return true;
        }
    }
}
