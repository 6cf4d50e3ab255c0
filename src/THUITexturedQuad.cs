/*
 * Draws a texture stretched to the element's bounds, optionally flipped horizontally and dimmed
 * when disabled. Assigning a texture resizes the bounds to the texture's pixel size, so the
 * texture only stretches after a later SetBounds.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THUITexturedQuad : THUIComponent
    {
        private Texture2D mTexture;
        private bool mFlip = false;

        public THUITexturedQuad()
        {
        }

        /// <summary>
        /// Loads the texture through the content manager and sizes the bounds to it.
        /// </summary>
        public THUITexturedQuad(ContentManager content, string path)
        {
            mTexture = content.Load<Texture2D>(path);
            SetTexture(mTexture);
        }

        internal void SetTexture(Texture2D texture)
        {
            mTexture = texture;
            // A null texture zeroes the size, and Draw then draws nothing.
            if (texture != null)
            {
                mBounds.Width = mTexture.Width;
                mBounds.Height = mTexture.Height;
            }
            else
            {
                mBounds.Width = 0;
                mBounds.Height = 0;
            }
        }

        internal Texture2D GetTexture()
        {
            return mTexture;
        }

        internal void SetFlip(bool onoff)
        {
            mFlip = onoff;
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            RectangleF b = mBounds;
            if (mParent != null)
            {
                // Offsets by the parent's position, which is its bounds location.
                b.Offset(mParent.GetPosition());
            }
            if (mTexture != null)
            {
                Color color = mColor;
                // Alpha is set from mAlpha before the RGB is halved for the disabled state; the
                // halving leaves alpha untouched.
                color.A = (byte)(255.0f * mAlpha);
                if (!mEnabled)
                {
                    color.R >>= 1;
                    color.G >>= 1;
                    color.B >>= 1;
                }
                if (mFlip)
                {
                    // Flipped drawing uses the full texture with no rotation, a zero origin and
                    // zero layer depth.
                    spriteBatch.Draw(mTexture, (Rectangle)b, null, color, 0.0f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0.0f);
                }
                else
                {
                    spriteBatch.Draw(mTexture, (Rectangle)b, color);
                }
            }
        }
    }
}
