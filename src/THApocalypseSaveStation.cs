/*
 * A save point that glows and offers a save prompt only while the hero stands inside its bounds
 * and every check in CanSave passes. Each update refreshes mCharacterInBounds, asks CanSave, and
 * moves the glow toward fully in or out over 30 frames, lerping its alpha between 0 and 192.
 * Pressing Up while idle asks the current room for a save; Save opens the save UI state and sets
 * mJustSavedOrLoaded, which keeps CanSave false until the hero leaves the bounds. The constructor
 * also marks the station's auto-map cell with the SAVE flag.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
namespace WelveRex
{
	internal class THApocalypseSaveStation : THSaveStation
	{
		#region Type Declarations

		enum THApocalypseSaveStationGlowState
		{
			FADE_OUT,
			FADE_IN,
		}

		#endregion

		protected THMapObject mMapObject;
		protected THCollidable mSaveStationBounds;
		private THSprite mGlowSprite;
		/// <summary>
		/// Defaults to FADE_OUT, the first enum member, so the glow starts hidden.
		/// </summary>
		private THApocalypseSaveStationGlowState mGlowState;
		private bool mCharacterInBounds;
		private float mDurationScale = 1f;
		private bool mEnabled = true;
		/// <summary>
		/// The glow sprite sits 20 units above the station position.
		/// </summary>
		internal const float VESSEL_HEIGHT = -20f;
		/// <summary>
		/// The intake point is 30 units below the bottom of the bounds.
		/// </summary>
		internal const float INTAKE_HEIGHT = 30f;
		/// <summary>
		/// Frames for the glow to fade fully in or out; UpdateInternal uses the same 30 as a
		/// literal.
		/// </summary>
		public const float GLOW_FADE_DURATION = 30f;
		/// <summary>
		/// Ranges from 0 to 30 and sets the glow alpha.
		/// </summary>
		private float mGlowFadeCount;
		/// <summary>
		/// Set by Save and cleared by CanSave once the hero is outside the bounds, so standing
		/// still after a save does not offer another.
		/// </summary>
		private bool mJustSavedOrLoaded;
		/// <summary>
		/// Alpha 192 is the fully faded-in glow.
		/// </summary>
		private static Color GLOW_COLOR = new Color(101, 255, 0, 192);
		/// <summary>
		/// The station position is the bottom centre of its bounds.
		/// </summary>
		public THApocalypseSaveStation(THMapObject mapObject, ContentManager content, RectangleF bounds) : base(bounds.GetBottomCenter())
		{
			THSpriteSheetData tHSpriteSheetData = (THSpriteSheetData)THXMLDataLoader.Deserialize("Content/Art/Sprites/Packed/SaveStations.xml", typeof(THSpriteSheetData));
			Texture2D texture = content.Load<Texture2D>("Art/Sprites/Packed/" + tHSpriteSheetData.mSpriteData.mTextureName);
			this.mMapObject = mapObject;
			this.mSaveStationBounds = new THCollidable(bounds);
			this.mGlowSprite = new THSprite(tHSpriteSheetData.mSpriteData, texture);
			Vector2 position = this.mPosition;
			position.Y += -20f;
			this.mGlowSprite.PlayAnimation("Glow", true);
			this.mGlowSprite.SetPosition(position);
			this.mGlowSprite.SetPaused(false);
			Color tintColour = THApocalypseSaveStation.GLOW_COLOR;
			this.mGlowSprite.SetTint(tintColour);
			this.mGlowSprite.SetVisible(false);
			this.mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_CONTAINS_HERO_CENTER;
			THAutoMapCellFlags cellFlags = THAutoMapCellFlags.SAVE;
			THAutoMapData currentAutoMap = DalviLin.mGame.GetCurrentSave().GetCurrentAutoMap();
			// Auto-map cells are 432 by 240 units, e.g. position (900, 500) gives cell (2, 2).
			int cellX = (int)(this.mPosition.X / 432f);
			int cellY = (int)(this.mPosition.Y / 240f);
			currentAutoMap.AddCellFlags(DalviLin.GetGameplay().GetCurrentRoom(), cellX, cellY, cellFlags);
		}
		public THApocalypseSaveStation(Vector2 position) : base(position)
		{
		}
		internal override THButtonPromptDetectionType GetButtonPromptDetectionType()
		{
			// The prompt shows only while CanSave holds; this call can also clear
			// mJustSavedOrLoaded.
			if (this.CanSave(DalviLin.GetGameplay().GetHero()))
			{
				return this.mButtonPromptDetectionType;
			}
			return THButtonPromptDetectionType.NONE;
		}
		public override THCollidable GetWorldCollisionBounds()
		{
			return this.mSaveStationBounds;
		}
		internal Vector2 GetIntakePos()
		{
			return new Vector2(this.mSaveStationBounds.mCenter.X, this.mSaveStationBounds.GetBottom() + 30f);
		}
		internal override string GetName()
		{
			return this.mMapObject.mName;
		}
		internal void SetDurationScale(float scale)
		{
			this.mDurationScale = scale;
		}
		internal void SetJustSavedOrLoaded(bool onoff)
		{
			this.mJustSavedOrLoaded = onoff;
		}
		internal void SetEnabled(bool onoff)
		{
			this.mEnabled = onoff;
		}
		internal void SetGlowVisible(bool onoff)
		{
			if (onoff)
			{
				// The sound plays only on the change into fade-in, not on every frame the glow is
				// asked for.
				if (this.mGlowState != THApocalypseSaveStationGlowState.FADE_IN)
				{
					DalviLin.mGame.mAudio.mSaveStationActivateSound.Play(this.mGlowSprite.GetPosition());
					this.mGlowState = THApocalypseSaveStationGlowState.FADE_IN;
					this.mGlowSprite.SetVisible(true);
				}
			}
			else
			{
				// The sprite stays visible until UpdateInternal fades the count to zero.
				this.mGlowState = THApocalypseSaveStationGlowState.FADE_OUT;
			}
		}
		public bool GetCharacterInBounds()
		{
			return this.mCharacterInBounds;
		}
		internal void UpdateCharacterInBounds(THCharacter character)
		{
			Vector2 position = character.GetPosition();
			// Tests a point 8 units above the character, e.g. character at (50, 100) tests (50,
			// 92).
			position.Y -= 8f;
			RectangleF rectangleF = this.mSaveStationBounds.CreateBoundingRect();
			this.mCharacterInBounds = rectangleF.Contains(position.X, position.Y);
		}
		internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
		{
			text = "PROMPT_SAVE";
			action = THInputActions.Up;
			positioningType = THButtonPromptPositioningType.BELOW_OBJECT;
			offset = Vector2.Zero;
		}
		internal override bool OnButtonPrompt(THInputActions action)
		{
			if (action == THInputActions.Up)
			{
				THHero hero = DalviLin.GetGameplay().GetHero();
				// Only an idle, non-attacking hero may request a save; the method returns false
				// either way.
				if (hero.GetStateType() == THHeroStates.IDLE && !hero.IsInAttackAnim())
				{
					DalviLin.GetGameplay().GetCurrentRoom().RequestSave(hero, this.mMapObject.mName);
				}
			}
			return false;
		}
		public bool CanSave(THCharacter character)
		{
			if (!this.mEnabled)
			{
				return false;
			}
			if (character.GetInputPaused())
			{
				return false;
			}
			if (!(character is THHero))
			{
				return false;
			}
			if (DalviLin.GetGameplay().GetCurrentRoom().IsIndraApocalypse())
			{
				return false;
			}
			if (!DalviLin.mGame.GetCurrentSave().GetHasAmashilama())
			{
				return false;
			}
			if (DalviLin.GetGameplay().GetIsFinalBattle() || DalviLin.GetGameplay().IsEscapeSequence())
			{
				return false;
			}
			// mJustSavedOrLoaded is cleared below only when every earlier check passes, so e.g.
			// while disabled it is not reset.
			if (this.mCharacterInBounds && !this.mJustSavedOrLoaded)
			{
				return true;
			}
			if (!this.mCharacterInBounds)
			{
				this.mJustSavedOrLoaded = false;
			}
			return false;
		}
		internal override bool Save(THCharacter character)
		{
			if (this.CanSave(character))
			{
				// Set before the UI state opens so the next CanSave returns false while the hero
				// remains in bounds.
				this.mJustSavedOrLoaded = true;
				character.SetPaused(true);
				DalviLin.mGame.AddUIState(new THApocalypseSaveStationSaveState(character, this, null));
				return true;
			}
			return false;
		}
		protected override void UpdateInternal(float elapsedFrames)
		{
			// Bounds are refreshed first because CanSave reads mCharacterInBounds.
			this.UpdateCharacterInBounds(DalviLin.GetGameplay().GetHero());
			if (this.CanSave(DalviLin.GetGameplay().GetHero()))
			{
				this.SetGlowVisible(true);
			}
			else
			{
				this.SetGlowVisible(false);
			}
			if (this.mGlowState == THApocalypseSaveStationGlowState.FADE_IN)
			{
				this.mGlowFadeCount += elapsedFrames;
				// Clamping at 30 caps the glow alpha at 192.
				this.mGlowFadeCount = Math.Min(this.mGlowFadeCount, 30f);
			}
			else if (this.mGlowState == THApocalypseSaveStationGlowState.FADE_OUT)
			{
				this.mGlowFadeCount -= elapsedFrames;
				this.mGlowFadeCount = Math.Max(0f, this.mGlowFadeCount);
				// The sprite is hidden only after the fade-out completes.
				if (this.mGlowFadeCount == 0f)
				{
					this.mGlowSprite.SetVisible(false);
				}
			}
			if (this.mGlowSprite.GetVisible())
			{
				// E.g. a count of 15 gives amount 0.5, so alpha 96, halfway between 0 and 192.
				float amount = this.mGlowFadeCount / 30f;
				Color startColor = THApocalypseSaveStation.GLOW_COLOR;
				startColor.A = 0;
				Color color = startColor;
				color.A = 192;
				Color tintColour = Color.Lerp(startColor, color, amount);
				this.mGlowSprite.SetTint(tintColour);
			}
			this.mGlowSprite.Update(elapsedFrames);
		}
		public override void DrawBG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			// The passed effect is replaced by the game's sprite effect with the tinted additive
			// technique; base drawing runs first, then the glow in its own additive batch.
			effect = DalviLin.mGame.GetSpriteEffect();
			effect.CurrentTechnique = effect.Techniques["TintedAdditiveTechnique"];
			base.Draw(spriteBatch, camera, effect);
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
			this.mGlowSprite.Draw(spriteBatch);
			spriteBatch.End();
		}
	}
}
