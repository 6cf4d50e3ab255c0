/*
 * On pickup, adds the item's value, truncated to an int, as nano points to the save, then runs
 * base acquisition.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
namespace WelveRex
{
	internal class THNanoDrop : THConsumableItem
	{
		public THNanoDrop(THItemData itemData, THSpriteData spriteData, Texture2D texture, Vector2 position) : base(itemData, spriteData, texture, position)
		{
		}
		protected override void UpdateInternal(float elapsedFrames)
		{
			base.UpdateInternal(elapsedFrames);
		}
		public override void OnAcquire(THCharacter character)
		{
			DalviLin.mGame.GetCurrentSave().AddNanoPoints((int)this.mItemData.mValue);
			base.OnAcquire(character);
		}
	}
}
