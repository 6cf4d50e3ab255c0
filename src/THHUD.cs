/*
 * Builds and runs the in-game heads-up display: health, drone health, nano and stamina bars, five
 * equipped-item slots, a last-selected-item slot with input prompts, a timed hint line, the
 * minimap, the compass, the save icon and an optional speedrun readout. The constructor creates
 * every component once. UpdateSelectedItems and UpdateItemButtons refresh the slots and prompts
 * from the save data and input mapping when called. Update runs each frame to read values from the
 * save data and gameplay objects, restack the bars and count down the hint, and Draw then renders
 * everything unless SetVisible(false) was called.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
  class THHUD {
    internal static Vector2 HINT_POS         = new Vector2(0, 216);
    internal static Vector2 INDRA_HEALTH_BAR_POS = new Vector2(24, 16);
    /// <summary>
    /// Nano and drone bars share one base row 8 pixels below the main bar. Update copies these
    /// bases each frame and pushes the lower bars down by 8 for each bar shown above them.
    /// </summary>
    internal static Vector2 NANO_BAR_POS     = new Vector2(24, INDRA_HEALTH_BAR_POS.Y + 8);
    internal static Vector2 DRONE_HEALTH_BAR_POS = new Vector2(24, INDRA_HEALTH_BAR_POS.Y + 8);
    internal static Vector2 STAMINA_BAR_POS  = new Vector2(24, INDRA_HEALTH_BAR_POS.Y + 12);
    internal static Vector2 COUNTDOWN_POS    = new Vector2(0, 64);
    internal static Vector2 MAP_POS          = new Vector2(384, INDRA_HEALTH_BAR_POS.Y);
    internal static Vector2 COMPASS_POS      = new Vector2(19, 196);
    internal static Vector2 SAVE_ICON_POS    = new Vector2(400, 196);
    internal const float    BUTTON_PROMPT_MAX_DISTANCE = 24;

    /// <summary>
    /// Minimap viewport, 27 by 25 pixels from MAP_POS; MAP_FRAME_BOUNDS adds a 2-pixel border
    /// around it, giving a 31 by 29 frame at (382, 14).
    /// </summary>
    internal static RectangleF  MAP_CLIP_RECT              = new RectangleF(MAP_POS.X, MAP_POS.Y, 27, 25);

    internal static Color INDRA_HEALTH_COLOR = Color.Red;
    internal static Color DRONE_HEALTH_COLOR = new Color(116, 99, 255, 255);
    internal static Color NANO_COLOR         = new Color( 10, 255, 224, 255);
    internal static Color STAMINA_COLOR      = new Color(10, 127, 255, 255);

    THHealthBarUI               mIndraHealthBarUI;
    THHealthBarUI               mStaminaUI;
    THHealthBarUI               mDroneHealthBarUI;
    THHealthBarUI               mNanoUI;
    bool                        mVisible = true;
    THHackingRayUI              mHackingRayUI;
    THWallTeleportUI            mWallTeleportUI;
    THCompassUI                 mCompassUI;
    THMapUI                     mMapUI;
    THUISprite                  mSaveIcon;
    THNPCHUDManager             mNPCHUDManager;
    THSpeedrunUI                mSpeedRunUI;
    /// <summary>
    /// Frames and sprites are indexed by display order, with index 0 as the rightmost frame.
    /// Buttons instead stay indexed by equipped-item position, because each one is built from the
    /// input action for that item index.
    /// </summary>
    THWindowFrame[]             mEquippedItemFrames    = new THWindowFrame[5];
    THSprite[]                  mEquippedItemSprites   = new THSprite[5];
    THUIComponent[]             mEquippedItemButtons   = new THUIComponent[5];
    Texture2D[]                 mQuickSelect;
    ContentManager              mContent;
    string                      mHintText              = "";
    THUITexturedQuad            mHintButtonQuad;
    THTextBlock                 mHintButtonText;
    THInputActions              mHintAction;
    THTextBlock                 mHintTextBlock;
    /// <summary>
    /// Frames of fade-out at the end of a hint. At zero, the fade branch in Update would need ticks
    /// both above 0 and below 0, so it is never reached: hints vanish at once and the division
    /// there never runs.
    /// </summary>
    const float                 HINT_FADE_DURATION     = 0f;

    /// <summary>
    /// Rightmost item slot at (352, 17), 24 by 24. The constructor places the other slots 32 pixels
    /// apart to its left, at X 320, 288, 256 and 224.
    /// </summary>
    static RectangleF RIGHTMOST_ITEM_FRAME_BOUNDS  = new RectangleF(INDRA_HEALTH_BAR_POS.X + 328, INDRA_HEALTH_BAR_POS.Y + 1, 24, 24);
    static RectangleF MAP_FRAME_BOUNDS             = new RectangleF(MAP_POS.X - 2, MAP_POS.Y - 2, MAP_CLIP_RECT.Width + 4, MAP_CLIP_RECT.Height + 4);
    THWindowFrame  mMapFrame;
    static RectangleF LAST_USED_ITEM_FRAME_BOUNDS  = new RectangleF(384, 192, 24, 24);
    THUITexturedQuad mLockedQuad;
    THSprite mLastSelectedItemSprite;
    THWindowFrame mLastSelectedItemFrame;
    THUIComponent mLastSelectedItemButton;

    /// <summary>
    /// Remaining hint time in frames. Update subtracts elapsed frames while this is zero or more
    /// and clamps it to zero on expiry, so with no hint it stays at zero and re-hides the hint
    /// every frame. A negative duration passed to SetHintText skips the countdown and leaves the
    /// hint up until another call replaces it.
    /// </summary>
    float mHintTicks;
    THSaveData mSaveData;

    /// <summary>
    /// Starting textures of the main and drone bars, captured in the constructor. Once the avatar
    /// state reaches TRAPPED_AS_DRONE, Update swaps the main bar between these two sets.
    /// </summary>
    Texture2D mIndraHealthFG;
    Texture2D mIndraHealthBG;
    Texture2D mDroneHealthFG;
    Texture2D mDroneHealthBG;

    internal THHUD(ContentManager content, THSaveData saveData) {
      mContent      = content;
      mSaveData     = saveData;

      mIndraHealthBarUI    = new THHealthBarUI(content, "HealthFG"      , "HealthBG"    , 50, INDRA_HEALTH_BAR_POS);
      mIndraHealthBarUI.GetTexture(out mIndraHealthFG, out mIndraHealthBG);
      mStaminaUI           = new THHealthBarUI(content, "StaminaFG"     , "StaminaBG"   , 32, STAMINA_BAR_POS);
      mStaminaUI.SetColor(STAMINA_COLOR);
      mDroneHealthBarUI    = new THHealthBarUI(content, "DroneHealthFG" , "DroneHealthBG", 50, DRONE_HEALTH_BAR_POS);
      mDroneHealthBarUI.GetTexture(out mDroneHealthFG, out mDroneHealthBG);
      mNanoUI              = new THHealthBarUI(content, "NanoFG", "NanoBG", 100, NANO_BAR_POS);
      mNanoUI.SetColor(NANO_COLOR);
      mSpeedRunUI          = new THSpeedrunUI(this, saveData, true);

      mCompassUI           = new THCompassUI(content, COMPASS_POS);
      mNPCHUDManager       = new THNPCHUDManager(content);
      // The save icon loops its save animation on the shared UI sprite sheet but starts hidden.
      // This class never shows it; callers reach it through GetSaveIcon.
      THSprite sprite      = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
      sprite.PlayAnimation("SaveAnimation", true);
      mSaveIcon             = new THUISprite(sprite, SAVE_ICON_POS);
      mSaveIcon.SetVisible(false);
      mHackingRayUI        = new THHackingRayUI(content, this);
      mWallTeleportUI      = new THWallTeleportUI(content, this);
      mHintTextBlock       = new THTextBlock(DalviLin.mGame.GetMediumFont(), mHintText, HINT_POS, 432, false, 1f);
      mHintTextBlock.SetAlignment(THTextAlignment.Left);
      mHintTextBlock.SetVisible(false);
      mHintTextBlock.SetTextEffects(THTextEffectsEnum.OUTLINE);
      // The hint prompt components start with the Item1 action's icon and key text. SetHintText
      // replaces both with the requested action's before showing either.
      mHintButtonQuad      = new THUITexturedQuad(content, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Item1));
      mHintButtonText      = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Item1), Vector2.Zero, 64, false, 1f);
      mHintButtonText.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
      mHintButtonText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
      mMapUI               = new THMapUI(DalviLin.mGame.mContent, MAP_CLIP_RECT, 1, false);

      // Slots are laid out right to left: each pass builds a frame at rect, then moves rect left
      // by the frame width plus an 8-pixel gap, 32 pixels in all. Each sprite sits 12 pixels right
      // and 19 down from its frame's corner, the same offset used for the last-selected slot.
      // Sprites start hidden with a placeholder animation until UpdateSelectedItems assigns icons.
      RectangleF rect = RIGHTMOST_ITEM_FRAME_BOUNDS;
      for (int i = 0; i < 5; ++i) {
        mEquippedItemFrames[i] = new THWindowFrame(DalviLin.mGame.mContent, (Rectangle)rect, true, false);
        mEquippedItemFrames[i].SetStyle(1,
          DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
          DalviLin.mGame.GetGameConstants().mFrameOuterBGColor, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, 0, 0);
        rect.X -= RIGHTMOST_ITEM_FRAME_BOUNDS.Width + 8;
        mEquippedItemSprites[i] = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());
        mEquippedItemSprites[i].PlayAnimation("Gishru", false);
        Vector2 pos = mEquippedItemFrames[i].GetPosition();
        pos += new Vector2(4, 4);
        pos += new Vector2(8, 15);
        mEquippedItemSprites[i].SetPosition(pos);
        mEquippedItemSprites[i].SetVisible(false);
        // Button i prompts for the input action of equipped-item index i, whichever frame ends up
        // showing that item.
        mEquippedItemButtons[i] = DalviLin.mGame.mInput.CreateUIComponentFromAction(content, DalviLin.mGame.mInput.GetActionFromItemIndex(i));
      }

      mLastSelectedItemFrame = new THWindowFrame(DalviLin.mGame.mContent, (Rectangle)LAST_USED_ITEM_FRAME_BOUNDS, true, false);
      mLastSelectedItemFrame.SetStyle(1,
        DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
        DalviLin.mGame.GetGameConstants().mFrameOuterBGColor, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, 0, 0);
      mLastSelectedItemSprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), DalviLin.mGame.GetItemFactory().GetDefaultTexture());
      mLastSelectedItemSprite.PlayAnimation("Gishru", false);
      Vector2 pos2 = LAST_USED_ITEM_FRAME_BOUNDS.GetPosition();
      pos2 += new Vector2(4, 4);
      pos2 += new Vector2(8, 15);
      mLastSelectedItemSprite.SetPosition(pos2);
      mLastSelectedItemSprite.SetVisible(false);
      mLastSelectedItemButton = DalviLin.mGame.mInput.CreateUIComponentFromAction(content, THInputActions.UseSelected);

      // The lock marker sits just left of the rightmost slot and is vertically centred on it. For
      // a marker of width w and height h, it lands at (352 - w, 29 - h/2). UpdateSelectedItems
      // later moves it beside the leftmost filled slot.
      mLockedQuad             = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/HUD/LockPosition");
      Vector2 quadPos         = new Vector2(RIGHTMOST_ITEM_FRAME_BOUNDS.X, RIGHTMOST_ITEM_FRAME_BOUNDS.Center.Y);
      quadPos.X               = quadPos.X - mLockedQuad.GetBounds().Width;
      quadPos.Y              -= (int)(mLockedQuad.GetBounds().Height / 2);
      mLockedQuad.SetPosition(quadPos);

      // Nine textures, QuickSelect1 through QuickSelect9, are loaded into indices 0 to 8.
      mQuickSelect = new Texture2D[9];
      for(int i = 0; i < 9; ++i) {
        mQuickSelect[i] = content.Load<Texture2D>("Art/Textures/UI/Input/QuickSelect" + (i+1));
      }

      // The map frame uses the inner frame colours, not the outer colours used by the item slots.
      mMapFrame  = new THWindowFrame(DalviLin.mGame.mContent, (Rectangle)MAP_FRAME_BOUNDS, true, false);
      mMapFrame.SetStyle(1,
        DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor,
        DalviLin.mGame.GetGameConstants().mFrameInnerBGColor, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, 0, 0);
    }

    internal THUISprite GetSaveIcon() {
      return mSaveIcon;
    }

    internal THNPCHUDManager GetNPCHUDManager() {
      return mNPCHUDManager;
    }

    internal THHackingRayUI GetHackingRayUI() {
      return mHackingRayUI;
    }

    internal THWallTeleportUI GetWallTeleportUI() {
      return mWallTeleportUI;
    }

    internal bool GetVisible() {
      return mVisible;
    }

    internal void SetVisible(bool onoff) {
      mVisible = onoff;
    }

    /// <summary>
    /// Rebuilds the item slots from the save data for the current hero type, using Indra's items
    /// when there is no hero yet. Everything is hidden first, so slots left over from a longer
    /// previous list disappear.
    /// </summary>
    internal void UpdateSelectedItems() {
      THItemData itemData = null;
      THHero hero         = DalviLin.GetGameplay().GetHero();
      THHeroType type;
      if(hero != null) {
        type = hero.GetHeroType();
      } else {
        type = THHeroType.Indra;
      }
      for(int i = 0; i < mEquippedItemSprites.Length; ++i) {
        mEquippedItemSprites[i].SetVisible(false);
        mEquippedItemFrames[i].SetVisible(false);
      }
      for(int i = 0; i < mEquippedItemButtons.Length; ++i) {
        mEquippedItemButtons[i].SetVisible(false);
      }

      int grabFrame = 0;
      var equippedItems = mSaveData.GetEquippedItems(type);
      // Walks the equipped items from the highest index down and packs valid ones into frames from
      // the right. Example: three valid items put item 2 in frame 0 (X 352), item 1 in frame 1 (X
      // 320) and item 0 in frame 2 (X 288), so the list reads left to right with no gaps. An entry
      // the factory doesn't resolve is skipped and uses no frame, and indices above 4 are never
      // shown.
      for(int i = 4; i >= 0; --i) {
        if(i < equippedItems.Length) {
          itemData = DalviLin.mGame.GetItemFactory().GetItemData(equippedItems[i]);
        } else {
          itemData = null;
        }

        if(itemData != null) {
          mEquippedItemSprites[grabFrame].PlayAnimation(itemData.mIconAnimation, true);
          mEquippedItemSprites[grabFrame].SetVisible(true);
          mEquippedItemFrames[grabFrame].SetVisible(true);
          // The prompt keeps its item index but is moved so that its horizontal centre sits at the
          // sprite's X position.
          mEquippedItemButtons[i].SetVisible(true);
          int buttonWidth      = (int)mEquippedItemButtons[i].GetBounds().Width;
          Vector2 button_pos;
          button_pos       = mEquippedItemSprites[grabFrame].GetPosition();
          button_pos.X    -= buttonWidth / 2;
          mEquippedItemButtons[i].SetPosition(button_pos);

          // The lock marker is moved beside each filled frame in turn, so it ends up left of the
          // last one filled, which is the leftmost slot.
          RectangleF rect = mEquippedItemFrames[grabFrame].GetBounds();
          Vector2 lockedQuadPos = new Vector2(rect.X, rect.Center.Y);
          lockedQuadPos.X = lockedQuadPos.X - mLockedQuad.GetBounds().Width;
          lockedQuadPos.Y -= (int)(mLockedQuad.GetBounds().Height / 2);
          mLockedQuad.SetPosition(lockedQuadPos);

          ++grabFrame;
        }
      }

      string previousItem = mSaveData.GetLastSelectedItem(type);

      if(!string.IsNullOrEmpty(previousItem)) {
        itemData = DalviLin.mGame.GetItemFactory().GetItemData(previousItem);

        // Power matrix names carry their slot number as the final character, so "PowerMatrix3"
        // gives index 2 into mPowerMatrixContents. Only one digit is read, and int.Parse throws if
        // that character is not a digit. Contents other than NONE and HEALTH leave the sprite's
        // previous animation in place.
        if(previousItem.StartsWith("PowerMatrix")) {
          int index = int.Parse(previousItem.Substring(previousItem.Length - 1)) - 1;
          switch(mSaveData.mPowerMatrixContents[index]) {
            case THPowerMatrixContents.NONE: {
              mLastSelectedItemSprite.PlayAnimation(itemData.mIconAnimation, true);
              break;
            }
            case THPowerMatrixContents.HEALTH: {
              mLastSelectedItemSprite.PlayAnimation("PowerMatrixHealth", true);
              break;
            }
          }
        } else {
          mLastSelectedItemSprite.PlayAnimation(itemData.mIconAnimation, true);
        }
        mLastSelectedItemSprite.SetVisible(true);
        mLastSelectedItemFrame.SetVisible(true);
        mLastSelectedItemButton.SetVisible(true);
        int buttonWidth       = (int)mLastSelectedItemButton.GetBounds().Width;
        Vector2 last_btn_pos  = mLastSelectedItemSprite.GetPosition();
        last_btn_pos.X       -= buttonWidth / 2;
        mLastSelectedItemButton.SetPosition(last_btn_pos);
      } else {
        mLastSelectedItemSprite.SetVisible(false);
        mLastSelectedItemFrame.SetVisible(false);
      }
    }

    /// <summary>
    /// Recreates every item prompt from its current input action and keeps each one's visibility
    /// and horizontal centre. Example: a button at X 340 and 16 wide is centred at 348; if the new
    /// one is 24 wide, it is placed at 336. Widths are halved with integer division.
    /// </summary>
    internal void UpdateItemButtons() {
      for(int i = 0; i < 5; ++i) {
        Vector2 buttonPos  = mEquippedItemButtons[i].GetPosition();
        int prevWidth      = (int)mEquippedItemButtons[i].GetBounds().Width;
        bool wasVisible    = mEquippedItemButtons[i].GetVisible();

        Vector2 swapPos    = buttonPos;
        swapPos.X         += prevWidth / 2;
        mEquippedItemButtons[i] = DalviLin.mGame.mInput.CreateUIComponentFromAction(mContent, DalviLin.mGame.mInput.GetActionFromItemIndex(i));
        int newWidth       = (int)mEquippedItemButtons[i].GetBounds().Width;
        swapPos.X         -= newWidth / 2;
        mEquippedItemButtons[i].SetPosition(swapPos);
        mEquippedItemButtons[i].SetVisible(wasVisible);
      }

      // The last-selected prompt is re-centred on its sprite's X rather than on its old position,
      // matching UpdateSelectedItems.
      bool lastWasVisible = mLastSelectedItemButton.GetVisible();
      mLastSelectedItemButton = DalviLin.mGame.mInput.CreateUIComponentFromAction(mContent, THInputActions.UseSelected);
      Vector2 lastPos     = mLastSelectedItemSprite.GetPosition();
      int lastWidth       = (int)mLastSelectedItemButton.GetBounds().Width;
      lastPos.X          -= lastWidth / 2;
      mLastSelectedItemButton.SetPosition(lastPos);
      mLastSelectedItemButton.SetVisible(lastWasVisible);
    }

    /// <summary>
    /// Shows a hint for duration frames, optionally preceded by the prompt for hintAction: the
    /// button icon while a gamepad is in use, otherwise the key text. Alpha is reset to 1 so that a
    /// hint replacing a faded one starts opaque.
    /// </summary>
    internal void SetHintText(string text, float duration, THInputActions hintAction = THInputActions.NONE) {
      mHintTextBlock.SetText(text);
      mHintTextBlock.SetVisible(true);
      mHintTextBlock.SetAlpha(1);
      mHintTicks            = duration;
      THUIComponent button  = null;
      mHintAction = hintAction;
      mHintButtonQuad.SetVisible(false);
      mHintButtonText.SetVisible(false);
      float width           = mHintTextBlock.GetBounds().Width;
      float height          = mHintTextBlock.GetBounds().Height;
      if(hintAction != THInputActions.NONE) {
        if(THInput.UsingGamepad()) {
          mHintButtonQuad.SetTexture(mContent.Load<Texture2D>("Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(hintAction)));
          button            = mHintButtonQuad;
        } else {
          mHintButtonText.SetText(DalviLin.mGame.mInput.GetKeyTextFromAction(hintAction));
          button            = mHintButtonText;
        }
        button.SetVisible(true);
        width              += 6 + button.GetBounds().Width;
        height              = button.GetBounds().Height;
      }

      // Text, a 6-pixel gap and the prompt are centred as one line across 432 pixels. Example:
      // text 200 wide with a 16-pixel icon gives width 222 and x = 105, so the icon goes at 105
      // and the text at 127.
      int x = (int)((432 - width) * 0.5f);
      int y = (int)HINT_POS.Y;

      if(hintAction != THInputActions.NONE) {
        button.SetPosition(new Vector2(x, y));
        x += (int)button.GetBounds().Width + 6;
        // The text moves down by half the height difference, so it is vertically centred on a
        // taller prompt. The cast happens before the division, so a difference of 7 gives 3.
        y += (int)(height - mHintTextBlock.GetBounds().Height) / 2;
      }

      mHintTextBlock.SetPosition(new Vector2(x, y));
    }

    /// <summary>
    /// Draws value twice: first in black one pixel down and right, then in color on top, giving a
    /// drop shadow. This method and DrawString both need spriteBatch already begun by the caller.
    /// </summary>
    internal void DrawShadowedString(SpriteBatch spriteBatch, THFont font, string value, Vector2 position, Color color) {
      font.DrawLine(spriteBatch, value, position + new Vector2(1, 1), value.Length, Color.Black);
      font.DrawLine(spriteBatch, value, position, value.Length, color);
    }

    internal void DrawString(SpriteBatch spriteBatch, THFont font, string value, Vector2 position, Color color) {
      font.DrawLine(spriteBatch, value, position, value.Length, color);
    }

    /// <summary>
    /// Bar positions start from the static bases on every call, so the 8-pixel offsets added below
    /// never build up across frames.
    /// </summary>
    internal void Update(float elapsedFrames) {
      THHero hero = DalviLin.GetGameplay().GetHero();
      THIndra indra = DalviLin.GetGameplay().GetIndra();
      THDrone drone = DalviLin.GetGameplay().GetDrone();

      Vector2 droneHealthBarPos = DRONE_HEALTH_BAR_POS;
      Vector2 nanoBarPos = NANO_BAR_POS;
      Vector2 staminaBarPos = STAMINA_BAR_POS;

      // From TRAPPED_AS_DRONE on, one bar shows the active hero in drone colours, and the separate
      // drone bar is not updated.
      if(mSaveData.GetAvatarState() >= THAvatarState.TRAPPED_AS_DRONE) {
        mIndraHealthBarUI.SetColor(DRONE_HEALTH_COLOR);
      } else {
        mIndraHealthBarUI.SetColor(INDRA_HEALTH_COLOR);
        mDroneHealthBarUI.SetHP(mSaveData.GetDroneHitPoints(), mSaveData.GetDroneMaxHitPoints());
        mDroneHealthBarUI.SetColor(DRONE_HEALTH_COLOR);
        // The drone bar takes a row above nano and stamina while the drone is the active hero or
        // is hurt, matching part of Draw's test. Example: with the drone bar shown and nano
        // unlocked, drone sits at Y 24, nano at 32 and stamina at 44.
        if(drone.GetIsActiveHero() || drone.GetHitPoints() < drone.GetMaxHitPoints()) {
          nanoBarPos.Y += 8;
          staminaBarPos.Y += 8;
        }
      }

      // Once trapped, the main bar shows whichever hero is active and uses the drone textures
      // while that hero is the drone. Before that, it always shows Indra.
      if(mSaveData.GetAvatarState() >= THAvatarState.TRAPPED_AS_DRONE) {
        mIndraHealthBarUI.SetHP(hero.GetHitPoints(), hero.GetMaxHitPoints());
        if(hero.GetHeroType() == THHeroType.Drone) {
          mIndraHealthBarUI.SetTexture(mDroneHealthFG, mDroneHealthBG);
        } else {
          mIndraHealthBarUI.SetTexture(mIndraHealthFG, mIndraHealthBG);
        }
      } else {
        mIndraHealthBarUI.SetHP(indra.GetHitPoints(), indra.GetMaxHitPoints());
      }

      int maxStaminaPoints = mSaveData.GetMaxStaminaPoints();
      // Stamina is always read from Indra, and fractional points are truncated for the bar.
      mStaminaUI.SetHP((int)indra.GetStaminaPoints(), maxStaminaPoints);
      mNanoUI.SetHP((int)mSaveData.GetNanoPoints(), (int)mSaveData.GetMaxNanoPoints());

      // Nano takes a row only once its maximum is above zero, the same test Draw uses to show it.
      if (mSaveData.GetMaxNanoPoints() > 0) {
        staminaBarPos.Y += 8;
      }

      mDroneHealthBarUI.SetPosition(droneHealthBarPos);
      mNanoUI.SetPosition(nanoBarPos);
      mStaminaUI.SetPosition(staminaBarPos);

      // The left speedrun part stacks under the bars that are drawn. It starts 12 pixels below the
      // main bar, at Y 28, and drops 8 each for stamina (while below maximum), drone and nano, so
      // with all three shown it sits at Y 52. The right part stays fixed at (24, 52).
      if(mSaveData.mIsSpeedRun) {
        Vector2 currentPosition = INDRA_HEALTH_BAR_POS;
        Vector2 speedPositionOne = currentPosition;
        currentPosition.Y += 12;

        if(indra.GetStaminaPoints() < maxStaminaPoints) {
          currentPosition.Y += 8;
        }

        if (mSaveData.GetAvatarState() < THAvatarState.TRAPPED_AS_DRONE) {
          if(drone.GetIsActiveHero() || drone.GetHitPoints() < drone.GetMaxHitPoints()) {
            currentPosition.Y += 8;
          }
        }
        
        if (mSaveData.GetMaxNanoPoints() > 0) {
          currentPosition.Y += 8;
        }

        speedPositionOne.Y += 36;
        mSpeedRunUI.SetLeftPosition(currentPosition);
        mSpeedRunUI.SetRightPosition(speedPositionOne);
        mSpeedRunUI.Update(elapsedFrames);
      }

      bool musicPlaying = DalviLin.mGame.mAudio.IsMusicPlaying();
      mIndraHealthBarUI.SetEnabled(musicPlaying);
      mStaminaUI.SetEnabled(musicPlaying);
      mDroneHealthBarUI.SetEnabled(musicPlaying);
      mNanoUI.SetEnabled(musicPlaying);

      if(mHintTicks >= 0) {
        mHintTicks -= elapsedFrames;
        if(mHintTicks <= 0) {
          mHintTicks              = 0;
          mHintTextBlock.SetVisible(false);
          mHintButtonQuad.SetVisible(false);
          mHintButtonText.SetVisible(false);
        }
        else if(mHintTicks < HINT_FADE_DURATION) {
          float alpha = mHintTicks / HINT_FADE_DURATION;
          mHintTextBlock.SetAlpha(alpha);
          mHintButtonQuad.SetAlpha(alpha);
          mHintButtonText.SetAlpha(alpha);
        }
      }

      mHintTextBlock.Update(elapsedFrames);
      mHintButtonQuad.Update(elapsedFrames);
      mHintButtonText.Update(elapsedFrames);
      mHackingRayUI.Update(elapsedFrames);
      mWallTeleportUI.Update(elapsedFrames);
      // The last-selected sprite only animates while it is shown.
      if(mLastSelectedItemSprite.GetVisible()) {
        mLastSelectedItemSprite.Update(elapsedFrames);
      }
      // The auto-map is set before the map updates, and the camera is centred on the player
      // position read after that update, so the view follows the player within the same frame.
      mMapUI.SetAutoMap(mSaveData.GetCurrentAutoMap());

      mMapUI.Update(elapsedFrames);
      Vector2 playerWorldPos = mMapUI.Get_Player_World_Pos();
      mMapUI.SetCamWorldPos(playerWorldPos, true);

      // Compass and NPC HUD updates are gated by the same save flags that gate their drawing in
      // Draw.
      if(mSaveData.GetHasCompass()) {
        mCompassUI.Update(elapsedFrames);
      }

      mSaveIcon.Update(elapsedFrames);

      if(mSaveData.GetHasHacking()) {
        mNPCHUDManager.Update(elapsedFrames);
      }
    }

    /// <summary>
    /// Order matters here. The NPC HUD and bars use CustomDraw with no batch open, and the nano
    /// readout and the middle group each run in their own Begin/End with point sampling. That
    /// middle batch must end before the minimap draws with the scissor rasterizer state that clips
    /// it. Later items draw over earlier ones, so the speedrun readout ends up on top.
    /// </summary>
    internal void Draw(SpriteBatch spriteBatch) {
      if(!mVisible) {
        return;
      }
      if(mSaveData.GetHasHacking()) {
        mNPCHUDManager.Draw(spriteBatch);
      }
      mIndraHealthBarUI.CustomDraw(spriteBatch, RasterizerState.CullNone);
      THIndra indra = DalviLin.GetGameplay().GetIndra();
      THDrone drone = DalviLin.GetGameplay().GetDrone();
      // Stamina shows only while it is not full; Update's speedrun layout uses the same test.
      if(indra.GetStaminaPoints() < mSaveData.GetMaxStaminaPoints()) {
        mStaminaUI.CustomDraw(spriteBatch, RasterizerState.CullNone);
      }
      if(mSaveData.GetAvatarState() < THAvatarState.TRAPPED_AS_DRONE && mSaveData.mHasDrone) {
        if(drone.GetIsActiveHero() || drone.GetHitPoints() < drone.GetMaxHitPoints()) {
          mDroneHealthBarUI.CustomDraw(spriteBatch, RasterizerState.CullNone);
        }
      }
      if(mSaveData.GetMaxNanoPoints() > 0) {
        mNanoUI.CustomDraw(spriteBatch, RasterizerState.CullNone);
        RectangleF bounds = mNanoUI.GetBounds();
        Vector2 nanoTextPos = new Vector2(bounds.Right + 4, bounds.Top + 1);
        // The nano value is printed 4 pixels right of the bar as a three-digit number, in the bar
        // colour at alpha 224.
        spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, null);
        Color col = NANO_COLOR;
        col.A = 224;
        DalviLin.mGame.GetAV8ptFont().DrawNumber(spriteBatch, (int)mSaveData.GetNanoPoints(), 3, nanoTextPos, col);
        spriteBatch.End();
      }
      spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, null);
      if(mHintTextBlock.GetVisible()) {
        mHintTextBlock.Draw(spriteBatch);
      }
      if(mHintButtonQuad.GetVisible()) {
        mHintButtonQuad.Draw(spriteBatch);
      }
      if(mHintButtonText.GetVisible()) {
        mHintButtonText.Draw(spriteBatch);
      }

      // Frames and sprites share an index, so a frame is drawn only behind a visible sprite.
      // Buttons are checked separately because their indices follow item order.
      for(int i = 0; i < mEquippedItemSprites.Length; ++i) {
        if(mEquippedItemSprites[i].GetVisible()) {
          mEquippedItemFrames[i].Draw(spriteBatch);
          mEquippedItemSprites[i].Draw(spriteBatch);
        }
      }

      for(int i = 0; i < mEquippedItemButtons.Length; ++i) {
        if(mEquippedItemButtons[i].GetVisible()) {
          mEquippedItemButtons[i].Draw(spriteBatch);
        }
      }

      if(mLastSelectedItemSprite.GetVisible()) {
        mLastSelectedItemFrame.Draw(spriteBatch);
        mLastSelectedItemSprite.Draw(spriteBatch);
        mLastSelectedItemButton.Draw(spriteBatch);
      }

      mMapFrame.Draw(spriteBatch);

      // The marker appears only while the hero holds LockPosition, at the spot UpdateSelectedItems
      // last gave it.
      if(DalviLin.GetGameplay().GetHero().mInput.ActionDown(THInputActions.LockPosition) ){
        mLockedQuad.Draw(spriteBatch);
      }

      mSaveIcon.Draw(spriteBatch);

      if(DalviLin.GetGameplay().IsEscapeSequence()) {
        THFont font = DalviLin.mGame.GetMediumMonoFont();
        float frames = DalviLin.GetGameplay().GetCountDownFrames();
        if(frames >= 0) {
          // The escape countdown starts five character widths left of the 216-pixel centre line;
          // with 8-pixel characters it begins at X 176. A negative frame count draws nothing.
          font.DrawTime(spriteBatch, (long)Math.Round(frames), new Vector2(216 - font.GetCharWidth() * 5, 64), Color.Red);
        }
      }

      spriteBatch.End();

      mMapUI.CustomDraw(spriteBatch, DalviLin.mGraphics.GetScissorRasterizerState());

      if(mSaveData.GetHasCompass()) {
        mCompassUI.CustomDraw(spriteBatch, RasterizerState.CullNone);
      }

      mHackingRayUI.Draw(spriteBatch);

      mWallTeleportUI.Draw(spriteBatch);

      if(mSaveData.mIsSpeedRun) {
        mSpeedRunUI.Draw(spriteBatch);
      }
    }
  }
}
