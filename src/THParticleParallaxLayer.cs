/*
 * Background layer that shows a particle system moving with parallax. The constructor builds a
 * spawner from named spawner data, takes its buffer and attaches a THWrapParticlePlugin that runs
 * after each buffer update. Each Update advances the spawner, moves the plugin's bounds to the
 * parallax-scaled camera area (or keeps fixed user bounds) and then updates the buffer. Draw
 * renders the buffer at the same parallax viewport.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THParticleParallaxLayer : THParallaxLayer
    {
        THParticleBuffer mParticleBuffer = null;
        THParticleSpawner mParticleSpawner = null;
        THWrapParticlePlugin mWrapParticlePlugin = null;

        #region Constructor

        public THParticleParallaxLayer(ContentManager content, THParallaxData parallaxData)
            : base(parallaxData)
        {
            THParticleSpawnerData spawnerData = DalviLin.GetPrimaryState().GetEffectsManager().GetParticleManager().GetSpawnerData(parallaxData.mParticleData.mSpawnerName);
            mParticleSpawner = new THParticleSpawner(content, spawnerData, DalviLin.mGame.GetSpriteEffect());
            mParticleBuffer = mParticleSpawner.GetBuffer();
            mParticleSpawner.SetEmissionScale(1.0f);
            mParticleSpawner.SetPosition(Vector2.Zero);

            RectangleF bounds;
            THParticleParallaxBoundsType boundsType = mParallaxData.mParticleData.mBoundsType;

            if (boundsType == THParticleParallaxBoundsType.USER_BOUNDS)
            {
                bounds = mParallaxData.mParticleData.mBounds;
            }
            else
            {
                // Starting bounds for camera mode only; Update replaces them every frame.
                bounds = (RectangleF)DalviLin.GetPrimaryState().GetCamera().GetPixelBounds();
            }

            mWrapParticlePlugin = new THWrapParticlePlugin(bounds);
            mParticleBuffer.AddPostUpdatePlugin(mWrapParticlePlugin);
        }

        #endregion // Constructor

        #region Public Methods

        public override void Shutdown()
        {
            mParticleBuffer.Shutdown();
            base.Shutdown();
        }

        public override void Update(float elapsedFrames, THCamera camera, RectangleF parallaxBounds)
        {
            base.Update(elapsedFrames, camera, parallaxBounds);

            mParticleSpawner.Update(elapsedFrames);

            THParticleParallaxBoundsType boundsType = mParallaxData.mParticleData.mBoundsType;
            RectangleF bounds;

            if (boundsType == THParticleParallaxBoundsType.USER_BOUNDS)
            {
                bounds = mParallaxData.mParticleData.mBounds;
            }
            else
            {
                // Camera-mode bounds use the same truncated, parallax-scaled top-left as Draw,
                // widened by 16 pixels, so they follow what this layer shows. Example: camera
                // top-left (320,100) with parallax (0.5,0.5) places the bounds at (160,50).
                bounds = new RectangleF();
                bounds.Location = camera.GetTopLeft() * mParallaxData.mParallax;
                bounds.Location = new Vector2(((int)bounds.Location.X), ((int)bounds.Location.Y));
                bounds.Width = camera.GetSize().X;
                bounds.Height = camera.GetSize().Y;
                bounds.Inflate(16.0f, 16.0f);
            }

            // Bounds are set before the buffer update, so the post-update plugin works with this
            // frame's area.
            mWrapParticlePlugin.SetBounds(bounds);
            mParticleBuffer.Update(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds, float brightness)
        {
            Effect backgroundEffect = DalviLin.mGame.GetSpriteEffect();

            // Compute view port for parallax
            Vector2 viewportPos = camera.GetTopLeft();
            viewportPos *= mParallaxData.mParallax;
            viewportPos.X = (int)viewportPos.X;
            viewportPos.Y = (int)viewportPos.Y;

            // Set technique parameters
            Vector4 ColorMultiply = mParallaxData.mColorMultiply.ToVector4() * brightness;

            // The buffer is drawn by passing the graphics device rather than a SpriteBatch, so the
            // depth, rasterizer, sampler and blend states are set here directly.
            GraphicsDevice graphicsDevice = DalviLin.mGame.GraphicsDevice;
            graphicsDevice.DepthStencilState = DepthStencilState.None;
            graphicsDevice.RasterizerState = RasterizerState.CullNone;
            graphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
            graphicsDevice.BlendState = mBlendState;

            // The layer's alpha reaches the particles by being folded into the brightness passed
            // here.
            mParticleBuffer.SetBrightness(brightness * mAlpha);

            if (mParticleBuffer.GetAliveCount() > 0)
            {
                mParticleBuffer.Draw(graphicsDevice, viewportPos, camera.GetSize());
            }

            // Resets the sprite effect's viewport to the camera once the particle draw is done.
            DalviLin.mGraphics.SetEffectViewport(DalviLin.mGame.GetSpriteEffect(), camera);
        }

        #endregion // Public Methods
    }
}
