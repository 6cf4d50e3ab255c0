/*
 * Wraps a THSprite as a UI element and forwards visibility, enabled state and updates to it. Each
 * time it is drawn, the sprite is placed at the element's location plus the parent's location plus
 * a sprite offset.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THUISprite : THUIComponent
    {
        private THSprite mSprite;
        private Vector2 mSpriteOffset = Vector2.Zero;

        public THUISprite(THSprite sprite, Vector2 position) : base(position)
        {
            mSprite = sprite;
            // This initial placement ignores any parent; Draw recomputes the position.
            sprite.SetPosition(position + mSpriteOffset);
        }

        public THSprite GetSprite()
        {
            return mSprite;
        }

        /// <summary>
        /// Takes effect on the next Draw.
        /// </summary>
        internal void SetSpriteOffset(Vector2 offset)
        {
            mSpriteOffset = offset;
        }

        public override void SetVisible(bool onoff)
        {
            base.SetVisible(onoff);
            mSprite.SetVisible(onoff);
        }

        public override void SetEnabled(bool onoff)
        {
            base.SetEnabled(onoff);
            // Disabling pauses the sprite rather than dimming it.
            mSprite.SetPaused(!onoff);
        }

        public override void Update(float elapsedFrames)
        {
            if (mVisible)
            {
                mSprite.Update(elapsedFrames);
            }
        }
        
        public override void Draw(SpriteBatch spriteBatch)
        {
            Vector2 pos = mBounds.Location;
            if (mParent != null)
            {
                pos += mParent.GetBounds().Location;
            }

            // The position is refreshed even when the element is hidden.
            mSprite.SetPosition(pos + mSpriteOffset);
            if (mVisible)
            {
                mSprite.Draw(spriteBatch);
            }
        }
    }
}
