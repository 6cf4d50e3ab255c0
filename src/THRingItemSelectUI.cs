using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

#if DESKTOP_BUILD
#endif

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    class THRingItemSelectUI : THItemSelectUI
    {
        private enum THRingSelectState : int
        {
            ITEM_SELECT_OPENING,
            ITEM_SELECT_OPEN,
        }

        //
        //  Constants:
        //

        #region Constants
        public const int ITEM_SELECT_HEIGHT = 16;
        public const int ITEM_ICON_WIDTH = 16;

        private static Color RING_DIAL_COLOR = new Color(255, 255, 255, 192);

        private const float OPEN_CLOSE_TICKS = 12;
        private const float REMAIN_OPEN_TICKS = 180;
        private const float STARTING_ANGLE = (float)Math.PI * 1.5f;
        private const float RING_SELECT_DEAD_ZONE = 0.55f;
        private const float RING_SELECT_STICK_RETURN_TOLERANCE = 0.1f;
        private const float ANGLE_FRAME_LERP = 5f;

        #endregion Constants


        //
        //  Private member data:
        //

        #region Private member data

        private Texture2D mRingDial;

        private List<THSprite> mItemSelectSprites;

        private int mSelectedIndex;
        private THRingSelectState mState;

        private float mMinimumRadius;
        private float mMaximumRadius;
        private float mCurrentRadius;
        private float mCurrentAngle;

        private float mOpenCloseTicks;

        private THUIComponent[] mItemButtons = new THUIComponent[5];

        private float mPreviousInputLength = 0f;

        private Vector2 mCursorPos;

        private float mIconDiameter = ITEM_ICON_WIDTH;
        #endregion Private member data

        //
        //  Public Methods:
        //

        #region Public Methods
        public THRingItemSelectUI(ContentManager content, int x, int y, List<THItemData> items, int selectedIndex)
            : base(content, x, y, items)
        {
            mContent = content;
            mX = x;
            mY = y;
            mSelectedIndex = selectedIndex;
            mItemSelectSprites = new List<THSprite>();
            mItems = items;
            mOpenCloseTicks = OPEN_CLOSE_TICKS;
            mState = THRingSelectState.ITEM_SELECT_OPENING;
            mCurrentRadius = mMinimumRadius = mMaximumRadius = 0;

            if (items != null)
            {
                if (items.Count == 0)
                {
                    mCurrentRadius = mMinimumRadius = mMaximumRadius = 0;
                    return;
                }
                else if (items.Count == 1)
                {
                    mCurrentRadius = mMinimumRadius = mMaximumRadius = 0;
                }
                else if (items.Count > 1)
                {
                    mIconDiameter = (float)Math.Sqrt(512);

                    float angle = MathHelper.TwoPi / ((float)items.Count);
                    float halfIcon = mIconDiameter * 0.5f;

                    float sine = (float)Math.Sin(angle * 0.5f);
                    float radius = halfIcon / sine;

                    mCurrentRadius = mMinimumRadius = 0;
                    mMaximumRadius = radius;
                    mCurrentAngle = mSelectedIndex * angle;
                }

                mItemSelectSprites.Clear();

                //this loop creates all of the sprites for each item icon
                for (int i = 0; i < items.Count; ++i)
                {
                    THItemData item = items[i];
                    THSprite itemSprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());
                    itemSprite.PlayAnimation(item.mIconAnimation, true);
                    mItemSelectSprites.Add(itemSprite);
                }

                if (THInput.UsingGamepad())
                {
                    for (int i = 0; i < 5; ++i)
                    {
                        THInputActions inputAction = DalviLin.mGame.mInput.GetActionFromItemIndex(i);
                        mItemButtons[i] = new THUITexturedQuad(content, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(inputAction));
                    }
                }
                else
                {
                    for (int i = 0; i < 5; ++i)
                    {
                        THInputActions inputAction = DalviLin.mGame.mInput.GetActionFromItemIndex(i);
                        mItemButtons[i] = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(inputAction), Vector2.Zero, 64, false);
                        mItemButtons[i].SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
                    }
                }

                mRingDial = content.Load<Texture2D>("Art/Textures/UI/Input/RingDial");
            }
        }

        public float GetMaxRadius()
        {
            return mMaximumRadius;
        }

        internal void SetPosition(Vector2 position)
        {
            mX = (int)position.X;
            mY = (int)position.Y;
        }

        public override Vector2 GetCursorPos()
        {
            return mCursorPos;
        }

        public override void Shutdown()
        {
        }

        public override RectangleF GetBounds()
        {
            return new RectangleF(mX - mMaximumRadius, mY - mMaximumRadius, mMaximumRadius * 2, mMaximumRadius * 2);
        }

        #endregion Public Methods

        private void UpdateOpenClose(float elapsedFrames)
        {
            if (mMinimumRadius == mMaximumRadius)
            {
                return;
            }

            switch (mState)
            {
                case THRingSelectState.ITEM_SELECT_OPENING:
                    {
                        mOpenCloseTicks -= elapsedFrames;

                        if (mOpenCloseTicks <= 0)
                        {
                            mCurrentRadius = mMaximumRadius;
                            mState = THRingSelectState.ITEM_SELECT_OPEN;
                            mOpenCloseTicks = REMAIN_OPEN_TICKS;
                        }
                        else
                        {
                            float t = 1 - mOpenCloseTicks / OPEN_CLOSE_TICKS;
                            mCurrentRadius = MathHelper.Lerp(mMinimumRadius, mMaximumRadius, t);
                        }
                    }
                    break;
            }
        }

        public override int Update(float elapsedFrames, int currentIndex)
        {
            if (mItemSelectSprites.Count == 0)
            {
                return currentIndex;
            }

            UpdateOpenClose(elapsedFrames);

            if (!THInput.UsingGamepad())
            {
                return currentIndex;
            }

            if (mItemSelectSprites.Count == 1)
            {
                mItemSelectSprites[0].SetPosition(new Vector2(mX, mY - ITEM_SELECT_HEIGHT * 0.5f));
                mCursorPos = mItemSelectSprites[0].GetPosition();
                mCurrentRadius = mMinimumRadius = mMaximumRadius = 16;
                return mSelectedIndex;
            }

            if (mItemSelectSprites.Count > 1)
            {
                float angle = MathHelper.TwoPi / ((float)mItemSelectSprites.Count);

                //take the input
                Vector2 stickPos = Vector2.Zero;
                float length;
                DalviLin.mGame.mInput.GetCombinedDirectionalAmount(out stickPos, out length);

                if (length >= RING_SELECT_DEAD_ZONE && length > (mPreviousInputLength - RING_SELECT_STICK_RETURN_TOLERANCE))
                {
                    stickPos.Normalize();
                    float inputAngle = (float)THUtil.GetAngleFromVector(stickPos);
                    inputAngle += (float)Math.PI * 0.5f; //because what I got is actually at the up (-Y) vector, not the right (X) vector

                    if (inputAngle < 0)
                    {
                        inputAngle += MathHelper.TwoPi;
                    }
                    else if (inputAngle >= MathHelper.TwoPi)
                    {
                        inputAngle -= MathHelper.TwoPi;
                    }

                    float angleDifference = inputAngle - mCurrentAngle;
                    if (angleDifference > MathHelper.Pi)
                    {
                        angleDifference -= MathHelper.TwoPi;
                    }
                    else if (angleDifference < -MathHelper.Pi)
                    {
                        angleDifference += MathHelper.TwoPi;
                    }

                    mCurrentAngle += angleDifference / ANGLE_FRAME_LERP;
                    if (mCurrentAngle < 0)
                    {
                        mCurrentAngle += MathHelper.TwoPi;
                    }
                    else if (mCurrentAngle >= MathHelper.TwoPi)
                    {
                        mCurrentAngle -= MathHelper.TwoPi;
                    }

                    float selectFrac = mCurrentAngle / angle;
                    if (selectFrac >= mItemSelectSprites.Count - 0.5f)
                    {
                        selectFrac = 0;
                    }
                    else
                    {
                        selectFrac = THUtil.Round(selectFrac, 1);
                    }
                    int selectIndex = (int)selectFrac;

                    if (selectIndex != mSelectedIndex)
                    {
                        mSelectedIndex = selectIndex;
                        DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                    }

                    mPreviousInputLength = length;
                }
                else
                {
                    //this transitions the angle to point to the item
                    float angleDifference = (mSelectedIndex * angle) - mCurrentAngle;
                    if (angleDifference > MathHelper.Pi)
                    {
                        angleDifference -= MathHelper.TwoPi;
                    }
                    else if (angleDifference < -MathHelper.Pi)
                    {
                        angleDifference += MathHelper.TwoPi;
                    }

                    mCurrentAngle += angleDifference / ANGLE_FRAME_LERP;
                    if (mCurrentAngle < 0)
                    {
                        mCurrentAngle += MathHelper.TwoPi;
                    }
                    else if (mCurrentAngle >= MathHelper.TwoPi)
                    {
                        mCurrentAngle -= MathHelper.TwoPi;
                    }
                }

                //place the icon sprites and select the currently highlighted item
                float tempAngle = STARTING_ANGLE;
                for (int i = 0; i < mItemSelectSprites.Count; ++i)
                {
                    Vector2 spritePos = THUtil.GetVectorFromAngle(tempAngle) * mCurrentRadius;
                    spritePos = spritePos + new Vector2(mX, mY + ITEM_SELECT_HEIGHT * 0.5f);
                    mItemSelectSprites[i].SetPosition(spritePos);
                    tempAngle += angle;

                    if (i == mSelectedIndex)
                    {
                        mItemSelectSprites[i].SetTint(Color.White);
                        mCursorPos = spritePos;
                    }
                    else
                    {
                        mItemSelectSprites[i].SetTint(Color.Gray);
                    }
                }

                return mSelectedIndex;
            }
            return mSelectedIndex;
        }

        public override void DrawItemSelectTexture(SpriteBatch spriteBatch, Effect effect)
        {
        }

        public override void Draw(SpriteBatch spriteBatch, Effect effect)
        {
            if (mItemSelectSprites.Count == 0)
            {
                return;
            }

            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            DalviLin.mGraphics.SetUIViewport(effect);


            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);

            //Draw the dial and ring contents
            if (mItemSelectSprites.Count >= 15)
            {
                RectangleF bounds = new RectangleF(0, 0, mRingDial.Width, mRingDial.Height);
                float a = mCurrentRadius - mIconDiameter * 0.5f - mRingDial.Width * 0.5f;
                if (a > 0)
                {
                    Vector2 origin = new Vector2(mRingDial.Width * 0.5f, mRingDial.Height * 0.5f);
                    Vector2 dialPos = THUtil.GetVectorFromAngle(mCurrentAngle + STARTING_ANGLE);
                    dialPos *= a;
                    dialPos = dialPos + new Vector2(mX, mY);
                    spriteBatch.Draw(mRingDial, dialPos, bounds, RING_DIAL_COLOR, 0, origin, 1f, SpriteEffects.None, 0);
                }
            }

            THHeroType currentHero = DalviLin.GetGameplay().GetHero().GetHeroType();
            var equippedItems = DalviLin.mGame.GetCurrentSave().GetEquippedItems(currentHero);

            for (int i = 0; i < mItemSelectSprites.Count; ++i)
            {
                THSprite itemSprite = mItemSelectSprites[i];
                itemSprite.Draw(spriteBatch);

                Vector2 pos = itemSprite.GetPosition();
                pos.X += 4;
                pos.Y -= 6;
                for (int j = 0; j < 5; ++j)
                {
                    if (mItems[i].mItemRecord.mName == equippedItems[j])
                    {
                        mItemButtons[j].SetPosition(pos);
                        mItemButtons[j].Draw(spriteBatch);
                    }
                }
            }

            spriteBatch.End();
        }
    }
}
