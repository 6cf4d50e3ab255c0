/*
 * A consumable drop that, when acquired, adds its item data's mValue to the current save's nano
 * points before the base item completes acquisition.
 */
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using log4net;

namespace WelveRex
{
    class THGudAnnaBombDrop : THConsumableItem
    {
        public THGudAnnaBombDrop(THItemData itemData, THSpriteData spriteData, Texture2D texture, Vector2 position)
            : base(itemData, spriteData, texture, position)
        {
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }

        public override void OnAcquire(THCharacter character)
        {
            // The cast truncates, so an mValue of 2.9 adds 2 points.
            DalviLin.mGame.GetCurrentSave().AddNanoPoints((int)mItemData.mValue);
            base.OnAcquire(character);
        }
    }
}
