/*
 * Draws a small HUD readout while a wall teleport charges: three hexadecimal tile coordinates
 * around Indra, plus a result word. Show captures the coordinates and resets progress. Draw then
 * reveals the lines in thirds as the trace's charge percentage rises, keeping the highest value
 * seen. StartHide keeps the readout on screen for 60 more frames, after which UpdateShowHide,
 * driven by Update, hides it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    internal class THWallTeleportUI
    {
        enum THWallTeleportUIState
        {
            HIDDEN,
            HIDING,
            SHOWN,
        }

        THWallTeleportUIState mState = THWallTeleportUIState.HIDDEN;

        THHUD mHUD = null;

        ContentManager mContent = null;

        THFont mFont;

        string mPos1String;
        string mPos2String;
        string mPos3String;
        string mResultString;

        float mTotalFrames;

        float mProgress;

        /// <summary>
        /// Frames left in HIDING; StartHide sets this to REMAIN_SHOWN_TICKS, and each update
        /// subtracts the elapsed frames.
        /// </summary>
        float mRemainShownTicks = 0;

        const float REMAIN_SHOWN_TICKS = 60;

        public THWallTeleportUI(ContentManager content, THHUD hud)
        {
            mHUD = hud;
            mContent = content;
            mFont = DalviLin.mGame.GetPrimordialCodeFont8x8();
            mProgress = 0;
        }

        /// <summary>
        /// Positions are converted to 16-pixel tiles, with neighbors two tiles left and right on
        /// the same row. At (800, 320) the lines read 0032:0014, 0030:0014 and 0034:0014.
        /// </summary>
        internal void Show()
        {
            mState = THWallTeleportUIState.SHOWN;

            mProgress = 0;

            Vector2 indraPos = DalviLin.GetGameplay().GetIndra().GetPosition();

            int x1 = (int)indraPos.X / 16;
            int y = (int)indraPos.Y / 16;

            int x2 = x1 - 2;
            int x3 = x1 + 2;

            mPos1String = string.Format("{0:X4}:{1:X4}", x1, y);
            mPos2String = string.Format("{0:X4}:{1:X4}", x2, y);
            mPos3String = string.Format("{0:X4}:{1:X4}", x3, y);

            // The result line stays hidden until OnSuccess or OnFailure sets it.
            mResultString = "";
        }

        internal void OnSuccess()
        {
            mResultString = "kanu";
        }

        internal void OnFailure()
        {
            mResultString = "sarat";
        }

        internal void StartHide()
        {
            // Only a shown readout starts hiding; calling again while HIDING does not restart the
            // countdown.
            if (mState == THWallTeleportUIState.SHOWN)
            {
                mState = THWallTeleportUIState.HIDING;
                mRemainShownTicks = REMAIN_SHOWN_TICKS;
            }
        }

        private void UpdateShowHide(float elapsedFrames)
        {
            switch (mState)
            {
                case THWallTeleportUIState.HIDING:
                {
                    mRemainShownTicks -= elapsedFrames;

                    // Subtracting elapsed frames can overshoot below zero, so the count is pinned
                    // to 0 as the state becomes HIDDEN.
                    if (mRemainShownTicks <= 0)
                    {
                        mRemainShownTicks = 0;
                        mState = THWallTeleportUIState.HIDDEN;
                    }
                }
                break;
            }
        }

        internal void Update(float elapsedFrames)
        {
            UpdateShowHide(elapsedFrames);

            uint currentBeat = (uint)DalviLin.mGame.mAudio.GetBeatCount();

            switch (mState)
            {
                case THWallTeleportUIState.SHOWN:
                    mTotalFrames += elapsedFrames;
                    break;

                case THWallTeleportUIState.HIDING:
                    mTotalFrames += elapsedFrames;
                    break;

                default:
                    break;
            }
        }

        internal void Draw(SpriteBatch spriteBatch)
        {
            if (mState == THWallTeleportUIState.HIDDEN)
            {
                return;
            }

            THTrace trace = DalviLin.GetGameplay().GetTrace();

            if (trace == null)
            {
                return;
            }

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, null);

            Color color = Color.White;

            // Progress is updated while drawing and never drops within one showing, so lines stay
            // up if the charge percentage falls back.
            mProgress = Math.Max(trace.GetWallTeleportChargePercent(), mProgress);

            if (mProgress > 0)
            {
                // Each line is right-aligned to end 16 pixels left of x 432 using 8-pixel glyphs,
                // one 8-pixel row apart. A 9-character coordinate starts at x 344.
                mHUD.DrawShadowedString(spriteBatch, mFont, mPos1String, new Vector2((float)(432 - mPos1String.Length * 8 - 16), 56), color);
            }
            // At a charge of 0.5, only the first two lines are drawn. The result line also needs
            // progress of at least 1.
            if (mProgress > 0.33f)
            {
                mHUD.DrawShadowedString(spriteBatch, mFont, mPos2String, new Vector2((float)(432 - mPos2String.Length * 8 - 16), 64), color);
            }
            if (mProgress > 0.66f)
            {
                mHUD.DrawShadowedString(spriteBatch, mFont, mPos3String, new Vector2((float)(432 - mPos3String.Length * 8 - 16), 72), color);
            }

            if (mProgress >= 1.0f && !string.IsNullOrEmpty(mResultString))
            {
                mHUD.DrawShadowedString(spriteBatch, mFont, mResultString, new Vector2((float)(432 - mResultString.Length * 8 - 16), 80), color);
            }

            spriteBatch.End();
        }
    }
}
