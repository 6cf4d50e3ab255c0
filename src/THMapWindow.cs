/*
 * A full-screen map window lets the player inspect the explored auto-map, move a cursor over it,
 * zoom, set room reminders, switch between the breach layer and the outside/inside layer, and
 * start fast travel to a save point. The constructor only builds the frame and picks fonts;
 * Initialize must run afterwards to create the map component, labels and input glyphs and to
 * select the player's current cell. The caller polls GetInput each frame, and a true result asks
 * for the window to close. SetSelectedCell and UpdateUsageButtons share one visibility rule and
 * rebuild the labels, completion pips and enabled buttons whenever the selected cell or layer
 * changes.
 */
namespace WelveRex
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class THMapWindow : THWindow
    {
        /// <summary>
        /// Zoom is a four-state machine: a press while settled or moving starts a move toward the
        /// other end. The two moving states advance mZoomLerp in GetInput until it reaches 0 or 1.
        /// </summary>
        private enum THMapWindowZoomState
        {
            ZOOMED_OUT,
            ZOOMING_IN,
            ZOOMED_IN,
            ZOOMING_OUT
        }

        // UI
        private THMapUI mMapUI;

        /// <summary>
        /// The layer shown on the map, which can differ from the layer the hero is in. NONE marks a
        /// secret map, and layer switching is then refused.
        /// </summary>
        private THWorldLayerType mCurrentWorld = THWorldLayerType.Outside;

        /// <summary>
        /// Zoom progress from 0 to 1. It starts at 1 to match the ZOOMED_IN start state, and
        /// GetInput squares it before mapping it to a zoom of 1 to 2.
        /// </summary>
        private float mZoomLerp = 1.0f;
        private THMapWindowZoomState mZoomState = THMapWindowZoomState.ZOOMED_IN;

        private THWindowFrame mMapFrame;
        private THTextBlock mWorldLayerName;
        private THTextBlock mAreaName;
        private THTextBlock mCoordinate;
        private THTextBlock mItemsPercentLabel;
        private THTextBlock mMapPercentLabel;
        private THUITexturedQuad mItemsPip;
        private THUITexturedQuad mMapPip;

        /// <summary>
        /// These are typed as THUIComponent because each one becomes a gamepad icon quad or a
        /// key-name text block, depending on the input device at Initialize time.
        /// </summary>
        private THUIComponent mZoomButton;
        private THTextBlock mZoomText;
        private THUIComponent mReminderButton;
        private THTextBlock mReminderText;
        private THUIComponent mFastTravelButton;
        private THTextBlock mFastTravelText;

        // Input
        private Vector2 mCursorPos;

        // Map dimensions
        private const int REMINDER_WIDTH = 96;
        /// <summary>
        /// ICON_SPACING is also the gap between the map frame's bottom and the area name.
        /// </summary>
        private const int ICON_SPACING = 8;

        /// <summary>
        /// The map rectangle is relative to the window. With MAP_BORDER of 1, the inner frame
        /// becomes (15, 23, 354, 142).
        /// </summary>
        private const int MAP_X = 16;
        private const int MAP_Y = 24;
        private const int MAP_WIDTH = 352;
        private const int MAP_HEIGHT = 140;

        private const float SCROLL_SPEED = 2.0f;
        private const float ZOOM_SPEED = 0.025f;
        /// <summary>
        /// Height of one button row in the top-left legend. Each glyph and label is bottom-aligned
        /// to the bottom of its row.
        /// </summary>
        private const int BUTTON_SPACING_Y = 16;

        // Rect
        private RectangleF mMapBounds;
        /// <summary>
        /// mMapBounds is in window-local coordinates, while mMapClipRect is the same rectangle
        /// offset by the window's on-screen position. Draw uses the clip rect's centre.
        /// </summary>
        private RectangleF mMapClipRect;
        /// <summary>
        /// This font is used for the small labels. Russian and Japanese swap in the medium font, as
        /// the constructor shows.
        /// </summary>
        private THFont mSmallFont;

        private const int MAP_BORDER = 1; // the map border is 1 pixels wide
        private const int MAP_MARGIN = 16; // the entire existing map+border is then surrounded by a margin
        private const int FRAME_BORDER = 4; // the map frame is itself surrounded by a 4-pixel border

        // Input actions
        private THInputActions mLayerLeftAction = THInputActions.Item4;
        /// <summary>
        /// These defaults are replaced in Initialize with MapLeft and MapRight, so layer toggling
        /// in GetInput uses those actions.
        /// </summary>
        private THInputActions mLayerRightAction = THInputActions.Item5;

        /// <summary>
        /// This builds only the outer frame, the map component (not yet added) and the inner frame.
        /// Labels and buttons that read live gameplay state are deferred to Initialize.
        /// </summary>
        public THMapWindow(ContentManager content, RectangleF bounds, bool startOpen)
            : base(content, bounds, startOpen, false)
        {
            DalviLin g = DalviLin.mGame;
            SetStyle(1, g.GetGameConstants().mFrameOuterBorderColor, g.GetGameConstants().mFrameOuterBGColor, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT);
            // The window opens and closes at twice the frame's default roll-out rate.
            mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2);
            mMapBounds = new RectangleF(MAP_X, MAP_Y, MAP_WIDTH, MAP_HEIGHT);
            mMapClipRect = new RectangleF(bounds.X + MAP_X, bounds.Y + MAP_Y, MAP_WIDTH, MAP_HEIGHT);
            // The map component shares the window-local map rectangle and is added as a child in
            // Initialize, not here.
            mMapUI = new THMapUI(g.mContent, mMapBounds, 2);

            string loc = g.GetCurrentSave().GetCurrentAutoMapName();
            // Any current auto-map name containing "Secret" yields NONE. Any other name must match
            // a THWorldLayerType member exactly, because Enum.Parse throws otherwise.
            if (loc.Contains("Secret"))
                mCurrentWorld = THWorldLayerType.NONE;
            else
                mCurrentWorld = (THWorldLayerType)Enum.Parse(typeof(THWorldLayerType), loc);

            // The inner frame is the map rectangle grown by MAP_BORDER on every side, so the
            // one-pixel border sits just outside the map.
            mMapFrame = new THWindowFrame(g.mContent, (Rectangle)new RectangleF(mMapBounds.X - MAP_BORDER, mMapBounds.Y - MAP_BORDER, mMapBounds.Width + MAP_BORDER * 2, mMapBounds.Height + MAP_BORDER * 2), true);
            mMapFrame.SetStyle(1, g.GetGameConstants().mFrameInnerBorderColor, g.GetGameConstants().mFrameInnerBGColor, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT);
            AddComponent(mMapFrame);

            // Special-case localization for certain languages
            THLanguageOption curLanguage = g.GetLanguage();
            if (curLanguage == THLanguageOption.Russian || curLanguage == THLanguageOption.Japanese)
                mSmallFont = g.GetMediumFont();
            else
                mSmallFont = g.GetSmallFont();
        }

        /// <summary>
        /// This must run after construction and before GetInput, since GetInput and SetSelectedCell
        /// dereference the labels, pips and buttons created here. It also pauses gameplay while the
        /// map is open.
        /// </summary>
        internal void Initialize()
        {
            DalviLin g = DalviLin.mGame;
            g.SetGameplayPaused(true);

            // Create map
            AddComponent(mMapUI);
            // The map component is updated once before the hero's world position is read. That
            // position becomes both the camera target and the starting cursor, so zoom and
            // scrolling begin centred on the hero.
            mMapUI.Update(0);
            Vector2 player_pos = mMapUI.Get_Player_World_Pos();
            mMapUI.SetCamWorldPos(player_pos, true);
            mCursorPos = player_pos;

            RectangleF f = mMapFrame.GetBounds();

            // Create labels
            string world_level_name = g.GetText().GetText("NAME_" + DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().GetName());
            // The layer name sits one small-font line above the frame and is centred over the
            // frame's width.
            mWorldLayerName = new THTextBlock(mSmallFont, world_level_name, new Vector2(f.X, f.Top - mSmallFont.GetLineHeight()), (int)f.Width);
            mWorldLayerName.SetAlignment(THTextAlignment.Center);
            AddComponent(mWorldLayerName);

            string area_name = g.GetText().GetText("NAME_" + DalviLin.GetGameplay().GetCurrentRoom().GetArea().GetName());
            // The area name is created left-aligned only to measure it. Its x is then set to
            // centre the measured width under the frame, truncated to whole pixels.
            mAreaName = new THTextBlock(DalviLin.mGame.GetMediumFont(), area_name, new Vector2(f.X, f.Bottom + ICON_SPACING), (int)f.Width);
            mAreaName.SetAlignment(THTextAlignment.Left);
            RectangleF labelBounds = mAreaName.GetBounds();
            mAreaName.SetPosition(new Vector2(f.X + (int)((f.Width - labelBounds.Width) / 2), f.Bottom + ICON_SPACING));
            AddComponent(mAreaName);

            string coord = "0,0";
            // The coordinate readout shares the area name's row but is right-aligned across the
            // frame width. The placeholder "0,0" is overwritten by the first SetSelectedCell.
            mCoordinate = new THTextBlock(DalviLin.mGame.GetMediumMonoFont(), coord, new Vector2(f.X, f.Bottom + ICON_SPACING), (int)f.Width);
            mCoordinate.SetAlignment(THTextAlignment.Right);
            mCoordinate.SetColor(g.GetGameConstants().mFrameInnerBorderColor);
            AddComponent(mCoordinate);

            mItemsPip = new THUITexturedQuad(g.mContent, "Art/Textures/UI/Map/NotStartedPip");
            // The items pip sits 2 pixels below the frame, with its label 2 pixels to its right.
            // The map pip and its label follow directly below the items label.
            mItemsPip.SetPosition(new Vector2(f.X, f.Bottom + 2));
            AddComponent(mItemsPip);

            var itemsPercent = g.GetText().GetText("ITEMS_TITLE");
            mItemsPercentLabel = new THTextBlock(mSmallFont, itemsPercent, new Vector2(mItemsPip.GetBounds().Right + 2, mItemsPip.GetBounds().Top), (int)f.Width);
            mItemsPercentLabel.SetAlignment(THTextAlignment.Left);
            mItemsPercentLabel.SetColor(DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor);
            AddComponent(mItemsPercentLabel);

            mMapPip = new THUITexturedQuad(g.mContent, "Art/Textures/UI/Map/NotStartedPip");
            mMapPip.SetPosition(new Vector2(f.X, mItemsPercentLabel.GetBounds().Bottom));
            AddComponent(mMapPip);

            var mapPercent = g.GetText().GetText("MAP_TITLE");
            mMapPercentLabel = new THTextBlock(mSmallFont, mapPercent, new Vector2(mMapPip.GetBounds().Right + 2, mMapPip.GetBounds().Top), (int)f.Width);
            mMapPercentLabel.SetAlignment(THTextAlignment.Left);
            mMapPercentLabel.SetColor(DalviLin.mGame.GetGameConstants().mFrameInnerBorderColor);
            AddComponent(mMapPercentLabel);

            THSaveData mSave = g.GetCurrentSave();

            if (THInput.UsingGamepad())
                mZoomButton = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Zoom));
            else
            {
                mZoomButton = new THTextBlock(DalviLin.mGame.GetMediumFont(), (DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Zoom)).ToUpper(), Vector2.Zero, 64);
                mZoomButton.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
            }
            // The legend starts at the map's top-left corner. For the zoom row, if the glyph is 12
            // pixels high, it lands at y = 24 + 16 - 12 = 28, and its label's bottom lines up at y
            // = 40.
            Vector2 initialButtonPos = new Vector2(MAP_X, MAP_Y);

            Vector2 buttonPos = initialButtonPos;
            Vector2 labelPos = initialButtonPos;
            buttonPos.Y += BUTTON_SPACING_Y;
            buttonPos.Y -= mZoomButton.GetBounds().Height;
            mZoomButton.SetPosition(buttonPos);
            labelPos.X = mZoomButton.GetBounds().Right + 6;
            labelPos.Y += BUTTON_SPACING_Y - mSmallFont.GetLineHeight();
            mZoomText = new THTextBlock(mSmallFont, DalviLin.mGame.GetText().GetText("MAP_ZOOM"), labelPos, REMINDER_WIDTH);
            mZoomText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);

            AddComponent(mZoomButton);
            AddComponent(mZoomText);

            if (THInput.UsingGamepad())
                mReminderButton = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.OK));
            else
            {
                mReminderButton = new THTextBlock(DalviLin.mGame.GetMediumFont(), (DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.OK)).ToUpper(), Vector2.Zero, 64);
                mReminderButton.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
            }

            // Each following row is BUTTON_SPACING_Y lower: the reminder row spans y 40 to 56.
            initialButtonPos.Y += BUTTON_SPACING_Y;
            buttonPos = initialButtonPos;
            labelPos = initialButtonPos;
            buttonPos.Y += BUTTON_SPACING_Y;
            buttonPos.Y -= mReminderButton.GetBounds().Height;
            mReminderButton.SetPosition(buttonPos);
            labelPos.X = mReminderButton.GetBounds().Right + 6;
            labelPos.Y += BUTTON_SPACING_Y - mSmallFont.GetLineHeight();
            mReminderText = new THTextBlock(mSmallFont, DalviLin.mGame.GetText().GetText("MAP_SET_REMINDER"), labelPos, REMINDER_WIDTH);
            mReminderText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);

            // The row origin is advanced again, so the fast-travel row spans y 56 to 72. The
            // position is reset here, before the fast-travel glyph exists to be measured.
            initialButtonPos.Y += BUTTON_SPACING_Y;
            buttonPos = initialButtonPos;
            labelPos = initialButtonPos;
            AddComponent(mReminderButton);
            AddComponent(mReminderText);

            if (THInput.UsingGamepad())
                mFastTravelButton = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Item2));
            else
            {
                mFastTravelButton = new THTextBlock(DalviLin.mGame.GetMediumFont(), (DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Item2)).ToUpper(), Vector2.Zero, 64);
                mFastTravelButton.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
            }
            buttonPos.Y += BUTTON_SPACING_Y;
            buttonPos.Y -= mFastTravelButton.GetBounds().Height;
            mFastTravelButton.SetPosition(buttonPos);
            labelPos.X = mFastTravelButton.GetBounds().Right + 6;
            labelPos.Y += BUTTON_SPACING_Y - mSmallFont.GetLineHeight();
            mFastTravelText = new THTextBlock(mSmallFont, DalviLin.mGame.GetText().GetText("MAP_FAST_TRAVEL"), labelPos, REMINDER_WIDTH);
            mFastTravelText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);

            AddComponent(mFastTravelButton);
            AddComponent(mFastTravelText);
            // This sets the starting enabled and visible state of the reminder and fast-travel
            // buttons for the current selection, before SetSelectedCell runs at the end.
            UpdateUsageButtons();

            mLayerLeftAction = THInputActions.MapLeft;
            mLayerRightAction = THInputActions.MapRight;

            THUIComponent layerLeftGlyph, layerRightGlyph;
            // Draw input icons
            if (THInput.UsingGamepad())
            {
                layerLeftGlyph = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(mLayerLeftAction));
                layerRightGlyph = new THUITexturedQuad(DalviLin.mGame.mContent, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(mLayerRightAction));
            }
            else
            {
                layerLeftGlyph = new THTextBlock(DalviLin.mGame.GetMediumFont(), (DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Item4)).ToUpper(), Vector2.Zero, 64);
                layerLeftGlyph.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
                layerRightGlyph = new THTextBlock(DalviLin.mGame.GetMediumFont(), (DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Item5)).ToUpper(), Vector2.Zero, 64);
                layerRightGlyph.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
            }

            // The left layer glyph is pinned to the window's bottom-left, inset by FRAME_BORDER.
            // Its label follows ICON_SPACING to the right.
            float ilg_y = mBounds.Height - (FRAME_BORDER + layerLeftGlyph.GetBounds().Height);
            Vector2 ilg_pos = new Vector2(FRAME_BORDER, ilg_y);
            layerLeftGlyph.SetPosition(ilg_pos);
            ilg_pos.X += ICON_SPACING + layerLeftGlyph.GetBounds().Width;
            // The label's top is one medium line height above the glyph's bottom, clamped to the
            // inner frame edge, so text and glyph share a baseline.
            ilg_pos.Y = MathHelper.Min(layerLeftGlyph.GetBounds().Bottom, mBounds.Height - FRAME_BORDER) - DalviLin.mGame.GetMediumFont().GetLineHeight();

            THUIComponent layerLeftLabel = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                DalviLin.mGame.GetText().GetText("MAP_LEFT_LABEL"),
                ilg_pos,
                (int)mBounds.Width - ICON_SPACING);
            layerLeftLabel.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);

            float irg_y = mBounds.Height - (FRAME_BORDER + layerRightGlyph.GetBounds().Height);
            Vector2 irg_pos = new Vector2(mBounds.Width - (FRAME_BORDER + layerRightGlyph.GetBounds().Width), irg_y);
            layerRightGlyph.SetPosition(irg_pos);

            // The right label is first created at the origin so its width can be measured. It is
            // then moved left of the right glyph by that width plus ICON_SPACING.
            THUIComponent layerRightLabel = new THTextBlock(DalviLin.mGame.GetMediumFont(),
                DalviLin.mGame.GetText().GetText("MAP_RIGHT_LABEL"),
                Vector2.Zero,
                (int)mBounds.Width - ICON_SPACING);
            irg_pos.X -= layerRightLabel.GetBounds().Width + ICON_SPACING;
            irg_pos.Y = MathHelper.Min(layerRightGlyph.GetBounds().Bottom, mBounds.Height - FRAME_BORDER) - DalviLin.mGame.GetMediumFont().GetLineHeight();
            layerRightLabel.SetPosition(irg_pos);
            layerRightLabel.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);

            AddComponent(layerLeftGlyph);
            AddComponent(layerLeftLabel);
            AddComponent(layerRightGlyph);
            AddComponent(layerRightLabel);

            // Selection starts on the auto-map's current location, clamped. This fills in the area
            // name, pips, coordinates and button states.
            SetSelectedCell(mMapUI.GetAutoMap().GetCurrentLocation(), true);
        }

        /// <summary>
        /// When the map component rejects the cell, the method returns with every label unchanged.
        /// Otherwise it rebuilds the area name, completion pips and coordinate text for the new
        /// cell and then refreshes the buttons.
        /// </summary>
        private void SetSelectedCell(Point cell, bool clamp = true)
        {
            if (!mMapUI.SetSelectedCell(cell, clamp))
                return;
            DalviLin g = DalviLin.mGame;
            THSaveData s = g.GetCurrentSave();
            THAutoMapData md = mMapUI.GetAutoMap();
            THAutoMapCellFlags data = md.GetDataAtCell(cell.X, cell.Y);

            THAreaData CurrentAreaData = DalviLin.GetGameplay().GetCurrentArea().GetAreaData();

            // All pips and percent labels are hidden first. They reappear only for a visited,
            // known, visible area that counts toward completion.
            mItemsPercentLabel.SetVisible(false);
            mItemsPip.SetVisible(false);
            mMapPercentLabel.SetVisible(false);
            mMapPip.SetVisible(false);

            string areaname = "";
            if (data.HasFlag(THAutoMapCellFlags.VISITED))
            {
                // The low 16 bits of the cell value are used as the room id and looked up in the
                // auto-map's room dictionary. A cell that is visited but has an unknown id shows
                // nothing.
                uint roomid = (uint)data & 0xFFFF;
                Dictionary<uint, THAutoMapRoom> roomdict = md.GetRoomDictionary();
                if (roomdict.ContainsKey(roomid))
                {
                    THAreaData val = roomdict[roomid].mAreaData;

                    THWorldLayerType local_world = md.mWorldType;

                    // Inside maps keep their area progress under the Outside layer's save data.
                    if (local_world == THWorldLayerType.Inside)
                        local_world = THWorldLayerType.Outside;

                    THAreaSaveData areasaveData = s.GetWorldLayerSaveData(local_world).CreateOrGetAreaSaveData(val.mName);

                    bool isVisible = false;
                    // This is the shared visibility rule. When the hero's current area is visible,
                    // any visible area can be shown. When the hero is in a hidden area, only that
                    // same area can be shown.
                    if (CurrentAreaData.mVisible)
                    {
                        if (val.mVisible)
                            isVisible = true;
                    }
                    else if (CurrentAreaData == val)
                        isVisible = true;

                    if (isVisible)
                    {
                        areaname = g.GetText().GetText("NAME_" + val.mName.ToUpper());
                        if (!val.mExcludedFromCount)
                        {
                            mItemsPercentLabel.SetVisible(true);
                            mItemsPip.SetVisible(true);
                            mMapPercentLabel.SetVisible(true);
                            mMapPip.SetVisible(true);
                            // The items pip shows complete when every item in the area's set is in
                            // the save's collected set (an empty set counts as complete). It shows
                            // in progress when some are collected, and not started otherwise.
                            if (areasaveData.mItems.IsSubsetOf(s.GetItemHashSet()))
                                mItemsPip.SetTexture(g.mContent.Load<Texture2D>("Art/Textures/UI/Map/CompletionPip"));
                            else if (areasaveData.mItems.Overlaps(s.GetItemHashSet()))
                                mItemsPip.SetTexture(g.mContent.Load<Texture2D>("Art/Textures/UI/Map/InProgressPip"));
                            else
                                mItemsPip.SetTexture(g.mContent.Load<Texture2D>("Art/Textures/UI/Map/NotStartedPip"));

                            // The map pip shows complete once the explored screens reach the
                            // total, including a total of 0. It shows not started at 0 explored
                            // screens, and in progress otherwise.
                            if (areasaveData.mScreenCount >= areasaveData.mTotalScreenCount)
                                mMapPip.SetTexture(g.mContent.Load<Texture2D>("Art/Textures/UI/Map/CompletionPip"));
                            else if (areasaveData.mScreenCount == 0)
                                mMapPip.SetTexture(g.mContent.Load<Texture2D>("Art/Textures/UI/Map/NotStartedPip"));
                            else
                                mMapPip.SetTexture(g.mContent.Load<Texture2D>("Art/Textures/UI/Map/InProgressPip"));
                        }
                    }
                }
            }

            mAreaName.SetText(areaname);
            RectangleF labelBounds = mAreaName.GetBounds();
            RectangleF f = mMapFrame.GetBounds();
            // The area name is re-centred under the frame because its width changes with the text.
            // An empty name leaves the label blank.
            mAreaName.SetPosition(new Vector2(f.X + (int)((f.Width - labelBounds.Width) / 2), f.Bottom + 8));

            string coord;

            // Coordinates are hidden while the hero is in a hidden area, matching the camera not
            // being shown there.
            if (CurrentAreaData.mVisible)
                coord = cell.X + "," + cell.Y;
            else
                coord = "";

            mCoordinate.SetText(coord);

            UpdateUsageButtons();
        }

        /// <summary>
        /// This recomputes button states for the map component's currently selected cell. The
        /// reminder label stays drawn but disabled unless the cell is visible, and the fast-travel
        /// pair is hidden unless the player can fast travel from here.
        /// </summary>
        internal void UpdateUsageButtons()
        {
            THSaveData s = DalviLin.mGame.GetCurrentSave();
            Point cell = mMapUI.GetSelectedCell();
            THAutoMapData md = mMapUI.GetAutoMap();
            THAreaData CurrentAreaData = DalviLin.GetGameplay().GetCurrentArea().GetAreaData();

            THAutoMapCellFlags data = md.GetDataAtCell(cell.X, cell.Y);


            mReminderButton.SetEnabled(false);
            mReminderText.SetEnabled(false);
            mFastTravelButton.SetVisible(false);
            mFastTravelText.SetVisible(false);

            if (data.HasFlag(THAutoMapCellFlags.VISITED))
            {
                uint num = (uint)data & 0xFFFF;
                Dictionary<uint, THAutoMapRoom> dictionary = md.GetRoomDictionary();
                if (dictionary.ContainsKey(num))
                {
                    THAutoMapRoom val = dictionary[num];
                    THAreaData val2 = val.mAreaData;
                    _ = DalviLin.GetGameplay().GetCurrentWorldLayer().GetRoom(val.mName);

                    bool isVisible = false;
                    if (CurrentAreaData.mVisible)
                    {
                        if (val2.mVisible)
                            isVisible = true;
                    }
                    else
                        isVisible = CurrentAreaData == val2;

                    if (isVisible)
                    {
                        mReminderButton.SetEnabled(true);
                        mReminderText.SetEnabled(true);
                        if (s.GetHasFastTravel())
                        {
                            // Fast travel is offered only when the save's current auto-map layer
                            // equals the layer being viewed and the cell carries the SAVE flag.
                            if (s.GetCurrentAutoMap().mWorldType == mCurrentWorld)
                            {
                                if (data.HasFlag(THAutoMapCellFlags.SAVE))
                                {
                                    mFastTravelButton.SetVisible(true);
                                    mFastTravelText.SetVisible(true);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This handles one frame of map input and returns true when the window should close,
        /// either on cancel or map, or after fast travel starts. Zoom and analog scrolling run
        /// every frame. After that, only one of reminder, fast travel, directional step or layer
        /// switch runs, in that priority order.
        /// </summary>
        public bool GetInput(float elapsedFrames)
        {
            THSaveData s = DalviLin.mGame.GetCurrentSave();
            Point cell = mMapUI.GetSelectedCell();
            THAutoMapData md = mMapUI.GetAutoMap();

            THAreaData CurrentAreaData = DalviLin.GetGameplay().GetCurrentArea().GetAreaData();
            // When the hero's current area is hidden, the camera and cursor are not clamped to the
            // world bounds, and that flag is passed to the map component.
            bool showCamera = CurrentAreaData.mVisible;

            // handle zooming
            if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Zoom))
            {
                // A press reverses direction from wherever mZoomLerp currently is, so zooming can
                // be turned around mid-transition.
                switch (mZoomState)
                {
                    case THMapWindowZoomState.ZOOMED_OUT:
                    case THMapWindowZoomState.ZOOMING_OUT:
                        mZoomState = THMapWindowZoomState.ZOOMING_IN;
                        break;
                    case THMapWindowZoomState.ZOOMING_IN:
                    case THMapWindowZoomState.ZOOMED_IN:
                        mZoomState = THMapWindowZoomState.ZOOMING_OUT;
                        break;
                }
            }
            switch (mZoomState)
            {
                case THMapWindowZoomState.ZOOMING_IN:
                    // At ZOOM_SPEED 0.025 with one elapsed frame, a full transition takes 40
                    // frames. Squaring eases the start: at lerp 0.5, curve 0.25 gives zoom 1.25.
                    mZoomLerp += ZOOM_SPEED * elapsedFrames;
                    if (mZoomLerp >= 1.0f)
                    {
                        mZoomLerp = 1.0f;
                        mZoomState = THMapWindowZoomState.ZOOMED_IN;
                    }
                    float curve_lerp = (float)Math.Pow(mZoomLerp, 2);
                    float zoom = MathHelper.Lerp(1.0f, 2.0f, curve_lerp);
                    mMapUI.SetZoom(zoom);
                    mMapUI.SetCamWorldPos(mCursorPos, showCamera);
                    break;
                case THMapWindowZoomState.ZOOMING_OUT:
                    mZoomLerp -= ZOOM_SPEED * elapsedFrames;
                    if (mZoomLerp <= 0.0f)
                    {
                        mZoomLerp = 0.0f;
                        mZoomState = THMapWindowZoomState.ZOOMED_OUT;
                    }
                    float curve_lerp2 = (float)Math.Pow(mZoomLerp, 2);
                    float zoom2 = MathHelper.Lerp(1.0f, 2.0f, curve_lerp2);
                    mMapUI.SetZoom(zoom2);
                    mMapUI.SetCamWorldPos(mCursorPos, showCamera);
                    break;
            }

            // scroll through map
            DalviLin.mGame.mInput.GetAimingAmount(out Vector2 direction, out float magnitude);
            if (magnitude > 0)
            {
                // Scroll speed is divided by the zoom, so the cursor covers the same screen
                // distance at any zoom. At full magnitude it moves 96 world units per call at zoom
                // 1, and 48 at zoom 2. This step is not scaled by elapsedFrames.
                float zoom_factor = 96.0f / mMapUI.GetZoom();
                mCursorPos += direction * zoom_factor * magnitude;
                if (showCamera)
                    mCursorPos = mMapUI.ClampToWorldBounds(mCursorPos);

                mMapUI.SetCamWorldPos(mCursorPos, showCamera);
                // The selected cell is taken from the camera position the map component reports
                // after setting it, divided by the cell size and truncated. A new cell is selected
                // only when that cell changes.
                Point newCursorCell = (mMapUI.GetCamWorldPos() / THGraphics.DEFAULT_DIMENSIONS).ToPoint();
                if (newCursorCell != cell)
                {
                    cell = newCursorCell;
                    SetSelectedCell(newCursorCell, showCamera);
                }
            }
            // close if necessary
            if (DalviLin.mGame.mInput.CancelDepressed() || DalviLin.mGame.mInput.ActionDepressed(THInputActions.Map))
                return true;

            THAutoMapCellFlags data = md.GetDataAtCell(cell.X, cell.Y);

            // handle map reminders
            if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
            {
                if ((data & THAutoMapCellFlags.VISITED) != 0 && md.GetRoomDictionary().ContainsKey((uint)data & 0xFFFF))
                {
                    uint roomId = (uint)data & 0xFFFF;
                    // Like the fast-travel path, the id is checked with ContainsKey before the
                    // dictionary is indexed.
                    THAreaData val = md.GetRoomDictionary()[roomId].mAreaData;

                    bool isVisible = false;
                    if (CurrentAreaData.mVisible)
                    {
                        if (val.mVisible)
                            isVisible = true;
                    }
                    else
                        isVisible = CurrentAreaData == val;

                    if (isVisible)
                    {
                        md.ToggleReminder(cell);
                        DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
                    }
                    else
                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                }
                else
                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
            }
            // handle fast travel
            else if (s.GetHasFastTravel() && DalviLin.mGame.mInput.ActionDepressed(THInputActions.Item2))
            {
                if (DalviLin.GetGameplay().GetIsFinalBattle() || DalviLin.GetGameplay().IsEscapeSequence())
                {
                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                }
                else
                {
                    bool canPlay = false;

                    if (DalviLin.GetGameplay().GetCurrentWorldLayerType() == mCurrentWorld)
                    {
                        // The flag mask is NONE, so the masked value equals the mask for any cell
                        // value. Whether the cell can be used is decided by the room lookup and
                        // the save-station search below.
                        THAutoMapCellFlags INVALID_FLAGS = THAutoMapCellFlags.NONE;
                        if ((data & INVALID_FLAGS) == INVALID_FLAGS)
                        {
                            uint roomId = (uint)data & 0xFFFF;
                            if (md.GetRoomDictionary().ContainsKey(roomId))
                            {
                                THAutoMapRoom room = md.GetRoomDictionary()[roomId];
                                // The target room is looked up by name in the hero's current world
                                // layer. This is valid because the branch already requires the
                                // viewed layer to equal the hero's layer.
                                THRoom targetRoom = DalviLin.GetGameplay().GetCurrentWorldLayer().GetRoom(room.mName);

                                THAreaData val = room.mAreaData;

                                bool isVisible = false;
                                if (CurrentAreaData.mVisible)
                                {
                                    if (val.mVisible)
                                        isVisible = true;
                                }
                                else
                                    isVisible = CurrentAreaData == val;

                                if (!isVisible)
                                {
                                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                                    return false;
                                }

                                // The search area is the selected cell's screen in world units,
                                // 432 by 240 each. For example, cell (3,2) covers (1296, 480) to
                                // (1728, 720), and its centre (1512, 600) is the fallback target
                                // position.
                                RectangleF pos = new RectangleF((float)(cell.X * 432), (float)(cell.Y * 240), 432, 240);
                                Vector2 targetPos = pos.Center;
                                string Id = null;

                                List<THSaveStation> saveStations = targetRoom.GetSaveStations();
                                if (saveStations != null)
                                {
                                    // Save stations of this kind take priority, with no early
                                    // exit, so the last one overlapping the cell sets the id and
                                    // its intake position.
                                    foreach (THSaveStation ss in saveStations)
                                    {
                                        if (ss is THApocalypseSaveStation mass)
                                        {
                                            if (pos.Intersects(ss.GetWorldCollisionBounds().CreateBoundingRect()))
                                            {
                                                targetPos = mass.GetIntakePos();
                                                Id = mass.GetName();
                                            }
                                        }
                                    }
                                }

                                if (Id == null)
                                {
                                    // If no such station matched, the first SavePoint map object
                                    // in the cell is used, as long as its SubType property is
                                    // empty. Its bounds' centre becomes the target.
                                    foreach (THMapObject mo in targetRoom.GetMapObjects())
                                    {
                                        if (mo.GetMapObjectType() == THMapObjectType.SavePoint && pos.Intersects(mo.GetBounds()))
                                        {
                                            // if we have subtype, we're a comm station, not a save station
                                            if (string.IsNullOrEmpty(mo.GetProperty("SubType")))
                                            {
                                                Id = mo.mName;
                                                targetPos = mo.GetBounds().Center;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (Id == null)
                                {
                                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                                    return false;
                                }

                                // Before handing off, the hero's attack is interrupted and a drone
                                // hero's zip is broken. The fast-travel state then takes over the
                                // hero, and returning true closes the map.
                                THHero hero = DalviLin.GetGameplay().GetHero();
                                hero.InterruptAttack();
                                if (hero is THDrone drone)
                                    drone.BreakZip();

                                DalviLin.GetGameplay().GetStateManager().AddState(new THFastTravelState(DalviLin.GetGameplay().GetCurrentRoom(), hero, room.mName, Id, targetPos));
                                canPlay = true;
                                return true;
                            }
                        }
                    }
                    if (!canPlay)
                        DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                }
            }
            else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Left))
            {
                // After a step, the cursor snaps to the centre of whatever cell the map component
                // actually selected. If it rejected or clamped the step, the cursor stays on the
                // previous or clamped cell.
                cell.X -= 1;
                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                SetSelectedCell(cell, showCamera);
                mCursorPos = ((mMapUI.GetSelectedCell().ToVector2() * THGraphics.DEFAULT_DIMENSIONS) + (THGraphics.DEFAULT_DIMENSIONS * 0.5f));
                mMapUI.SetCamWorldPos(mCursorPos, showCamera);
            }
            else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Right))
            {
                cell.X += 1;
                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                SetSelectedCell(cell, showCamera);
                mCursorPos = ((mMapUI.GetSelectedCell().ToVector2() * THGraphics.DEFAULT_DIMENSIONS) + (THGraphics.DEFAULT_DIMENSIONS * 0.5f));
                mMapUI.SetCamWorldPos(mCursorPos, showCamera);
            }
            else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Up))
            {
                cell.Y -= 1;
                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                SetSelectedCell(cell, showCamera);
                mCursorPos = ((mMapUI.GetSelectedCell().ToVector2() * THGraphics.DEFAULT_DIMENSIONS) + (THGraphics.DEFAULT_DIMENSIONS * 0.5f));
                mMapUI.SetCamWorldPos(mCursorPos, showCamera);
            }
            else if (DalviLin.mGame.mInput.ActionRepeatDepressed(THInputActions.Down))
            {
                cell.Y += 1;
                DalviLin.mGame.mAudio.mGenericSelectSound.Play();
                SetSelectedCell(cell, showCamera);
                mCursorPos = ((mMapUI.GetSelectedCell().ToVector2() * THGraphics.DEFAULT_DIMENSIONS) + (THGraphics.DEFAULT_DIMENSIONS * 0.5f));
                mMapUI.SetCamWorldPos(mCursorPos, showCamera);
            }
            // handle layer toggling
            else if (DalviLin.mGame.mInput.ActionDepressed(mLayerLeftAction) || DalviLin.mGame.mInput.ActionDepressed(mLayerRightAction))
            {
                // Layer switching is refused on a secret map and while the hero is in a hidden
                // area. UpdateUsageButtons still runs in both cases.
                if (mCurrentWorld == THWorldLayerType.NONE)
                {
                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                    UpdateUsageButtons();
                    return false;
                }

                if (!DalviLin.GetGameplay().GetCurrentArea().GetAreaData().mVisible)
                {
                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                    UpdateUsageButtons();
                    return false;
                }
                DalviLin.mGame.mAudio.mGenericSelectSound.Play();

                string worldType = null;
                THAutoMapData newAutoMap = null;
                // Breach toggles back to the hero's side: Inside if the hero is inside, otherwise
                // Outside. Outside or Inside toggles to Breach, and any other value keeps its
                // layer but still reloads it.
                if (mCurrentWorld == THWorldLayerType.Breach)
                {
                    if (DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Inside)
                        mCurrentWorld = THWorldLayerType.Inside;
                    else
                        mCurrentWorld = THWorldLayerType.Outside;
                }
                else if (mCurrentWorld == THWorldLayerType.Outside || mCurrentWorld == THWorldLayerType.Inside)
                    mCurrentWorld = THWorldLayerType.Breach;

                worldType = mCurrentWorld.ToString();
                // The auto-map is fetched by the enum's name string, and the same string forms the
                // layer-name text key.
                newAutoMap = s.GetAutoMap(worldType);

                var layerText = DalviLin.mGame.GetText().GetText("NAME_" + worldType);
                mWorldLayerName.SetText(layerText);

                mMapUI.SetVisible(true);
                mMapUI.SetAutoMap(newAutoMap);
                UpdateUsageButtons();
                // The previous cell coordinates are kept and re-selected on the new layer's map,
                // so labels and buttons reflect that layer's data at the same position.
                SetSelectedCell(cell, showCamera);
            }


            return false;
        }

        public override void Update(float elapsedFrames)
        {
            base.Update(elapsedFrames);
        }

        /// <summary>
        /// After the base window draws, the legend glyphs and labels are drawn in a separate batch
        /// that uses the UI effect with point sampling. The fast-travel pair is drawn only while
        /// UpdateUsageButtons leaves it visible.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            base.Draw(spriteBatch);

            Effect effect = DalviLin.mGame.GetUIEffect();
            BlendState blend = DalviLin.mGraphics.GetBlendState(THRenderType.UIAlpha);
            Texture2D blankTexture = DalviLin.mGraphics.GetBlankTexture();
            Vector2 center = mMapClipRect.Center;

            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

            spriteBatch.Begin(SpriteSortMode.Deferred, blend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);


            mZoomButton.Draw(spriteBatch);
            mZoomText.Draw(spriteBatch);
            mReminderButton.Draw(spriteBatch);
            mReminderText.Draw(spriteBatch);
            if (mFastTravelButton.GetVisible())
            {
                mFastTravelButton.Draw(spriteBatch);
                mFastTravelText.Draw(spriteBatch);
            }

            // A single half-transparent white pixel is drawn at the centre of the on-screen map
            // rectangle.
            spriteBatch.Draw(blankTexture, (Rectangle)new RectangleF(center.X, center.Y, 1, 1), new Color(255, 255, 255, 127));
            spriteBatch.End();
        }
    }
}
