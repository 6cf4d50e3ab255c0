/*
 * Draws one textured background layer through the shared background effect, so the shader does the
 * scrolling and wrapping from a few parameters instead of the sprite being moved. The constructor
 * loads the texture once. Each Draw call picks a technique and a sampler, then works out a source
 * rectangle, a screen position and a ViewportPos for the layer's wrap mode. It then sets the
 * colour parameters, plus the gradient and colour-cycle parameters when those are enabled, and
 * draws. The layer position, screen position and alpha come from the THParallaxLayer base, so what
 * Draw shows follows the last Update.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	internal class THBitmapParallaxLayer : THParallaxLayer
	{
		/// <summary>
		/// Loaded once in the constructor; Draw reads its width and height for the non-wrapping
		/// source rectangle, the anchor padding and the TextureSize parameter.
		/// </summary>
		public Texture2D mTexture;

		// ------------------------------------------------------------------------
		public THBitmapParallaxLayer( ContentManager content, THParallaxData parallaxData ) : base( parallaxData )
		{
			THDebug.Print( THLogPriority.DEBUG, "Loading BG texture: " + parallaxData.mTextureName );
			mTexture = content.Load<Texture2D>( parallaxData.mTextureName );
		}

		// ------------------------------------------------------------------------
		public override void Draw( SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds, float brightness )
		{
			Effect backEffect = DalviLin.mGame.GetBackgroundEffect();

			// The background effect is shared by every layer, so the technique is compared by name
			// and only switched when a different one is selected.
			if ( backEffect.CurrentTechnique.Name != mParallaxData.mTechnique )
			{
				backEffect.CurrentTechnique = backEffect.Techniques[mParallaxData.mTechnique];
			}

			// Wrapping layers use PointWrap so coordinates outside the texture repeat, and
			// non-wrapping layers clamp to the edge texels; both keep point filtering.
			SamplerState samplerState;
			if ( mParallaxData.mWrap )
			{
				samplerState = SamplerState.PointWrap;
			}
			else
			{
				samplerState = SamplerState.PointClamp;
			}

			Vector2 drawPos = Vector2.Zero;
			// By default the source rectangle is one camera-sized area at the origin, so the layer
			// covers exactly one screen.
			RectangleF textureRectF = new RectangleF( 0, 0, camera.GetSize().X, camera.GetSize().Y );

			// The camera's top-left is taken relative to the bounds and copied before any parallax
			// is applied, so the gradient can later apply its own parallax factor to the same
			// start.
			Vector2 position = camera.GetTopLeft();

			// move the parallax position into the coordinate system of the parallaxBounds
			position -= parallaxBounds.Location;

			// save the original position value
			Vector2 origPosition = position;

			// Without wrapping, the scaled camera position becomes ViewportPos, the sprite sits at
			// the layer position plus offset, and the whole texture is the source; a camera 300
			// right of the bounds with parallax 0.5 gives ViewportPos X 150.
			if ( mParallaxData.mWrap == false )
			{
				// apply parallax scrolling
				position *= mParallaxData.mParallax;

				// truncate to integer values
				position.X = ( int )position.X;
				position.Y = ( int )position.Y;

				// This is in layer space; mScreenPosition is only added near the end.
				drawPos = mPosition + mParallaxData.mOffset;

				// use the size of the texture instead
				textureRectF.Width = mTexture.Width;
				textureRectF.Height = mTexture.Height;
			}
			else
			{
				// the expanded dimensions of this parallax layer
				// note: the parallax factor isn't used in these calculations because it's applied anyway to the camera size/pos
				Vector2 parallaxBoundsExpandedSize = camera.GetSize() + ( parallaxBounds.GetSize() - camera.GetSize() ) * mParallaxData.mParallax;

				// the amount of padding around the image texture
				Vector2 paddingOffset = mParallaxData.mOffset;

				// anchor value padding addition
				switch ( mParallaxData.mAnchor )
				{
					// The expanded size is the camera size plus the parallax share of the rest of
					// the bounds: camera 432 wide, bounds 1000 and parallax 0.5 give 432 + 568 ×
					// 0.5 = 716. Right and bottom anchors add expanded size minus texture size, so
					// a 300-wide texture anchored top-right gets 416 on X. Any other anchor leaves
					// the offset unchanged.
					case THParallaxAnchor.TopRight:
						paddingOffset.X += ( parallaxBoundsExpandedSize.X - mTexture.Width );
						break;
					case THParallaxAnchor.BottomLeft:
						paddingOffset.Y += ( parallaxBoundsExpandedSize.Y - mTexture.Height );
						break;
					case THParallaxAnchor.BottomRight:
						paddingOffset.X += ( parallaxBoundsExpandedSize.X - mTexture.Width );
						paddingOffset.Y += ( parallaxBoundsExpandedSize.Y - mTexture.Height );
						break;
					default:
						break;
				}

				// cancel out the parallax factor ( because we apply it later in the shaders )
				if ( mParallaxData.mParallax.X != 0 )
				{
					// Dividing makes the padding survive the multiply by parallax below: 416 at
					// parallax 0.5 becomes 832, which scales back to 416. A zero axis skips the
					// division and keeps its padding unscaled.
					paddingOffset.X /= mParallaxData.mParallax.X;
				}
				if ( mParallaxData.mParallax.Y != 0 )
				{
					paddingOffset.Y /= mParallaxData.mParallax.Y;
				}

				// the padded bounds position ( parallax bounds & parallax layer offset from texture base )
				Vector2 paddedPos = mPosition + paddingOffset;
				// For wrapped layers, ViewportPos is the camera's offset from the padded layer
				// origin scaled by parallax, so the shader's repetition starts at the anchored
				// position.
				position -= paddedPos;
				position *= mParallaxData.mParallax;
				// X snaps to a multiple of the pixel clamp by truncating toward zero: 13.7 with
				// clamp 2 gives (int)6.85 = 6, so 12. Y goes through THUtil.Round with the same
				// step.
				position.X = ( int )( position.X / camera.GetPixelClamp() ) * camera.GetPixelClamp();
				position.Y = THUtil.Round( position.Y, camera.GetPixelClamp() );

				// Repeats only across X: a camera-sized rectangle at ViewportPos is cut vertically
				// to texture rows 0 to height, so nothing repeats above or below the texture.
				if ( mParallaxData.mWrapX )
				{
					RectangleF paddedRect = new RectangleF( position.X, position.Y, camera.GetSize().X, camera.GetSize().Y );

					// clamp the paddedRect to the texture bounds ( otherwise ridiculousRepetitionMode )
					float textureTop = 0;
					float textureHeight = mTexture.Height;
					// A view that ends at or above row 0 shows nothing.
					if ( textureTop >= paddedRect.Bottom )
					{
						paddedRect.Height = 0;
					}
					else if ( textureTop < paddedRect.Top )
					{
						// A view starting below row 0 is emptied if it starts past the last row,
						// or trimmed if it runs past the bottom.
						if ( textureHeight < paddedRect.Top )
						{
							paddedRect.Height = 0;
						}
						else if ( textureHeight < paddedRect.Bottom )
						{
							paddedRect.Height = textureHeight - paddedRect.Top;
						}
					}
					else
					{
						// A view starting at or above row 0 moves to row 0 and keeps only its part
						// inside the texture: Y −40 and height 240 on a 300-tall texture give Y 0
						// and height 200.
						if ( textureHeight >= paddedRect.Bottom )
						{
							paddedRect.Height = paddedRect.Bottom - textureTop;
						}
						else
						{
							paddedRect.Height = textureHeight - textureTop;
						}
						paddedRect.Y = textureTop;
					}

					// Subtracting position returns to screen-relative coordinates, so the example
					// above starts at Y 40. The intersection with the screen-sized rectangle
					// serves as both source and drawPos, leaving the top 40 rows undrawn.
					paddedRect.Location -= position;
					textureRectF = ( RectangleF )Rectangle.Intersect( ( Rectangle )textureRectF, ( Rectangle )paddedRect );

					drawPos = new Vector2( textureRectF.X, textureRectF.Y );
				}
			}

			// Source location and drawPos are truncated before mScreenPosition is added, so the
			// screen offset may keep a fraction.
			textureRectF.X = ( int )textureRectF.X;
			textureRectF.Y = ( int )textureRectF.Y;

			// truncate to integer values
			drawPos.X = ( int )drawPos.X;
			drawPos.Y = ( int )drawPos.Y;

			drawPos += mScreenPosition;

			// dont draw 0 size layers
			if ( textureRectF.Width > 0 && textureRectF.Height > 0 )
			{
				// Brightness and an active pulse scale all four channels, but W is then rebuilt
				// from the colour's alpha byte times mAlpha, so neither changes transparency;
				// alpha 128 with mAlpha 0.5 gives W ≈ 0.25.
				Vector4 colorMultiply = mParallaxData.mColorMultiply.ToVector4() * brightness;

				// A zero or negative beats-per-pulse turns pulsing off.
				if ( mParallaxData.mBeatsPerPulse > 0 )
				{
					float pulseValue = DalviLin.mGame.mAudio.GetPulseValue( mParallaxData.mBeatsPerPulse, 1.0f, -0.5f );
					colorMultiply *= pulseValue;
				}
				colorMultiply.W = ( float )mParallaxData.mColorMultiply.A / 255.0f;
				colorMultiply.W *= mAlpha;

				THGraphics.SetEffectParameter( backEffect, "RenderTargetSize", DalviLin.mGraphics.GetDrawDimensions() );
				THGraphics.SetEffectParameter( backEffect, "ViewportSize", camera.GetSize() );
				THGraphics.SetEffectParameter( backEffect, "ViewportPos", position );
				THGraphics.SetEffectParameter( backEffect, "TextureSize", new Vector2( ( float )mTexture.Width, ( float )mTexture.Height ) );
				THGraphics.SetEffectParameter( backEffect, "ColorMultiply", colorMultiply );
				THGraphics.SetEffectParameter( backEffect, "ColorOffset", mParallaxData.mColorOffset.ToVector4() * brightness );

				if ( mParallaxData.mGradientData != null )
				{
					// The gradient starts from the unscaled camera offset, subtracts the layer
					// position plus the gradient offset, and applies the gradient's own parallax,
					// so it can scroll at a different rate from the texture.
					origPosition -= mPosition + mParallaxData.mGradientData.mOffset;
					origPosition *= mParallaxData.mGradientData.mParallax;
					THGraphics.SetEffectParameter( backEffect, "StartColor", mParallaxData.mGradientData.mStartColor.ToVector4() );
					THGraphics.SetEffectParameter( backEffect, "EndColor", mParallaxData.mGradientData.mEndColor.ToVector4() );
					THGraphics.SetEffectParameter( backEffect, "StartY", mParallaxData.mGradientData.mStartY );
					THGraphics.SetEffectParameter( backEffect, "EndY", mParallaxData.mGradientData.mEndY );
					// The flag reaches the shader as a float, 1.0 or 0.0.
					if ( mParallaxData.mGradientData.mReflected )
					{
						THGraphics.SetEffectParameter( backEffect, "GradientReflection", 1.0f );
					}
					else
					{
						THGraphics.SetEffectParameter( backEffect, "GradientReflection", 0.0f );
					}
					THGraphics.SetEffectParameter( backEffect, "GradientViewportPos", origPosition );
				}

				if ( mParallaxData.mColorCycle )
				{
					float colorCycleID = DalviLin.mGame.mAudio.GetNonSyncedBeatCount() * mParallaxData.mCycleRate;

					float beatsPerCycle = 3;
					// The whole-number part of the scaled beat count, modulo 3, picks one of three
					// colours: 5.5 gives 5.5 % 3 = 2.5, minus the fraction 0.5 = 2, so only
					// Beat2Amount becomes 1.
					float beatMod = colorCycleID % beatsPerCycle;
					beatMod -= colorCycleID % 1.0f;

					float beat0Amount = 0, beat1Amount = 0, beat2Amount = 0;
					// If beatMod is none of 0, 1 or 2, all three amounts stay 0.
					if ( beatMod == 0 )
					{
						beat0Amount = 1;
					}
					else if ( beatMod == 1 )
					{
						beat1Amount = 1;
					}
					else if ( beatMod == 2 )
					{
						beat2Amount = 1;
					}

					THGraphics.SetEffectParameter( backEffect, "Beat0Amount", beat0Amount );
					THGraphics.SetEffectParameter( backEffect, "Beat1Amount", beat1Amount );
					THGraphics.SetEffectParameter( backEffect, "Beat2Amount", beat2Amount );
					THGraphics.SetEffectParameter( backEffect, "CycleColor0", mParallaxData.mCycleColor0.ToVector4() );
					THGraphics.SetEffectParameter( backEffect, "CycleColor1", mParallaxData.mCycleColor1.ToVector4() );
					THGraphics.SetEffectParameter( backEffect, "CycleColor2", mParallaxData.mCycleColor2.ToVector4() );
				}

				// The blend state comes from the layer's render type.
				spriteBatch.Begin( SpriteSortMode.Immediate, mBlendState, samplerState, DepthStencilState.None, RasterizerState.CullNone, backEffect );

				foreach ( EffectPass pass in backEffect.CurrentTechnique.Passes )
				{
					// The texture is drawn once for every pass in the current technique.
					spriteBatch.Draw( mTexture, drawPos, ( Rectangle )textureRectF, Color.White );

					pass.Apply();
				}

				spriteBatch.End();
			}
		}
	}
}
