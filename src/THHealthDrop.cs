/*
 * A consumable drop that heals whichever character acquires it by its item data's mValue, then
 * lets the base item complete acquisition.
 */
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using log4net;

namespace WelveRex
{
    class THHealthDrop : THConsumableItem
    {
        public THHealthDrop(THItemData itemData, THSpriteData spriteData, Texture2D texture, Vector2 position)
            : base(itemData, spriteData, texture, position)
        {
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }

        public override void OnAcquire(THCharacter character)
        {
            // The cast truncates, so an mValue of 10.7 restores 10 hit points.
            character.AddHitPoints((int)mItemData.mValue);
            base.OnAcquire(character);
        }
    }
}
