/*
 * Shows a horizontal strip of item icons with a sliding cursor, used to pick an item by index. The
 * constructor lays one sprite per item side by side and sizes an offscreen render target to hold
 * the whole row. DrawItemSelectTexture paints the icons and the equipped-slot key labels into that
 * target. Draw then copies a window of the current width, centred on the cursor, to the screen.
 * Each Update first handles left/right input, which moves the cursor and returns the new index. It
 * then widens the window from one icon to its full width over the opening animation.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    /// <summary>
    /// The caller keeps the selected index; this class only moves the cursor and returns an index
    /// one step left or right of the one passed in.
    /// </summary>
    internal class THLinearItemSelectUI : THItemSelectUI {
        public static int ITEM_SELECT_HEIGHT = 16;
        public static int ITEM_ICON_WIDTH = 16;

        private const int ITEM_SELECT_BG_STROKE = 2;
        private const float CURSOR_SLIDE_TICKS = 6f;
        private const float CONTINUOUS_SLIDE_TICKS = 4f;
        private const float CONTINUOUS_SLIDE_HOLD_DURATION = 15f;
        private const float OPEN_CLOSE_TICKS = 16f;
        private const float REMAIN_OPEN_TICKS = 180f;

        private RenderTarget2D mRenderTarget;
        private THUIComponent mItem1Button;
        private THUIComponent mItem2Button;
        private THUIComponent mItem3Button;
        private List<THSprite> mItemSelectSprites;
        private THLinearItemSelectState mState;

        private float mCursorSlideTicks;
        private float mWeaponSelectButtonHeldTicks;
        private float mCurrentCursorPos;
        private float mTargetCursorPos;
        private float mPreviousCursorPos;
        private float mMinimumWidth;
        private float mMaximumWidth;
        private float mCurrentWidth;

        private float mOpenCloseTicks;
        /// <summary>
        /// Duration of the slide in progress. Each branch that starts a slide sets it before
        /// calling BeginWeaponSelectScroll, because that method copies it into mCursorSlideTicks.
        /// </summary>
        private float mMaxSlideTicks = CONTINUOUS_SLIDE_TICKS;

        private enum THLinearItemSelectState {
            ITEM_SELECT_OPENING,
            ITEM_SELECT_OPEN,
        }

        public THLinearItemSelectUI(ContentManager content, int x, int y, List<THItemData> items, int selectedIndex) : base(content, x, y, items) {
            mItemSelectSprites = new List<THSprite>();
            mOpenCloseTicks = OPEN_CLOSE_TICKS;
            mState = THLinearItemSelectState.ITEM_SELECT_OPENING;
            // A null or empty list leaves the width at 0. Update and both draw methods test for
            // that and return early, so they never touch the render target that is not allocated
            // in that case.
            mCurrentWidth = mMinimumWidth = mMaximumWidth = 0f;

            if (items == null)
                return;

            if (items.Count == 0) {
                mCurrentWidth = mMinimumWidth = mMaximumWidth = 0f;
                return;
            }
            else if (items.Count == 1)
                mCurrentWidth = mMinimumWidth = mMaximumWidth = ITEM_ICON_WIDTH;
            else if (items.Count > 1) {
                mCurrentWidth = mMinimumWidth = ITEM_ICON_WIDTH;
                mMaximumWidth = items.Count * ITEM_ICON_WIDTH;
                // With several items the window opens to at least three icons wide. For example, 2
                // items give max(32, 48) = 48, wider than the 32-pixel target, and 5 items give
                // 80.
                mMaximumWidth = Math.Max(mMaximumWidth, 3 * ITEM_ICON_WIDTH);
            }

            // The target holds exactly one 16x16 cell per item, left to right in list order,
            // matching the sprite positions set below.
            THRenderTargetPool.Realloc(ref mRenderTarget,
                                        items.Count * ITEM_ICON_WIDTH,
                                        ITEM_SELECT_HEIGHT,
                                        "ItemSelectUI_RenderTarget", RenderTargetUsage.DiscardContents);
            mItemSelectSprites.Clear();
            for (int i = 0; i < items.Count; ++i) {
                THItemData id = items[i];
                THSprite sprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());

                String itemName = id.mItemRecord.mName;
                if (itemName.StartsWith("PowerMatrix")) {
                    // The last character of the name is read as a 1-based digit, so "PowerMatrix2"
                    // reads slot 1 of the save's power matrix contents.
                    int matrixId = int.Parse(itemName.Substring(itemName.Length - 1)) - 1;
                    // Contents other than NONE and HEALTH match no case, so no animation is
                    // started on the sprite here.
                    switch (DalviLin.mGame.GetCurrentSave().mPowerMatrixContents[matrixId]) {
                        case THPowerMatrixContents.NONE:
                            sprite.PlayAnimation(id.mIconAnimation);
                            break;
                        case THPowerMatrixContents.HEALTH:
                            sprite.PlayAnimation("PowerMatrixHealth");
                            break;
                    }
                }
                else
                    sprite.PlayAnimation(id.mIconAnimation);

                // The x value is the centre of cell i, so i = 2 sits at 40. The y value is the
                // strip's full height.
                sprite.SetPosition(new Vector2(i * ITEM_ICON_WIDTH + ITEM_ICON_WIDTH * 0.5f, ITEM_SELECT_HEIGHT));
                mItemSelectSprites.Add(sprite);
            }

            // The input mode is read once here. Gamepad users get button icon textures and
            // keyboard users get the bound key text, and the choice stays fixed for the life of
            // this object.
            if (THInput.UsingGamepad()) {
                mItem1Button = new THUITexturedQuad(content, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Item1));
                mItem2Button = new THUITexturedQuad(content, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Item2));
                mItem3Button = new THUITexturedQuad(content, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Item3));
            }
            else {
                mItem1Button = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Item1), Vector2.Zero, 64, false);
                mItem1Button.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
                mItem2Button = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Item2), Vector2.Zero, 64, false);
                mItem2Button.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
                mItem3Button = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Item3), Vector2.Zero, 64, false);
                mItem3Button.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
            }

            // Setting the current position to the target as well means the cursor starts on the
            // selected cell without sliding there.
            mTargetCursorPos = selectedIndex * ITEM_ICON_WIDTH;
            mCurrentCursorPos = mTargetCursorPos;
        }

        public override void Shutdown() {
            // Only the reference is dropped; nothing here disposes the target or returns it to the
            // pool.
            mRenderTarget = null;
        }

        public override RectangleF GetBounds() {
            // The rectangle matches the fully open window, centred on the cell drawn at mX. With a
            // maximum width of 80, it starts at mX - 32, so the middle 16 pixels line up with mX.
            return new RectangleF(mX - (mMaximumWidth - ITEM_ICON_WIDTH) * 0.5f, mY, mMaximumWidth, ITEM_SELECT_HEIGHT);
        }

        /// <summary>
        /// Starts one cursor step. The slide begins from wherever the cursor is now, even
        /// mid-slide, so a new step does not snap. Left is tested before right, so holding both
        /// moves left. The select sound plays on every call, whichever way the cursor moves.
        /// </summary>
        private int BeginWeaponSelectScroll(int currentIndex) {
            int newCurrentIndex = currentIndex;

            mCursorSlideTicks = mMaxSlideTicks;
            mPreviousCursorPos = mCurrentCursorPos;
            if (DalviLin.mGame.mInput.ActionDown(THInputActions.Left) ||
                DalviLin.mGame.mInput.ActionDown(THInputActions.AimLeft)) {
                newCurrentIndex = currentIndex - 1;
                mTargetCursorPos = newCurrentIndex * ITEM_ICON_WIDTH;
            }
            else if (DalviLin.mGame.mInput.ActionDown(THInputActions.Right) ||
                     DalviLin.mGame.mInput.ActionDown(THInputActions.AimRight)) {
                newCurrentIndex = currentIndex + 1;
                mTargetCursorPos = newCurrentIndex * ITEM_ICON_WIDTH;
            }

            DalviLin.mGame.mAudio.mGenericSelectSound.Play();

            return newCurrentIndex;
        }

        /// <summary>
        /// Returns the index after input. A press starts a 6-tick slide. Holding the direction adds
        /// up ticks, and once the current slide ends with 15 or more ticks held, a 4-tick repeat
        /// slide starts. Releasing resets the count.
        /// </summary>
        private int UpdateScroll(float elapsedFrames, int currentIndex) {
            int newCurrentIndex = currentIndex;
            // A strip of zero or one item ignores input entirely.
            if (mItems.Count <= 1)
                return newCurrentIndex;

            if (mActive && (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Left) ||
                             DalviLin.mGame.mInput.ActionDepressed(THInputActions.AimLeft) ||
                             DalviLin.mGame.mInput.ActionDepressed(THInputActions.Right) ||
                             DalviLin.mGame.mInput.ActionDepressed(THInputActions.AimRight))) {
                mMaxSlideTicks = CURSOR_SLIDE_TICKS;
                newCurrentIndex = BeginWeaponSelectScroll(currentIndex);
            }
            else if (mActive && (DalviLin.mGame.mInput.ActionDown(THInputActions.Left) ||
                                  DalviLin.mGame.mInput.ActionDown(THInputActions.AimLeft) ||
                                  DalviLin.mGame.mInput.ActionDown(THInputActions.Right) ||
                                  DalviLin.mGame.mInput.ActionDown(THInputActions.AimRight)))
                mWeaponSelectButtonHeldTicks += elapsedFrames;
            else
                mWeaponSelectButtonHeldTicks = 0f;

            if (mCursorSlideTicks > 0f) {
                mCursorSlideTicks -= elapsedFrames;
                mCursorSlideTicks = Math.Max(mCursorSlideTicks, 0f);

                // Progress runs from 0 to 1 as ticks run out. With a 6-tick slide from 0 to 16, 4
                // remaining ticks give progress 1/3 and a cursor at about 5.3.
                float slideProgress = 1f - (mCursorSlideTicks / mMaxSlideTicks);
                mCurrentCursorPos = MathHelper.Lerp(mPreviousCursorPos, mTargetCursorPos, slideProgress);
            }
            else {
                mCurrentCursorPos = mTargetCursorPos;
                mCursorSlideTicks = 0f;

                if (mWeaponSelectButtonHeldTicks >= CONTINUOUS_SLIDE_HOLD_DURATION) {
                    // The hold count is clamped at the threshold rather than reset. While the
                    // direction stays held, each finished repeat slide meets the threshold again
                    // and starts the next 4-tick step at once.
                    mWeaponSelectButtonHeldTicks = CONTINUOUS_SLIDE_HOLD_DURATION;
                    mMaxSlideTicks = CONTINUOUS_SLIDE_TICKS;
                    newCurrentIndex = BeginWeaponSelectScroll(currentIndex);
                }
            }

            return newCurrentIndex;
        }

        /// <summary>
        /// Widens the window from one icon to its full width over 16 ticks, then enters the open
        /// state with a 180-tick counter. No case handles the open state, so nothing changes after
        /// that. With 80 as the maximum and 12 ticks left, progress is 0.25 and the width is 16 +
        /// 0.25 * 64 = 32.
        /// </summary>
        private void UpdateOpenClose(float elapsedFrames) {
            // Equal widths (a single item) have nothing to animate.
            if (mMinimumWidth == mMaximumWidth)
                return;

            switch (mState) {
                case THLinearItemSelectState.ITEM_SELECT_OPENING: {
                        mOpenCloseTicks -= elapsedFrames;
                        if (mOpenCloseTicks <= 0f) {
                            mCurrentWidth = mMaximumWidth;

                            mState = THLinearItemSelectState.ITEM_SELECT_OPEN;
                            mOpenCloseTicks = REMAIN_OPEN_TICKS;
                        }
                        else {
                            float slideProgress = 1f - (mOpenCloseTicks / OPEN_CLOSE_TICKS);
                            mCurrentWidth = MathHelper.Lerp(mMinimumWidth, mMaximumWidth, slideProgress);
                        }
                        break;
                    }
            }
        }

        public override int Update(float elapsedFrames, int currentIndex) {
            if (mCurrentWidth == 0)
                return currentIndex;

            // Scrolling runs before the width animation, so input during the opening still moves
            // the cursor.
            int newCurrentIndex = UpdateScroll(elapsedFrames, currentIndex);
            UpdateOpenClose(elapsedFrames);

            // Sprites are updated every frame so their icon animations keep playing.
            for (int i = 0; i < mItemSelectSprites.Count; ++i)
                mItemSelectSprites[i].Update(elapsedFrames);

            return newCurrentIndex;
        }

        /// <summary>
        /// Redraws the whole strip into the render target, which was created with DiscardContents.
        /// It is meant to run before Draw in the frame, since Draw only samples this target.
        /// </summary>
        public override void DrawItemSelectTexture(SpriteBatch spriteBatch, Effect effect) {
            if (mCurrentWidth == 0)
                return;

            DalviLin.mGraphics.SetRenderTarget(mRenderTarget);
            DalviLin.mGame.GraphicsDevice.Clear(Color.Transparent);

            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            THGraphics.SetEffectParameter(effect, "RenderTargetSize", new Vector2(mRenderTarget.Width, mRenderTarget.Height));
            THGraphics.SetEffectParameter(effect, "ViewportSize", new Vector2(mRenderTarget.Width, mRenderTarget.Height));
            THHeroType heroType = DalviLin.GetGameplay().GetHero().GetHeroType();
            // Entries 0 to 2 are the hero's equipped items. A cell whose item name matches one of
            // them gets that slot's key label. An item matching several entries gets several
            // labels at the same spot.
            string[] equippedItems = DalviLin.mGame.GetCurrentSave().GetEquippedItems(heroType);

            // An alpha blend is used over the transparent clear. The icons are blended into the strip
            // pixels, and the key labels are drawn after each icon, on top of it.
            spriteBatch.Begin(SpriteSortMode.Deferred,
                               BlendState.NonPremultiplied,
                               SamplerState.PointClamp,
                               DepthStencilState.None,
                               RasterizerState.CullNone,
                               effect);

            for (int i = 0; i < mItemSelectSprites.Count; ++i) {
                THSprite sprite = mItemSelectSprites[i];
                sprite.Draw(spriteBatch);

                Vector2 buttonDisplayPos = sprite.GetPosition();
                // Labels sit 4 pixels right of and 6 pixels above the sprite position. For the
                // cell at (8, 16), that is (12, 10).
                buttonDisplayPos.X += 4f;
                buttonDisplayPos.Y -= 6;

                if (mItems[i].mItemRecord.mName == equippedItems[0]) {
                    mItem1Button.SetPosition(buttonDisplayPos);
                    mItem1Button.Draw(spriteBatch);
                }

                if (mItems[i].mItemRecord.mName == equippedItems[1]) {
                    mItem2Button.SetPosition(buttonDisplayPos);
                    mItem2Button.Draw(spriteBatch);
                }

                if (mItems[i].mItemRecord.mName == equippedItems[2]) {
                    mItem3Button.SetPosition(buttonDisplayPos);
                    mItem3Button.Draw(spriteBatch);
                }
            }

            spriteBatch.End();
        }

        public override void Draw(SpriteBatch spriteBatch, Effect effect) {
            if (mCurrentWidth == 0)
                return;

            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            DalviLin.mGraphics.SetUIViewport(effect);

            spriteBatch.Begin(SpriteSortMode.Deferred,
                               BlendState.NonPremultiplied,
                               SamplerState.PointWrap,
                               DepthStencilState.None,
                               RasterizerState.CullNone,
                               effect);

            // The source rectangle is the window centred on the cursor. With the cursor at 32
            // (index 2) and a width of 48, it covers x 16 to 64, which is items 1 to 3. At index 0
            // the source starts at -16, and the PointWrap sampler wraps it so the last item shows
            // on the left.
            RectangleF invertedSource = new Rectangle((int)mCurrentCursorPos, 0, (int)mCurrentWidth, ITEM_SELECT_HEIGHT);
            invertedSource.X -= (int)((mCurrentWidth - ITEM_ICON_WIDTH) * 0.5f);
            Vector2 invertedDest = new Vector2(mX, mY);
            // The destination moves left by the same amount, so the cursor's cell always lands at
            // mX.
            invertedDest.X -= (int)((mCurrentWidth - ITEM_ICON_WIDTH) * 0.5f);
            spriteBatch.Draw(mRenderTarget, invertedDest, invertedSource, Color.White);

            spriteBatch.End();
        }
    }
}
