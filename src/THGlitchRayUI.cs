/*
 * Draws three changing hexadecimal readouts at the top right through the HUD, with a line of
 * hidden text replacing the first when one is set. The values start random and are rerolled, while
 * the display is not hidden, at rates tied to the audio beat and the frame count. Hide starts a
 * countdown during which the readouts keep showing. Only when the countdown runs out does the
 * display vanish and drop its hidden text.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex {
	class THGlitchRayUI {
		#region Type Declarations

		public enum THGlitchRayUIState
		{
			HIDDEN,
			SHOWN,
			HIDING,
		}

		#endregion

		THGlitchRayUIState mState;
		THHUD mHUD;
		ContentManager mContent;
		THFont mFont;
		uint mIP;
		uint mR0;
		uint mR1;
		float mLastBeatCount;
		String mIPString;
		String mR0String;
		String mR1String;
		String mHiddenText;
		float mTotalFrames;
		float mLastTotalFrames;
		/// <summary>
		/// Frames the display stays up after Hide before it becomes hidden.
		/// </summary>
		const float REMAIN_SHOWN_TICKS = 180.0f;
		float mRemainShownTicks;

		public THGlitchRayUI(ContentManager content, THHUD hud) {
			mHUD = hud;
			mContent = content;
			mFont = DalviLin.mGame.GetPrimordialCodeFont8x8();
			mIP = (uint)DalviLin.mGame.GetDateTimeRandom().Next( 0, 134217727 );
			mR0 = (uint)DalviLin.mGame.GetDateTimeRandom().Next( 0, 134217727 );
			mR1 = (uint)DalviLin.mGame.GetDateTimeRandom().Next( 0, 134217727 );
			mIPString = String.Format("{0:X8}:Ahz", mIP);
			mR0String =  String.Format("{0:X8}:0hz", mR0);
			mR1String = String.Format("{0:X8}:1hz", mR1);
		}

		internal void Show() {
			mState = THGlitchRayUIState.SHOWN;
		}

		/// <summary>
		/// Only a shown display starts hiding, so calling Hide again while hiding does not restart
		/// the countdown.
		/// </summary>
		internal void Hide() {
			if (mState == THGlitchRayUIState.SHOWN) {
				mState = THGlitchRayUIState.HIDING;
				mRemainShownTicks = REMAIN_SHOWN_TICKS;
			}
		}

		public THGlitchRayUIState GetState() {
			return mState;
		}

		internal void SetHiddenText(String text) {
			mHiddenText = text;
		}

		private void UpdateShowHide(float elapsedFrames) {
			switch (mState) {
				case THGlitchRayUIState.HIDING:
					mRemainShownTicks -= elapsedFrames;
					if (mRemainShownTicks <= 0) {
						mState = THGlitchRayUIState.HIDDEN;
						mRemainShownTicks = 0;
						// Clearing the text here means the next Show draws the first readout again
						// unless new hidden text is set.
						mHiddenText = null;
					}
					break;
			}
		}

		internal void Update(float elapsedFrames) {
			UpdateShowHide( elapsedFrames );
			float beatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();

			// Three reroll rates: the first value changes when the whole beat number changes, the
			// second on each sixteenth of a beat, and the third on each whole frame.
			if (mState != THGlitchRayUIState.HIDDEN) {
				if ((int)beatCount != (int)mLastBeatCount) {
					mIP += (uint)DalviLin.mGame.GetDateTimeRandom().Next( -65535, 65535 );
					// Rounds the value down to a multiple of 4, so 0x1003 becomes 0x1000.
					mIP -= mIP % 4;
					mIPString = String.Format( "{0:X8}:Ahz", mIP );
				}

				if ((int)(beatCount * 16) != (int)(mLastBeatCount * 16)) {
					mR0 = (uint)DalviLin.mGame.GetDateTimeRandom().Next( -1, int.MaxValue );
					mR0String = String.Format( "{0:X8}:0hz", mR0 );
				}

				mTotalFrames += elapsedFrames;
				if ((int)mTotalFrames != (int)mLastTotalFrames) {
					mR1 = (uint)DalviLin.mGame.GetDateTimeRandom().Next( -1, int.MaxValue );
					mR1String = String.Format( "{0:X8}:1hz", mR1 );
				}
			}

			// The last counts are stored even while hidden, so showing again does not trigger
			// rerolls from stale counts.
			mLastTotalFrames = mTotalFrames;
			mLastBeatCount = beatCount;
		}

		internal void Draw(SpriteBatch spriteBatch) {
			if (mState == THGlitchRayUIState.HIDDEN) {
				return;
			}
			spriteBatch.Begin( SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone );

			Color white = Color.White;
			if (mHiddenText != null) {
				if (DalviLin.mGame.GetCurrentSave().mTranslatePrimordial) {
					// Each line is right-aligned to end at x 416, at 8 pixels per character: a
					// 12-character readout starts at 432 - 96 - 16 = 320. When the current save's
					// translate option is on, the hidden text uses the medium font instead of the
					// script font.
					mHUD.DrawShadowedString( spriteBatch, DalviLin.mGame.GetMediumFont(), mHiddenText, new Vector2( 432 - mHiddenText.Length * 8 - 16, 56 ), white );
				}
				else {
					mHUD.DrawShadowedString( spriteBatch, DalviLin.mGame.GetPrimordialScriptFont8x8(), mHiddenText, new Vector2( 432 - mHiddenText.Length * 8 - 16, 56 ), white );
				}
			}
			else {
				mHUD.DrawString( spriteBatch, mFont, mIPString, new Vector2( 432 - mIPString.Length * 8 - 16, 56 ), white );
			}
			mHUD.DrawString( spriteBatch, mFont, mR0String, new Vector2( 432 - mR0String.Length * 8 - 16, 64 ), white );
			mHUD.DrawString( spriteBatch, mFont, mR1String, new Vector2( 432 - mR1String.Length * 8 - 16, 72 ), white );

			spriteBatch.End();
		}
	}
}
