/*
 * Extends the bitmap layer with a cellular automata renderer whose texture the background shader
 * reads as an extra input. Every override runs its automata step before the base behaviour. Update
 * advances the automata, PreRender draws it, and Draw binds its texture, size and the four breach
 * amounts before the base Draw sets the remaining parameters and draws the bitmap. Shutdown
 * releases the renderer and then the base layer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	internal class THBreachParallaxLayer : THBitmapParallaxLayer
	{
		private THCellularAutomataRenderer mCellularAutomataRenderer = null;

		// ------------------------------------------------------------------------
		public THBreachParallaxLayer( ContentManager content, THParallaxData parallaxData ) : base( content, parallaxData )
		{
			if ( parallaxData.mBreachData == null )
			{
				// Missing breach data is replaced by a default instance written back into the
				// shared parallax data, so Draw can read the four amounts without null checks.
				parallaxData.mBreachData = new THBreachParallaxData();
			}

			// The update period and survive probability are fixed here, not read from the layer
			// data.
			float updatePeriod = 1.0f / 75.0f;
			float surviveProbability = 0.8875f;

			int cellularAutomataWidth = DalviLin.mGraphics.GetCellularAutomataDimensions().X;
			int cellularAutomataHeight = DalviLin.mGraphics.GetCellularAutomataDimensions().Y;
			// The grid size comes from the graphics system, so every breach layer gets the same
			// width and height.
			mCellularAutomataRenderer = new THCellularAutomataRenderer( DalviLin.mGraphics.GetDeviceManager(), content, cellularAutomataWidth, cellularAutomataHeight, updatePeriod, surviveProbability );
		}

		// ------------------------------------------------------------------------
		public override void Shutdown()
		{
			mCellularAutomataRenderer.Shutdown();
			base.Shutdown();
		}

		// ------------------------------------------------------------------------
		internal THCellularAutomataRenderer GetCellularAutomataRenderer()
		{
			return mCellularAutomataRenderer;
		}

		// ------------------------------------------------------------------------
		public override void PreRender( SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds )
		{
			mCellularAutomataRenderer.Draw( spriteBatch );

			base.PreRender( spriteBatch, camera, parallaxBounds );
		}

		// ------------------------------------------------------------------------
		public override void Draw( SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds, float brightness )
		{
			Effect backEffect = DalviLin.mGame.GetBackgroundEffect();
			// Unlike the base, this sets the technique on every call; the base's name check then
			// finds it already selected.
			backEffect.CurrentTechnique = backEffect.Techniques[mParallaxData.mTechnique];

			THGraphics.SetEffectParameter( backEffect, "CellularAutomataTexture", mCellularAutomataRenderer.GetTexture() );
			THGraphics.SetEffectParameter( backEffect, "BreachLayer0Amount", mParallaxData.mBreachData.mBreachLayer0Amount );
			THGraphics.SetEffectParameter( backEffect, "BreachLayer1Amount", mParallaxData.mBreachData.mBreachLayer1Amount );
			THGraphics.SetEffectParameter( backEffect, "BreachLayer2Amount", mParallaxData.mBreachData.mBreachLayer2Amount );
			THGraphics.SetEffectParameter( backEffect, "BreachLayer3Amount", mParallaxData.mBreachData.mBreachLayer3Amount );

			THGraphics.SetEffectParameter( backEffect, "CellularAutomataSize", new Vector2( ( float )mCellularAutomataRenderer.GetWidth(), ( float )mCellularAutomataRenderer.GetHeight() ) );

			DalviLin.mGraphics.SetEffectViewport( backEffect, camera );

			// The parameters set above must be in place before base.Draw, which begins the sprite
			// batch with the same shared effect.
			base.Draw( spriteBatch, camera, parallaxBounds, brightness );
		}

		// ------------------------------------------------------------------------
		public override void Update( float elapsedFrames, THCamera camera, RectangleF parallaxBounds )
		{
			mCellularAutomataRenderer.Update( elapsedFrames );

			base.Update( elapsedFrames, camera, parallaxBounds );
		}
	}
}
