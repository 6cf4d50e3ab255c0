/*
 * A light placed from a map object that draws a bulb sprite plus two light sprites: a tinted light
 * for the lighting pass and a glow texture for the glow pass. The constructor reads every setting
 * from map properties and needs "Shape", since Enum.Parse throws on a missing or unknown value.
 * UpdatePowerState ties the lit state to a named switch record in the current save. SetLit and
 * UpdateInternal move mFadeTicks toward LIGHT_FADE_TICKS, and UpdateLightIntensity turns that
 * counter into stepped tint multipliers for both light sprites.
 */
namespace WelveRex
{
	using System;
	using System.Globalization;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	[THFactory(typeof(THSpriteLight))]
	internal class THSpriteLight : THNPC
	{
		#region Type Declarations

		/// <summary>
		/// Chosen by the "Shape" property, which is matched without regard to case.
		/// </summary>
		enum THSpriteLightShape
		{
			CONE,
			RADIUS,
		}

		#endregion

		/// <summary>
		/// Frames a faded-in light takes to reach full strength; mFadeTicks sits at this value when
		/// fully lit.
		/// </summary>
		internal const float LIGHT_FADE_TICKS = 60f;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THSpriteLight", new THNPCCreationDelegate(THSpriteLight.Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Microsoft.Xna.Framework.Vector2 position, bool flipH, bool flipV)
		{
			return new THSpriteLight(content, npcData, mapObject, position);
		}

		public THSpriteLight(ContentManager content, THNPCData npcData, THMapObject mapObject, Microsoft.Xna.Framework.Vector2 position)
			: base(content, npcData, position, mapObject)
		{
			string shapeName = mapObject.GetProperty("Shape");
			THSpriteLightShape shape = (THSpriteLightShape)Enum.Parse(typeof(THSpriteLightShape), shapeName, true);
			this.mLightBounds = mapObject.GetBounds();

			Vector2 bulbPosition = position;
			Vector2 lightPosition = position;
			switch (shape)
			{
				case THSpriteLightShape.CONE:
					bulbPosition = mapObject.GetBounds().GetTopCenter();
					lightPosition = bulbPosition;
					break;
				case THSpriteLightShape.RADIUS:
					bulbPosition = mapObject.GetBounds().Center;
					// Radius shapes snap the bulb to the 16-pixel grid and then move it 8 pixels
					// right, e.g. a center of (37, 50) truncates to tile (2, 3), becomes (32, 48)
					// and ends at (40, 48).
					bulbPosition = ((bulbPosition / 16f).ToPoint()).ToVector2() * 16f;
					bulbPosition.X += 8f;
					// The light itself stays at the exact, unsnapped center of the bounds.
					lightPosition = mapObject.GetBounds().Center;
					break;
			}
			SetPosition(bulbPosition);

			string bulbAnimation = mapObject.GetProperty("BulbAnimation");
			if (bulbAnimation != null)
			{
				mSprite.PlayAnimation(bulbAnimation, true);
			}
			else
			{
				// With no "BulbAnimation" the bulb is hidden, but both light sprites still draw
				// while lit.
				mSprite.SetVisible(false);
			}
			THSprite mSpriteAsTHSprite = (THSprite)mSprite;
			// Both light sprites reuse the NPC sprite's data and texture, so the cast requires
			// mSprite to be a THSprite.
			mLightSprite = new THSprite(mSpriteAsTHSprite.GetSpriteData(), mSpriteAsTHSprite.GetTexture());

			mLightTextureSprite = new THSprite(mSpriteAsTHSprite.GetSpriteData(), mSpriteAsTHSprite.GetTexture());

			string lightAnimation = mapObject.GetProperty("LightAnimation");
			mLightSprite.PlayAnimation(lightAnimation, true);
			string lightTextureAnimation = mapObject.GetProperty("LightTextureAnimation");
			mLightTextureSprite.PlayAnimation(lightTextureAnimation, true);
			// Scale stretches the light frame over the map bounds, e.g. bounds 64x32 over a 32x32
			// frame give (2, 1); the glow sprite gets the same scale.
			RectangleF lightFrameRect = (RectangleF)this.mLightSprite.GetCurrentFrame().GetSourceRect();

			Vector2 lightScale = new Vector2(this.mLightBounds.Width / lightFrameRect.Width, this.mLightBounds.Height / lightFrameRect.Height);
			this.mLightSprite.SetPosition(lightPosition);
			this.mLightSprite.SetScale(lightScale);
			this.mLightTextureSprite.SetPosition(lightPosition);
			this.mLightTextureSprite.SetScale(lightScale);
			string intensityProperty = mapObject.GetProperty("Intensity");
			if (intensityProperty != null)
			{
				// Invariant culture makes "0.5" parse the same in every locale.
				this.mIntensity = float.Parse(intensityProperty, CultureInfo.InvariantCulture.NumberFormat);
			}
			string colorProperty = mapObject.GetProperty("Color");
			if (colorProperty != null)
			{
				this.mColor = THUtil.HTMLToColor(colorProperty);
			}
			this.mSprite.SetTint(this.mColor);
			string glowIntensityProperty = mapObject.GetProperty("LightGlowIntensity");
			if (glowIntensityProperty != null)
			{
				this.mLightGlowIntensity = float.Parse(glowIntensityProperty, CultureInfo.InvariantCulture.NumberFormat);
			}
			string glowColorProperty = mapObject.GetProperty("LightGlowColor");
			if (glowColorProperty != null)
			{
				this.mLightGlowColor = THUtil.HTMLToColor(glowColorProperty);
			}
			// Applies the tints once so the light is correct before its first update.
			this.UpdateLightIntensity();
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);
			Update(0f);
			// A null switch name passes the filter in UpdatePowerState, so entering a room syncs
			// the light with the save at once, without a fade.
			UpdatePowerState(false, null);
		}

		private void UpdateLightIntensity()
		{
			// The fraction is quantized to fifths, rounding up: 13 ticks gives 13/60 = 0.217,
			// times 5 is 1.08, ceiling 2, so 0.4. Zero stays zero.
			float fadeFraction = this.mFadeTicks / LIGHT_FADE_TICKS;
			if (fadeFraction < 1f)
			{
				float stepCount = 5f;
				fadeFraction *= stepCount;
				fadeFraction = (float)Math.Ceiling(fadeFraction);
				fadeFraction /= stepCount;
			}
			// The light uses half the intensity, so intensity 1 at full fade tints it to half the
			// color.
			this.mLightSprite.SetTint(this.mColor * (this.mIntensity * 0.5f * fadeFraction));
			this.mLightTextureSprite.SetTint(this.mLightGlowColor * this.mLightGlowIntensity * fadeFraction);
		}

		internal override void UpdatePowerState(bool doFade, string switchName)
		{
			string property = mMapObject.GetProperty("LightSwitch");
			// Without a "LightSwitch" property the lit state is never changed here, so the light
			// keeps its default lit state.
			if (property != null)
			{
				// A named switch other than this light's own is ignored.
				if (switchName != null && switchName != property)
				{
					return;
				}
				THSwitchSaveData switchData = DalviLin.mGame.GetCurrentSave().GetSwitchData(property);
				if (switchData != null)
				{
					this.SetLit(switchData.mOnOff, doFade);
					this.UpdateLightIntensity();
					return;
				}
				// No save record for the switch means the light is off.
				this.SetLit(false, doFade);
				this.UpdateLightIntensity();
			}
		}

		internal bool GetLit()
		{
			return this.mLit;
		}

		internal void SetLit(bool lit, bool doFade)
		{
			this.mLit = lit;
			if (lit)
			{
				if (doFade)
				{
					// A faded turn-on restarts from zero ticks; without a fade the light jumps to
					// full.
					this.mFadeTicks = 0f;
					return;
				}
				this.mFadeTicks = LIGHT_FADE_TICKS;
				return;
			}
			else
			{
				this.mFadeTicks = 0f;
			}
		}

		public override RectangleF GetVisualBounds()
		{
			return this.mMapObject.GetBounds();
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			base.UpdateInternal(elapsedFrames);
			if (this.mLit)
			{
				// The counter only advances while lit and is clamped at LIGHT_FADE_TICKS.
				this.mFadeTicks += elapsedFrames;
				if (this.mFadeTicks >= LIGHT_FADE_TICKS)
				{
					this.mFadeTicks = LIGHT_FADE_TICKS;
				}
				this.UpdateLightIntensity();
			}
			if (this.mLightSprite != null && !this.mPaused)
			{
				this.mLightSprite.Update(elapsedFrames);
			}
			if (this.mLightTextureSprite != null && !this.mPaused)
			{
				this.mLightTextureSprite.Update(elapsedFrames);
			}
		}

		public override void DrawLighting(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			// Drawn whenever lit; fade progress shows only through the tint.
			if (this.GetLit())
			{
				this.mLightSprite.Draw(spriteBatch);
			}
		}

		public override void DrawGlow(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if (this.GetLit())
			{
				this.mLightTextureSprite.Draw(spriteBatch);
			}
		}
		private RectangleF mLightBounds;

		private THSprite mLightSprite;

		private THSprite mLightTextureSprite;

		private Color mColor = Color.White;

		private Color mLightGlowColor = Color.White;

		private float mIntensity = 1f;

		private float mLightGlowIntensity = 1f;

		/// <summary>
		/// Starts full, so a light that is never switched shows at full strength at once.
		/// </summary>
		private float mFadeTicks = LIGHT_FADE_TICKS;

		private bool mLit = true;
	}
}
