/*
 * Shows an item's lore in a message box, with the localized name at the top, the item's animated
 * sprite in the middle and a scrollable description below. The constructor derives the text keys
 * from the item record name and starts the sprite's animation. Initialize picks the fonts and
 * reference language from the item's language and the save's translation flags. It then stacks the
 * three parts vertically, sizes the window to fit them and centres it. Update lets up/down input
 * scroll the description once the box is enabled.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    internal class THLoreMessage : THMessageBox {
        private const int ITEM_MESSAGE_Y = 48;
        private const int ITEM_MARGIN_TOP = 16;
        private const int MAX_DESCRIPTION_HEIGHT = 128;
        private const float SCROLL_SPEED = 2f;

        private THTextBlock mNameBlock;
        private string mNameKey;
        private string mDescriptionKey;
        private THItemData mItemData;
        private THSprite mItemSprite;
        private int mTextHeight = MAX_DESCRIPTION_HEIGHT;

        /// <summary>
        /// Text keys are the upper-cased record name plus "_NAME" or "_TEXT". A pickup animation is
        /// preferred for the sprite, and the icon animation is used only when no pickup animation
        /// is set.
        /// </summary>
        public THLoreMessage(THItemData itemData, ContentManager content) : base(null, content) {
            mItemData = itemData;
            mNameKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_NAME";
            mDescriptionKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_TEXT";
            mItemSprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());
            mItemSprite.SetLockToBeat(true);

            if (!String.IsNullOrEmpty(itemData.mPickupAnimation))
                mItemSprite.PlayAnimation(itemData.mPickupAnimation, true);
            else
                mItemSprite.PlayAnimation(itemData.mIconAnimation, true);
        }

        public override void Initialize() {
            Rectangle bounds = DEFAULT_BOUNDS;

            THFont titleFont = null;
            THFont descriptionFont = null;
            THLanguageOption referenceLanguage = DalviLin.mGame.GetLanguage();
            THTextManager textManager = DalviLin.mGame.GetText();

            // Untranslated primordial script and Vykhya render with their own glyph fonts. When
            // the game language is Unicode, the reference language is forced to English for these.
            // With translation on, the description uses the medium font while the title keeps the
            // script font.
            switch (mItemData.mItemLanguage) {
                case THItemLanguage.PrimordialCode:
                    titleFont = DalviLin.mGame.GetPrimordialCodeFont8x8();
                    descriptionFont = titleFont;
                    break;
                case THItemLanguage.PrimordialScript:
                    titleFont = DalviLin.mGame.GetPrimordialScriptFont10x10();
                    if (DalviLin.mGame.GetCurrentSave().mTranslatePrimordial) {
                        descriptionFont = DalviLin.mGame.GetMediumFont();
                    }
                    else {
                        if (DalviLin.mGame.LanguageIsUnicode()) {
                            referenceLanguage = THLanguageOption.English;
                        }

                        descriptionFont = titleFont;
                    }
                    break;
                case THItemLanguage.Vykhya:
                    titleFont = DalviLin.mGame.GetVykhyaFont8x8();
                    if (DalviLin.mGame.LanguageIsUnicode() && !DalviLin.mGame.GetCurrentSave().mTranslateVykhya) {
                        referenceLanguage = THLanguageOption.English;
                    }

                    if (DalviLin.mGame.GetCurrentSave().mTranslateVykhya) {
                        descriptionFont = DalviLin.mGame.GetMediumFont();
                    }
                    else {
                        if (DalviLin.mGame.LanguageIsUnicode()) {
                            referenceLanguage = THLanguageOption.English;
                        }
                        descriptionFont = titleFont;
                    }
                    break;
                default:
                    titleFont = DalviLin.mGame.GetMediumFont();
                    descriptionFont = titleFont;
                    break;
            }

            int maxTextWidth = bounds.Width - (MARGIN_LEFT + MARGIN_RIGHT);
            int cursorY = 0;

            // cursorY tracks the running height of the content from the top of the window, and its
            // final value becomes the window height.
            cursorY += ITEM_MARGIN_TOP;

            string itemName = textManager.GetText(referenceLanguage, mNameKey);
            string itemDescription = textManager.GetText(referenceLanguage, mDescriptionKey);

            mNameBlock = new THTextBlock(descriptionFont, itemName.ToUpper(), Vector2.Zero, maxTextWidth);
            mNameBlock.SetColor(Color.Cyan);
            int itemNameWidth = (int)mNameBlock.GetBounds().Width;
            int itemNameX = (bounds.Width - itemNameWidth) / 2;
            Vector2 itemNamePos = new Vector2(itemNameX, cursorY);
            mNameBlock.SetPosition(itemNamePos);
            AddComponent(mNameBlock);
            cursorY += (int)mNameBlock.GetBounds().Height;

            // This is the extra height the name takes beyond one title-font line, for example a
            // second wrapped line. For a two-line name of height 20 with a line height of 10, the
            // difference is 10.
            float nameBlockLeadHeight = mNameBlock.GetBounds().Height - titleFont.GetLineHeight();

            cursorY += SPACING_Y;
            // The sprite's height is added before it is positioned, so its position is set at the
            // bottom of the space reserved for it.
            cursorY += (int)mItemSprite.GetVisualBounds().Height;

            Vector2 itemSpritePosition = new Vector2(bounds.Width / 2, cursorY);
            THUISprite itemUI = new THUISprite(mItemSprite, itemSpritePosition);
            AddComponent(itemUI);

            cursorY += SPACING_Y;

            // Different fonts mean the description can be shown translated. On Unicode languages
            // it scrolls in the readable font, and otherwise a translating block gets both fonts.
            // With a single font, the script font is used alone.
            if (titleFont != descriptionFont) {
                if (DalviLin.mGame.LanguageIsUnicode()) {
                    mTextBlock = new THScrollingTextBlock(descriptionFont, itemDescription, Vector2.Zero, maxTextWidth, true, 1.5f);
                }
                else {
                    mTextBlock = new THTranslatingTextBlock(descriptionFont, titleFont, itemDescription, Vector2.Zero, maxTextWidth, true, 1.5f);
                }
            }
            else {
                mTextBlock = new THScrollingTextBlock(titleFont, itemDescription, Vector2.Zero, maxTextWidth, true, 1.5f);
            }
            mTextBlock.SetUsePromptCursor(true);
            if (nameBlockLeadHeight > 0f) {
                // Any extra name height is taken out of the description's 128-pixel limit. In the
                // example above, that leaves 118.
                mTextHeight = MAX_DESCRIPTION_HEIGHT - (int)nameBlockLeadHeight;

            }
            mTextBlock.SetMaxHeight((int)mTextHeight);
            Vector2 descriptionBlockPos = new Vector2(MARGIN_LEFT, cursorY);
            // Both branches snap to 8, so the horizontal position is always a multiple of 8.
            descriptionBlockPos.X = THUtil.SnapValue((int)descriptionBlockPos.X, DalviLin.EXTRA_WIDE_SCREEN ? 8 : 8);
            mTextBlock.SetPosition(descriptionBlockPos);
            AddComponent(mTextBlock);
            cursorY += (int)mTextBlock.GetBounds().Height;
            cursorY += SPACING_Y;
            cursorY += MARGIN_BOTTOM;

            bounds.Height = cursorY;
            // The window is centred vertically in a 240-pixel-high area. A height of 200 gives Y =
            // 20.
            bounds.Y = (240 - bounds.Height) / 2;

            mWindowFrame.SetFinalBounds(bounds);
            mBounds = bounds;
        }

        public override void Advance() {
            base.Advance();
        }

        public override void Update(float elapsedFrames) {
            base.Update(elapsedFrames);

            if (!mEnabled)
                return;

            // This cast requires Initialize to have run and the block it built to be a
            // THScrollingTextBlock or a subclass of one; otherwise it throws.
            THScrollingTextBlock textBlock = (THScrollingTextBlock)mTextBlock;

            Vector2 direction;
            float magnitude;
            DalviLin.mGame.mInput.GetCombinedDirectionalAmount(out direction, out magnitude);

            if ((DalviLin.mGame.mInput.ActionDown(THInputActions.Up) ||
                 DalviLin.mGame.mInput.ActionDown(THInputActions.AimUp)) ||
                (DalviLin.mGame.mInput.ActionDown(THInputActions.Down) ||
                 DalviLin.mGame.mInput.ActionDown(THInputActions.AimDown))) {
                float scrollOffset = textBlock.GetScrollOffset();
                // The scroll amount is the vertical stick direction times its magnitude times 2
                // pixels per frame. For example, direction.Y = 1 and magnitude = 1 over 3 frames
                // lower the offset by 6. It only applies while an up or down action is held.
                float scrollDelta = direction.Y * magnitude * SCROLL_SPEED;
                scrollOffset -= scrollDelta * elapsedFrames;
                textBlock.SetScrollOffset(scrollOffset);
            }
        }

        public override void DrawContent(SpriteBatch spriteBatch, Effect effect) {
            THItemLanguage language = mItemData.mItemLanguage;
            base.DrawContent(spriteBatch, effect);
        }

        public override void DrawCustomDrawContent(SpriteBatch spriteBatch) {
            base.DrawCustomDrawContent(spriteBatch);
        }
    }
}
