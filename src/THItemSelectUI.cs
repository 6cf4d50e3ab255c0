/*
 * Base class for item selection widgets. It stores the content manager, a screen position, the
 * item list and an active flag. Its virtual members default to doing nothing, and Update returns
 * the given index unchanged, so subclasses override only what they need.
 */
#region

using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

#endregion

namespace WelveRex
{
    internal class THItemSelectUI
    {
        #region Members

        protected ContentManager mContent;

        protected int mX = 25;

        protected int mY = 36;

        protected List<THItemData> mItems;

        protected bool mActive = false;

        #endregion

        #region Public Methods

        public THItemSelectUI(ContentManager content, int x, int y, List<THItemData> items)
        {
            mContent = content;
            mX = x;
            mY = y;
            mItems = items;
        }

        public virtual void Shutdown()
        {
        }

        /// <summary>
        /// The cursor sits half an icon width right of mX and one select height below mY, using
        /// THLinearItemSelectUI's sizes.
        /// </summary>
        public virtual Vector2 GetCursorPos()
        {
            return new Vector2(
                mX + (THLinearItemSelectUI.ITEM_ICON_WIDTH >> 1), mY + THLinearItemSelectUI.ITEM_SELECT_HEIGHT);
        }

        public virtual RectangleF GetBounds()
        {
            // By default the bounds are a 2 by 2 box centred on (mX, mY).
            return new RectangleF(mX - 1, mY - 1, 2, 2);
        }

        public virtual void SetActive(bool onoff)
        {
            mActive = onoff;
        }

        /// <summary>
        /// The base Update keeps the selection unchanged by returning currentIndex as given.
        /// </summary>
        public virtual int Update(float elapsedFrames, int currentIndex)
        {
            return currentIndex;
        }

        public virtual void DrawItemSelectTexture(SpriteBatch spriteBatch, Effect effect)
        {
        }

        public virtual void Draw(SpriteBatch spriteBatch, Effect effect)
        {
        }

        #endregion
    }
}
