/*
 * Picks where a flying NPC should stand to land a melee attack on its AI's target enemy, and which
 * way it should face there. With no target, or with the last known enemy distance already inside
 * the attack range, it keeps its current position and facing. Otherwise it moves to the middle of
 * the range, measured from the enemy's last known position.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THAIFlyingMeleeAttackAction : THAIMeleeAttackAction
    {
        public static new THAIAction Create(THAIActionData actionData, THAINPC npc, ContentManager content)
        {
            return new THAIFlyingMeleeAttackAction(actionData, npc, content);
        }

        internal THAIFlyingMeleeAttackAction(THAIActionData actionData, THAINPC npc, ContentManager content)
            : base(actionData, npc, content)
        {
        }

        /// <summary>
        /// Both range bounds grow by half the target's X extent. For example, min 16, max 32 and
        /// extent 20 give 26..42 and a goal distance of 34 from the enemy, along the negated last
        /// known enemy offset. Always returns true.
        /// </summary>
        internal override bool ComputeDesiredPosition()
        {
            Vector2 currentPosition = mNPC.GetPosition();
            float minRange = mMinRange;
            float maxRange = mMaxRange;

            THOpponentInfo enemy = mNPC.GetAIComponent().TargetEnemy;
            if (enemy == null)
            {
                mPosition = currentPosition;
                mFacing = mNPC.GetFacing();
                return true;
            }
            float halfWidth = enemy.mLastKnownBounds.GetExtents().X * 0.5f;
            minRange += halfWidth;
            maxRange += halfWidth;

            float distance = mNPC.GetAIComponent().LastKnownEnemyDistance;
            if (distance >= minRange && distance <= maxRange)
            {
                mPosition = currentPosition;
                mFacing = mNPC.GetFacing();
                return true;
            }

            Vector2 newPosition = enemy.mLastKnownPosition;
            float desiredRange = (minRange + maxRange) * 0.5f;
            Vector2 sourceToEnemyNormalized = Vector2.Normalize(-mNPC.GetAIComponent().LastKnownEnemyOffset);
            newPosition = newPosition + sourceToEnemyNormalized * desiredRange;

            // Faces right when the goal lies left of the enemy's X, so the NPC looks toward it.
            if (newPosition.X < enemy.mLastKnownPosition.X)
            {
                mFacing = THFacingDirs.Right;
            }
            else
            {
                mFacing = THFacingDirs.Left;
            }

            mPosition = newPosition;
            return true;
        }
    }
}
