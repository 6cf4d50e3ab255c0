/*
 * An NPC holding an item: the constructor takes the item name from the map's "ItemName" property,
 * or else the map object's name, and SetItem picks the animation. Die opens the item acquisition
 * UI with that item and removes the matching apocalypse arm from the tile map group before the
 * base death handling. Draw renders a pulsing outline by drawing the sprite four times at diagonal
 * offsets with the outer glow technique, then draws the sprite itself with the default technique.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
namespace WelveRex
{
	[THFactory(typeof(THApocalypseUrn))]
	internal class THApocalypseUrn : THNPC
	{
		private THItemData mItemData;
		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THApocalypseUrn", new THNPCCreationDelegate(THApocalypseUrn.Create));
		}
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THApocalypseUrn(content, npcData, mapObject, position);
		}
		public THApocalypseUrn(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position) : base(content, npcData, position, mapObject)
		{
			// With a null map object, mItemData stays null and the animation is whatever the base
			// set.
			if (mapObject != null)
			{
				string text = mapObject.GetProperty("ItemName");
				if (string.IsNullOrEmpty(text))
				{
					text = mapObject.mName;
				}
				this.SetItem(text);
			}
		}
		internal void SetItem(string name)
		{
			if (!string.IsNullOrEmpty(name))
			{
				// An unknown item name gives null data, and then the NPC's animation is used.
				this.mItemData = DalviLin.mGame.GetItemFactory().GetItemData(name);
				// Only apocalypse nodes use the item's icon animation, with a "Breach" suffix in
				// breach mode; other or unknown items use the animation named after the NPC data.
				if (this.mItemData != null && this.mItemData.mItemRecord.mType == THItemType.APOCALYPSE_NODE)
				{
					if (DalviLin.GetGameplay().IsBreach())
					{
						this.mSprite.PlayAnimation(this.mItemData.mIconAnimation + "Breach", true);
					}
					else
					{
						this.mSprite.PlayAnimation(this.mItemData.mIconAnimation, true);
					}
				}
				else
				{
					this.mSprite.PlayAnimation(this.mNPCData.mName, true);
				}
			}
		}
		public override void Die()
		{
			THAcquireItemState state = new THAcquireItemState(DalviLin.GetGameplay().GetHero(), null, this.mItemData, this);
			DalviLin.mGame.AddUIState(state);
			if (this.mMapObject != null)
			{
				// Runs only when the urn came from a map object, since the arm is looked up by it.
				DalviLin.GetGameplay().GetCurrentTileMapGroup().RemoveApocalypseArm(this.mMapObject);
			}
			base.Die();
		}
		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if (this.mIsAlive && this.mSprite != null && this.mSprite.GetVisible())
			{
				this.BeginNPCDraw(effect);
				float pulseValue = DalviLin.mGame.mAudio.GetPulseValue(1f / this.GetPulseRate(), 1.5f, (float)this.mNPCIndex + 0.5f);
				// The pulse colour uses 0 to 255 channels; dividing gives 0 to 1, then alpha is
				// scaled by the pulse and capped at 1, e.g. alpha 255 with pulse 1.5 gives 1.5,
				// capped to 1.
				Vector4 vector = this.mNPCData.mPulseColor / 255f;
				vector.W *= pulseValue;
				vector.W = Math.Min(vector.W, 1f);
				effect.CurrentTechnique = effect.Techniques["OuterGlowTechnique"];
				THGraphics.SetEffectParameter(effect, "OutlineColor", vector);
				float num;
				if (DalviLin.GetGameplay().IsBreach())
				{
					// In breach mode the outline offsets are 2 units instead of 1.
					num = 2f;
				}
				else
				{
					num = 1f;
				}
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
				foreach (EffectPass current in effect.CurrentTechnique.Passes)
				{
					// Four diagonal copies form the outline around the sprite.
					this.mSprite.SetVisualOffset(new Vector2(1f, 1f) * num);
					this.mSprite.Draw(spriteBatch);
					this.mSprite.SetVisualOffset(new Vector2(-1f, 1f) * num);
					this.mSprite.Draw(spriteBatch);
					this.mSprite.SetVisualOffset(new Vector2(1f, -1f) * num);
					this.mSprite.Draw(spriteBatch);
					this.mSprite.SetVisualOffset(new Vector2(-1f, -1f) * num);
					this.mSprite.Draw(spriteBatch);
					current.Apply();
				}
				spriteBatch.End();
				// Reset so the plain draw below, and later draws, are not shifted.
				this.mSprite.SetVisualOffset(Vector2.Zero);
				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
				foreach (EffectPass current2 in effect.CurrentTechnique.Passes)
				{
					this.mSprite.Draw(spriteBatch);
					current2.Apply();
				}
				spriteBatch.End();
				this.EndNPCDraw();
			}
		}
	}
}
