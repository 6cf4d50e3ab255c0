/*
 * Draws an explored-area map into a clipped screen region and keeps the camera, zoom, selected
 * cell and player position used to draw it. The displayed map is a grid of cells read from a
 * THAutoMapData: SetAutoMap sizes the world bounds from that grid and picks backdrop textures,
 * SetCamWorldPos and SetZoom position the view, and Update advances the marker sprites and
 * recomputes the player position. CustomDraw sets a scissor clip, then DrawAutoMap draws in four
 * passes: a grid backdrop, an optional textured backdrop, room fills with edges, doors and the
 * selection outline, and finally marker sprites. All passes share one scale, BASE_SCALE / mZoom
 * world units per screen pixel, and the zoom threshold 1.5 picks both textures and sprite
 * variants.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;

namespace WelveRex
{
    class THMapUI : THUIComponent
    {
        // Drawing constants
        static Color DOOR_COLOR = new Color(0, 0, 0, 128);
        static Color WALL_COLOR = new Color(255, 96, 255);
        static Color MAP_BACKGROUND_COLOR = new Color(16, 16, 16);
        /// <summary>
        /// Fills the whole camera rectangle in the first pass, under every cell, using the grid
        /// effect technique.
        /// </summary>
        static Color BACKGROUND_GRID_COLOR = new Color(24, 0, 32);

        static Color SAVE_POINT_COLOR = new Color(0, 255, 255, 208);
        static Color BREACH_PORTAL_COLOR = new Color(255, 68, 68, 255);
        /// <summary>
        /// Flat cell fill used only when no 24-scale backdrop texture exists, for cells flagged
        /// neither SAVE nor BOSS.
        /// </summary>
        static Color GENERIC_CELL_COLOR = new Color(128, 0, 128);
        /// <summary>
        /// Fallback fill for SAVE cells; SAVE is tested before BOSS, so a cell with both flags gets
        /// this color.
        /// </summary>
        static Color SAVE_ROOM_COLOR = new Color(0, 128, 128);
        static Color BOSS_ROOM_COLOR = new Color(144, 0, 0);
        static Color RUSALKA_ROOM_COLOR = new Color(96, 96, 160);
        static Color REMINDER_COLOR = new Color(255, 255, 0, 192);
        /// <summary>
        /// Outline color for the selected cell; its alpha is scaled each frame by an audio-driven
        /// pulse in DrawAutoMap.
        /// </summary>
        static Color SELECTED_CELL_COLOR = new Color(196, 255, 255, 255);
        static Color PLAYER_MARKER_COLOR = new Color(255, 255, 255, 255);

        private ContentManager mContent;
        private Texture2D mEntranceArrowRight;
        private Texture2D mEntranceArrowLeft;
        private Texture2D mEntranceArrowUp;
        private Texture2D mEntranceArrowDown;
        private Texture2D mSelectedCellTexture;

        /// <summary>
        /// Backdrop textures from the tile map group of the current world; either may be null, and
        /// DrawAutoMap then skips or falls back.
        /// </summary>
        private Texture2D mMap1_24Texture;
        private Texture2D mMap1_48Texture;

        /// <summary>
        /// Grid being displayed; replaced only through SetAutoMap, which also rebuilds mWorldBounds
        /// and the textures.
        /// </summary>
        private THAutoMapData mAutoMap;
        private THSprite mGoalSprite1;
        private THSprite mGoalSprite2;
        private THSprite mLocationSprite;
        private THSprite mReminderSprite;
        private THSprite mSaveSprite;
        private THSprite mPortalSprite;

        /// <summary>
        /// Camera center in world units, kept on a multiple of the current scale by SetCamWorldPos
        /// and read by DrawAutoMap.
        /// </summary>
        private Vector2 mCamWorldPos;
        private Vector2 mPlayerWorldPos;
        /// <summary>
        /// Selected cell in grid coordinates, not world units; outlined only when this is not a
        /// minimap.
        /// </summary>
        private Point mSelectedCell;

        /// <summary>
        /// Starts at MIN_ZOOM but is overwritten by SetZoom in the constructor; SetZoom stores any
        /// value without clamping to MIN_ZOOM..MAX_ZOOM.
        /// </summary>
        private float mZoom = MIN_ZOOM;
        private bool mIsMiniMap;

        private const float CELL_WIDTH = 9;
        private const float CELL_HEIGHT = 5;

        /// <summary>
        /// World rectangle covering the whole grid, from (0,0) to screens ×
        /// AUTOMAP_SCREEN_WIDTH/HEIGHT; camera clamping uses it.
        /// </summary>
        private RectangleF mWorldBounds;
        /// <summary>
        /// Color * 1.2 scales every channel, so the generic fill (128,0,128) becomes roughly
        /// (153,0,153), a lighter inner rectangle; alpha is forced back to 255 after.
        /// </summary>
        private const float CELL_INTERIOR_DARKEN_VAL = 1.2f;

        /// <summary>
        /// Limits exposed to callers; nothing in this class enforces them.
        /// </summary>
        internal const float MIN_ZOOM = 1f;
        internal const float MAX_ZOOM = 2f;

        /// <summary>
        /// World units per screen pixel at zoom 1; at zoom z the ratio is 48 / z, so zoom 2 gives
        /// 24 world units per pixel.
        /// </summary>
        internal const float BASE_SCALE = 48;

        /// <summary>
        /// Textures are loaded and the automap is set before the sprites are built, and SetZoom
        /// runs last because it replays animations on those sprites.
        /// </summary>
        public THMapUI(ContentManager content, RectangleF bounds, float zoom, bool isMiniMap = false) : base(bounds)
        {
            mIsMiniMap = isMiniMap;
            mContent = content;
            mEntranceArrowRight = content.Load<Texture2D>("Art/Textures/UI/Map/EntranceArrowRight");
            mEntranceArrowLeft = content.Load<Texture2D>("Art/Textures/UI/Map/EntranceArrowLeft");
            mEntranceArrowUp = content.Load<Texture2D>("Art/Textures/UI/Map/EntranceArrowUp");
            mEntranceArrowDown = content.Load<Texture2D>("Art/Textures/UI/Map/EntranceArrowDown");


            // mAutoMap is still null here, so SetAutoMap always takes its update branch and fills
            // mWorldBounds and the backdrop textures.
            THSaveData save = DalviLin.mGame.GetCurrentSave();
            SetAutoMap(save.GetCurrentAutoMap());

            // Each marker shares the UI sprite sheet; these starting animations are replaced by
            // SetZoom at the end of the constructor.
            mGoalSprite1 = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
            mGoalSprite1.PlayAnimation("DestinationSprite", true);

            mGoalSprite2 = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
            mGoalSprite2.PlayAnimation("DestinationSprite2", true);

            mLocationSprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
            mLocationSprite.PlayAnimation("LocationSprite", true);

            mReminderSprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
            mReminderSprite.PlayAnimation("ReminderSprite", true);
            mReminderSprite.SetAlpha(0.8f);

            mSaveSprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
            mSaveSprite.PlayAnimation("SaveSprite", true);
            mSaveSprite.SetAlpha(0.8f);

            mPortalSprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
            mPortalSprite.PlayAnimation("BreachPortalSprite", true);
            mPortalSprite.SetAlpha(0.8f);

            // Placeholder until the first Update recomputes the player position from the automap
            // location.
            mPlayerWorldPos = mBounds.Center;

            mSelectedCellTexture = content.Load<Texture2D>("Art/Textures/UI/Map/SelectedCell");

            // Picks the normal or 2X sprite animations for the starting zoom.
            SetZoom(zoom);
        }

        // THUIComponent Overrides
        public override void SetBounds(RectangleF bounds)
        {
            // Adds nothing to the base behavior.
            base.SetBounds(bounds);
        }

        internal RectangleF GetWorldBounds()
        {
            return mWorldBounds;
        }

        /// <summary>
        /// Only the stored zoom and the sprite animation set change here; the camera position is
        /// not re-snapped to the new scale until SetCamWorldPos is called again.
        /// </summary>
        internal void SetZoom(float zoom)
        {
            mZoom = zoom;

            // Below 1.5 the normal sprites are used and 1.5 or above the 2X variants, e.g. zoom 1
            // → "LocationSprite", zoom 2 → "LocationSprite2X"; DrawAutoMap uses the same
            // threshold.
            if (zoom < 1.5f)
            {
                mGoalSprite1.PlayAnimation("DestinationSprite", false);
                mGoalSprite2.PlayAnimation("DestinationSprite2", false);
                mLocationSprite.PlayAnimation("LocationSprite", false);
                mReminderSprite.PlayAnimation("ReminderSprite", false);
                mSaveSprite.PlayAnimation("SaveSprite", false);
                mPortalSprite.PlayAnimation("BreachPortalSprite", false);
            }
            else
            {
                mGoalSprite1.PlayAnimation("DestinationSprite2X", false);
                mGoalSprite2.PlayAnimation("DestinationSprite22X", false);
                mLocationSprite.PlayAnimation("LocationSprite2X", false);
                mReminderSprite.PlayAnimation("ReminderSprite2X", false);
                mSaveSprite.PlayAnimation("SaveSprite2X", false);
                mPortalSprite.PlayAnimation("BreachPortalSprite2X", false);
            }
        }

        internal float GetZoom()
        {
            return mZoom;
        }

        internal Point WorldToAutoMap(Vector2 worldPos)
        {
            // Each coordinate is cast to int before dividing, so the cell index is truncated; a
            // negative coordinate such as -10 truncates toward zero and lands in cell 0 rather
            // than -1.
            return new Point((int)worldPos.X / THAreaData.AUTOMAP_SCREEN_WIDTH, (int)worldPos.Y / THAreaData.AUTOMAP_SCREEN_HEIGHT);
        }

        /// <summary>
        /// Truncating by the scale keeps the camera on a whole screen pixel, so map geometry does
        /// not shimmer while scrolling.
        /// </summary>
        internal void SetCamWorldPos(Vector2 camPos, bool clamp = true)
        {
            // Snap to pixel grid...
            float scale = BASE_SCALE / mZoom;
            // Example at zoom 1 (scale 48): x = 100 gives 100/48 = 2.08, truncated to 2, then 2 ×
            // 48 = 96; at zoom 2 (scale 24), x = 110 gives 4 × 24 = 96.
            camPos = new Vector2((int)(camPos.X / (scale)), (int)(camPos.Y / (scale)));
            camPos *= scale;

            // Clamping runs after snapping, so a position pushed to the right or bottom edge
            // becomes Right - 1 or Bottom - 1 and may fall off the pixel grid.
            if (clamp)
            {
                Vector2 clamped = ClampToBounds(camPos, mWorldBounds);
                mCamWorldPos = clamped;
            }
            else
            {
                mCamWorldPos = camPos;
            }
        }

        internal Vector2 GetCamWorldPos()
        {
            return mCamWorldPos;
        }

        internal Vector2 GetCamWorldSize()
        {
            // Screen-pixel size times world units per pixel; a 320×180 area covers 15360×8640
            // world units at zoom 1 and 7680×4320 at zoom 2.
            return mBounds.GetSize() * BASE_SCALE / mZoom;
        }

        internal Vector2 GetCamZoomedSize()
        {
            // Size in screen pixels, the coordinate space in which DrawMarkerSprite places
            // sprites.
            return mBounds.GetSize();
        }

        /// <summary>
        /// Half the world-space view is subtracted from the center and truncated to whole units,
        /// giving the camera's world rectangle origin.
        /// </summary>
        private Vector2 GetCameraWorldTopLeft(Vector2 center)
        {
            Vector2 camZoomedSize = GetCamWorldSize();
            Vector2 camZoomedTopLeft = center - new Vector2(camZoomedSize.X / 2, camZoomedSize.Y / 2);
            camZoomedTopLeft = new Vector2((int)camZoomedTopLeft.X, (int)camZoomedTopLeft.Y);
            return camZoomedTopLeft;
        }

        /// <summary>
        /// Same computation in screen-pixel space; DrawAutoMap passes a center already divided by
        /// the scale.
        /// </summary>
        private Vector2 GetCameraZoomedTopLeft(Vector2 center)
        {
            Vector2 camZoomedSize = GetCamZoomedSize();
            Vector2 camZoomedTopLeft = center - new Vector2(camZoomedSize.X / 2, camZoomedSize.Y / 2);
            camZoomedTopLeft = new Vector2((int)camZoomedTopLeft.X, (int)camZoomedTopLeft.Y);
            return camZoomedTopLeft;
        }

        private RectangleF GetCameraWorldBounds(Vector2 center)
        {
            Vector2 camZoomedSize = GetCamWorldSize();
            Vector2 camZoomedTopLeft = GetCameraWorldTopLeft(center);
            // Going through the integer Rectangle truncates position and size to whole units.
            return (RectangleF)new Rectangle((int)camZoomedTopLeft.X, (int)camZoomedTopLeft.Y, (int)camZoomedSize.X, (int)camZoomedSize.Y);
        }

        private RectangleF GetCameraZoomedBounds(Vector2 center)
        {
            Vector2 camZoomedSize = GetCamZoomedSize();
            Vector2 camZoomedTopLeft = GetCameraZoomedTopLeft(center);
            return (RectangleF)new Rectangle((int)camZoomedTopLeft.X, (int)camZoomedTopLeft.Y, (int)camZoomedSize.X, (int)camZoomedSize.Y);
        }

        internal Vector2 ClampToWorldBounds(Vector2 center)
        {
            return ClampToBounds(center, mWorldBounds);
        }

        /// <summary>
        /// Each axis is clamped on its own to the half-open range [Left, Right) and [Top, Bottom);
        /// e.g. with bounds 0..1000, x = 1200 becomes 999 and x = -5 becomes 0.
        /// </summary>
        internal static Vector2 ClampToBounds(Vector2 center, RectangleF bounds)
        {
            if (center.X < bounds.Left)
            {
                center.X = bounds.Left;
            }
            else if (center.X >= bounds.Right)
            {
                // Subtracting 1 keeps the point strictly inside, since Right itself is outside the
                // rectangle.
                center.X = bounds.Right - 1;
            }

            if (center.Y < bounds.Top)
            {
                center.Y = bounds.Top;
            }
            else if (center.Y >= bounds.Bottom)
            {
                center.Y = bounds.Bottom - 1;
            }

            return center;
        }

        /// <summary>
        /// With clamp set, an out-of-grid point is rejected rather than clamped: false is returned
        /// and the old selection kept; with grid width 10, (10,3) fails. With clamp false any point
        /// is stored, even outside the grid.
        /// </summary>
        internal bool SetSelectedCell(Point point, bool clamp = true)
        {
            // Clamp to bounds?
            if (clamp && (point.X < 0 | point.X >= mAutoMap.mWidthScreens | point.Y < 0 | point.Y >= mAutoMap.mHeightScreens))
            {
                // The grid test uses non-short-circuit | so all four comparisons run; the result
                // matches ||.
                return false;
            }
            else
            {
                mSelectedCell = point;
                return true;
            }
        }

        internal Point GetSelectedCell()
        {
            return mSelectedCell;
        }

        public Vector2 Get_Player_World_Pos()
        {
            return mPlayerWorldPos;
        }

        /// <summary>
        /// Comparison is by reference, so passing the same map again keeps the cached bounds and
        /// textures.
        /// </summary>
        internal void SetAutoMap(THAutoMapData autoMap)
        {
            if (mAutoMap != autoMap)
            {
                mAutoMap = autoMap;
                // World size is the grid size in screens times the per-screen size, so a grid 4
                // screens wide spans 4 × AUTOMAP_SCREEN_WIDTH units.
                mWorldBounds = new RectangleF(0, 0, mAutoMap.mWidthScreens * THAreaData.AUTOMAP_SCREEN_WIDTH, mAutoMap.mHeightScreens * THAreaData.AUTOMAP_SCREEN_HEIGHT);

                // Backdrop textures are looked up by the automap's world name and may be null;
                // DrawAutoMap handles either one missing.
                THTileMapGroup group = DalviLin.GetGameplay().GetTileMap().GetTileMapGroup(autoMap.mWorldName);
                mMap1_24Texture = group.GetMap1_24Texture();
                mMap1_48Texture = group.GetMap1_48Texture();
            }
        }

        internal THAutoMapData GetAutoMap()
        {
            return mAutoMap;
        }

        /// <summary>
        /// Runs every frame; the player position depends only on the automap's current location,
        /// not on the hero.
        /// </summary>
        public override void Update(float elapsedFrames)
        {
            base.Update(elapsedFrames);

            // Calculate player world position
            // Get automap position
            Point autoMapPos = mAutoMap.GetCurrentLocation();
            // Cell coordinates are scaled to world units, then shifted by a fixed 215.5
            // horizontally and half a screen height vertically within the cell.
            Vector2 playerWorldPos = new Vector2(autoMapPos.X, autoMapPos.Y);
            playerWorldPos.X *= THAreaData.AUTOMAP_SCREEN_WIDTH;
            playerWorldPos.X += 215.5f;
            playerWorldPos.Y *= THAreaData.AUTOMAP_SCREEN_HEIGHT;
            playerWorldPos.Y += THAreaData.AUTOMAP_SCREEN_HEIGHT / 2;

            // Truncated to whole world units; readable through Get_Player_World_Pos.
            mPlayerWorldPos = new Vector2((int)playerWorldPos.X, (int)playerWorldPos.Y);

            // Sprites are advanced every frame, whether visible or not, so animations stay in step
            // with elapsed time.
            mGoalSprite1.Update(elapsedFrames);
            mGoalSprite2.Update(elapsedFrames);
            mLocationSprite.Update(elapsedFrames);
            mReminderSprite.Update(elapsedFrames);
            mSaveSprite.Update(elapsedFrames);
            mPortalSprite.Update(elapsedFrames);
        }

        public override bool UsesCustomDraw()
        {
            return true;
        }

        /// <summary>
        /// The early returns leave the scissor and rasterizer untouched; the reset at the end runs
        /// only when something was drawn.
        /// </summary>
        public override void CustomDraw(SpriteBatch spriteBatch, RasterizerState rasterizerState)
        {
            if (!mVisible)
            {
                return;
            }
            // A room can hide the map completely, even when the component is visible.
            if (DalviLin.GetGameplay().GetCurrentRoom().GetHideMap())
            {
                return;
            }

            GraphicsDevice graphicsDevice = DalviLin.mGame.GraphicsDevice;
            RectangleF buildBounds = mBounds;
            // Bounds are relative to the parent, so they are moved to screen space and cut to the
            // window's inner area; the cast requires the parent to be a THMapWindow.
            if (mParent != null)
            {
                Vector2 parentPos = mParent.GetPosition();
                buildBounds.Offset(parentPos);

                THWindowFrame frame = ((THMapWindow)mParent).GetWindowFrame();
                RectangleF frameBounds = frame.GetBounds();
                // Moving the top down by the border width and shrinking the height by twice that
                // removes a border-width band at both top and bottom.
                frameBounds.Y += frame.GetTopBorderWidth();
                frameBounds.Height -= frame.GetTopBorderWidth() * 2;
                buildBounds = RectangleF.IntersectMore(frameBounds, buildBounds);
            }

            // Limits every pass in DrawAutoMap to the map area; XNA applies this only when the
            // rasterizer state in use has scissor testing enabled.
            graphicsDevice.ScissorRectangle = buildBounds;

            Effect ogEffect = DalviLin.mGame.GetUIEffect();

            DrawAutoMap(spriteBatch, rasterizerState, buildBounds, ogEffect);

            // Restores the default technique, a full-screen scissor and CullNone so later UI
            // drawing is not clipped or left on an automap technique.
            ogEffect.CurrentTechnique = ogEffect.Techniques["DefaultTechnique"];
            graphicsDevice.ScissorRectangle = new Rectangle(0, 0, DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
            graphicsDevice.RasterizerState = RasterizerState.CullNone;
        }

        /// <summary>
        /// Converts a world position to screen pixels: divide by the scale, subtract the camera's
        /// screen-space top-left, add the clip origin. Zoom 2, world (4800,2400) → (200,100), minus
        /// top-left (40,20) → (160,80), plus clip (100,50) → (260,130).
        /// </summary>
        private void DrawMarkerSprite(THSprite sprite, SpriteBatch spriteBatch, Vector2 worldPos, Vector2 camZoomedTopLeft, RectangleF clipRect)
        {
            // The camera's pixel clamp is set to 1 only while this sprite draws, then the previous
            // value is put back.
            float oldClamp = DalviLin.GetGameplay().GetCamera().GetPixelClamp();
            DalviLin.GetGameplay().GetCamera().SetPixelClamp(1);

            Vector2 zoomedPos = worldPos;
            zoomedPos /= (BASE_SCALE / mZoom);
            zoomedPos -= camZoomedTopLeft;
            zoomedPos += clipRect.Location;

            sprite.SetPosition(zoomedPos);
            sprite.Draw(spriteBatch);

            DalviLin.GetGameplay().GetCamera().SetPixelClamp(oldClamp);
        }

        internal void DrawAutoMap(SpriteBatch spriteBatch, RasterizerState rasterizerState, RectangleF clipRect, Effect effect)
        {
            // Every flat rectangle below is this blank texture stretched and tinted.
            Texture2D blank = DalviLin.mGraphics.GetBlankTexture();

            Vector2 worldCenter = mCamWorldPos;

            // Rooms and backdrops are drawn in world units; the effect gets this viewport and the
            // clip rectangle so it can map world space onto the screen area.
            RectangleF worldBounds = GetCameraWorldBounds(worldCenter);

            // Zoom
            Vector2 zoomedCenter = worldCenter / (BASE_SCALE / mZoom);
            // Screen-space top-left of the view, passed to DrawMarkerSprite as the sprite offset.
            Vector2 zoomedTopLeft = GetCameraZoomedTopLeft(zoomedCenter);

            Vector2 zoomedOffset = zoomedTopLeft;

            // Range of grid cells touching the view; the +1 on the end values includes a cell cut
            // by the right or bottom edge, e.g. a right edge at 2.3 widths gives endX = 3.
            int startX = (int)(worldBounds.X / THAreaData.AUTOMAP_SCREEN_WIDTH);
            int startY = (int)(worldBounds.Y / THAreaData.AUTOMAP_SCREEN_HEIGHT);
            int endX = (int)(worldBounds.Right / THAreaData.AUTOMAP_SCREEN_WIDTH) + 1;
            int endY = (int)(worldBounds.Bottom / THAreaData.AUTOMAP_SCREEN_HEIGHT) + 1;

            // One cell's size in world units; cell (x,y) starts at (x × curX, y × curY).
            float curX = (THAreaData.AUTOMAP_SCREEN_WIDTH);
            float curY = (THAreaData.AUTOMAP_SCREEN_HEIGHT);

            // World units per screen pixel: the world viewport is this many times larger than the
            // clip size handed to the effect, so a strip this wide comes out about one pixel thick
            // (48 units at zoom 1, 24 at zoom 2).
            float doorZoomAdjustment = BASE_SCALE / mZoom;

            // Visibility of this area decides which cells appear in all three cell loops below.
            THAreaData curArea = DalviLin.GetGameplay().GetCurrentArea().GetAreaData();

            // These values are set once and stay on the effect across every technique used in this
            // method.
            THGraphics.SetEffectParameter(effect, "AutoMapViewportPos", worldBounds.Location);
            THGraphics.SetEffectParameter(effect, "AutoMapViewportSize", worldBounds.Size);
            THGraphics.SetEffectParameter(effect, "AutoMapPos", clipRect.Location);
            THGraphics.SetEffectParameter(effect, "AutoMapSize", clipRect.Size);
            THGraphics.SetEffectParameter(effect, "AutoMapWorldSize", mWorldBounds.Size);

            BlendState alphaBlend = DalviLin.mGraphics.GetBlendState(THRenderType.UIAlpha);

            // Draw gridworld first
            effect.CurrentTechnique = effect.Techniques["AutoMapGridTechnique"];
            // Single quad over the camera's world rectangle; the grid technique draws the
            // background pattern itself.
            spriteBatch.Begin(SpriteSortMode.Deferred, alphaBlend, SamplerState.PointClamp, DepthStencilState.None, rasterizerState, effect);
            spriteBatch.Draw(blank, worldBounds, BACKGROUND_GRID_COLOR);
            spriteBatch.End();

            // Now draw all our colors with actual geometry

            Texture2D mapTexture;
            // The 48 texture pairs with zoom below 1.5, where the scale is near 48 world units per
            // pixel, and the 24 texture with higher zoom.
            if (mZoom < 1.5f)
            {
                mapTexture = mMap1_48Texture;
            }
            else
            {
                mapTexture = mMap1_24Texture;
            }

            // Cells store a room index in their flag bits; every non-zero index found in a visited
            // cell must exist here, or the lookup throws.
            Dictionary<uint, THAutoMapRoom> roomDict = mAutoMap.GetRoomDictionary();

            Color bgColor;

            // Without a texture for the current zoom the backdrop pass is skipped and only the
            // grid shows behind rooms.
            if (mapTexture != null)
            {
                effect.CurrentTechnique = effect.Techniques["AutoMapTexturedTechnique"];
                spriteBatch.Begin(SpriteSortMode.Deferred, alphaBlend, SamplerState.PointClamp, DepthStencilState.None, rasterizerState, effect);

                // Lerp from white toward black by half the contrast setting: contrast 0 leaves the
                // backdrop untinted, contrast 1 darkens it to about half brightness.
                Color bgObscureColor = Color.Lerp(Color.White, Color.Black, DalviLin.mGame.GetSettingsData().mPlatformContrast * 0.5f);

                // Draw 'background' (clouds)
                for (int y = startY; y < endY; y++)
                {
                    for (int x = startX; x < endX; x++)
                    {
                        // Only visited cells with a non-zero room index are drawn; unvisited cells
                        // stay as bare grid.
                        THAutoMapCellFlags flags;
                        flags = mAutoMap.GetDataAtCell(x, y);
                        if (flags.HasFlag(THAutoMapCellFlags.VISITED))
                        {
                            // Masking with ROOM_INDEX_FLAGS removes the flag bits and leaves the
                            // room index.
                            uint index = (uint)flags & THAutoMapData.ROOM_INDEX_FLAGS;
                            if (index != 0)
                            {
                                THAutoMapRoom autoMapRoomData = roomDict[index];
                                // In a visible area every cell of any visible area is shown; in a
                                // hidden area only cells of that same area are. The same test
                                // repeats in all three loops, so a change must go into each.
                                bool shouldDraw = false;
                                THAreaData areaData = autoMapRoomData.mAreaData;
                                // Cases where we should always draw the map cell
                                if (curArea.mVisible)
                                {
                                    if (areaData.mVisible)
                                    {
                                        shouldDraw = true;
                                    }
                                }
                                else if (areaData == curArea)
                                {
                                    shouldDraw = true;
                                }
                                if (shouldDraw)
                                {
                                    // Full cell rectangle in world units; the whole backdrop
                                    // texture is drawn into it with the contrast tint, using the
                                    // textured technique.
                                    RectangleF worldCellBounds = new RectangleF(x * THAreaData.AUTOMAP_SCREEN_WIDTH, y * THAreaData.AUTOMAP_SCREEN_HEIGHT, THAreaData.AUTOMAP_SCREEN_WIDTH, THAreaData.AUTOMAP_SCREEN_HEIGHT);
                                    spriteBatch.Draw(mapTexture, worldCellBounds, bgObscureColor);
                                }
                            }
                        }
                    }
                }

                spriteBatch.End();
            }

            // Draw rooms
            effect.CurrentTechnique = effect.Techniques["AutoMapTechnique"];



            // Fills, room edges, doors and the selection outline all share this batch, and
            // Deferred mode draws them in call order, so later strips cover earlier ones.
            spriteBatch.Begin(SpriteSortMode.Deferred, alphaBlend, SamplerState.PointClamp, DepthStencilState.None, rasterizerState, effect);

            for (int y = startY; y < endY; y++)
            {
                for (int x = startX; x < endX; x++)
                {
                    // World-space origin of this cell.
                    Vector2 worldPos = new Vector2(x * curX, y * curY);
                    THAutoMapCellFlags flags;
                    flags = mAutoMap.GetDataAtCell(x, y);
                    if (flags.HasFlag(THAutoMapCellFlags.VISITED))
                    {
                        uint index = (uint)flags & THAutoMapData.ROOM_INDEX_FLAGS;
                        if (index != 0)
                        {
                            // Looked up for room edges, room color and area visibility.
                            THAutoMapRoom autoMapRoomData = roomDict[index];
                            bool shouldDraw = false;
                            THAreaData areaData = autoMapRoomData.mAreaData;
                            // Cases where we should always draw the map cell
                            if (curArea.mVisible)
                            {
                                if (areaData.mVisible)
                                {
                                    shouldDraw = true;
                                }
                            }
                            else if (areaData == curArea)
                            {
                                shouldDraw = true;
                            }
                            if (shouldDraw)
                            {
                                // The flat fill is drawn only when the 24-scale texture is absent,
                                // whatever zoom is in use.
                                if (mMap1_24Texture == null)
                                {
                                    if (flags.HasFlag(THAutoMapCellFlags.SAVE))
                                    {
                                        bgColor = SAVE_ROOM_COLOR;
                                    }
                                    else if (flags.HasFlag(THAutoMapCellFlags.BOSS))
                                    {
                                        bgColor = BOSS_ROOM_COLOR;
                                    }
                                    else
                                    {
                                        bgColor = GENERIC_CELL_COLOR;
                                    }
                                    // Outer fill covers the whole cell; the inner fill, shrunk by
                                    // one strip on the right and bottom, leaves a one-pixel
                                    // outer-color border on those two sides.
                                    RectangleF ogBounds = new RectangleF(worldPos.X, worldPos.Y, curX, curY);
                                    spriteBatch.Draw(blank, ogBounds, bgColor);
                                    ogBounds.Width -= doorZoomAdjustment;
                                    ogBounds.Height -= doorZoomAdjustment;
                                    // Alpha is reset because scaling the color also scales alpha.
                                    Color interiorColor = bgColor * CELL_INTERIOR_DARKEN_VAL;
                                    interiorColor.A = 255;
                                    spriteBatch.Draw(blank, ogBounds, interiorColor);
                                }

                                // Room edges and door openings are not drawn when the world type
                                // is Inside.
                                if (mAutoMap.mWorldType != THWorldLayerType.Inside)
                                {
                                    // Draw colored bounds
                                    Rectangle colorBounds = autoMapRoomData.GetBounds();
                                    // Both edge colors end up equal to the room color with its own
                                    // alpha, so all four edges match.
                                    Color leftColor = autoMapRoomData.mColor * 1f;
                                    leftColor.A = autoMapRoomData.mColor.A;
                                    Color rightColor = autoMapRoomData.mColor * 1f;
                                    rightColor.A = autoMapRoomData.mColor.A;
                                    // Room bounds are in cell coordinates with exclusive Right and
                                    // Bottom, so Right - 1 and Bottom - 1 are the last cells; a
                                    // one-cell room gets all four edges.
                                    if (x == colorBounds.Left)
                                    {
                                        // One-pixel-thick edge strip on the cell's left side.
                                        spriteBatch.Draw(blank, new RectangleF(worldPos.X, worldPos.Y, doorZoomAdjustment, curY), leftColor);
                                    }
                                    if (x == colorBounds.Right - 1)
                                    {
                                        spriteBatch.Draw(blank, new RectangleF(worldPos.X + curX - doorZoomAdjustment, worldPos.Y, doorZoomAdjustment, curY), rightColor);
                                    }
                                    if (y == colorBounds.Top)
                                    {
                                        spriteBatch.Draw(blank, new RectangleF(worldPos.X, worldPos.Y, curX, doorZoomAdjustment), leftColor);
                                    }
                                    if (y == colorBounds.Bottom - 1)
                                    {
                                        spriteBatch.Draw(blank, new RectangleF(worldPos.X, worldPos.Y + curY - doorZoomAdjustment, curX, doorZoomAdjustment), rightColor);
                                    }

                                    // doorZoomAdjustment × mZoom always equals BASE_SCALE (48), so
                                    // side openings begin 48 world units down and run 144 units at
                                    // every zoom, while thickness stays one screen pixel.
                                    if (flags.HasFlag(THAutoMapCellFlags.OPENING_LEFT))
                                    {
                                        // DOOR_COLOR is half-transparent black, so the opening
                                        // darkens the edge already drawn underneath.
                                        spriteBatch.Draw(blank, new RectangleF(worldPos.X, worldPos.Y + doorZoomAdjustment * mZoom, doorZoomAdjustment, doorZoomAdjustment * 3 * mZoom), DOOR_COLOR);
                                    }
                                    if (flags.HasFlag(THAutoMapCellFlags.OPENING_RIGHT))
                                    {
                                        spriteBatch.Draw(blank, new RectangleF(worldPos.X + curX - doorZoomAdjustment, worldPos.Y + doorZoomAdjustment * mZoom, doorZoomAdjustment, doorZoomAdjustment * 3 * mZoom), DOOR_COLOR);
                                    }
                                    if (flags.HasFlag(THAutoMapCellFlags.OPENING_TOP))
                                    {
                                        // Top and bottom openings begin 144 world units from the
                                        // cell's left and are 144 units wide.
                                        spriteBatch.Draw(blank, new RectangleF(worldPos.X + doorZoomAdjustment * 3 * mZoom, worldPos.Y, doorZoomAdjustment * 3 * mZoom, doorZoomAdjustment), DOOR_COLOR);
                                    }
                                    if (flags.HasFlag(THAutoMapCellFlags.OPENING_BOTTOM))
                                    {
                                        spriteBatch.Draw(blank, new RectangleF(worldPos.X + doorZoomAdjustment * 3 * mZoom, worldPos.Y + curY - doorZoomAdjustment, doorZoomAdjustment * 3 * mZoom, doorZoomAdjustment), DOOR_COLOR);
                                    }

                                }
                            }
                        }
                    }
                }
            }



            // The selection outline is left off in minimap mode, whether or not a cell is
            // selected.
            if (!mIsMiniMap)
            {
                // Draw selected cell
                Color selectedCellColor = SELECTED_CELL_COLOR;
                // The pulse value t is remapped into 0.25..1, so t = 0 gives alpha 255 × 0.25 = 63
                // and t = 1 gives 255, keeping the outline faintly visible.
                float selectedPulse = DalviLin.mGame.mAudio.GetPulseValue(0.5f, 1f);
                selectedPulse = MathHelper.Lerp(0.25f, 1f, selectedPulse);
                selectedCellColor.A = (byte)(selectedCellColor.A * selectedPulse);
                // The selected cell may be outside the view; it is still submitted and the scissor
                // clips it.
                Vector2 selectedCellPos = new Vector2(mSelectedCell.X * curX, mSelectedCell.Y * curY);

                // Left
                spriteBatch.Draw(blank, new RectangleF(selectedCellPos.X, selectedCellPos.Y, doorZoomAdjustment, curY), selectedCellColor);
                // Right
                spriteBatch.Draw(blank, new RectangleF(selectedCellPos.X + curX - doorZoomAdjustment, selectedCellPos.Y, doorZoomAdjustment, curY), selectedCellColor);
                // Top
                spriteBatch.Draw(blank, new RectangleF(selectedCellPos.X + doorZoomAdjustment, selectedCellPos.Y, curX - doorZoomAdjustment * 2, doorZoomAdjustment), selectedCellColor);
                // Bottom
                spriteBatch.Draw(blank, new RectangleF(selectedCellPos.X + doorZoomAdjustment, selectedCellPos.Y + curY - doorZoomAdjustment, curX - doorZoomAdjustment * 2, doorZoomAdjustment), selectedCellColor);
            }
            // Top and bottom strips are inset by one strip at each end so the semi-transparent
            // corners are not drawn twice.
            spriteBatch.End();



            // Marker sprites
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

            // Default technique here because DrawMarkerSprite gives sprites screen-pixel positions
            // rather than world units.
            spriteBatch.Begin(SpriteSortMode.Deferred, alphaBlend, SamplerState.PointClamp, DepthStencilState.None, rasterizerState, effect);

            for (int y = startY; y < endY; y++)
            {
                for (int x = startX; x < endX; x++)
                {
                    Vector2 worldPos = new Vector2(x * curX, y * curY);
                    THAutoMapCellFlags flags;
                    flags = mAutoMap.GetDataAtCell(x, y);
                    if (flags.HasFlag(THAutoMapCellFlags.VISITED))
                    {
                        uint index = (uint)flags & THAutoMapData.ROOM_INDEX_FLAGS;
                        if (index != 0)
                        {
                            THAutoMapRoom autoMapRoomData = roomDict[index];
                            bool shouldDraw = false;

                            THAreaData areaData = autoMapRoomData.mAreaData;
                            // Cases where we should always draw the map cell
                            if (curArea.mVisible)
                            {
                                if (areaData.mVisible)
                                {
                                    shouldDraw = true;
                                }
                            }
                            else if (areaData == curArea)
                            {
                                shouldDraw = true;
                            }
                            if (shouldDraw)
                            {
                                Vector2 markerPos;
                                // A cell with several marker flags draws them at the same spot;
                                // save, then portal, then reminder, with each later sprite on top.
                                if (flags.HasFlag(THAutoMapCellFlags.SAVE))
                                {
                                    markerPos = worldPos + new Vector2(curX / 2, curY / 2);
                                    if (mZoom < 1.5f)
                                    {
                                        // The -16 shift is in world units, applied before
                                        // DrawMarkerSprite divides by the scale.
                                        markerPos += new Vector2(-16, 0);
                                    }
                                    DrawMarkerSprite(mSaveSprite, spriteBatch, markerPos, zoomedOffset, clipRect);
                                }
                                if (flags.HasFlag(THAutoMapCellFlags.BREACH_PORTAL))
                                {
                                    markerPos = worldPos + new Vector2(curX / 2, curY / 2);
                                    if (mZoom < 1.5f)
                                    {
                                        markerPos += new Vector2(-16, 0);
                                    }
                                    DrawMarkerSprite(mPortalSprite, spriteBatch, markerPos, zoomedOffset, clipRect);
                                }
                                if (flags.HasFlag(THAutoMapCellFlags.REMINDER))
                                {
                                    markerPos = worldPos + new Vector2(curX / 2, curY / 2);
                                    if (mZoom < 1.5f)
                                    {
                                        markerPos += new Vector2(-16, 0);
                                    }
                                    DrawMarkerSprite(mReminderSprite, spriteBatch, markerPos, zoomedOffset, clipRect);
                                }
                            }
                        }
                    }
                }
            }



            // Goal positions come from the save and are treated as world positions.
            THSaveData save = DalviLin.mGame.GetCurrentSave();

            // Goals show only when the world type is not Outside and the current area is visible.
            if (mAutoMap.mWorldType != THWorldLayerType.Outside && curArea.mVisible)
            {
                // Vector2.Zero means no goal is set, so a goal at exactly the origin is never
                // drawn.
                if (save.mGoalPos1 != Vector2.Zero)
                {
                    Vector2 goalPos1 = save.mGoalPos1;
                    if (mZoom < 1.5f)
                    {
                        goalPos1 += new Vector2(-16, 0);
                    }
                    DrawMarkerSprite(mGoalSprite1, spriteBatch, goalPos1, zoomedOffset, clipRect);
                }

                if (save.mGoalPos2 != Vector2.Zero)
                {
                    Vector2 goalPos2 = save.mGoalPos2;
                    if (mZoom < 1.5f)
                    {
                        goalPos2 += new Vector2(-16, 0);
                    }
                    DrawMarkerSprite(mGoalSprite2, spriteBatch, goalPos2, zoomedOffset, clipRect);
                }
            }

            // The hero marker appears only when this map is the save's current automap, so
            // browsing another map shows no location marker.
            if (save.GetCurrentAutoMap() == mAutoMap)
            {
                Vector2 heroPos = DalviLin.GetGameplay().GetHero().GetPosition();
                if (mZoom < 1.5f)
                {
                    // The offset is in world units and differs by zoom to suit the normal and 2X
                    // sprite variants.
                    heroPos += new Vector2(-16, -80);
                }
                else
                {
                    heroPos += new Vector2(0, -32);
                }
                DrawMarkerSprite(mLocationSprite, spriteBatch, heroPos, zoomedOffset, clipRect);
            }

            // The scissor stays set; CustomDraw resets it after this returns.
            spriteBatch.End();
        }
    }
}
