/*
 * Builds a still prop that loops the idle animation named in its NPC data at its spawn point. The
 * factory registers it under the ElevatorEndCap name and ignores map properties and flip flags.
 */
#region USINGS
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace WelveRex
{
    [THFactory(typeof(THGenericProp))]
    internal class THGenericProp : THNPC
    {
        #region FACTORY
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("ElevatorEndCap", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THGenericProp(content, npcData, position);
        }
        #endregion

        #region INIT
        public THGenericProp(ContentManager content, THNPCData npcData, Vector2 position)
            :
            base(content, npcData, position, null)
        {
            // Because the animation name comes from the NPC data, this one class can back any
            // looping prop.
            mSprite.PlayAnimation(npcData.mIdleAnim, true);
            mPosition = position;
            mSprite.SetPosition(position);
        }
        #endregion
    }
}
