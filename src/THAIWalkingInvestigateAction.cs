/*
 * Investigate action for walking NPCs. It adds no members to its walking melee base, so it uses
 * the same approach-to-mid-range positioning. The factory registers it under its own class name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    internal class THAIWalkingInvestigateAction : THAIWalkingMeleeAttackAction {

        /// <summary>
        /// Creation delegate that the factory registers as "THAIWalkingInvestigateAction".
        /// </summary>
        public static THAIAction Create( THAIActionData actionData , THAINPC npc , ContentManager content ) {
            THAIWalkingInvestigateAction action = new THAIWalkingInvestigateAction( actionData , npc , content );
            return action;
        }

        // ============================================================
        // ============================================================
        internal THAIWalkingInvestigateAction( THAIActionData actionData , THAINPC npc , ContentManager content )
            : base( actionData , npc , content ) {
        }
    }
}
