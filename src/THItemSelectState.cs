/*
 * Shows a pause overlay for choosing which usable item the hero will fire. The overlay closes when
 * the item-select action is released or a chosen item is fired. The constructor reads the hero's
 * usable items and last selection from the current save, finds that item's index, and builds the
 * select UI, cursor, name text and a hidden hint line. With no items or no save no UI is built,
 * and Update returns false on its first call. Update keeps the UI's index unwrapped, wraps it into
 * the list to pick the item, and writes each new choice to the save and the HUD at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    /// <summary>
    /// Weapon Select state that's a modified version of the pause menu logic.
    /// </summary>
    class THItemSelectState : DalviLinState
    {
        /// <summary>
        /// Usable items for the hero's type; stays null when there is no current save.
        /// </summary>
        private List<THItemData> mItems = null;
        private THItemSelectUI mItemSelectUI = null;
        /// <summary>
        /// Created only when the save has at least one usable item; without it Draw falls back to
        /// the base draw.
        /// </summary>
        private THSprite mCursor = null;
        private THTextBlock mDescriptiveText = null;
        private THTextBlock mHintTextBlock = null;
        /// <summary>
        /// Name of the chosen item, also used as the prefix of its text key, looked up as the name
        /// plus "_NAME".
        /// </summary>
        private string mSelectedItem = null;
        /// <summary>
        /// Index as the select UI reports it, which may lie outside the list; it is passed back to
        /// the UI each frame and wrapped only when picking the item.
        /// </summary>
        private int mUnwrappedItemIndex = 0;
        private float mFadeTicks = 0;
        /// <summary>
        /// Frames left for the hint line; during the last HINT_FADE_DURATION of them its alpha
        /// fades.
        /// </summary>
        private float mHintTicks = 0;

        private const float HINT_FADE_DURATION = 30;

        private const int ITEM_SELECT_X = 208;
        private const int ITEM_SELECT_Y = 160;

        private const int TEXT_X = 0;
        private const int TEXT_Y = 144;

        private const int HINT_TEXT_X = 0;
        private const int HINT_TEXT_Y = 192;

        private const float FADE_FRAMES = 16.0f;

        public THItemSelectState()
        {
            THHero hero = DalviLin.GetGameplay().GetHero();

            if (DalviLin.mGame.GetCurrentSave() != null)
            {
                // gather a list of useful items the hero has right now
                THHeroType heroType = hero.GetHeroType();

                // get the items for the hero
                mItems = DalviLin.mGame.GetCurrentSave().GetUsableItems(heroType);

                // get the last selected item
                mSelectedItem = DalviLin.mGame.GetCurrentSave().GetLastSelectedItem(heroType);
            
                // create the cursor only if there's items
                if (mItems.Count > 0)
                {
                    mCursor = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
                    mCursor.PlayAnimation("WeaponSelectCursor", true);

                    // Starts centred under the first icon slot, half an icon width right of
                    // ITEM_SELECT_X and one select height below ITEM_SELECT_Y; Update then moves
                    // it to the UI's cursor position.
                    mCursor.SetPosition(new Vector2((ITEM_SELECT_X + (THLinearItemSelectUI.ITEM_ICON_WIDTH >> 1)), ITEM_SELECT_Y + THLinearItemSelectUI.ITEM_SELECT_HEIGHT));
                }
            }

            // SETTINGS SHOULD NOT BE NULL, ESPECIALLY IF THE SAVE IS LOADED.
            THSettingsData settings = DalviLin.mGame.GetSettingsData();            

            // create descriptive text
            mDescriptiveText = new THTextBlock(
                DalviLin.mGame.GetMediumFont(),
                "",
                new Vector2(TEXT_X, TEXT_Y),
                432,
                false,
                1);

            mDescriptiveText.SetAlignment(THTextAlignment.Center);

            // HINT TEXT BLOCK.
            Vector2 hintTextPos = new Vector2(HINT_TEXT_X, HINT_TEXT_Y);

            mHintTextBlock = new THTextBlock(
                DalviLin.mGame.GetMediumFont(),
                "",
                hintTextPos,
                432,
                false,
                1);

            mHintTextBlock.SetAlignment(THTextAlignment.Center);
            mHintTextBlock.SetVisible(false);

            if (mItems != null && mItems.Count > 0)
            {
                // With no remembered item the first usable item is chosen and saved right away;
                // otherwise the remembered item's index is searched for.
                if (mSelectedItem == null)
                {
                    mUnwrappedItemIndex = 0;
                    mSelectedItem = mItems[mUnwrappedItemIndex].mItemRecord.mName;

                    // save this as the last selected item
                    DalviLin.mGame.GetCurrentSave().SetLastSelectedItem(hero.GetHeroType(), mSelectedItem);
                }
                else
                {
                    for (int i = 0; i < mItems.Count; i++)
                    {
                        if (mItems[i].mItemRecord.mName == mSelectedItem)
                        {
                            mUnwrappedItemIndex = i;
                            break;
                        }
                    }
                }

                if (mSelectedItem != null)
                {
                    mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText(mSelectedItem + "_NAME"));
                }

                // create the weapon select
                mItemSelectUI = new THLinearItemSelectUI(DalviLin.GetGameplay().GetContent(), ITEM_SELECT_X, ITEM_SELECT_Y, mItems, mUnwrappedItemIndex);

                // position the hint text block just below the selection UI
                RectangleF weaponSelectBounds = mItemSelectUI.GetBounds();
                hintTextPos.Y = weaponSelectBounds.Bottom + FADE_FRAMES;
                mHintTextBlock.SetPosition(hintTextPos);
            }
        }

        public override void Initialize()
        {
            DalviLin.mGame.SetGameplayPaused(true);
            base.Initialize();            
        }

        public override void Shutdown()
        {
            if (mItemSelectUI != null)
            {
                mItemSelectUI.Shutdown();
            }

            base.Shutdown();
        }

        /// <summary>
        /// Shows the text at full alpha for the given number of frames; Update counts it down,
        /// fades it over the last 30 frames and hides it at zero.
        /// </summary>
        internal void SetHintText(string text, float duration)
        {
            mHintTextBlock.SetText(text);
            mHintTextBlock.SetVisible(true);
            mHintTextBlock.SetAlpha(1.0f);
            mHintTicks = duration;
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // With no select UI there is nothing to choose, so the state ends at once.
            if (mItemSelectUI == null)
            {
                return false;
            }

            // FADE THE SHADE IN 16 TICKS.
            mFadeTicks += elapsedFrames;

            // Caps the shade timer at 16 frames so Draw's fade ratio never passes 1.
            mFadeTicks = Math.Min(mFadeTicks, FADE_FRAMES);

            // E.g. a 90-frame hint stays opaque for 60 frames, and with 15 frames left its alpha
            // is 15 / 30 = 0.5; on reaching zero the counter is held at 0 and the block hidden.
            if (mHintTicks >= 0)
            {
                mHintTicks -= elapsedFrames;

                if (mHintTicks <= 0)
                {
                    mHintTicks = 0;
                    mHintTextBlock.SetVisible(false);
                }
                else if (mHintTicks < HINT_FADE_DURATION)
                {
                    float amount = mHintTicks / HINT_FADE_DURATION;
                    mHintTextBlock.SetAlpha(amount);
                }
            }

            mHintTextBlock.Update(elapsedFrames);
            mDescriptiveText.Update(elapsedFrames);

            THHero hero = DalviLin.GetGameplay().GetHero();

            if (mCursor != null)
            {
                mItemSelectUI.SetActive(true);

                if (mItems.Count > 0)
                {
                    int newIndex = mItemSelectUI.Update(elapsedFrames, mUnwrappedItemIndex);

                    // if we've switched weapons, change the menu accordingly
                    if (newIndex != mUnwrappedItemIndex)
                    {
                        mUnwrappedItemIndex = newIndex;

                        // Wraps the unwrapped index into the list: with 3 items, -1 becomes 2 and
                        // 4 becomes 1.
                        int index = newIndex;

                        // get it so the index is positive
                        while (index < 0)
                        {
                            index += mItems.Count;
                        }

                        // get it so the index is in the range of the item list
                        index = index % mItems.Count;

                        // set the selected weapon
                        mSelectedItem = mItems[index].mItemRecord.mName;

                        // save this as the last selected item
                        DalviLin.mGame.GetCurrentSave().SetLastSelectedItem(hero.GetHeroType(), mSelectedItem);

                        // update the selected weapons
                        DalviLin.GetGameplay().GetHUD().UpdateSelectedItems();

                        mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText(mSelectedItem + "_NAME"));
                    }

                    // position the cursor
                    mCursor.SetPosition(mItemSelectUI.GetCursorPos());
                }

                mCursor.Update(elapsedFrames);
            }

            // exit the inventory screen
            if (DalviLin.mGame.mInput.ActionReleased(THInputActions.ItemSelect))
            {
                DalviLin.mGame.mAudio.mDialogCloseSound.Play();
                DalviLin.mGame.SetGameplayPaused(false);
                return false;
            }

            // use the inventory item
            if (mSelectedItem != null && DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
            {
                THWeapon heroWeapon = hero.GetItem(mSelectedItem);

                if (hero.CanInterruptAttack() && hero.CanFire(heroWeapon))
                {
                    hero.ScheduleFireWeapon(heroWeapon);
                    DalviLin.mGame.SetGameplayPaused(false);
                    return false;
                }

                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
            }

            return true;
        }        

        public override void DrawToCustomRenderTargets(SpriteBatch spriteBatch)
        {
            if (mItemSelectUI == null)
            {
                return;
            }

            // Renders the select UI into its own texture ahead of Draw; skipped when there is no
            // UI.
            mItemSelectUI.DrawItemSelectTexture(spriteBatch, DalviLin.mGame.GetUIEffect());

            base.DrawToCustomRenderTargets(spriteBatch);
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            if (mCursor == null || mItemSelectUI == null)
            {
                return base.Draw(spriteBatch);
            }

            Rectangle rect = THGraphics.DEFAULT_BOUNDS;

            // FADE THE SHADE IN
            float t = mFadeTicks / FADE_FRAMES;

            spriteBatch.Begin(SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetUIEffect());
            spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), rect, Color.Lerp(Color.Transparent, new Color(0.0f, 0.0f, 0.0f, 0.5f), t));
            spriteBatch.End();

            // Draw order gives the layering: shade first, then the select UI, then cursor, name
            // and hint on top.
            mItemSelectUI.Draw(spriteBatch, DalviLin.mGame.GetUIEffect());

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetUIEffect());
            mCursor.Draw(spriteBatch);
            mDescriptiveText.Draw(spriteBatch);
            mHintTextBlock.Draw(spriteBatch);
            spriteBatch.End();

            return base.Draw(spriteBatch);
        }
    }
}
