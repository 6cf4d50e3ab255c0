/*
 * Melee base that overrides only the range test. An action counts as in range when the NPC has a
 * melee weapon, a target exists, and the live distance between the two characters falls within the
 * configured range, widened by half the target's width.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    internal class THAIMeleeAttackAction : THAIAction {

        // ============================================================
        // ============================================================
        internal THAIMeleeAttackAction( THAIActionData actionData , THAINPC npc , ContentManager content ) : base( actionData , npc , content ) {
        }

        // ============================================================
        // ============================================================
        internal override bool IsInRange() {
            // Without a melee weapon the action is never in range, whatever the distance.
            if ( mNPC.GetMeleeWeapon() == null ) {
                return false;
            }

            THOpponentInfo enemy = mNPC.GetAIComponent().TargetEnemy;
            if ( enemy != null ) {
                float minRange = mMinRange;
                float maxRange = mMaxRange;

                // extend the ranges out by the size of the enemy - we're going to measure against their center point.
                float enemyExtents = enemy.mLastKnownBounds.GetExtents().X * 0.5f;
                // Both bounds are shifted by half the X extents of the target's last known bounds.
                // For example, a range of 10–40 and extents X of 20 give 20–50.
                minRange += enemyExtents;
                maxRange += enemyExtents;

                // Uses the enemy character's live position, not the last known position, so the
                // NPC must actually be near the enemy.
                float lastKnownDistanceToEnemy = ( enemy.mCharacter.GetPosition() - mNPC.GetPosition() ).Length();

                if ( lastKnownDistanceToEnemy >= minRange && lastKnownDistanceToEnemy <= maxRange ) {
                    return true;
                }
            }
            return false;
        }
    }
}
