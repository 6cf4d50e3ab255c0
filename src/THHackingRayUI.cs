using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{

    // This class mainly serves as the backing for the visuals of the hacking ray feature.
    // It is displayed on the right side of the screen when the Hacking Ray is turned on and pointing at something, whether
    // the NPC can be hacked or not.
    internal class THHackingRayUI
    {
        #region Type Declarations

        public enum THHackingRayUIState
        {
            SHOWN,
            HIDING,
            HIDDEN,
        }

        #endregion

        private THHackingRayUIState mState;
        private THHUD mHUD;
        private ContentManager mContent;
        private THFont mFont;
        private THFont mPrimoridalFont;
        private THTextBlock mNPCNameBlock;
        private THTextBlock mNPCHackingPointsBlock;
        private THTextBlock mNPCMaxHackingPointsBlock;
        private THNPC mNPC;
        private uint mIP;
        private float mLastBeatCount;
        private string mIPString;
        private string mHiddenText;
        private float mTotalFrames;
        private float mLastTotalFrames;
        private float mRemainShownTicks;

        private const float REMAIN_SHOWN_TICKS = 180; // How many ticks the UI should remain shown after being told not to be shown.

        private const int LINE_HEIGHT = 8;
        private const int MARGIN = 16;
        private const int START_Y = 192;
        private const int ROW_SPACING_Y = 4;
        protected static Color HEADER_COLOR = new Color(250, 144, 255, 255);
        protected static Color BODY_COLOR = new Color(199, 144, 255, 255);
        protected static Color DRAINED_COLOR = new Color(206, 206, 206, 255);
        private Color mBackingQuadColor;
        private RectangleF mBackingQuadBounds;

        public THHackingRayUI(ContentManager content, THHUD hud)
        {
            mHUD = hud;
            mContent = content;
            mFont = DalviLin.mGame.GetMediumMonoFont();
            mPrimoridalFont = DalviLin.mGame.GetPrimordialCodeFont8x8();
            // The start value stays below 0x7FFFFFF, so the first address fits in the eight hex
            // digits formatted on the next line.
            mIP = (uint)DalviLin.mGame.GetDateTimeRandom().Next(0, 0x7FFFFFF);
            mIPString = string.Format("{0:X8}:Ahz", mIP);
            mNPCNameBlock = new THTextBlock(mFont, "", Vector2.Zero, 256, false, 1);
            mNPCNameBlock.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mNPCNameBlock.SetColor(HEADER_COLOR);
            mNPCHackingPointsBlock = new THTextBlock(mFont, "", Vector2.Zero, 256, false, 1);
            mNPCHackingPointsBlock.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mNPCHackingPointsBlock.SetColor(DRAINED_COLOR);
            mNPCMaxHackingPointsBlock = new THTextBlock(mFont, "", Vector2.Zero, 256, false, 1);
            mNPCMaxHackingPointsBlock.SetTextEffects(THTextEffectsEnum.SHADOWED);
            mNPCMaxHackingPointsBlock.SetColor(BODY_COLOR);

            // A quarter of the way from opaque black to transparent, giving a translucent dark
            // panel behind the text.
            mBackingQuadColor = Color.Lerp(Color.Black, Color.Transparent, 0.25f);
        }

        // Shows the HUD immediately.
        internal void Show()
        {
            mState = THHackingRayUIState.SHOWN;
        }

        // Sets which NPC should be displayed by the hacking ray UI
        internal void SetNPC(THNPC npc)
        {
            // Setting the same NPC again does nothing, so text, positions and the backing quad are
            // only rebuilt when the target changes.
            if (npc != mNPC)
            {
                mNPC = npc;
                int y = START_Y;

                if (npc != null)
                {
                    mNPCNameBlock.SetVisible(true);
                    mNPCHackingPointsBlock.SetVisible(true);
                    mNPCMaxHackingPointsBlock.SetVisible(true);

                    // Name
                    string npcName = DalviLin.mGame.GetText().GetText(mNPC.GetName().ToUpperInvariant() + "_NAME");
                    string appendAfterName = string.Format("({0:X2})", mNPC.GetNPCIndex());
                    mNPCNameBlock.SetText(npcName + appendAfterName);
                    // Right-aligns the name against a 432-pixel-wide screen with MARGIN left over;
                    // the width must be measured after SetText, so the order matters.
                    mNPCNameBlock.SetPosition(new Vector2(432 - mNPCNameBlock.GetBounds().Width - MARGIN, y));

                    RectangleF nameBounds = mNPCNameBlock.GetBounds();
                    // Leaves room for the address line drawn in Draw: one spacing gap, one 8x8
                    // line and another gap below the name.
                    y = (int)nameBounds.Bottom + ROW_SPACING_Y + DalviLin.mGame.GetPrimordialScriptFont8x8().GetLineHeight() + ROW_SPACING_Y;

                    // current hacking points is done in the update because it changes once the drain effect happens
                    // so we just do the max hacking point here
                    string str = string.Format(" / {0:D2}", mNPC.GetMaxHackPoints());
                    mNPCMaxHackingPointsBlock.SetText(str);
                    mNPCMaxHackingPointsBlock.SetPosition(new Vector2(432 - mNPCMaxHackingPointsBlock.GetBounds().Width - MARGIN, y));

                    // update the bounds to match
                    mBackingQuadBounds = new RectangleF(nameBounds.X, nameBounds.Y, nameBounds.Width, mNPCMaxHackingPointsBlock.GetBounds().Bottom - nameBounds.Y);
                    // Grows the panel by 4 pixels on every side so the dark quad extends past the
                    // text.
                    mBackingQuadBounds.Inflate(4, 4);
                }
                else
                {
                    mNPCNameBlock.SetVisible(false);
                    mNPCHackingPointsBlock.SetVisible(false);
                    mNPCMaxHackingPointsBlock.SetVisible(false);
                }

                // Refreshes the current-points text at once so a new target never shows the
                // previous NPC's number for a frame.
                UpdateHackingPoints(0);
            }
        }

        // Tells the HUD to hide
        internal void Hide()
        {
            // Only a shown panel starts the countdown; calling Hide while already hiding does not
            // restart it.
            if (mState == THHackingRayUIState.SHOWN)
            {
                mState = THHackingRayUIState.HIDING;
                mRemainShownTicks = REMAIN_SHOWN_TICKS;
            }
        }

        // Returns the current state of the HUD
        public THHackingRayUIState GetState()
        {
            return mState;
        }

        // When this is set, it should be displayed *instead* of the hex string that normally shows.
        // This is for times when the player captures a node and the primordial code is revealed instead of the hex.
        // If this is null, the normal IP is displayed. 
        internal void SetHiddenText(string text)
        {
            mHiddenText = text;
        }

        // updates the hacking pointsBlock UI.
        private void UpdateHackingPoints(float elapsedFrames)
        {
            if (mNPC != null)
            {
                // The shown value is max minus the NPC's hack points, so it falls as the NPC is
                // drained; with max 10 and 4 hack points it shows 06.
                int currentHP = mNPC.GetMaxHackPoints() - mNPC.GetHackPoints();
                // Fraction of points left, used to fade the colour from DRAINED_COLOR at 0 to
                // BODY_COLOR at 1.
                float ratio = (float)currentHP / mNPC.GetMaxHackPoints();
                string str = string.Format("{0:D2}", currentHP);
                Color lerped = Color.Lerp(DRAINED_COLOR, BODY_COLOR, ratio);
                mNPCHackingPointsBlock.SetText(str);
                // Placed immediately left of the " / max" block on the same row, so that block
                // must already be positioned.
                mNPCHackingPointsBlock.SetPosition(new Vector2(mNPCMaxHackingPointsBlock.GetBounds().X - mNPCHackingPointsBlock.GetBounds().Width, mNPCMaxHackingPointsBlock.GetBounds().Y));
                mNPCHackingPointsBlock.SetColor(lerped);
            }
            mNPCHackingPointsBlock.Update(elapsedFrames);
        }

        // Called before updating each frame, does any required state checking and transitioning
        private void UpdateShowHide(float elapsedFrames)
        {
            switch (mState)
            {
                case THHackingRayUIState.HIDING:
                    // Counts down by elapsed frames; REMAIN_SHOWN_TICKS of 180 is three seconds at
                    // 60 frames per second.
                    mRemainShownTicks -= elapsedFrames;
                    if (mRemainShownTicks <= 0)
                    {
                        mRemainShownTicks = 0;
                        mState = THHackingRayUIState.HIDDEN;
                        // Hidden text is dropped only once fully hidden, so it stays visible
                        // through the fade-out delay.
                        mHiddenText = null;
                    }
                    break;
            }
        }


        // Update the HUD
        internal void Update(float elapsedFrames)
        {
            // State transitions run first, so a panel that becomes hidden this frame skips the
            // text and address updates below.
            UpdateShowHide(elapsedFrames);

            // Read even when hidden so mLastBeatCount stays current and no stale beat change fires
            // when the panel reappears.
            float beatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();

            if (mState != THHackingRayUIState.HIDDEN)
            {
                mNPCNameBlock.Update(elapsedFrames);
                UpdateHackingPoints(elapsedFrames);

                // every time a new beat happens, update the my IP
                if ((int)beatCount != (int)mLastBeatCount)
                {
                    // The random step can be negative; casting it to uint and adding wraps around,
                    // which acts as a subtraction.
                    mIP += (uint)DalviLin.mGame.GetDateTimeRandom().Next(-65535, 65535);
                    // Rounds the address down to a multiple of 4.
                    mIP -= mIP % 4;
                    mIPString = string.Format("{0:X8}:Ahz", mIP);
                }
            }

            mLastTotalFrames = mTotalFrames;
            mLastBeatCount = beatCount;
        }

        // Render the UI to the frame buffer
        internal void Draw(SpriteBatch spriteBatch)
        {
            if (mState == THHackingRayUIState.HIDDEN)
                return;

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);

            spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), mBackingQuadBounds, mBackingQuadColor);
            mNPCNameBlock.Draw(spriteBatch);

            // fixed width at 32 characters
            // 256 divided by 32 is 8, 8px to a char. 
            int y = (int)mNPCNameBlock.GetBounds().Bottom + ROW_SPACING_Y;

            Color bodyColor = BODY_COLOR;

            if (mHiddenText != null)
            {
                // bit of a kluge - this was easier than making a new font.
                if (DalviLin.mGame.GetCurrentSave().mTranslatePrimordial)
                {
                    // Placement assumes 8 pixels per character; with the translate option the text
                    // is drawn in the readable font instead of the primordial script.
                    mHUD.DrawShadowedString(spriteBatch, mFont, mHiddenText, new Vector2(432 - mHiddenText.Length * 8 - MARGIN, y), bodyColor);
                }
                else
                {
                    mHUD.DrawShadowedString(spriteBatch, DalviLin.mGame.GetPrimordialScriptFont8x8(), mHiddenText, new Vector2(432 - mHiddenText.Length * 8 - MARGIN, y), bodyColor);
                }

            }
            else
            {
                // Right-aligned like the name, using 8 pixels per character of the 8x8 font.
                mHUD.DrawString(spriteBatch, mPrimoridalFont, mIPString, new Vector2(432 - mIPString.Length * 8 - MARGIN, y), bodyColor);
            }

            mNPCHackingPointsBlock.Draw(spriteBatch);
            mNPCMaxHackingPointsBlock.Draw(spriteBatch);

            spriteBatch.End();
        }

    }
}
