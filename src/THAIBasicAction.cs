/*
 * An action with no behaviour of its own. It inherits the base defaults: stand still with the
 * current facing, always in range, and the plain lifecycle. The factory registers its Create
 * method under "THAIBasicAction".
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    [THFactory( typeof( THAIBasicAction ) )]
    internal class THAIBasicAction : THAIAction {

        /// <summary>
        /// Create matches the factory's creation delegate signature and simply wraps the
        /// constructor.
        /// </summary>
        public static THAIAction Create( THAIActionData actionData , THAINPC npc , ContentManager content ) {
            THAIBasicAction action = new THAIBasicAction( actionData , npc , content );
            return action;
        }
        // ============================================================
        // ============================================================
        internal THAIBasicAction( THAIActionData actionData , THAINPC npc , ContentManager content )
            : base( actionData , npc , content ) {
        }
    }
}
