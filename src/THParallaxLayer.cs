/*
 * Base class for background layers. It keeps the layer settings, a position moved by a per-frame
 * velocity and optionally clamped, a separate screen position with its own velocity, a blend state
 * chosen from the render type, and an alpha factor. Subclasses override the empty Update,
 * PreRender, Draw and Shutdown hooks and read these fields. The overrides shown call the base
 * Update, so movement and clamping still happen. Velocities are per frame and are scaled by the
 * elapsed frame count passed in.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THParallaxLayer
    {
        /// <summary>
        /// A reference to the caller's object, so later changes to that data show up in this layer.
        /// </summary>
        protected THParallaxData mParallaxData = null;
        protected Vector2 mPosition;
        /// <summary>
        /// Starts at the screen offset and moves by the screen velocity; it is never clamped.
        /// </summary>
        protected Vector2 mScreenPosition;
        protected BlendState mBlendState = BlendState.NonPremultiplied;

        /// <summary>
        /// Set through SetAlpha; subclasses multiply their output alpha by it.
        /// </summary>
        protected float mAlpha = 1.0f;

        // ------------------------------------------------------------------------
        public THParallaxLayer( THParallaxData parallaxData )
        {
            mParallaxData = parallaxData;
            mPosition = Vector2.Zero;
            mScreenPosition = parallaxData.mScreenOffset;

            // Chosen once at construction, so changing mRenderType afterwards does not affect this
            // layer.
            mBlendState = DalviLin.mGraphics.GetBlendState( parallaxData.mRenderType );
        }

        // ------------------------------------------------------------------------
        public virtual void Shutdown()
        {
        }

        // ------------------------------------------------------------------------
        public THParallaxData GetParallaxData()
        {
            return mParallaxData;
        }

        // ------------------------------------------------------------------------
        public THRenderLayer GetRenderLayer()
        {
            return mParallaxData.mRenderLayer;
        }

        // ------------------------------------------------------------------------
        internal void SetAlpha( float alpha )
        {
            mAlpha = alpha;
        }

        // ------------------------------------------------------------------------
        public Vector2 GetPosition()
        {
            return mPosition;
        }

        // ------------------------------------------------------------------------
        internal void SetPosition( Vector2 position )
        {
            mPosition = position;
        }

        // ------------------------------------------------------------------------
        public virtual void Update( float elapsedFrames, THCamera camera, RectangleF parallaxBounds )
        {
            // Velocity is per frame: (2, 0) over 1.5 elapsed frames moves the layer 3 along X.
            mPosition += mParallaxData.mVelocity * elapsedFrames;
            mScreenPosition += mParallaxData.mScreenVelocity * elapsedFrames;

            // clamp position to bounds
            if ( mParallaxData.mEnableBounds == true )
            {
                // Each axis is clamped on its own; a value below the minimum is set to it without
                // being compared to the maximum.
                if ( mPosition.X < mParallaxData.mMinX )
                {
                    mPosition.X = mParallaxData.mMinX;
                }
                else if ( mPosition.X > mParallaxData.mMaxX )
                {
                    mPosition.X = mParallaxData.mMaxX;
                }
                if ( mPosition.Y < mParallaxData.mMinY )
                {
                    mPosition.Y = mParallaxData.mMinY;
                }
                else if ( mPosition.Y > mParallaxData.mMaxY )
                {
                    mPosition.Y = mParallaxData.mMaxY;
                }
            }
        }

        // ------------------------------------------------------------------------
        public virtual void PreRender( SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds )
        {
        }

        // ------------------------------------------------------------------------
        public virtual void Draw( SpriteBatch spriteBatch, THCamera camera, RectangleF parallaxBounds, float brightness )
        {
        }
    }
}
