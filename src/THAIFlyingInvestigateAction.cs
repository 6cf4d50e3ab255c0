/*
 * Investigate action for flying NPCs; it adds no members to its flying melee base and reuses that
 * positioning and range logic. It exists as its own type so the factory key
 * "THAIFlyingInvestigateAction" maps to a distinct class.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    internal class THAIFlyingInvestigateAction : THAIFlyingMeleeAttackAction {

        /// <summary>
        /// Creation delegate that the factory registers for this class name.
        /// </summary>
        public static THAIAction Create( THAIActionData actionData , THAINPC npc , ContentManager content ) {
            THAIFlyingInvestigateAction action = new THAIFlyingInvestigateAction( actionData , npc , content );
            return action;
        }

        // ============================================================
        // ============================================================
        internal THAIFlyingInvestigateAction( THAIActionData actionData , THAINPC npc , ContentManager content )
            : base( actionData , npc , content ) {
        }
    }
}
