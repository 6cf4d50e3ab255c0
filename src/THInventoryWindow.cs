/*
 * Shows the hero's inventory in a window that pauses gameplay, and lets the player browse, inspect
 * and equip items with directional input. The constructor builds the frames, text areas, button
 * icons and stat counters. Initialize must then be called: it pauses gameplay, lays out the labels
 * and fills two cursor groups, one with 36 stops across an equipment grid, an items grid and an
 * upgrades grid, and one with the 5 equipped slots. GetInput runs each frame and switches between
 * a SELECT_ITEM and an ASSIGN_ACTION state. It writes equip and quick-select changes to the
 * current save and the hero together, then refreshes the markers through UpdateItemButtons and
 * UpdateQuickSelect. While an item message is open it takes all input, and Update clears the
 * message once it finishes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace WelveRex
{
class THInventoryWindow:THWindow
{
    /// <summary>
    /// Names the three regions of mItemCursorGroup in the order Initialize adds their stops:
    /// equipment is stops 0-7, items is stops 8-15 and upgrades is stops 16-35.
    /// </summary>
    enum THInventoryIconGroups
    {
        EQUIPMENT,
        ITEMS,
        UPGRADES
    }

    /// <summary>
    /// SELECT_ITEM moves the item cursor. ASSIGN_ACTION moves the equipped-slot cursor to choose
    /// where the highlighted equipment goes.
    /// </summary>
    enum THInventoryWindowState
    {
        SELECT_ITEM,
        ASSIGN_ACTION
    }

    /// <summary>
    /// Grid sizes. CursorPosToIndex, the stop counts built in Initialize and the index offsets in
    /// GetInput all derive from these, so they must change together.
    /// </summary>
    const int EQUIPMENT_ROWS = 2;
    const int EQUIPMENT_COLS = 4;
    const int ITEMS_ROWS = 2;
    const int ITEMS_COLS = 4;
    const int UPGRADE_COLS = 10;
    const int UPGRADE_ROWS = 2;
    /// <summary>
    /// One grid cell is ICON_WIDTH + ICON_SPACING = 24 pixels in each direction.
    /// </summary>
    const int ICON_WIDTH = 16;
    const int ICON_SPACING = 8;
    const int FRAME_BORDER = 8;
    /// <summary>
    /// Frame rectangles in window-local pixels. The equipment and items frames sit side by side on
    /// the same row, which is why horizontal movement in GetInput passes between them.
    /// </summary>
    const int EQUIPMENT_FRAME_X = 16;
    const int EQUIPMENT_FRAME_Y = 48;
    const int EQUIPMENT_FRAME_WIDTH = 104;
    const int EQUIPMENT_FRAME_HEIGHT = 56;
    const int ITEMS_FRAME_X = 128;
    const int ITEMS_FRAME_Y = 48;
    const int ITEMS_FRAME_WIDTH = 104;
    const int ITEMS_FRAME_HEIGHT = 56;
    const int EQUIPPED_FRAME_X = 240;
    const int EQUIPPED_FRAME_Y = 48;
    const int EQUIPPED_FRAME_WIDTH = 128;
    const int EQUIPPED_FRAME_HEIGHT = 32;
    /// <summary>
    /// Added to every computed icon position, so each icon sits (8, 15) from its cell corner.
    /// </summary>
    const int ICON_ORIGIN_X = 8;
    const int ICON_ORIGIN_Y = 15;
    /// <summary>
    /// Upgrade and powerup positions place the section titles and the upgrade grid origin. The node
    /// positions place the stat sprites, with each count drawn ICON_SPACING right of and above its
    /// sprite.
    /// </summary>
    const int UPGRADES_X = 24;
    const int UPGRADES_Y = 136;
    const int UPGRADES_WIDTH = 232;
    const int POWERUPS_X = 272;
    const int POWERUPS_Y = 128;
    const int POWERUPS_WIDTH = 80;
    const int APOCALYPSE_NODE_X = 280;
    const int APOCALYPSE_NODE_Y = 144;
    const int HEALTH_NODE_X = 280;
    const int HEALTH_NODE_Y = 160;
    const int HEALTH_FRAGMENT_X = 328;
    const int HEALTH_FRAGMENT_Y = 160;
    
    /// <summary>
    /// Starts as SELECT_ITEM, the enum's first value.
    /// </summary>
    THInventoryWindowState mState;
    /// <summary>
    /// Holds all 36 grid stops. Its current index is kept in step with mItemCursorPos through
    /// CursorPosToIndex.
    /// </summary>
    THCursorGroup mItemCursorGroup;
    /// <summary>
    /// One sprite per equipped slot. These sprites are also the stops of mEquippedCursorGroup, so
    /// an equip in GetInput changes the icon shown here directly.
    /// </summary>
    THUISprite[] mEquippedSprites = new THUISprite[5];
    THWindowFrame mEquipmentFrame;
    THWindowFrame mItemsFrame;
    THCursorGroup mEquippedCursorGroup;
    THWindowFrame mEquippedFrame;
    THTextBlock mDescriptiveText;
    THTextBlock mApocalypsePointsText;
    THUISprite mItemCursor;
    THUISprite mEquippedCursor;
    /// <summary>
    /// Assigned buttons mark which equipment-grid icon sits in each slot. Equipped buttons sit
    /// under the five equipped slots and stay visible.
    /// </summary>
    THUIComponent[] mAssignedItemButtons;
    THUIComponent[] mEquippedItemButtons;
    /// <summary>
    /// One marker per quick-select slot. UpdateQuickSelect places each marker over the items-grid
    /// icon the save holds for that slot.
    /// </summary>
    THUITexturedQuad[] mQuickSelect;
    THTextBlock mEquipLabel;
    THUIComponent mEquipButton;
    THTextBlock mInstructionsLabel;
    THUIComponent mInstructionsButton;
    Vector2 ICON_ORIGIN = new Vector2(ICON_ORIGIN_X, ICON_ORIGIN_Y);
    /// <summary>
    /// Defaults to EQUIPMENT, the grid whose row and column mItemCursorPos starts in.
    /// </summary>
    THInventoryIconGroups mIconGroup;
    List<THItemData> mEquippableItems;
    List<THItemData> mUsableItems;
    List<THItemData> mUpgrades;
    /// <summary>
    /// Not null while an item message is open. GetInput then only advances the message, and Update
    /// drops it once it is finished.
    /// </summary>
    THMessageBox mItemMessage;
    THSaveData mSaveData;
    /// <summary>
    /// Column and row inside the current icon group, not an absolute stop index.
    /// </summary>
    Point mItemCursorPos = Point.Zero;
    /// <summary>
    /// Name of the item under the cursor, or null on an empty cell. It forms the descriptive text
    /// key and is the item that equip and quick-select actions act on.
    /// </summary>
    string mHighlightedItem;
    
    /// <summary>
    /// Builds the components that need no cursor art. Initialize must follow before GetInput or
    /// SetState is used, since those read cursors that Initialize creates.
    /// </summary>
    public THInventoryWindow(ContentManager content, RectangleF bounds, bool startOpen)
    :base(content, bounds, startOpen, false)
    {
        SetStyle(1,
                 DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
                 DalviLin.mGame.GetGameConstants().mFrameOuterBGColor, 
                 THWindowOpenCloseStyle.VERTICAL_ROLLOUT, 
                 THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                 0, 0);
        
        // Doubles the rate the window frame reports, so the window rolls open and closed twice as
        // fast.
        mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2);

        mSaveData = DalviLin.mGame.GetCurrentSave();
        
        mItemCursorGroup = new THCursorGroup(this);
        mEquipmentFrame = new THWindowFrame(DalviLin.mGame.mContent,
                                                     (Rectangle)new RectangleF(EQUIPMENT_FRAME_X,
                                                                    EQUIPMENT_FRAME_Y,
                                                                    EQUIPMENT_FRAME_WIDTH,
                                                                    EQUIPMENT_FRAME_HEIGHT),
                                                     true, false);
        mEquipmentFrame.SetStyle(1,
                                     DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor,
                                     DalviLin.mGame.GetGameConstants().mFrameInnerBGColor,
                                     THWindowOpenCloseStyle.VERTICAL_ROLLOUT, 
                                     THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                                     0, 0);
        AddComponent(mEquipmentFrame);
        mItemsFrame = new THWindowFrame(DalviLin.mGame.mContent,
                                                   (Rectangle)new RectangleF(ITEMS_FRAME_X,
                                                                  ITEMS_FRAME_Y,
                                                                  ITEMS_FRAME_WIDTH,
                                                                  ITEMS_FRAME_HEIGHT),
                                                   true, false);
        mItemsFrame.SetStyle(1,
                                 DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor,
                                 DalviLin.mGame.GetGameConstants().mFrameInnerBGColor,
                                 THWindowOpenCloseStyle.VERTICAL_ROLLOUT, 
                                 THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                                 0, 0);
        AddComponent(mItemsFrame);
        mEquippedCursorGroup = new THCursorGroup(this);
        mEquippedFrame = new THWindowFrame(DalviLin.mGame.mContent,
                                                      (Rectangle)new RectangleF(EQUIPPED_FRAME_X,
                                                                     EQUIPPED_FRAME_Y,
                                                                     EQUIPPED_FRAME_WIDTH,
                                                                     EQUIPPED_FRAME_HEIGHT),
                                                      true, false);
        mEquippedFrame.SetStyle(1,
                                    DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor,
                                    DalviLin.mGame.GetGameConstants().mFrameInnerBGColor,
                                    THWindowOpenCloseStyle.VERTICAL_ROLLOUT, 
                                    THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                                    0, 0);
        AddComponent(mEquippedFrame);
        // Centered title line for the highlighted item. It spans the window width minus
        // ICON_ORIGIN_X (8 pixels) on each side.
        mDescriptiveText = new THTextBlock(DalviLin.mGame.GetMediumFont(), "",
                                                      new Vector2(ICON_ORIGIN_X, 2 * FRAME_BORDER),
                                                      (int)bounds.Width - 2 * ICON_ORIGIN_X, false, 1.0f);
        mDescriptiveText.SetAlignment(THTextAlignment.Center);
        AddComponent(mDescriptiveText);
        mAssignedItemButtons = new THUIComponent[5];
        mEquippedItemButtons = new THUIComponent[5];
        // Ten quick-select markers, sized by UPGRADE_COLS and loaded as QuickSelect1 through
        // QuickSelect10. They stay hidden until UpdateQuickSelect places them.
        mQuickSelect = new THUITexturedQuad[UPGRADE_COLS];

        for(int i=0; i<mQuickSelect.Length; ++i)
        {
            mQuickSelect[i] = new THUITexturedQuad(content, "Art/Textures/UI/Input/QuickSelect"+(i+1));
            mQuickSelect[i].SetVisible(false);
        }

        // For each of the 5 item slots, two icons are made for the same input action. One stays
        // under the equipped slot; the other is hidden until it marks the equipped item in the
        // grid.
        for(int i=0; i<5; ++i)
        {
            THInputActions action = DalviLin.mGame.mInput.GetActionFromItemIndex(i);
            mAssignedItemButtons[i] = DalviLin.mGame.mInput.CreateUIComponentFromAction(content, action);
            mEquippedItemButtons[i] = DalviLin.mGame.mInput.CreateUIComponentFromAction(content, action);
            mAssignedItemButtons[i].SetVisible(false);
        }
        
        // Grid cell i in each section shows element i of these lists, in the order the save
        // returns them for the current hero type.
        if(DalviLin.mGame.GetCurrentSave() != null)
        {
            mEquippableItems = new List<THItemData>(mSaveData.GetEquippableItems(DalviLin.GetGameplay().GetHero().GetHeroType()));
            mUsableItems = new List<THItemData>(mSaveData.GetUsableItems(DalviLin.GetGameplay().GetHero().GetHeroType()));
            mUpgrades = new List<THItemData>(mSaveData.GetUpgrades());
        }

        // The counter is created only when points are above zero. Update then refreshes its text
        // every frame.
        float apocPts = DalviLin.mGame.GetCurrentSave().GetNumApocalypsePoints();
        if(apocPts > 0)
        {
            THSprite apocalypseNodeSprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(),
                                                         DalviLin.mGame.GetItemFactory().GetDefaultTexture());
            apocalypseNodeSprite.PlayAnimation("ApocalypseNodeS", true);
            apocalypseNodeSprite.SetLockToBeat(true);
            THUISprite apocalypseNodeUIsprite = new THUISprite(apocalypseNodeSprite, new Vector2(APOCALYPSE_NODE_X, APOCALYPSE_NODE_Y));
            AddComponent(apocalypseNodeUIsprite);

            // Formats with up to two decimals, e.g. 2.0 shows as "2" and 1.256 as "1.26".
            string apocText = apocPts.ToString("0.##");
            mApocalypsePointsText = new THTextBlock(DalviLin.mGame.GetMediumFont(), apocText,
                                                    new Vector2(APOCALYPSE_NODE_X+ICON_SPACING, APOCALYPSE_NODE_Y-ICON_SPACING),
                                                    EQUIPPED_FRAME_HEIGHT, false, 1.0f);
            AddComponent(mApocalypsePointsText);
        }
        // Health nodes and fragments get the same icon-and-count pair when above zero. Their
        // counts are set once here and Update does not refresh them.
        int hpNodes = DalviLin.mGame.GetCurrentSave().GetEffectiveHealthNodes();
        if(hpNodes > 0)
        {
            THSprite hpNodeSprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(),
                                                 DalviLin.mGame.GetItemFactory().GetDefaultTexture());
            hpNodeSprite.PlayAnimation("HealthNode", true);
            hpNodeSprite.SetLockToBeat(true);
            THUISprite apocalypseNodeUIsprite = new THUISprite(hpNodeSprite, new Vector2(HEALTH_NODE_X, HEALTH_NODE_Y));
            AddComponent(apocalypseNodeUIsprite);
            string numNodes = hpNodes.ToString();
            THTextBlock numNodesText = new THTextBlock(DalviLin.mGame.GetMediumFont(), numNodes,
                                                       new Vector2(HEALTH_NODE_X+ICON_SPACING, HEALTH_NODE_Y-ICON_SPACING), 
                                                   EQUIPPED_FRAME_HEIGHT, false, 1.0f);
            AddComponent(numNodesText);
        }
        int hpFrags = mSaveData.GetEffectiveHealthFragments();
        if(hpFrags > 0)
        {
            THSprite hpFragSprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(),
                                                 DalviLin.mGame.GetItemFactory().GetDefaultTexture());
            hpFragSprite.PlayAnimation("HealthNodeFragment", true);
            hpFragSprite.SetLockToBeat(true);
            THUISprite apocalypseNodeUIsprite = new THUISprite(hpFragSprite, new Vector2(HEALTH_FRAGMENT_X, HEALTH_FRAGMENT_Y));
            AddComponent(apocalypseNodeUIsprite);
            string numFrags = hpFrags.ToString();
            THTextBlock numFragsText = new THTextBlock(DalviLin.mGame.GetMediumFont(), numFrags,
                                                       new Vector2(HEALTH_FRAGMENT_X+ICON_SPACING, HEALTH_FRAGMENT_Y-ICON_SPACING), 
                                                   EQUIPPED_FRAME_HEIGHT, false, 1.0f);
            AddComponent(numFragsText);
        }
        
        // mEquipButton is still null here, so this call only records the default EQUIPMENT group.
        SetIconGroup(mIconGroup);
    }
    
    /// <summary>
    /// Pauses gameplay and builds everything tied to cursors and labels. The stop order it adds
    /// (equipment, then items, then upgrades) is the layout CursorPosToIndex assumes.
    /// </summary>
    internal void Initialize()
    {
        DalviLin.mGame.SetGameplayPaused(true);
        mItemCursorGroup.Initialize("WeaponSelectCursor");
        mItemCursor = mItemCursorGroup.GetCursor();
        mEquippedCursorGroup.Initialize("WeaponSelectCursor");
        mEquippedCursor = mEquippedCursorGroup.GetCursor();
        // The equipped cursor stays hidden until SetState enters ASSIGN_ACTION.
        mEquippedCursor.SetVisible(false);

        // Each section title sits one medium-font line above its frame, centered on the frame's
        // width.
        THTextBlock equipText = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                                DalviLin.mGame.GetText().GetText("EQUIPMENT_TITLE").ToUpper(),
                                                new Vector2(EQUIPMENT_FRAME_X, EQUIPMENT_FRAME_Y-DalviLin.mGame.GetMediumFont().GetLineHeight()),
                                                EQUIPMENT_FRAME_WIDTH, false, 1.0f);
        equipText.SetAlignment(THTextAlignment.Center);
        AddComponent(equipText);
        THTextBlock itemsText = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                                DalviLin.mGame.GetText().GetText("ITEMS_TITLE").ToUpper(), 
                                                new Vector2(ITEMS_FRAME_X, ITEMS_FRAME_Y-DalviLin.mGame.GetMediumFont().GetLineHeight()),
                                                ITEMS_FRAME_WIDTH, false, 1.0f);
        itemsText.SetAlignment(THTextAlignment.Center);
        AddComponent(itemsText);
        THTextBlock equippedText = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                                   DalviLin.mGame.GetText().GetText("EQUIPPED_TITLE").ToUpper(),
                                                   new Vector2(EQUIPPED_FRAME_X, EQUIPPED_FRAME_Y-DalviLin.mGame.GetMediumFont().GetLineHeight()),
                                                   EQUIPPED_FRAME_WIDTH, false, 1.0f);
        equippedText.SetAlignment(THTextAlignment.Center);
        AddComponent(equippedText);
        THTextBlock upgradesText = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                                   DalviLin.mGame.GetText().GetText("UPGRADES_TITLE").ToUpper(), 
                                                   new Vector2(UPGRADES_X, UPGRADES_Y-16),
                                                   UPGRADES_WIDTH, false, 1.0f);
        upgradesText.SetAlignment(THTextAlignment.Center);
        AddComponent(upgradesText);
        
        THTextBlock powerupText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("POWERUPS_TITLE").ToUpper(),
                                                  new Vector2(POWERUPS_X-8, POWERUPS_Y-16), 
                                                  POWERUPS_WIDTH+16, false, 1.0f);
        powerupText.SetAlignment(THTextAlignment.Center);
        AddComponent(powerupText);
        // The prompts show button art when a gamepad is in use and key names otherwise. Both
        // prompts are laid out along the window's bottom edge.
        if(THInput.UsingGamepad())
        {
            mEquipButton = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/"+DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.OK));
            mInstructionsButton = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/"+DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Item2));
        }
        else
        {
            mEquipButton = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.OK).ToUpper(),
                                                      Vector2.Zero, 64, false, 1.0f);
            mEquipButton.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
            mInstructionsButton = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Item2).ToUpper(),
                                  Vector2.Zero, 64, false, 1.0f);
            mInstructionsButton.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
        }
        // Buttons sit FRAME_BORDER above the window bottom. Example: a window height of 200 and a
        // button height of 16 give buttonY = 200 - (8 + 16) = 176.
        float buttonY = mBounds.Height-(FRAME_BORDER + mEquipButton.GetBounds().Height);
        Vector2 labelPos = new Vector2(FRAME_BORDER, buttonY);
        mEquipButton.SetPosition(new Vector2(FRAME_BORDER, buttonY));
        labelPos.X = mEquipButton.GetBounds().Right + FRAME_BORDER;
        // Aligns the label's bottom with the button's bottom, capped at the inner border. In the
        // example above the button bottom is 192, which equals 200 - 8, so the label Y is 192
        // minus the line height.
        labelPos.Y = (Math.Min(mEquipButton.GetBounds().Bottom, mBounds.Height - FRAME_BORDER) -
        DalviLin.mGame.GetMediumFont().GetLineHeight());
        mEquipLabel = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                                      DalviLin.mGame.GetText().GetText("EQUIP_LABEL"),
                                      labelPos, (int)mBounds.Width - 2 * FRAME_BORDER, false, 1.0f);
        mEquipLabel.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);

        buttonY = mBounds.Height-(FRAME_BORDER + mInstructionsButton.GetBounds().Height);
        // The instructions prompt starts 16 pixels right of the equip label's bounds. Its label
        // then follows the same bottom alignment as the equip label.
        Vector2 instructLabelPos = new Vector2(mEquipLabel.GetBounds().Right + 2 * FRAME_BORDER, buttonY);
        mInstructionsButton.SetPosition(instructLabelPos);
        instructLabelPos.X = mInstructionsButton.GetBounds().Right + FRAME_BORDER;
        instructLabelPos.Y = (Math.Min(mInstructionsButton.GetBounds().Bottom, mBounds.Height - FRAME_BORDER) -
                        DalviLin.mGame.GetMediumFont().GetLineHeight());
        mInstructionsLabel = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("INSTRUCTIONS_LABEL"),
                              instructLabelPos, (int)mBounds.Width - 2 * FRAME_BORDER, false, 1.0f);
        mInstructionsLabel.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);

        AddComponent(mEquipButton);
        AddComponent(mEquipLabel);
        AddComponent(mInstructionsButton);
        AddComponent(mInstructionsLabel);

        // The window opens highlighting the item in slot 0, or the first equippable item when slot
        // 0 is empty.
        THHeroType type = DalviLin.GetGameplay().GetHero().GetHeroType();
        string[] equippedItems = mSaveData.GetEquippedItems(type);
        mHighlightedItem = equippedItems[0];
        if(String.IsNullOrEmpty(mHighlightedItem) && mEquippableItems.Count > 0)
        {
            mHighlightedItem = mEquippableItems[0].mItemRecord.mName;
        }
        THSprite sprite = null;
        Vector2 iconPos;
        // Fills the 8 equipment stops row by row. Empty cells still get a hidden stop, so every
        // grid cell keeps a fixed index.
        for(int i=0; i<EQUIPMENT_ROWS * EQUIPMENT_COLS; ++i)
        {
            int row = i / EQUIPMENT_COLS;
            int col = i % EQUIPMENT_COLS;
            // Example: i = 5 is row 1, col 1, giving (16+8+24, 48+8+24) = (48, 80), then (56, 95)
            // after ICON_ORIGIN is added.
            iconPos = new Vector2(EQUIPMENT_FRAME_X + FRAME_BORDER + col * (ICON_WIDTH + ICON_SPACING),EQUIPMENT_FRAME_Y+FRAME_BORDER+row*(ICON_WIDTH+ICON_SPACING));
            iconPos += ICON_ORIGIN;
            sprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());
            if(i < mEquippableItems.Count)
            {
                sprite.PlayAnimation(mEquippableItems[i].mIconAnimation, true);
                THUISprite uiSprite = new THUISprite(sprite, iconPos);
                mItemCursorGroup.AddStop(uiSprite);

                // Places the cursor and mItemCursorPos on the highlighted item. If no equippable
                // item matches, mItemCursorPos stays at (0, 0).
                if(mEquippableItems[i].mItemRecord.mName == mHighlightedItem)
                {
                    mItemCursorGroup.SetCursorAtStop(i);
                    mItemCursorPos.X = col;
                    mItemCursorPos.Y = row;
                }
            }
            else
            {
                sprite.PlayAnimation("Gishru", true);
                sprite.SetVisible(false);
                THUISprite uiSprite = new THUISprite(sprite, iconPos);
                mItemCursorGroup.AddStop(uiSprite);
            }
        }

        // Item stops follow at indices 8-15. They use the same layout as the equipment grid but
        // sit inside the items frame.
        for(int i=0; i<ITEMS_ROWS * ITEMS_COLS; ++i)
        {
            int row = i / ITEMS_COLS;
            int col = i % ITEMS_COLS;
            iconPos = new Vector2(ITEMS_FRAME_X + FRAME_BORDER + col * (ICON_WIDTH + ICON_SPACING), ITEMS_FRAME_Y+FRAME_BORDER+row*(ICON_WIDTH+ICON_SPACING));
            iconPos += ICON_ORIGIN;
            sprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());
            if(i < mUsableItems.Count)
            {
                string itemName = mUsableItems[i].mItemRecord.mName;
                // A power matrix icon depends on the save's contents for that matrix. The name's
                // last character picks the entry, e.g. "PowerMatrix2" reads index 1, so names are
                // expected to end in a single digit 1-9.
                if(itemName.StartsWith("PowerMatrix"))
                {
                    int index = Int32.Parse(itemName.Substring(itemName.Length-1))-1;
                    // NONE keeps the item's own icon and HEALTH plays the health variant. Any
                    // other value plays no animation here.
                    switch(mSaveData.mPowerMatrixContents[index])
                    {
                        case THPowerMatrixContents.NONE:
                            sprite.PlayAnimation(mUsableItems[i].mIconAnimation, true);
                            break;
                        case THPowerMatrixContents.HEALTH:
                            sprite.PlayAnimation("PowerMatrixHealth", true);
                            break;
                    }
                }
                else
                {
                    sprite.PlayAnimation(mUsableItems[i].mIconAnimation, true);
                }
                THUISprite uiSprite = new THUISprite(sprite, iconPos);
                mItemCursorGroup.AddStop(uiSprite);
            }
            else
            {
                sprite.PlayAnimation("Gishru", true);
                sprite.SetVisible(false);
                THUISprite uiSprite = new THUISprite(sprite, iconPos);
                mItemCursorGroup.AddStop(uiSprite);
            }
        }
        
        // Five equipped slots in one row; an empty or unknown name gives a hidden sprite. Example:
        // i = 2 is (240+8+48, 48+8) = (296, 56), then (304, 71) after ICON_ORIGIN.
        for(int i=0; i<5; ++i)
        {
            iconPos = new Vector2(EQUIPPED_FRAME_X+FRAME_BORDER+i*(ICON_WIDTH+ICON_SPACING), EQUIPPED_FRAME_Y+FRAME_BORDER);
            iconPos += ICON_ORIGIN;
            sprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());
            THItemData itemData = null;
            if(i < equippedItems.Length)
            {
                string itemName = equippedItems[i];
                itemData = DalviLin.mGame.GetItemFactory().GetItemData(itemName);
            }
            if(itemData != null)
            {
                sprite.PlayAnimation(itemData.mIconAnimation, true);
            }
            else
            {
                sprite.PlayAnimation("Gishru", true);
                sprite.SetVisible(false);
            }
            mEquippedSprites[i] = new THUISprite(sprite, iconPos);
            mEquippedCursorGroup.AddStop(mEquippedSprites[i]);
            int mEquipItemButtonWidth = (int)mEquippedItemButtons[i].GetBounds().Width;
            // Centers the slot's button horizontally on the icon position by shifting it left by
            // half its width.
            iconPos.X -= mEquipItemButtonWidth/2;
            mEquippedItemButtons[i].SetPosition(iconPos);
            AddComponent(mEquippedItemButtons[i]);
        }
        // These two calls read stops 0-15, which exist by this point. The upgrade stops are added
        // afterwards.
        UpdateItemButtons();
        UpdateQuickSelect();
        // The descriptive text starts with slot 0's item name, and only when the item factory
        // knows that name.
        THItemData itemData2 = DalviLin.mGame.GetItemFactory().GetItemData(equippedItems[0]);
        if(itemData2 != null)
        {
            string key = itemData2.mItemRecord.mName.ToUpperInvariant() + "_NAME";
            mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText(key));
        }
        // Adds 20 upgrade stops (indices 16-35) in 2 rows of 10. The step is UPGRADES_X, 24
        // pixels, the same pitch as the other grids. Example: i = 13 is row 1, col 3, giving
        // (24+8+72, 136+15+24) = (104, 175).
        for(int i=0; i<UPGRADE_ROWS*UPGRADE_COLS; ++i)
        {
            int row = i / UPGRADE_COLS;
            int col = i % UPGRADE_COLS;
            sprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());
            iconPos = new Vector2(UPGRADES_X, UPGRADES_Y);
            iconPos += ICON_ORIGIN;
            iconPos.X += col * UPGRADES_X;
            iconPos.Y += row * UPGRADES_X;
            if(i < mUpgrades.Count)
            {
                THItemData upgradeData = mUpgrades[i];
                sprite.PlayAnimation(upgradeData.mIconAnimation, true);
            }
            else
            {
                sprite.PlayAnimation("Gishru", true);
                sprite.SetVisible(false);
            }
            THUISprite uiSprite = new THUISprite(sprite, iconPos);
            mItemCursorGroup.AddStop(uiSprite);
        }
        for(int i=0; i<mAssignedItemButtons.Length; ++i)
        {
            AddComponent(mAssignedItemButtons[i]);
        }
        for(int i=0; i<mQuickSelect.Length; ++i)
        {
            AddComponent(mQuickSelect[i]);
        }
    }

    /// <summary>
    /// Turns a group-relative column and row into an absolute stop index by adding the sizes of the
    /// groups before it. Examples: ITEMS at (1, 1) is 8 + 4 + 1 = 13, and UPGRADES at (3, 1) is 16
    /// + 10 + 3 = 29.
    /// </summary>
    int CursorPosToIndex(THInventoryIconGroups iconGroup, Point cursorPos)
    {
        int index;
        if(iconGroup == THInventoryIconGroups.EQUIPMENT)
        {
            index = (cursorPos.Y * EQUIPMENT_COLS) + cursorPos.X;
        }
        else if(iconGroup == THInventoryIconGroups.ITEMS)
        {
            index = EQUIPMENT_ROWS * EQUIPMENT_COLS;
            index = index + (cursorPos.Y * ITEMS_COLS) + cursorPos.X;
        }
        else
        {
            index = EQUIPMENT_ROWS * EQUIPMENT_COLS;
            index += ITEMS_ROWS * ITEMS_COLS;
            index = index + (cursorPos.Y * UPGRADE_COLS) + cursorPos.X;
        }

        return index;
    }
    /// <summary>
    /// Stores the group and enables the equip prompt only in the equipment grid, since OK only
    /// starts an equip from there. Before Initialize creates the prompt, only the field changes.
    /// </summary>
    void SetIconGroup(THInventoryIconGroups group)
    {
        mIconGroup = group;
        if(mIconGroup == THInventoryIconGroups.EQUIPMENT)
        {
            if(mEquipButton != null)
            {
                mEquipButton.SetEnabled(true);
                mEquipLabel.SetEnabled(true);
            }
        }
        else
        {
            if(mEquipButton != null)
            {
                mEquipButton.SetEnabled(false);
                mEquipLabel.SetEnabled(false);
            }
        }
    }
    /// <summary>
    /// Hides every marker, then checks each filled items cell against all 10 saved quick-select
    /// names. Each matching marker goes 4 pixels right of and 6 pixels above that item's stop. A
    /// saved name not shown in the grid leaves its marker hidden. The loop bound is the equipment
    /// grid size, which equals the items grid size of 8.
    /// </summary>
    internal void UpdateQuickSelect()
    {
        for(int i=0; i<mQuickSelect.Length; ++i)
        {
            mQuickSelect[i].SetVisible(false);
        }
        for(int i=0; i<EQUIPMENT_ROWS * EQUIPMENT_COLS; ++i)
        {
            if(i < mUsableItems.Count)
            {
                // Item stops start after the 8 equipment stops, e.g. usable item 3 is stop 11.
                int itemsIndex = (EQUIPMENT_ROWS * EQUIPMENT_COLS) + i;
                Vector2 itemPos = mItemCursorGroup.GetStop(itemsIndex).GetPosition();
                itemPos.X += 4;
                itemPos.Y -= 6;
                for(int j=0; j<mQuickSelect.Length; ++j)
                {
                    if(mUsableItems[i].mItemRecord.mName == DalviLin.mGame.GetCurrentSave().GetItemQuickSelect(j))
                    {
                        mQuickSelect[j].SetPosition(itemPos);
                        mQuickSelect[j].SetVisible(true);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Hides all assigned buttons, then places button j over the equipment cell whose name matches
    /// slot j in the save, using the same 4-right, 6-up offset as the quick-select markers.
    /// </summary>
    internal void UpdateItemButtons()
    {
        for(int itemButtonIdx=0; itemButtonIdx<mAssignedItemButtons.Length; ++itemButtonIdx)
        {
            mAssignedItemButtons[itemButtonIdx].SetVisible(false);
        }
        string[] equippedItems;
        equippedItems = DalviLin.mGame.GetCurrentSave().GetEquippedItems(DalviLin.GetGameplay().GetHero().GetHeroType());
        for(int i=0; i<EQUIPMENT_ROWS * EQUIPMENT_COLS; ++i)
        {
            if(i < mEquippableItems.Count)
            {
                Vector2 itemPos = mItemCursorGroup.GetStop(i).GetPosition();
                itemPos.X += 4;
                itemPos.Y -= 6;
                // The inner loop is bounded by both the 5 buttons and the length of the save's
                // array.
                for(int j=0; j<5 && j<equippedItems.Length; ++j)
                {
                    if(mEquippableItems[i].mItemRecord.mName == equippedItems[j])
                    {
                        mAssignedItemButtons[j].SetPosition(itemPos);
                        mAssignedItemButtons[j].SetVisible(true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Switching state swaps which cursor is shown and what the descriptive text says. SELECT_ITEM
    /// reads mHighlightedItem, which is set here because ASSIGN_ACTION is only entered with a
    /// non-empty name and does not change it.
    /// </summary>
    void SetState(THInventoryWindowState state)
    {
        mState = state;
        if(state == THInventoryWindowState.SELECT_ITEM)
        {
            mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText(mHighlightedItem.ToUpperInvariant()+"_NAME"));
            mItemCursor.SetVisible(true);
            mEquippedCursor.SetVisible(false);
        }
        else if(state == THInventoryWindowState.ASSIGN_ACTION)
        {
            mEquippedCursor.SetVisible(true);
            mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText("ASSIGN_ACTION"));
        }
    }
    
    /// <summary>
    /// Handles one frame of input. It returns true only when the player asks to close (cancel or
    /// Map in SELECT_ITEM); every other path returns false.
    /// </summary>
    public bool GetInput(float elapsedFrames)
    {
        if(mItemMessage != null)
        {
            // An open message takes all input: OK or any item button advances it, and nothing else
            // is handled this frame.
            if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK) || DalviLin.mGame.mInput.ActionDepressed(THInputActions.AnyItem))
            {
                mItemMessage.Advance();
            }
            return false;
        }

        THHero hero = DalviLin.GetGameplay().GetHero();
        THHeroType type = hero.GetHeroType();
        // Read once per frame. In ASSIGN_ACTION this is the slot layout from before any swap made
        // this frame.
        string[] equippedItems = DalviLin.mGame.GetCurrentSave().GetEquippedItems(type);
        
        switch(mState)
        {
            case THInventoryWindowState.SELECT_ITEM:
                if(DalviLin.mGame.mInput.CancelDepressed() || 
                   DalviLin.mGame.mInput.ActionDepressed(THInputActions.Map))
                {
                    return true;
                }
                else if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.Right))
                {
                    mItemCursorPos.X++;

                    if(mIconGroup == THInventoryIconGroups.EQUIPMENT)
                    {
                        if(mItemCursorPos.X >= EQUIPMENT_COLS)
                        {
                            SetIconGroup(THInventoryIconGroups.ITEMS);
                            mItemCursorPos.X = 0;
                        }
                    }
                    else if(mIconGroup == THInventoryIconGroups.ITEMS)
                    {
                        if(mItemCursorPos.X >= ITEMS_COLS)
                        {
                            SetIconGroup(THInventoryIconGroups.EQUIPMENT);
                            mItemCursorPos.X = 0;
                        }
                    }
                    else if(mIconGroup == THInventoryIconGroups.UPGRADES)
                    {
                        mItemCursorPos.X %= UPGRADE_COLS;
                    }
                }
                else if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.Left))
                {
                    mItemCursorPos.X--;
                    if(mIconGroup == THInventoryIconGroups.EQUIPMENT)
                    {
                        if(mItemCursorPos.X < 0)
                        {
                            SetIconGroup(THInventoryIconGroups.ITEMS);
                            mItemCursorPos.X = ITEMS_COLS - 1;
                        }
                    }
                    else if(mIconGroup == THInventoryIconGroups.ITEMS)
                    {
                        if(mItemCursorPos.X < 0)
                        {
                            SetIconGroup(THInventoryIconGroups.EQUIPMENT);
                            mItemCursorPos.X = ITEMS_COLS - 1;
                        }
                    }
                    else if(mIconGroup == THInventoryIconGroups.UPGRADES)
                    {
                        if(mItemCursorPos.X < 0)
                        {
                            mItemCursorPos.X = UPGRADE_COLS - 1;
                        }
                    }
                }
                else if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.Down))
                {
                    mItemCursorPos.Y++;
                    if(mIconGroup == THInventoryIconGroups.EQUIPMENT)
                    {
                        if(mItemCursorPos.Y >= 2)
                        {
                            SetIconGroup(THInventoryIconGroups.UPGRADES);
                            mItemCursorPos.X = Math.Min(mItemCursorPos.X, (UPGRADE_COLS-1));
                            mItemCursorPos.Y = 0;
                        }
                    }
                    else if(mIconGroup == THInventoryIconGroups.ITEMS)
                    {
                        if(mItemCursorPos.Y >= 2)
                        {
                            SetIconGroup(THInventoryIconGroups.UPGRADES);
                            mItemCursorPos.X = Math.Min(ITEMS_COLS + mItemCursorPos.X, (UPGRADE_COLS-1));
                            mItemCursorPos.Y = 0;
                        }
                    }
                    else if(mIconGroup == THInventoryIconGroups.UPGRADES)
                    {
                        if(mItemCursorPos.Y >= UPGRADE_ROWS)
                        {
                            // Leaving the bottom upgrade row goes to the top row of whichever grid
                            // sits above. Columns 4 and up return to items at X - 4, clamped to
                            // 0-3, and lower columns return to equipment unchanged. Example:
                            // upgrades (9, 1) goes to items column 3.
                            if(mItemCursorPos.X >= ITEMS_COLS)
                            {
                                SetIconGroup(THInventoryIconGroups.ITEMS);
                                mItemCursorPos.X = Math.Min(mItemCursorPos.X-ITEMS_COLS, ITEMS_COLS-1);
                                mItemCursorPos.X = Math.Max(mItemCursorPos.X, 0);
                            }
                            else
                            {
                                SetIconGroup(THInventoryIconGroups.EQUIPMENT);
                                mItemCursorPos.X = Math.Min(mItemCursorPos.X, EQUIPMENT_COLS);
                            }
                            mItemCursorPos.Y = 0;
                        }
                    }
                }
                else if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.Up))
                {
                    mItemCursorPos.Y--;
                    if(mIconGroup == THInventoryIconGroups.EQUIPMENT)
                    {
                        if(mItemCursorPos.Y < 0)
                        {
                            SetIconGroup(THInventoryIconGroups.UPGRADES);
                            mItemCursorPos.X = Math.Min(mItemCursorPos.X, (UPGRADE_COLS-1));
                            mItemCursorPos.Y = UPGRADE_ROWS - 1;
                        }
                    }
                    // Because this is a plain if, a move that just switched from EQUIPMENT into
                    // UPGRADES also reaches the UPGRADES check below. Y is then UPGRADE_ROWS - 1,
                    // so nothing more changes.
                    if(mIconGroup == THInventoryIconGroups.ITEMS)
                    {
                        if(mItemCursorPos.Y < 0)
                        {
                            SetIconGroup(THInventoryIconGroups.UPGRADES);
                            mItemCursorPos.X = Math.Min(ITEMS_COLS + mItemCursorPos.X, (UPGRADE_COLS-1));
                            mItemCursorPos.Y = UPGRADE_ROWS - 1;
                        }
                    }
                    else if(mIconGroup == THInventoryIconGroups.UPGRADES)
                    {
                        if(mItemCursorPos.Y < 0)
                        {
                            if(mItemCursorPos.X >= ITEMS_COLS)
                            {
                                SetIconGroup(THInventoryIconGroups.ITEMS);
                                mItemCursorPos.X = Math.Min(mItemCursorPos.X-ITEMS_COLS, ITEMS_COLS-1);
                                mItemCursorPos.X = Math.Max(mItemCursorPos.X, 0);
                                mItemCursorPos.Y = ITEMS_ROWS - 1;
                            }
                            else
                            {
                                SetIconGroup(THInventoryIconGroups.EQUIPMENT);
                                mItemCursorPos.X = Math.Min(mItemCursorPos.X, EQUIPMENT_COLS);
                                mItemCursorPos.Y = EQUIPMENT_ROWS - 1;
                            }
                        }
                    }
                }

                // The cursor and highlight only change when the absolute stop index differs. An
                // empty cell sets mHighlightedItem to null and clears the text.
                int newIndex = CursorPosToIndex(mIconGroup, mItemCursorPos);
                if(newIndex != mItemCursorGroup.GetCurrentIndex())
                {
                    mItemCursorGroup.SetCursorAtStop(newIndex, true);

                    if(mIconGroup == THInventoryIconGroups.EQUIPMENT)
                    {
                        if(newIndex < mEquippableItems.Count)
                        {
                            mHighlightedItem = mEquippableItems[newIndex].mItemRecord.mName;
                            mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText(mHighlightedItem.ToUpperInvariant()+"_NAME"));
                        }
                        else
                        {
                            mHighlightedItem = null;
                            mDescriptiveText.SetText("");
                        }
                    }
                    else if(mIconGroup == THInventoryIconGroups.ITEMS)
                    {
                        // Subtracts the 8 equipment stops to index mUsableItems, e.g. stop 13 is
                        // usable item 5.
                        int usableIndex = newIndex-(EQUIPMENT_ROWS * EQUIPMENT_COLS);
                        if(usableIndex < mUsableItems.Count)
                        {
                            mHighlightedItem = mUsableItems[usableIndex].mItemRecord.mName;
                            mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText(mHighlightedItem.ToUpperInvariant()+"_NAME"));
                        }
                        else
                        {
                            mHighlightedItem = null;
                            mDescriptiveText.SetText("");
                        }
                    }
                    else if(mIconGroup == THInventoryIconGroups.UPGRADES)
                    {
                        // Subtracts the 16 stops before the upgrades, e.g. stop 29 is upgrade 13.
                        int upgradeIndex = newIndex-(EQUIPMENT_ROWS * EQUIPMENT_COLS + ITEMS_ROWS * ITEMS_COLS);
                        if(upgradeIndex < mUpgrades.Count)
                        {
                            mHighlightedItem = mUpgrades[upgradeIndex].mItemRecord.mName;
                            mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText(mHighlightedItem.ToUpperInvariant()+"_NAME"));
                        }
                        else
                        {
                            mHighlightedItem = null;
                            mDescriptiveText.SetText("");
                        }
                    }
                }

                // OK only starts slot assignment for a real item in the equipment grid. Item2
                // opens the item message for any highlighted item and passes its current
                // quick-select slot from the save.
                if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK) &&
                   mIconGroup == THInventoryIconGroups.EQUIPMENT &&
                   !String.IsNullOrEmpty(mHighlightedItem))
                {
                    SetState(THInventoryWindowState.ASSIGN_ACTION);
                }
                else if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.Item2) &&
                        !String.IsNullOrEmpty(mHighlightedItem))
                {
                    THItemData itemData = DalviLin.mGame.GetItemFactory().GetItemData(mHighlightedItem);
                    mItemMessage = new THItemAquiredMessage(itemData, DalviLin.mGame.mContent,
                                                          DalviLin.mGame.GetCurrentSave().GetItemQuickSelect(mHighlightedItem));
                    mItemMessage.Initialize();
                    mItemMessage.Open(true);
                }
                Vector2 pointerPos = mItemCursorGroup.GetCurrentStop().GetPosition();
                // Walks ItemQuickSelect1 onward by shifting one bit each time. This relies on the
                // QuickSelect actions being consecutive single-bit flags, one per mQuickSelect
                // entry (10).
                UInt64 btnMask = (UInt64)THInputActions.ItemQuickSelect1;
                for(int i=0; i<mQuickSelect.Length; ++i)
                {
                    if(DalviLin.mGame.mInput.ActionDepressed((THInputActions)btnMask))
                    {
                        // Quick-select slots are set only from the items grid. Each pressed key i
                        // stores the highlighted name in slot i, plays the confirm sound and
                        // re-places the markers.
                        if(mIconGroup == THInventoryIconGroups.ITEMS && !String.IsNullOrEmpty(mHighlightedItem))
                        {
                            DalviLin.mGame.GetCurrentSave().SetItemQuickSelect(i, mHighlightedItem);
                            DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                            UpdateQuickSelect();
                        }
                    }
                    btnMask <<= 1;
                }

                break;
            case THInventoryWindowState.ASSIGN_ACTION:
                // Back returns to SELECT_ITEM, but the slot checks below still run in this same
                // frame.
                if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.Back))
                {
                    SetState(THInventoryWindowState.SELECT_ITEM);
                }
                // A value of -1 means no slot was chosen this frame.
                int slot = -1;
                if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.Right))
                {
                    int cursorIdx = mEquippedCursorGroup.GetCurrentIndex();
                    // Right and Left cycle through the 5 slots with wrap-around: Right from slot 4
                    // goes to slot 0, and Left from slot 0 goes to slot 4.
                    cursorIdx = (cursorIdx + 1) % 5;
                    mEquippedCursorGroup.SetCursorAtStop(cursorIdx);
                }
                else if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.Left))
                {
                    int cursorIdx = mEquippedCursorGroup.GetCurrentIndex();
                    cursorIdx--;
                    if(cursorIdx < 0)
                        cursorIdx = 4;
                    mEquippedCursorGroup.SetCursorAtStop(cursorIdx);
                }
                if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
                {
                    slot = mEquippedCursorGroup.GetCurrentIndex();
                }
                // Pressing a slot's own item button picks that slot directly and overrides OK. If
                // several are pressed, the highest index wins.
                for(int i=0; i<5; ++i)
                {
                    THInputActions equipButtonMask = DalviLin.mGame.mInput.GetActionFromItemIndex(i);
                    if(DalviLin.mGame.mInput.ActionDepressed(equipButtonMask))
                    {
                        slot = i;
                    }
                }
                if(slot != -1)
                {
                    THWeapon equippedWeapon = hero.GetEquippedItem(slot);
                    // The current weapon in the slot must allow unequipping. Otherwise the equip
                    // is refused with the invalid sound.
                    if(equippedWeapon == null || equippedWeapon.CanUnequip())
                    {
                        THSaveData save = DalviLin.mGame.GetCurrentSave();
                        // If the highlighted item already sits in another slot i, the two swap:
                        // the target slot's old item moves to slot i. Save and hero are changed in
                        // the same order so they stay matched. Example: slots [A, B, C, -, -],
                        // highlighting C and choosing slot 0, give [C, B, A, -, -].
                        for(int i=0; i<5; ++i)
                        {
                            if(slot != i && equippedItems[i] == mHighlightedItem)
                            {
                                string oldName = equippedItems[slot];
                                save.UnequipItem(type, slot);
                                hero.UnequipItem(slot);
                                save.UnequipItem(type, i);
                                hero.UnequipItem(i);
                                save.EquipItem(type, oldName, i);
                                hero.EquipItem(oldName, i);
                                THItemData oldItemData = DalviLin.mGame.GetItemFactory().GetItemData(oldName);
                                if(oldItemData != null)
                                {
                                    mEquippedSprites[i].GetSprite().PlayAnimation(oldItemData.mIconAnimation, true);
                                }
                                else
                                {
                                    // When the old name has no item data, such as an empty slot,
                                    // slot i's icon is hidden.
                                    mEquippedSprites[i].GetSprite().SetVisible(false);
                                }
                                break;
                            }
                        }
                        // The highlighted item then goes into the chosen slot in both the save and
                        // the hero.
                        save.UnequipItem(type, slot);
                        hero.UnequipItem(slot);
                        save.EquipItem(type, mHighlightedItem, slot);
                        hero.EquipItem(mHighlightedItem, slot);
                        THItemData itemData = DalviLin.mGame.GetItemFactory().GetItemData(mHighlightedItem);
                        // The icon update, confirm sound and marker refresh happen only when the
                        // item factory knows the name.
                        if(itemData != null)
                        {
                            mEquippedSprites[slot].GetSprite().PlayAnimation(itemData.mIconAnimation, true);
                            mEquippedSprites[slot].GetSprite().SetVisible(true);
                            DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                            UpdateItemButtons();
                        }
                    }
                    else
                    {
                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                    }
                    // Any chosen slot, whether accepted or refused, returns to item selection.
                    SetState(THInventoryWindowState.SELECT_ITEM);
                }

                break;
        }
        
        return false;
    }

    /// <summary>
    /// Refreshes the apocalypse count from the save each frame when its counter exists, and
    /// advances both cursor groups and the open message. The message is dropped once finished, so
    /// GetInput handles input again.
    /// </summary>
    public override void Update(float elapsedFrames)
    {
        if(mApocalypsePointsText != null)
        {
            float pts = DalviLin.mGame.GetCurrentSave().GetNumApocalypsePoints();
            string text = pts.ToString("0.##");
            mApocalypsePointsText.SetText(text);
        }
        mItemCursorGroup.Update(elapsedFrames);
        mEquippedCursorGroup.Update(elapsedFrames);
        if(mItemMessage != null)
        {
            mItemMessage.Update(elapsedFrames);
            if(mItemMessage.IsFinished())
            {
                mItemMessage = null;
            }
        }
        base.Update(elapsedFrames);
    }

    /// <summary>
    /// Draws nothing when the window is hidden. The item message is drawn after the window's own
    /// contents.
    /// </summary>
    public override void Draw(SpriteBatch spriteBatch)
    {
        if(!mVisible)
            return;
        base.Draw(spriteBatch);
        if(mItemMessage != null)
        {
            mItemMessage.Draw(spriteBatch);
        }
    }
}

}
