/*
 * Builds a message box that presents one item: its localized name, an animated sprite, a
 * description, optional weapon stats and input prompts for selecting or using it. The constructor
 * inspects the item's record type to pick text keys, a fragment count suffix, prompt components
 * and weapon stats, and creates the sprite. Initialize, which depends on all of that constructor
 * state, then stacks components top to bottom with a running yOffset. The private layout helpers
 * take that offset and advance it. Initialize finally sizes the window to the total height and
 * centres it vertically.
 */
#region

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

#endregion

namespace WelveRex
{
    internal class THItemAquiredMessage : THMessageBox
    {
        #region Constants

        public static int ITEM_MESSAGE_Y = 48;

        /// <summary>
        /// Vertical gap added above the name block, the first step of Initialize's running yOffset.
        /// </summary>
        public static int ITEM_MARGIN_TOP = 16;

        #endregion

        #region Members

        private THTextBlock mNameBlock;

        private THTextBlock mSelectLabel;

        private THTextBlock mDamageLabel;

        private THTextBlock mProjectileSpeedLabel;

        private THTextBlock mCooldownLabel;

        private string mNameKey;

        private string mDescriptionKey;

        /// <summary>
        /// Suffix appended to the localized name, such as " (2/4)" for fragments; it stays empty
        /// for every other item type.
        /// </summary>
        private string mItemCount;

        /// <summary>
        /// Stays -1 unless a TOOL is already assigned to a slot; LayoutSelectInstruction reads it
        /// to choose between plain select and select-and-assign wording.
        /// </summary>
        private int mEquippedItemIndex = -1;

        /// <summary>
        /// Damage, projectile speed and cooldown are filled only for TOOL and USABLE items that
        /// resolve to a weapon; mDamage above zero is what makes Initialize show the stats section
        /// at all.
        /// </summary>
        private int mDamage;

        private float mProjectileSpeed;

        private float mCooldown;

        private THItemData mItemData;

        private THSprite mItemSprite;

        /// <summary>
        /// Upper limit for the description block's height, reduced in Initialize by however much
        /// the name block exceeds one line.
        /// </summary>
        private const int MAX_DESCRIPTION_HEIGHT = 128;

        /// <summary>
        /// Use prompt, set for USABLE items and for TOOL items already assigned to a slot; when
        /// non-null Initialize adds a use line after the select line.
        /// </summary>
        private THUIComponent mUseButtonQuad1;

        private THUIComponent mUseButtonQuad2;

        /// <summary>
        /// Either a gamepad button texture or a coloured digit for the quick-select key; left null
        /// when neither applies, and then no select line is laid out.
        /// </summary>
        private THUIComponent mSelectButtonQuad;

        #endregion

        #region Public Methods

        /// <summary>
        /// quickSelect is a zero-based slot index, or -1 when the item has no quick-select slot.
        /// </summary>
        public THItemAquiredMessage(THItemData itemData, ContentManager content, int quickSelect)
            : base((string)null, content)
        {
            mItemData = itemData;

            // Turns the slot into the digit shown on screen: slots 0 to 8 become 1 to 9, and slot
            // 9 wraps to 0.
            if (quickSelect != -1)
            {
                quickSelect = (quickSelect + 1) % 10;
            }

            // mItemCount stays empty unless a fragment case below sets it, so Initialize can
            // always append it to the name.
            mItemCount = "";
            mNameKey = "";
            mDescriptionKey = "";

            switch (mItemData.mItemRecord.mType)
            {
                case THItemType.TOOL:

                    // Check to see if the item is already assigned
                    mEquippedItemIndex = (int)DalviLin.mGame.GetCurrentSave().GetEquippedIndex(
                        DalviLin.GetGameplay().GetHero().GetHeroType(), mItemData.mItemRecord.mName);

                    // An assigned tool shows the prompt for the action bound to its slot; only an
                    // unassigned tool gets a select prompt.
                    if (mEquippedItemIndex != -1)
                    {
                        THInputActions action = DalviLin.mGame.mInput.GetActionFromItemIndex(mEquippedItemIndex);
                        mUseButtonQuad1 = DalviLin.mGame.mInput.CreateUIComponentFromAction(content, action);
                    }
                    else if (THInput.UsingGamepad())
                    {
                        // With a gamepad the ItemSelect button icon is shown; on keyboard the
                        // digit appears only when a slot was given, otherwise no select prompt
                        // exists.
                        mSelectButtonQuad = new THUITexturedQuad(
                            content, 
                            "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.ItemSelect));
                    }
                    else if (quickSelect != -1)
                    {
                        mSelectButtonQuad = new THTextBlock(
                            DalviLin.mGame.GetMediumFont(), 
                            quickSelect.ToString(), 
                            Vector2.Zero, 
                            64, 
                            false, 
                            1.0f);
                        mSelectButtonQuad.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
                    }

                    mNameKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_NAME";
                    mDescriptionKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_DESCRIPTION";
                    break;
                case THItemType.USABLE:
                    // Usable items always get the UseSelected prompt, and also a select prompt
                    // under the same gamepad or keyboard rules as tools.
                    mUseButtonQuad1 = DalviLin.mGame.mInput.CreateUIComponentFromAction(content, THInputActions.UseSelected);

                    mNameKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_NAME";
                    mDescriptionKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_DESCRIPTION";

                    if (THInput.UsingGamepad())
                    {
                        mSelectButtonQuad = new THUITexturedQuad(
                            content, 
                            "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.ItemSelect));
                    }
                    else if (quickSelect != -1)
                    {
                        mSelectButtonQuad = new THTextBlock(
                            DalviLin.mGame.GetMediumFont(), 
                            quickSelect.ToString(), 
                            Vector2.Zero, 
                            64, 
                            false, 
                            1.0f);
                        mSelectButtonQuad.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
                    }
                    break;
                case THItemType.APOCALYPSE_NODE:
                {
                    // Keys come from the type name plus a size suffix chosen by mValue: 7.0 gives
                    // APOCALYPSE_NODE_XL, 5.0 gives _L, 3.0 gives _M and 1.5 gives _S.
                    string actionName = itemData.mItemRecord.mType.ToString().ToUpperInvariant();

                    if (itemData.mValue >= 6.0f)
                    {
                        actionName += "_XL";
                    }
                    else if (itemData.mValue >= 4.0f)
                    {
                        actionName += "_L";
                    }
                    else if (itemData.mValue >= 2.0f)
                    {
                        actionName += "_M";
                    }
                    else
                    {
                        actionName += "_S";
                    }

                    mNameKey = actionName + "_NAME";
                    mDescriptionKey = actionName + "_DESCRIPTION";
                    break;
                }
                case THItemType.HEALTH_NODE:
                case THItemType.POWER_NODE:
                case THItemType.RANGE_NODE:
                case THItemType.SIZE_NODE:
                    // These node types share one text entry per type, whatever the individual
                    // item's name.
                    mNameKey = itemData.mItemRecord.mType.ToString().ToUpperInvariant() + "_NAME";
                    mDescriptionKey = itemData.mItemRecord.mType.ToString().ToUpperInvariant() + "_DESCRIPTION";
                    break;
                case THItemType.HEALTH_NODE_FRAGMENT:
                {
                    mNameKey = itemData.mItemRecord.mType.ToString().ToUpperInvariant() + "_NAME";
                    mDescriptionKey = itemData.mItemRecord.mType.ToString().ToUpperInvariant() + "_DESCRIPTION";

                    // Shows progress toward the next whole node from the saved fragment count.
                    // With 4 fragments per node, a count of 6 shows (2/4); a count of 8 leaves
                    // remainder 0, which is shown as (4/4) rather than (0/4).
                    int numFragments = DalviLin.mGame.GetCurrentSave().GetNumHealthNodeFragments();
                    numFragments = numFragments % THSaveData.GetFragmentsPerHealthNode();

                    if (numFragments == 0)
                    {
                        numFragments = THSaveData.GetFragmentsPerHealthNode();
                    }

                    mItemCount = " (" + numFragments + "/" + THSaveData.GetFragmentsPerHealthNode() + ")";
                    break;
                }
                case THItemType.POWER_NODE_FRAGMENT:
                {
                    mNameKey = itemData.mItemRecord.mType.ToString().ToUpperInvariant() + "_NAME";
                    mDescriptionKey = itemData.mItemRecord.mType.ToString().ToUpperInvariant() + "_DESCRIPTION";

                    // Same remainder rule as health fragments, using the power node counts.
                    int numFragments = DalviLin.mGame.GetCurrentSave().GetNumPowerNodeFragments();
                    numFragments = numFragments % THSaveData.GetFragmentsPerPowerNode();

                    if (numFragments == 0)
                    {
                        numFragments = THSaveData.GetFragmentsPerPowerNode();
                    }

                    mItemCount = " (" + numFragments + "/" + THSaveData.GetFragmentsPerPowerNode() + ")";
                    break;
                }
                case THItemType.PERMANENT_UPGRADE:
                    mNameKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_NAME";
                    mDescriptionKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_DESCRIPTION";
                    break;
                default:
                    mNameKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_NAME";
                    mDescriptionKey = itemData.mItemRecord.mName.ToUpperInvariant() + "_DESCRIPTION";
                    break;
            }

            // Every item starts from the factory's default sprite data and texture; the chosen
            // animation then picks what is drawn.
            mItemSprite = new THSprite(
                DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());
            mItemSprite.SetLockToBeat(true);
            // The pickup animation takes priority, and the icon animation is the fallback when
            // none is set.
            if (!string.IsNullOrEmpty(itemData.mPickupAnimation))
            {
                mItemSprite.PlayAnimation(itemData.mPickupAnimation, true);
            }
            else
            {
                mItemSprite.PlayAnimation(itemData.mIconAnimation, true);
            }

            // Only TOOL and USABLE items look up a weapon by the item's name; a null result leaves
            // every stat at zero, so no stats section appears.
            if (itemData.mItemRecord.mType == THItemType.TOOL ||
                itemData.mItemRecord.mType == THItemType.USABLE)
            {
                THWeapon weapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(itemData.mItemRecord.mName);
                if (weapon != null)
                {
                    // Drone guns and silk lines keep damage and speed at zero; because mDamage
                    // stays zero, Initialize skips the stats block, so their cooldown is not shown
                    // either.
                    if (!(weapon is THDroneGun) && !(weapon is THSilkLine))
                    {
                        mDamage = weapon.GetDamage();
                        mProjectileSpeed = weapon.GetProjectileSpeed();
                    }

                    mCooldown = weapon.GetCoolDown();
                }
            }
        }

        public override void Initialize()
        {
            // Width and horizontal placement come from the base class's default bounds; only
            // height and Y are recalculated at the end.
            Rectangle finalBounds = (Rectangle)DEFAULT_BOUNDS;

            THFont lpFont = null;
            THLanguageOption currentLanguage = DalviLin.mGame.GetLanguage();
            THTextManager textManager = DalviLin.mGame.GetText();

            lpFont = DalviLin.mGame.GetMediumFont();

            // Text wrap width is the window width minus the left and right margins.
            int finalWidth = (finalBounds.Width - (THMessageBox.MARGIN_LEFT + THMessageBox.MARGIN_RIGHT));

            int yOffset = 0;

            yOffset += ITEM_MARGIN_TOP;

            // The count suffix is appended before upper-casing, so a fragment name reads, for
            // example, NAME (2/4).
            string nameString = textManager.GetText(currentLanguage, mNameKey) + mItemCount;
            string descString = textManager.GetText(currentLanguage, mDescriptionKey);

            mNameBlock = new THTextBlock(lpFont, nameString.ToUpper(), Vector2.Zero, finalWidth, false);
            mNameBlock.SetColor(Color.Cyan);
            int nameWidth = (int)mNameBlock.GetBounds().Width;

            // Centres the name: in a 320-wide window, a 120-wide name goes at x 100.
            int nameOffsetX = ((finalBounds.Width - nameWidth) / 2);
            var pos = new Vector2(nameOffsetX, yOffset);

            mNameBlock.SetPosition(pos);
            AddComponent(mNameBlock);

            yOffset += (int)mNameBlock.GetBounds().Height;

            // Extra height when the name wraps past one line; for example, two 16-high lines give
            // 16, which later shrinks the description's maximum height.
            float offsetAdjust = mNameBlock.GetBounds().Height - lpFont.GetLineHeight();

            yOffset += SPACING_Y;

            // The sprite's height is added before its position is taken, so itemPos sits at the
            // bottom of the space reserved for it, at the window's horizontal centre.
            yOffset += (int)mItemSprite.GetVisualBounds().Height;

            var itemPos = new Vector2((finalBounds.Width / 2), yOffset);

            THUISprite mSpriteUI = new THUISprite(mItemSprite, itemPos);

            AddComponent(mSpriteUI);

            yOffset += SPACING_Y;

            // The description goes into the base class's mTextBlock and wraps within finalWidth.
            mTextBlock = new THTextBlock(lpFont, descString, Vector2.Zero, finalWidth, true, 1.5f);

            // Lore items show a prompt cursor on their description text.
            if (mItemData.mItemRecord.mType == THItemType.LORE)
            {
                mTextBlock.SetUsePromptCursor(true);
            }

            // Keeps name plus description within a fixed budget: with offsetAdjust 16 the
            // description limit becomes 128 - 16 = 112.
            if (offsetAdjust > 0)
            {
                mTextBlock.SetMaxHeight(MAX_DESCRIPTION_HEIGHT - (int)offsetAdjust);
            }
            else
            {
                mTextBlock.SetMaxHeight(MAX_DESCRIPTION_HEIGHT);
            }

            var pos1 = new Vector2(MARGIN_LEFT, yOffset);
            // The left margin goes through THUtil.SnapValue with step 8, like the other x
            // positions set in this file.
            pos1.X = THUtil.SnapValue((int)pos1.X, 8);

            mTextBlock.SetPosition(pos1);
            AddComponent(mTextBlock);

            yOffset += (int)mTextBlock.GetBounds().Height;
            yOffset += SPACING_Y;

            // Stats appear only when damage is positive; speed and cooldown alone never trigger
            // the section.
            if (mDamage > 0)
            {
                LayoutWeaponStats(ref yOffset, finalBounds);
            }

            yOffset += SPACING_Y;

            if (mSelectButtonQuad != null)
            {
                LayoutSelectInstruction(ref yOffset, finalBounds);
            }

            // The use line always comes below the select line, and its helper returns the new
            // offset instead of taking it by ref.
            if (mUseButtonQuad1 != null)
            {
                yOffset = LayoutUseInstruction(
                    DalviLin.mGame.GetText().GetText("USE_LABEL"), mUseButtonQuad1, yOffset, finalBounds);
            }

            yOffset += MARGIN_BOTTOM;

            finalBounds.Height = yOffset;

            // Centres the window vertically within 240: a height of 180 gives Y 30, and a height
            // over 240 gives a negative Y.
            int offsetY = (240 - finalBounds.Height) / 2;
            finalBounds.Y = offsetY;

            // The frame and mBounds receive the same rectangle, so the drawn frame matches the
            // box's bounds.
            mWindowFrame.SetFinalBounds((RectangleF)finalBounds);
            mBounds = (RectangleF)finalBounds;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Places the select label and then the button to its right, centring the pair, and
        /// advances yOffset by the taller of the two.
        /// </summary>
        private void LayoutSelectInstruction(ref int yOffset, Rectangle finalBounds)
        {
            string actionText;

            // An unassigned tool uses the select-and-assign wording; every other case uses the
            // plain select wording.
            if (mItemData.mItemRecord.mType == THItemType.TOOL &&
                mEquippedItemIndex == -1)
            {
                actionText = DalviLin.mGame.GetText().GetText("SELECT_AND_ASSIGN_LABEL");
            }
            else
            {
                actionText = DalviLin.mGame.GetText().GetText("SELECT_LABEL");
            }

            int width = finalBounds.Width - (THMessageBox.MARGIN_RIGHT + THMessageBox.MARGIN_RIGHT);

            mSelectLabel = new THTextBlock(DalviLin.mGame.GetMediumFont(), actionText, Vector2.Zero, width, false);

            int combinedWidth = (int)mSelectLabel.GetBounds().Width +
                                THMessageBox.SPACING_X +
                                (int)mSelectButtonQuad.GetBounds().Width;

            // If the label, spacing and button don't fit, the label is rewrapped into the
            // remaining width. For example, width 280 with label 260, spacing 8 and button 24
            // totals 292, so the label wraps at 248 and the combined width is measured again.
            if (combinedWidth > width)
            {
                width -= THMessageBox.SPACING_X + (int)mSelectButtonQuad.GetBounds().Width;
                mSelectLabel.SetWrapWidth(width, true);
                combinedWidth = (int)mSelectLabel.GetBounds().Width +
                                THMessageBox.SPACING_X +
                                (int)mSelectButtonQuad.GetBounds().Width;
            }

            var buttonPos = new Vector2(finalBounds.Width / 2, yOffset);

            // Offset this a little so the button looks centered
            int offsetAdjust = (int)buttonPos.Y +
                               (int)mSelectButtonQuad.GetBounds().Height -
                               DalviLin.mGame.GetMediumFont().GetLineHeight();

            // The row's height is the taller of the button and the possibly wrapped label.
            yOffset += System.Math.Max((int)mSelectButtonQuad.GetBounds().Height, (int)mSelectLabel.GetBounds().Height);

            int offsetX = (finalBounds.Width - combinedWidth) / 2;
            offsetX = THUtil.SnapValue(offsetX, 8);

            // The label's Y is offsetAdjust: the row top plus the amount the button exceeds one
            // font line. For example, a row at 150 with a 24-high button and 16-high lines puts
            // the label at 158.
            mSelectLabel.SetPosition(new Vector2(offsetX, offsetAdjust));
            AddComponent(mSelectLabel);

            if (mSelectButtonQuad != null)
            {
                offsetX += (int)mSelectLabel.GetBounds().Width;
                offsetX += THMessageBox.SPACING_X;

                buttonPos.X = offsetX;
                mSelectButtonQuad.SetPosition(buttonPos);
                AddComponent(mSelectButtonQuad);
            }
        }

        /// <summary>
        /// Lays out a label plus button row centred horizontally, centres the label on the row's
        /// midpoint, and returns yOffset advanced by the row's height.
        /// </summary>
        private int LayoutUseInstruction(string useText, THUIComponent buttonQuad, int yOffset, Rectangle finalBounds)
        {
            // An int.MaxValue wrap width keeps the label on one line whatever its length.
            var useLabel = new THTextBlock(
                DalviLin.mGame.GetMediumFont(), useText, Vector2.Zero, int.MaxValue, false, 1f);

            int maxHeight = (int)System.Math.Max(useLabel.GetBounds().Height, buttonQuad.GetBounds().Height);

            // With yOffset 200, a 16-high label and a 24-high button, the row is 24 high, its
            // centre is 212 and the label's top is 204.
            int verticalCenter = yOffset + (maxHeight / 2);

            int labelOffsetY = verticalCenter - ((int)useLabel.GetBounds().Height / 2);
            int combinedWidth = (int)useLabel.GetBounds().Width + THMessageBox.SPACING_X +
                                (int)buttonQuad.GetBounds().Width;
            int labelOffsetX = (finalBounds.Width - combinedWidth) / 2;
            labelOffsetX = THUtil.SnapValue(labelOffsetX, 8);

            useLabel.SetPosition(new Vector2(labelOffsetX, labelOffsetY));
            AddComponent(useLabel);

            labelOffsetX += (int)useLabel.GetBounds().Width;
            labelOffsetX += THMessageBox.SPACING_X;

            labelOffsetY = verticalCenter - ((int)useLabel.GetBounds().Height / 2);

            buttonQuad.SetPosition(new Vector2(labelOffsetX, labelOffsetY));
            AddComponent(buttonQuad);

            yOffset += maxHeight;
            return yOffset;
        }

        /// <summary>
        /// Places a label followed by two buttons side by side, the second directly after the first
        /// with no spacing, and returns yOffset advanced by the first button's height.
        /// </summary>
        private int LayoutDoubleTapInstruction(
            string useText, THUIComponent buttonQuad1, THUIComponent buttonQuad2, int yOffset, Rectangle finalBounds)
        {
            var useLabel = new THTextBlock(
                DalviLin.mGame.GetMediumFont(), useText, Vector2.Zero, int.MaxValue, false, 1f);

            var buttonPos = new Vector2(finalBounds.Width / 2, yOffset);

            yOffset += (int)buttonQuad1.GetBounds().Height;

            // The label is placed one font line above the new offset, so it sits on the bottom of
            // the button row.
            int offsetAdjust = yOffset - DalviLin.mGame.GetMediumFont().GetLineHeight();

            int combinedWidth = (int)useLabel.GetBounds().Width + THMessageBox.SPACING_X +
                                (int)buttonQuad1.GetBounds().Width;
            int offsetX = (finalBounds.Width - combinedWidth) / 2;
            offsetX = THUtil.SnapValue(offsetX, 8);

            useLabel.SetPosition(new Vector2(offsetX, offsetAdjust));
            AddComponent(useLabel);

            offsetX += (int)useLabel.GetBounds().Width;
            offsetX += THMessageBox.SPACING_X;

            buttonPos.X = offsetX;
            buttonQuad1.SetPosition(buttonPos);

            buttonPos.X += buttonQuad1.GetBounds().Width;
            buttonQuad2.SetPosition(buttonPos);

            AddComponent(buttonQuad1);
            AddComponent(buttonQuad2);

            return yOffset;
        }

        /// <summary>
        /// Stacks the damage, speed and cooldown lines as one left-aligned block, centred
        /// horizontally by its widest line, and advances yOffset past the block.
        /// </summary>
        private void LayoutWeaponStats(ref int yOffset, Rectangle finalBounds)
        {
            int width = finalBounds.Width - (THMessageBox.MARGIN_RIGHT + THMessageBox.MARGIN_RIGHT);

            int maxWidth = 0;
            THTextBlock damageBlock = null;
            THTextBlock speedBlock = null;
            THTextBlock cooldownBlock = null;

            if (mDamage > 0)
            {
                string damageString = DalviLin.mGame.GetText().GetText("DAMAGE_LABEL");
                damageString += ": " + mDamage;

                damageBlock = new THTextBlock(DalviLin.mGame.GetMediumFont(), damageString, Vector2.Zero, width, false);
                maxWidth = System.Math.Max(maxWidth, (int)damageBlock.GetBounds().Width);
                AddComponent(damageBlock);
            }

            // A zero projectile speed is left out; the cooldown line is always added once this
            // method runs.
            if (mProjectileSpeed > 0)
            {
                string projectileSpeedString = DalviLin.mGame.GetText().GetText("PROJECTILE_SPEED_LABEL");
                projectileSpeedString += ": " + mProjectileSpeed;

                speedBlock = new THTextBlock(
                    DalviLin.mGame.GetMediumFont(), projectileSpeedString, Vector2.Zero, width, false);
                maxWidth = System.Math.Max(maxWidth, (int)speedBlock.GetBounds().Width);
                AddComponent(speedBlock);
            }

            string cooldownString = DalviLin.mGame.GetText().GetText("COOLDOWN_LABEL");
            cooldownString += ": " + mCooldown;

            cooldownBlock = new THTextBlock(DalviLin.mGame.GetMediumFont(), cooldownString, Vector2.Zero, width, false);
            maxWidth = System.Math.Max(maxWidth, (int)cooldownBlock.GetBounds().Width);
            AddComponent(cooldownBlock);

            // The block's x comes from the widest line: in a 320 window with a widest line of 150,
            // x starts at 85 before snapping.
            var pos = new Vector2((finalBounds.Width - maxWidth) / 2, yOffset);
            pos.X = THUtil.SnapValue((int)pos.X, 8);

            // Each line that is present moves pos.Y down by its own height, so skipped lines leave
            // no gap.
            if (damageBlock != null)
            {
                damageBlock.SetPosition(pos);
                yOffset += (int)damageBlock.GetBounds().Height;
                pos.Y = yOffset;
            }

            if (speedBlock != null)
            {
                speedBlock.SetPosition(pos);
                yOffset += (int)speedBlock.GetBounds().Height;
                pos.Y = yOffset;
            }

            cooldownBlock.SetPosition(pos);
            yOffset += (int)cooldownBlock.GetBounds().Height;
        }

        #endregion
    }
}
