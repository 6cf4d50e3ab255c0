/*
 * Builds the panel for one save slot. With save data it shows a health bar, the area name, play
 * time, and item and map completion percentages beside an idle hero sprite; without it, it shows a
 * centred new-game label and the default hero. The constructor lays out every child once, widening
 * the passed bounds so the longest row fits before placing the right-aligned percentages against
 * that final width. UpdateBounds later re-applies bounds and re-aligns those two percentages to
 * the new right edge.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System;

namespace WelveRex
{
    class THSaveGameWindow : THWindow
    {
        const int MARGIN_X = 16;
        const int MARGIN_Y = 8;

        const int HERO_X = 24;
        const int HERO_Y = 40;
        const int HERO_WIDTH = 40;

        const int NEW_GAME_X = 104;
        const int NEW_GAME_Y = 24;

        const int HEALTH_BAR_X = 56;
        const int HEALTH_BAR_Y = 8;

        const int AREA_X = 56;

        const int TIME_X = 56;

        private THHealthBarUI mHealthBarUI;
        private THTextBlock mAreaNameText;
        private THTextBlock mElapsedTimeText;
        private THTextBlock mItemPercentText;
        private THTextBlock mMapPercentText;
        private THTextBlock mNewGameText;
        private THUISprite mHeroSprite;
        
        public THSaveGameWindow(ContentManager content, RectangleF bounds, THSaveData saveData)
            : base(content, bounds, true, false)
        {
            SetStyle(1,
                DalviLin.mGame.GetGameConstants().mMessageBoxBorderColor,
                DalviLin.mGame.GetGameConstants().mMessageBoxBGColor,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
                0,
                0);

            int maxHP = DalviLin.mGame.GetDefaultSave().GetMaxHitPoints();
            // The default sprite name and null colour scheme stay in effect for the empty-slot
            // branch.
            string heroSaveFile = "Indra";
            string colorScheme = null;
            if (saveData != null)
            {
                maxHP = saveData.GetMaxHitPoints();

                Vector2 healthBarPos = new Vector2(HEALTH_BAR_X, HEALTH_BAR_Y);
                mHealthBarUI = new THHealthBarUI(content, "HealthFG", "HealthBG",
                    50.0f, healthBarPos);
                // Current HP is set equal to the maximum, so the bar is always drawn full at the
                // save's maximum hit points.
                mHealthBarUI.SetHP(maxHP, maxHP);
                int healthBarWidth = (int)mHealthBarUI.GetBounds().Width;
                AddComponent(mHealthBarUI);

                colorScheme = saveData.GetColorScheme();

                String areaLabel;
                // Sprite, bar colour and area name depend on the hero: Indra with ArmAnuman
                // acquired uses the IndraNano sprite and the drone bar colour, while the drone
                // uses a Breach-specific sprite and area name when its save world is Breach.
                if (saveData.GetCurrentHero() == THHeroType.Indra)
                {
                    if (saveData.IsItemAcquired("ArmAnuman"))
                    {
                        heroSaveFile = "IndraNano";
                        mHealthBarUI.SetColor(THHUD.DRONE_HEALTH_COLOR);
                    }
                    else
                    {
                        heroSaveFile = "Indra";
                        mHealthBarUI.SetColor(THHUD.INDRA_HEALTH_COLOR);
                    }
                    areaLabel = DalviLin.mGame.GetText().GetText("NAME_" + saveData.mSaveArea.ToUpperInvariant());
                }
                else
                {
                    if (saveData.mDroneSaveWorld == "Breach")
                    {
                        heroSaveFile = "DroneBreach";
                        areaLabel = DalviLin.mGame.GetText().GetText("NAME_" + saveData.mBreachSaveArea.ToUpperInvariant());
                    }
                    else
                    {
                        heroSaveFile = "Drone";
                        areaLabel = DalviLin.mGame.GetText().GetText("NAME_" + saveData.mSaveArea.ToUpperInvariant());
                    }

                    mHealthBarUI.SetColor(THHUD.DRONE_HEALTH_COLOR);
                }

                // healthBarPos is a Vector2 struct already passed to the bar, so this shift moves
                // only the text rows laid out from it, not the bar itself: the area name lands at
                // y 24, or at 28 in Japanese.
                if(DalviLin.mGame.GetLanguage() == THLanguageOption.Japanese)
                {
                    healthBarPos.Y += 4;
                }
                Vector2 areaNamePos = new Vector2(AREA_X, healthBarPos.Y + 16);
                mAreaNameText = new THTextBlock(DalviLin.mGame.GetMediumFont(), areaLabel, areaNamePos, int.MaxValue, false);
                int areaNameWidth = (int)mAreaNameText.GetBounds().Width;
                AddComponent(mAreaNameText);

                // Play time is the save's effective frame count, rounded to a whole frame before
                // formatting.
                string elapsedTimeString = THUtil.FramesToString((int)Math.Round(saveData.mEffectiveFrames), false);
                Vector2 elapsedTimePos = new Vector2(TIME_X, areaNamePos.Y + DalviLin.mGame.GetMediumFont().GetLineHeight());
                mElapsedTimeText = new THTextBlock(DalviLin.mGame.GetMediumFont(), elapsedTimeString, elapsedTimePos, int.MaxValue, false);
                int elapsedTimeWidth = (int)mElapsedTimeText.GetBounds().Width;
                AddComponent(mElapsedTimeText);

                float itemCount = DalviLin.mGame.GetItemFactory().GetNonConsumableItemCount();
                float savedItemCount = saveData.GetItemCount();
                // Item percent is rounded while map percent below is floored, and D2 pads to two
                // digits: 7 of 50 items gives 14 and shows "14", 3 of 50 gives 6 and shows "06".
                int playerItemPercent = (int)Math.Round(100 * savedItemCount / itemCount);
                string itemPercentString = DalviLin.mGame.GetText().GetText("ITEM_PERCENT_LABEL");

                itemPercentString += " " + playerItemPercent.ToString("D2") + "%";

                int itemPercentWidth = (int)DalviLin.mGame.GetMediumFont().MeasureWidth(itemPercentString);

                float totalScreenCount = saveData.ComputeTotalScreenCount();
                float screenCount = saveData.GetScreenCount();
                // Floored, so 100% appears only when every screen is counted: 119 of 120 gives
                // 99.17, shown as 99.
                int playerScreenPercent = (int)Math.Floor(100 * screenCount / totalScreenCount);
                string mapPercentString = DalviLin.mGame.GetText().GetText("SCREENS_LABEL");

                mapPercentString += " " + playerScreenPercent.ToString("D2") + "%";

                int mapPercentWidth = (int)DalviLin.mGame.GetMediumFont().MeasureWidth(mapPercentString);

                // Width is the largest of the passed width and each row's need: left column x, an
                // 8-pixel gap, the left text, the right-hand percentage and the right margin; the
                // health-bar row has no right-hand text.
                int contentWidth = (int)Math.Max(HEALTH_BAR_X + healthBarWidth + MARGIN_X, bounds.Width);
                contentWidth = (int)Math.Max(contentWidth, AREA_X + 8 + areaNameWidth + itemPercentWidth + MARGIN_X);
                contentWidth = (int)Math.Max(contentWidth, TIME_X + 8 + elapsedTimeWidth + mapPercentWidth + MARGIN_X);

                // Widening has to happen before the percentages are positioned, since they are
                // right-aligned against this width; the window takes the widened size only through
                // SetBounds at the end.
                bounds.Width = contentWidth;

                // Right-aligned on the area-name row: the left edge is the right edge minus the
                // margin minus the text width.
                Vector2 itemPercentPos = new Vector2(bounds.Width - MARGIN_X, healthBarPos.Y + 16);
                itemPercentPos.X -= itemPercentWidth;
                mItemPercentText = new THTextBlock(DalviLin.mGame.GetMediumFont(), itemPercentString, itemPercentPos, int.MaxValue, false);
                AddComponent(mItemPercentText);

                Vector2 mapPercentPos = new Vector2(bounds.Width - MARGIN_X, itemPercentPos.Y + DalviLin.mGame.GetMediumFont().GetLineHeight());
                mapPercentPos.X -= mapPercentWidth;
                mMapPercentText = new THTextBlock(DalviLin.mGame.GetMediumFont(), mapPercentString, mapPercentPos, int.MaxValue, false);
                AddComponent(mMapPercentText);
            }
            else
            {
                heroSaveFile = "Indra";

                Vector2 textPos = new Vector2(NEW_GAME_X, NEW_GAME_Y);
                mNewGameText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("NEW_GAME"), textPos, int.MaxValue, false);
                // Only X is recentred, using integer division: width 200 and text width 61 give X
                // 69, while Y stays at NEW_GAME_Y.
                textPos.X = (int)(bounds.Width - mNewGameText.GetBounds().Width) / 2;
                mNewGameText.SetPosition(textPos);
                AddComponent(mNewGameText);
            }

            // The sprite definition path is built from the chosen name; the colour scheme is null
            // for an empty slot.
            THAimingSprite heroSprite = new THAimingSprite(content, "Content/Art/Sprites/Packed/" + heroSaveFile + ".xml", colorScheme);
            heroSprite.PlayAnimation("Idle", true);
            mHeroSprite = new THUISprite(heroSprite, new Vector2(HERO_X, HERO_Y));
            AddComponent(mHeroSprite);

            SetBounds(bounds);
        }

        /// <summary>
        /// Re-aligns only the percentage texts, which exist only when save data was given; every
        /// other child keeps its position.
        /// </summary>
        internal void UpdateBounds(Rectangle bounds)
        {
            SetBounds(bounds);

            if (mItemPercentText != null)
            {
                Rectangle newBounds = mItemPercentText.GetBounds();
                // 16 matches MARGIN_X, and Y is kept from the text's current bounds.
                newBounds.X = bounds.Width - 16;
                newBounds.X -= newBounds.Width;
                mItemPercentText.SetPosition(newBounds.Location.ToVector2());
            }

            if (mMapPercentText != null)
            {
                Rectangle newBounds = mMapPercentText.GetBounds();
                newBounds.X = bounds.Width - 16;
                newBounds.X -= newBounds.Width;
                mMapPercentText.SetPosition(newBounds.Location.ToVector2());
            }
        }
    }
}
