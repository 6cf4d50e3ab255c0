/*
 * A switch NPC that opens a gate breaker UI state. It does so after the base switch handles a
 * button prompt and is left on, using the content manager kept from construction.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THGateBreakerSwitch))]
    class THGateBreakerSwitch : THSwitch
    {
        ContentManager mContent;
        #region Public Methods
        /// <summary>
        /// Adds this NPC type to the NPC Factory.
        /// </summary>
        public static new void AddToFactory()
        {
            THNPCFactory.AddDelegate("THGateBreakerSwitch", Create);
        }

        /// <summary>
        /// Creates an instance of this NPC type.
        /// </summary>
        public static new THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            THGateBreakerSwitch npc = new THGateBreakerSwitch(content, npcData, mapObject, position);

            return npc;
        }

        public THGateBreakerSwitch(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position) :
            base(content, npcData, mapObject, position)
        {
            mContent = content;
        }

        internal override bool OnButtonPrompt(THInputActions action)
        {
            bool result = base.OnButtonPrompt(action);
            // An unhandled prompt, or a switch left off, starts nothing.
            if (result && GetOnOff())
            {
                THGateBreakerState state = new THGateBreakerState(mContent);
                DalviLin.mGame.AddUIState(state);
            }
            return result;
        }
        #endregion
    }
}
