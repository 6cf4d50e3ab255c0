/*
 * Builds AI actions from their data by class name. Creation delegates live in a static dictionary
 * keyed by name, so every factory instance shares them. The constructor registers seven built-in
 * creators, and constructing a second factory only logs each name as already present. Create looks
 * up the data's mClass and invokes the matching delegate.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;


namespace WelveRex {
    internal class THAIActionFactory {

        public static void AddDelegate( string name , THAIActionCreationDelegate creator ) {
            // Recreates the dictionary if the static field has been set to null.
            if ( mCreationDelegates == null ) {
                mCreationDelegates = new Dictionary<string , THAIActionCreationDelegate>();
            }

            // The first registration for a name wins; a later one is logged and ignored.
            if ( mCreationDelegates.ContainsKey( name ) ) {
                THDebug.PrintVerbose( "Action factory already contains a creation delegate for " + name );
                return;
            }

            mCreationDelegates[name] = creator;
        }

        public static Dictionary<string , THAIActionCreationDelegate> mCreationDelegates = new Dictionary<string , THAIActionCreationDelegate>();

        // ============================================================
        // ============================================================
        internal THAIActionFactory() {
            AddDelegate( "THAIWalkingRangedAttackAction" , THAIWalkingRangedAttackAction.Create );
            AddDelegate( "THAIWalkingMeleeAttackAction" , THAIWalkingMeleeAttackAction.Create );
            AddDelegate( "THAIWalkingInvestigateAction" , THAIWalkingInvestigateAction.Create );
            AddDelegate( "THAIFlyingMeleeAttackAction" , THAIFlyingMeleeAttackAction.Create );
            AddDelegate( "THAIFlyingRangedAttackAction" , THAIFlyingRangedAttackAction.Create );
            AddDelegate( "THAIFlyingInvestigateAction" , THAIFlyingInvestigateAction.Create );
            AddDelegate( "THAIBasicAction" , THAIBasicAction.Create );
        }


        // ============================================================
        // ============================================================
        public THAIAction Create( THAIActionData actionData , THAINPC npc , ContentManager content ) {

            // An unregistered class name yields null, so callers must check the result. A null
            // mClass makes Dictionary.ContainsKey throw ArgumentNullException.
            if ( mCreationDelegates.ContainsKey( actionData.mClass ) ) {
                THAIActionCreationDelegate d = mCreationDelegates[actionData.mClass] as THAIActionCreationDelegate;
                return d( actionData , npc , content );
            }
            return null;
        }
    }
}
