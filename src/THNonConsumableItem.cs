/*
 * A permanent pickup taken by pressing Item1 while the hero is in front of it: acquisition opens
 * the item acquisition UI state and then runs base acquisition. Draw renders a pulsing outline
 * with four diagonally offset draws under the outer glow technique, then draws the sprite with the
 * default technique, passing pulse colour, glow value and white fade to the shader.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
namespace WelveRex
{
	internal class THNonConsumableItem : THItem
	{
		public THNonConsumableItem(THItemData itemData, THSpriteData spriteData, Texture2D texture, Vector2 position) : base(itemData, spriteData, texture, position)
		{
			mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_IN_FRONT_OF_HERO;
		}
		public override void OnAcquire(THCharacter character)
		{
			// The character must be a THHero; the cast throws InvalidCastException otherwise.
			THAcquireItemState state = new THAcquireItemState((THHero)character, this, this.mItemData, null);
			DalviLin.mGame.AddUIState(state);
			base.OnAcquire(character);
		}
		internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
		{
			text = "PROMPT_TAKE";
			action = THInputActions.Item1;
			positioningType = THButtonPromptPositioningType.BELOW_OBJECT;
			offset = Vector2.Zero;
		}
		internal override bool OnButtonPrompt(THInputActions action)
		{
			if (action == THInputActions.Item1)
			{
				THHero hero = DalviLin.GetGameplay().GetHero();
				OnAcquire(hero);
			}
			return false;
		}
		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if (mSprite.GetVisible())
			{
				float pulseValue = DalviLin.mGame.mAudio.GetPulseValue(1f / this.mItemData.mPulseRate, 1.5f, 0f);
				Vector4 vector;
				// A zero pulse colour gives a white outline.
				if (this.mItemData.mPulseColor != Vector4.Zero)
				{
					vector = this.mItemData.mPulseColor / 255f;
				}
				else
				{
					vector = new Vector4(1f, 1f, 1f, 1f);
				}
				vector.W *= pulseValue;
				vector.W = Math.Min(vector.W, 1f);
				effect.CurrentTechnique = effect.Techniques["OuterGlowTechnique"];
				THGraphics.SetEffectParameter(effect, "OutlineColor", vector);
				float num;
				// In breach mode the outline offsets are 2 units instead of 1.
				if (DalviLin.GetGameplay().IsBreach())
				{
					num = 2f;
				}
				else
				{
					num = 1f;
				}
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
				foreach (EffectPass current in effect.CurrentTechnique.Passes)
				{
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
				// Reset so the plain draw below is not shifted.
				this.mSprite.SetVisualOffset(Vector2.Zero);

				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
				// This second pulse scales the item's glow value below.
				float pulseValue2 = DalviLin.mGame.mAudio.GetPulseValue(1f / this.mItemData.mPulseRate, 1f, 0f);
				Vector4 vector2 = this.mItemData.mPulseColor;
				if (this.mItemData.mPulseColor != Vector4.Zero)
				{
					pulseValue = DalviLin.mGame.mAudio.GetPulseValue(1f / this.mItemData.mPulseRate, 1f, 0f);
					// 0.003921569 is 1/255, turning 0 to 255 channels into 0 to 1 after scaling by
					// the pulse; a zero colour is passed on unchanged.
					vector2 = this.mItemData.mPulseColor * pulseValue * 0.003921569f;
				}
				THGraphics.SetEffectParameter(effect, "PulseColor", vector2);
				THGraphics.SetEffectParameter(effect, "GlowVal", pulseValue2 * this.mItemData.mGlowVal);
				THGraphics.SetEffectParameter(effect, "WhiteFade", this.mWhiteFade);
				spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
				foreach (EffectPass current2 in effect.CurrentTechnique.Passes)
				{
					this.mSprite.Draw(spriteBatch);
					current2.Apply();
				}
				spriteBatch.End();
			}
		}
	}
}
