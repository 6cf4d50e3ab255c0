/*
 * Maps state names to creation delegates in a static dictionary shared by all instances. Delegates
 * registered with AddDelegate are therefore visible to every factory's CreateGameState, which
 * invokes the matching delegate with the given content manager.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class DalviLinStateFactory
    {
        public static Dictionary<string, DalviLinStateCreationDelegate> mCreationDelegates = new Dictionary<string, DalviLinStateCreationDelegate>(100);


        public DalviLinStateFactory()
        {
        }

        public static void AddDelegate(string name, DalviLinStateCreationDelegate creator)
        {
            if (mCreationDelegates == null)
            {
                mCreationDelegates = new Dictionary<string, DalviLinStateCreationDelegate>();
            }

            // The first registration for a name wins; any later one for the same name is logged
            // and dropped.
            if (mCreationDelegates.ContainsKey(name))
            {
                THDebug.PrintVerbose("GameState factory already contains a creation delegate for state " + name);
                return;
            }

            mCreationDelegates[name] = creator;
        }

        public DalviLinState CreateGameState(ContentManager content, string name)
        {
            DalviLinState gameState = null;
            // A null or unregistered name yields null rather than throwing.
            if (name != null && mCreationDelegates.ContainsKey(name))
            {
                gameState = mCreationDelegates[name].Invoke(content);
            }

            return gameState;
        }

    }
}
