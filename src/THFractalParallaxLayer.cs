/*
 * Renders an animated fractal into one of two 432×240 render targets, then stretches that target
 * over the draw bounds. PreRender draws into the current buffer, sampling either the loaded
 * texture for JuliaSpiralTechnique or the other buffer, which holds the previous frame's result.
 * Draw shows the current buffer and then swaps the two, so each frame can build on the last;
 * PreRender therefore has to run before Draw within a frame. Update only advances the frame
 * counter that drives time and zoom, and Shutdown returns both buffers to the pool.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	internal class THFractalParallaxLayer : THParallaxLayer
	{
		private Texture2D mTexture = null;

		/// <summary>
		/// Frames elapsed since creation; this drives both shader time and the zoom cycle.
		/// </summary>
		private float mTime = 0;

		private Vector2 mPan = new Vector2(-0.457f, 0.26f);
		private float mZoom = 1.0f;

		private int mBufferWidth = 432;
		private int mBufferHeight = 240;

		private RenderTarget2D mFractalBuffer1 = null;
		private RenderTarget2D mFractalBuffer2 = null;
		/// <summary>
		/// Always one of the two buffers; PreRender writes into it and Draw swaps it.
		/// </summary>
		private RenderTarget2D mCurrentBuffer = null;

		// ------------------------------------------------------------------------
		public THFractalParallaxLayer( ContentManager content, THParallaxData parallaxData ) : base( parallaxData )
		{
			THDebug.Print( THLogPriority.INFO, "Loading BG texture: " + parallaxData.mTextureName );
			mTexture = content.Load<Texture2D>( parallaxData.mTextureName );

			mFractalBuffer1 = THRenderTargetPool.Alloc( mBufferWidth, mBufferHeight, "THFractalParallaxLayer.FractalBuffer1" );
			mFractalBuffer2 = THRenderTargetPool.Alloc( mBufferWidth, mBufferHeight, "THFractalParallaxLayer.FractalBuffer2" );
			mCurrentBuffer = mFractalBuffer1;
		}

		// ------------------------------------------------------------------------
		public override void Shutdown()
		{
			base.Shutdown();

			THRenderTargetPool.Free( ref mFractalBuffer1 );
			THRenderTargetPool.Free( ref mFractalBuffer2 );
		}

		// ------------------------------------------------------------------------
		public override void Update( float elapsedFrames, THCamera camera, RectangleF parallaxBounds )
		{
			base.Update( elapsedFrames, camera, parallaxBounds );

			mTime += elapsedFrames;
		}

		// ------------------------------------------------------------------------
		public override void PreRender( SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds )
		{
			base.PreRender( spriteBatch, camera, parallaxBounds );

			// Rendering goes into the current buffer, not to the screen.
			DalviLin.mGraphics.SetRenderTarget( mCurrentBuffer );

			Effect backEffect = DalviLin.mGame.GetBackgroundEffect();

			if ( backEffect.CurrentTechnique.Name != mParallaxData.mTechnique )
			{
				backEffect.CurrentTechnique = backEffect.Techniques[mParallaxData.mTechnique];
			}

			SamplerState samplerState;
			samplerState = SamplerState.PointWrap;

			RectangleF textureRectF = new RectangleF(0, 0, mCurrentBuffer.Width, mCurrentBuffer.Height);

			THGraphics.SetEffectParameter( backEffect, "RenderTargetSize", textureRectF.Size );
			THGraphics.SetEffectParameter( backEffect, "ViewportSize", textureRectF.Size );

			// Frames become units of 60 frames, so 120 frames gives 2.0, which the data's time
			// scale then multiplies.
			float time = mTime / 60.0f;
			float zoom = mZoom;
			if ( mParallaxData.mFractalData != null )
			{
				time *= mParallaxData.mFractalData.mTimeScale;

				float maxZoom = mParallaxData.mFractalData.mMaxZoom;
				float minZoom = mParallaxData.mFractalData.mMinZoom;
				float zoomFrames = mParallaxData.mFractalData.mZoomFrames;
				// delta = ((sin(π·t/zoomFrames) + 1) / 2)². The zoom reaches maxZoom at t =
				// zoomFrames/2 and minZoom at t = 1.5·zoomFrames, and at t = 0 it is min +
				// 0.25·(max − min). Without data, mZoom is used.
				float delta = ( float )Math.Sin( MathHelper.Pi * mTime / zoomFrames ) + 1.0f;
				delta *= 0.5f;
				delta = ( float )Math.Pow( delta, 2.0f );
				zoom = MathHelper.Lerp( minZoom, maxZoom, delta );
			}

			// Pan is the camera's offset from the bounds centre, scaled by the layer parallax and
			// divided by half the buffer height: 240 right of centre with parallax 0.5 gives 120 /
			// 120 = 1.0.
			Vector2 pan = camera.GetClampedPosition();
			pan -= parallaxBounds.Center;
			pan *= mParallaxData.mParallax;
			pan /= ( textureRectF.Size.Y / 2.0f );

			// Without fractal data, none of these parameters are set, so the effect keeps whatever
			// values it already held.
			if ( mParallaxData.mFractalData != null )
			{
				THGraphics.SetEffectParameter( backEffect, "FractalZoom", zoom );
				// 432 / 240 gives an aspect of 1.8.
				float fractalAspect = textureRectF.Width / textureRectF.Height;
				THGraphics.SetEffectParameter( backEffect, "FractalAspect", fractalAspect );
				THGraphics.SetEffectParameter( backEffect, "FractalCenter", mParallaxData.mFractalData.mCenter );
				THGraphics.SetEffectParameter( backEffect, "FractalPan", pan );
				THGraphics.SetEffectParameter( backEffect, "FractalTime", time );

				THGraphics.SetEffectParameter( backEffect, "FractalColor1", mParallaxData.mFractalData.mColor1 );
				THGraphics.SetEffectParameter( backEffect, "FractalColor2", mParallaxData.mFractalData.mColor2 );
				THGraphics.SetEffectParameter( backEffect, "FractalColor3", mParallaxData.mFractalData.mColor3 );
				THGraphics.SetEffectParameter( backEffect, "FractalColor4", mParallaxData.mFractalData.mColor4 );
			}

			THGraphics.SetEffectParameter( backEffect, "TextureSize", new Vector2( ( float )mTexture.Width, ( float )mTexture.Height ) );

			// Colour stays white here and only alpha follows mAlpha; Draw applies brightness
			// instead.
			Vector4 colorMultiply = new Vector4(1, 1, 1, 1);
			float blend = 0.75f;
			colorMultiply.W *= mAlpha;
			THGraphics.SetEffectParameter( backEffect, "ColorMultiply", colorMultiply );
			THGraphics.SetEffectParameter( backEffect, "ColorOffset", mParallaxData.mColorOffset.ToVector4() );
			THGraphics.SetEffectParameter( backEffect, "FractalBlend", blend );

			// The buffer not being written holds the previous frame's output.
			Texture2D temp;
			if ( mCurrentBuffer == mFractalBuffer1 )
			{
				temp = mFractalBuffer2;
			}
			else
			{
				temp = mFractalBuffer1;
			}

			Texture2D sampleTexture;
			// Only JuliaSpiralTechnique samples the loaded texture; every other technique reads
			// the previous frame.
			if ( mParallaxData.mTechnique == "JuliaSpiralTechnique" )
			{
				sampleTexture = mTexture;
			}
			else
			{
				sampleTexture = temp;
			}

			spriteBatch.Begin( SpriteSortMode.Immediate, BlendState.NonPremultiplied, samplerState, DepthStencilState.None, RasterizerState.CullNone, backEffect );

			Color color = Color.White;

			foreach ( EffectPass pass in backEffect.CurrentTechnique.Passes )
			{
				spriteBatch.Draw( sampleTexture, ( Rectangle )textureRectF, null, color );

				pass.Apply();
			}

			spriteBatch.End();
		}

		// ------------------------------------------------------------------------
		public override void Draw( SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds, float brightness )
		{
			// draw the fractal to the screen
			Rectangle drawBounds = DalviLin.mGraphics.GetDrawBounds();

			SamplerState samplerState;
			// A 240-high buffer is stretched with point sampling; any other height uses linear
			// filtering.
			if ( mBufferHeight != 240 )
			{
				samplerState = SamplerState.LinearClamp;
			}
			else
			{
				samplerState = SamplerState.PointClamp;
			}

			// Brightness 0 tints the output black and 1 leaves it white, darkening the fractal
			// linearly in between.
			Color color = Color.Lerp( Color.Black, Color.White, brightness );
			// No effect is passed, so the buffer is drawn as a plain sprite.
			spriteBatch.Begin( SpriteSortMode.Immediate, mBlendState, samplerState, DepthStencilState.None, RasterizerState.CullNone, null );
			spriteBatch.Draw( mCurrentBuffer, drawBounds, null, color );
			spriteBatch.End();

			// Swapping after drawing makes the next PreRender write into the other buffer and read
			// the one just shown.
			if ( mCurrentBuffer == mFractalBuffer1 )
			{
				mCurrentBuffer = mFractalBuffer2;
			}
			else
			{
				mCurrentBuffer = mFractalBuffer1;
			}
		}
	}
}
