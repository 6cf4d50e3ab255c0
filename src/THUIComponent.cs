/*
 * Holds the state shared by the UI elements here: bounds, an optional parent, colour, alpha,
 * visibility, an enabled flag, a tag and a cursor offset. Subclasses override Update and Draw, and
 * CustomDraw when UsesCustomDraw returns true. The shown subclasses add the parent's location to
 * their own at draw time, so positions are relative to a single parent level. The base hooks do
 * nothing, and GetText returns null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THUIComponent
    {
        /// <summary>
        /// The shown subclasses read only its location; a grandparent's position is never added.
        /// </summary>
        protected THUIComponent mParent;
        protected RectangleF mBounds;
        protected uint mTag = 0;
        /// <summary>
        /// GetCursorPosition adds this to the bounds location without any parent offset.
        /// </summary>
        protected Vector2 mCursorOffset = Vector2.Zero;
        protected Color mColor = Color.White;
        protected float mAlpha = 1.0f;
        protected bool mVisible = true;
        protected bool mEnabled = true;

        public THUIComponent()
        {
        }

        public THUIComponent(RectangleF bounds)
        {
            mBounds = bounds;
        }

        /// <summary>
        /// Starts with zero size; subclasses set the width and height from their content.
        /// </summary>
        public THUIComponent(Vector2 position)
        {
            mBounds = new RectangleF(position.X, position.Y, 0, 0);
        }

        internal virtual void Shutdown()
        {
        }

        public virtual void SetVisible(bool onoff)
        {
            mVisible = onoff;
        }

        public bool GetVisible()
        {
            return mVisible;
        }

        /// <summary>
        /// Shown subclasses that return true begin their own batches in CustomDraw instead of
        /// drawing into a batch begun elsewhere.
        /// </summary>
        public virtual bool UsesCustomDraw()
        {
            return false;
        }

        public virtual void SetPosition(Vector2 position)
        {
            mBounds.Location = position;
        }

        public Vector2 GetPosition()
        {
            return mBounds.Location;
        }

        internal void SetTag(uint tag)
        {
            mTag = tag;
        }

        internal uint GetTag()
        {
            return mTag;
        }

        public Vector2 GetCursorPosition()
        {
            return mBounds.Location + mCursorOffset;
        }

        internal void SetCursorOffset(Vector2 cursorOffset)
        {
            mCursorOffset = cursorOffset;
        }

        public virtual void SetBounds(RectangleF bounds)
        {
            mBounds = bounds;
        }

        public RectangleF GetBounds()
        {
            return mBounds;
        }

        internal void SetColor(Color color)
        {
            mColor = color;
        }

        public Color GetColor()
        {
            return mColor;
        }

        public virtual void SetAlpha(float alpha)
        {
            mAlpha = alpha;
        }

        public float GetAlpha()
        {
            return mAlpha;
        }

        internal virtual void SetParent(THUIComponent parent)
        {
            mParent = parent;
        }

        public virtual void SetEnabled(bool onoff)
        {
            mEnabled = onoff;
        }

        public bool GetEnabled()
        {
            return mEnabled;
        }

        public virtual void SetText(string text)
        {
        }

        public virtual string GetText()
        {
            return null;
        }

        public virtual void Update(float elapsedFrames)
        {
        }

        public virtual void Draw(SpriteBatch spriteBatch)
        {
        }

        public virtual void CustomDraw(SpriteBatch spriteBatch, RasterizerState rasterizerState)
        {
        }
    }
}
