/*
 * Draws a speedrun timer from the save's effective frame count. When in game with the checkpoint
 * setting on, it also draws up to four checkpoint names, each with its time. The fonts depend on
 * the language. mNameLength holds the longest checkpoint name seen, so all times line up in one
 * column and the right-side position leaves room for them. Update rescans the names only when the
 * checkpoint count changes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex{
	class THSpeedrunUI{
		THHUD mHUD;
		THFont mMainFont, mSmallFont;

		Vector2 mLeftPosition;
		Vector2 mRightPosition;

		const float REMAIN_SHOWN_TICKS = 180;

		//States
		bool mInGame = true;
		/// <summary>
		/// The checkpoint count last seen, used to detect new checkpoints.
		/// </summary>
		int mCheckpointCount;
		int mNameLength;

		//Used to calc the displayed time
		THSaveData mSaveData;

		public THSpeedrunUI(THHUD hud, THSaveData saveData, bool inGame){
			mHUD = hud;

			mSaveData = saveData;

			mInGame = inGame; //Used to suppress Checkpoints and Timer/IGT

			//Load the proper font depending on language
			//Some languages are more compact!
			mMainFont = DalviLin.mGame.GetAV8ptFont();

			THLanguageOption lang = DalviLin.mGame.GetLanguage();
			switch(lang)
			{
				case THLanguageOption.Japanese:
					mMainFont = DalviLin.mGame.GetAV8ptFont();
					mSmallFont = DalviLin.mGame.GetMediumFont();
					break;

				case THLanguageOption.Chinese:
					mMainFont = DalviLin.mGame.GetMediumFont();
					mSmallFont = DalviLin.mGame.GetMediumFont();
					break;

				default:
					mMainFont = DalviLin.mGame.GetAV8ptFont();
					mSmallFont = DalviLin.mGame.GetSmallFont();
					break;
			}

			// Checkpoints are only counted when they will be shown.
			if(mInGame && DalviLin.mGame.GetSettingsData().mShowSpeedRunCheckpoints)
			{
				List<THSpeedrunCheckpoint> checkpoints = DalviLin.mGame.GetCurrentSave().mSpeedrunCheckpoints;

				mCheckpointCount = checkpoints.Count;

				foreach(THSpeedrunCheckpoint c in checkpoints)
				{
					mNameLength = Math.Max(mNameLength, c.mName.Length);
				}
			}
		}

		internal void SetLeftPosition(Vector2 position)
		{
			mLeftPosition = position;
		}

		internal void SetRightPosition(Vector2 position)
		{
			mRightPosition = position;

			//Adjust for double digit count.
			mRightPosition.X = 432 
				- ((mNameLength + 1 + 11) * mSmallFont.GetCharWidth() + 24);
		}

		internal void Update(float elapsedFrames)
		{
			//Check for new checkpoints
			if(mInGame && DalviLin.mGame.GetSettingsData().mShowSpeedRunCheckpoints)
			{
				List<THSpeedrunCheckpoint> checkpoints = DalviLin.mGame.GetCurrentSave().mSpeedrunCheckpoints;
				// Rescans only when the count changes. mNameLength only ever grows.
				if(mCheckpointCount != checkpoints.Count)
				{
					mCheckpointCount = checkpoints.Count;
					//Re-calc max lengths
					foreach(THSpeedrunCheckpoint c in checkpoints)
					{
						mNameLength = Math.Max(mNameLength, c.mName.Length);
					}
				}
			}
		}

		internal void Draw(SpriteBatch spriteBatch)
		{
			// Frames are converted at 60 per second. At 5,184,000 frames, 24 hours have passed and
			// the message replaces the timer.
			float time = (float)(mSaveData.mEffectiveFrames / 60d);
			float seconds = time / 60;
			float minutes = (float)seconds / 60;
			int hours = (int)(minutes / 60);
			

			spriteBatch.Begin(SpriteSortMode.Deferred,
                         BlendState.NonPremultiplied,
                         SamplerState.PointClamp,
                         DepthStencilState.None,
                         RasterizerState.CullNone);

			Vector2 startPos = mLeftPosition;

			//Hours - no more checkpoints, and player should sleep
			if(hours >= 24 && mHUD != null)
			{
				mHUD.DrawShadowedString(spriteBatch, mMainFont, "Stop playing and get some sleep!", startPos, Color.White);
			}
			else
			{
				mMainFont.DrawTime(spriteBatch, (long)Math.Round(mSaveData.mEffectiveFrames), startPos, Color.White);
				startPos.Y += 16;
				if(mInGame && DalviLin.mGame.GetSettingsData().mShowSpeedRunCheckpoints)
				{
					List<THSpeedrunCheckpoint> checkpoints = DalviLin.mGame.GetCurrentSave().mSpeedrunCheckpoints;

					// At most the first four checkpoints are listed.
					for(int i = 0; i < checkpoints.Count && i < 4; ++i)
					{
						THSpeedrunCheckpoint checkpoint = checkpoints[i];

						mSmallFont.DrawLine(spriteBatch, checkpoint.mName, startPos, checkpoint.mName.Length, Color.White);
						mSmallFont.DrawTime(spriteBatch, 
						checkpoint.mFrames, 
						new Vector2
						(
							startPos.X + mNameLength * mSmallFont.GetCharWidth() + mSmallFont.GetCharWidth(),
							startPos.Y
						), Color.White);

						startPos.Y += mSmallFont.GetLineHeight();
					}
				}
			}

			spriteBatch.End();
		}
	}
}
