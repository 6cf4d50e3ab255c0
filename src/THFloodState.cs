/*
 * Floods the current room and runs a drowning sequence that ends at a fixed rebirth save point.
 * After a delay, the water tile layers and the room water level rise at mFloodSpeed per frame up
 * to mMaxFloodHeight. Alongside this, every frame without air adds to a drown counter that drives
 * heartbeats in Update and a vignette in Draw. Past DROWN_FRAMES, a drowning cutscene, explosion,
 * pottery break and 240-frame fade follow. Then the save is rewritten, the hero is moved and a
 * load state is pushed. Update returns mContinueRunning, which is cleared at the end or on room
 * deactivation.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	internal class THFloodState : DalviLinState
	{
		private enum THFloodSubState
		{
			PAUSE,
			FLOODING,
			WAIT_FOR_DROWNING_DIALOG_TO_END,
			WAIT_FOR_URN_TO_BREAK,
			FADE_OUT
		}

		protected THSoundEffect mHeartBeat1;
		protected THSoundEffect mHeartBeat2;
		/// <summary>
		/// Heartbeat 1 fires 21 frames into each cycle and heartbeat 2 nine frames later.
		/// UpdateHeartBeat stretches both toward four times these values as drowning nears.
		/// </summary>
		protected const float HEART_BEAT_PERIOD_1 = 21;
		protected const float HEART_BEAT_PERIOD_2 = 9;

		private const float URN_BREAK_FRAMES = 60;
		private const float FADE_FRAMES = 240;
		/// <summary>
		/// Frames without air before the hero drowns, counted in mDrownFrames.
		/// </summary>
		protected const float DROWN_FRAMES = 1200;
		protected float mHeartBeat1Frames = HEART_BEAT_PERIOD_1;
		protected float mHeartBeat2Frames = HEART_BEAT_PERIOD_2;

		private bool mContinueRunning = true;

		private THSoundEffect mWaterfallSound;
		private THSoundEffect mUnderwaterFloodSound;
		private float mFloodSpeed;
		private float mMaxFloodHeight;
		private float mCurrentFloodHeight;
		private THFloodSubState mSubState;
		private float mPauseTicks;

		private float mFadeFrames;
		private bool mWasBreathing;
		private bool mDrowned;
		protected float mDrownFrames;

		private THCutsceneState mDrowningDialogue;

		public THFloodState(float delay, float floodSpeed, float maxFloodHeight) : base()
		{
			mPauseTicks = delay;
			mFloodSpeed = floodSpeed;
			mMaxFloodHeight = maxFloodHeight;
			mCurrentFloodHeight = 0;
			mSubState = THFloodSubState.PAUSE;
			// The room's first volumetric sound is taken as the waterfall and stays paused until
			// the PAUSE delay ends.
			mWaterfallSound = DalviLin.GetGameplay().GetCurrentRoom().GetVolumetricSounds()[0].GetSoundEffect();
			mWaterfallSound.Pause();
			mUnderwaterFloodSound = DalviLin.mGame.mAudio.CreateSoundEffect("UnderwaterWaterfall", 1);
			mUnderwaterFloodSound.SetLooped(true);
			mUnderwaterFloodSound.SetVolume(0.5f);
			mUnderwaterFloodSound.Pause();

			mHeartBeat1 = DalviLin.mGame.mAudio.CreateSoundEffect("HeartBeat1", 1);
			mHeartBeat2 = DalviLin.mGame.mAudio.CreateSoundEffect("HeartBeat2", 1);
		}

		public override void Initialize()
		{
			base.Initialize();
		}

		internal override void OnRoomDeactivate()
		{
			base.OnRoomDeactivate();
			// Stops the state on the next Update return if the room goes away mid-flood.
			mContinueRunning = false;
		}

		public override void Shutdown()
		{
			mWaterfallSound.Pause();
			mUnderwaterFloodSound.Stop();
			base.Shutdown();
		}

		/// <summary>
		/// Runs as a two-phase timer: count down beat 1 and play it, then count down beat 2. The
		/// reset uses fadeAmount², so fadeAmount 0.5 gives intervals of 36.75 and 15.75 frames.
		/// Beat 2 plays only if the new beat 1 interval is shorter than the frames left before
		/// drowning. Example: at 1180 frames only 20 remain, the interval is about 82, so beat 2 is
		/// skipped.
		/// </summary>
		protected void UpdateHeartBeat(float elapsedFrames, float fadeAmount)
		{
			if (mHeartBeat1Frames > 0)
			{
				mHeartBeat1Frames -= elapsedFrames;
				if (mHeartBeat1Frames <= 0)
				{
					mHeartBeat1.Play();
					mHeartBeat1.SetVolume(fadeAmount);
				}
			}
			else
			{
				mHeartBeat2Frames -= elapsedFrames;
				if (mHeartBeat2Frames <= 0)
				{
					mHeartBeat1Frames = MathHelper.Lerp(HEART_BEAT_PERIOD_1, HEART_BEAT_PERIOD_1 * 4, fadeAmount * fadeAmount);
					mHeartBeat2Frames = MathHelper.Lerp(HEART_BEAT_PERIOD_2, HEART_BEAT_PERIOD_2 * 4, fadeAmount * fadeAmount);
					float tempHeartBeat1Frames = DROWN_FRAMES - mDrownFrames;
					if (mHeartBeat1Frames < tempHeartBeat1Frames)
					{
						mHeartBeat2.SetVolume(fadeAmount);
						mHeartBeat2.Play();
					}
				}
			}
		}

		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			THHero hero = DalviLin.GetGameplay().GetHero();
			bool canBreathe = hero.CanBreathe();
			// The loops switch only on breathing edges, with mWasBreathing saved at the end of
			// Update: the waterfall plays above water and the underwater loop below.
			if (canBreathe && !mWasBreathing)
			{
				mUnderwaterFloodSound.Pause();
				mWaterfallSound.Play();
				mWaterfallSound.Resume();
			}
			else if (!canBreathe && mWasBreathing)
			{
				mUnderwaterFloodSound.Play();
				mUnderwaterFloodSound.Resume();
				mWaterfallSound.Pause();
			}
			mWaterfallSound.SetPosition(hero.GetPosition());

			// The counter is not reset when the hero surfaces again. Once drowned, the cutscene
			// starts only once because of mDrowned.
			if (!canBreathe)
			{
				mDrownFrames += elapsedFrames;
			}
			if (mDrownFrames <= DROWN_FRAMES)
			{
				float fadeAmount = mDrownFrames / DROWN_FRAMES;
				UpdateHeartBeat(elapsedFrames, fadeAmount);
			}
			else if (!mDrowned)
			{
				mDrowned = true;
				mDrowningDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_Drowning", DalviLin.GetGameplay().GetContent(), null);
				if (mDrowningDialogue != null)
				{
					DalviLin.mGame.AddUIState(mDrowningDialogue);
				}
				// Forced from any stage, even PAUSE or FLOODING. If the cutscene cannot be
				// created, the null check in that stage lets it proceed at once.
				mSubState = THFloodSubState.WAIT_FOR_DROWNING_DIALOG_TO_END;
			}

			switch (mSubState)
			{
				case THFloodSubState.PAUSE:
					{
						mPauseTicks -= elapsedFrames;
						if (mPauseTicks <= 0)
						{
							mSubState = THFloodSubState.FLOODING;
							mWaterfallSound.Play();
							mWaterfallSound.Resume();
						}
					}
					break;
				case THFloodSubState.FLOODING:
					{
						if (!DalviLin.mGame.GetGameplayPaused())
						{
							// Flooding stops while gameplay is paused. Both water layers move up
							// to Y = −height, and the room water level drops by the same step.
							// With speed 0.5, 60 frames raise it 30 units.
							mCurrentFloodHeight += elapsedFrames * mFloodSpeed;
							if (mCurrentFloodHeight >= mMaxFloodHeight)
							{
								mCurrentFloodHeight = mMaxFloodHeight;
								mWaterfallSound.Pause();
								// A full flood waits here, but that stage does nothing until
								// mDrowned is set, so the hero still has to run out of air.
								mSubState = THFloodSubState.WAIT_FOR_DROWNING_DIALOG_TO_END;
							}
							THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
							THTileLayer layer = tileMapGroup.GetTileLayer(THRenderLayer.PreFGWater);
							Vector2 newPosition = layer.GetPosition();
							newPosition.Y = -mCurrentFloodHeight;
							layer.SetPosition(newPosition);
							tileMapGroup.GetTileLayer(THRenderLayer.BGWater).SetPosition(newPosition);
							THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
							room.SetWaterLevel(room.GetWaterLevel() - elapsedFrames * mFloodSpeed);
						}
					}
					break;
				case THFloodSubState.WAIT_FOR_DROWNING_DIALOG_TO_END:
					{
						if (mDrowned)
						{
							if (mDrowningDialogue == null || mDrowningDialogue.IsFinished())
							{
								DalviLin.mGame.mAudio.mUndergroundExplosionSound.Play();
								// mPauseTicks is reused as a 60-frame gap between the explosion
								// and the pottery break.
								mPauseTicks = URN_BREAK_FRAMES;
								mSubState = THFloodSubState.WAIT_FOR_URN_TO_BREAK;
							}
						}
					}
					break;
				case THFloodSubState.WAIT_FOR_URN_TO_BREAK:
					{
						mPauseTicks -= elapsedFrames;
						if (mPauseTicks <= 0)
						{
							DalviLin.mGame.mAudio.mPotteryBreakSound.Play(DalviLin.GetGameplay().GetCamera().GetPosition());
							DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(0);
							// The buzz starts at volume 0 and is shaped by the sine curve in
							// FADE_OUT.
							DalviLin.mGame.mAudio.mInsectBuzzSound.Play(DalviLin.GetGameplay().GetCamera().GetPosition());
							DalviLin.mGame.mAudio.mInsectBuzzSound.Resume();
							mSubState = THFloodSubState.FADE_OUT;
							mFadeFrames = 0;
						}
					}
					break;
				case THFloodSubState.FADE_OUT:
					{
						mFadeFrames += elapsedFrames;
						if (mFadeFrames >= FADE_FRAMES)
						{
							// This branch runs once: it records the death, grants the arm item and
							// points the save at the fixed rebirth station. It loads that room,
							// puts the hero at the station's bottom centre, resets both water
							// layers to zero, restores hit points, pushes the load state and ends
							// the flood.
							DalviLin.mGame.GetCurrentSave().mNumDeaths++;
							// Clamping keeps the volume and blackness maths below at exactly 1 on
							// the final frame.
							mFadeFrames = FADE_FRAMES;
							THItemData itemData = DalviLin.mGame.GetItemFactory().GetItemData("ArmAmashilama");
							hero.AcquireItem(itemData);
							DalviLin.GetGameplay().GetCurrentTileMapGroup().RemoveApocalypseArm("ArmAmashilama");
							DalviLin.mGame.GetCurrentSave().mSaveWorld = "Outside";
							DalviLin.mGame.GetCurrentSave().mSaveRoom = "PostarcticaIntroShaft";
							DalviLin.mGame.GetCurrentSave().mSavePoint = "RebirthSavePoint";
							DalviLin.mGame.GetCurrentSave().mSaveArea = "Postarctica";

							THRoom room = DalviLin.GetGameplay().SetWorldLayer(hero, DalviLin.mGame.GetCurrentSave().mSaveWorld, DalviLin.mGame.GetCurrentSave().mSaveRoom);
							RectangleF bounds = (room.GetSaveStation(DalviLin.mGame.GetCurrentSave().mSavePoint) as THApocalypseSaveStation).GetBoundingRect();
							Vector2 loc = bounds.GetBottomCenter();
							hero.SetPosition(loc);

							THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
							tileMapGroup.GetTileLayer(THRenderLayer.PreFGWater).SetPosition(Vector2.Zero);
							tileMapGroup.GetTileLayer(THRenderLayer.BGWater).SetPosition(Vector2.Zero);
							DalviLin.mGame.GetCurrentSave().RestoreHitPoints();

							DalviLin.mGame.AddUIState(new THApocalypseSaveStationLoadState(hero, DalviLin.mGame.GetCurrentSave().mSavePoint, null, true, false));
							hero.SetPaused(true);
							hero.SetInputPaused(true);
							DalviLin.mGame.mAudio.mInsectBuzzSound.Pause();
							
							mContinueRunning = false;
						}

						// Over 240 frames the underwater loop fades from full to silent. The buzz
						// follows sin(π·pct), so it is 0 at the start, 1 at frame 120 and 0 again
						// at 240.
						float pct = mFadeFrames / FADE_FRAMES;
						mUnderwaterFloodSound.SetVolume(1f - pct);
						float volumePct = (float)Math.Sin(pct * MathHelper.Pi);
						volumePct = MathHelper.Clamp(volumePct, 0f, 1f);
						DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(volumePct);
						
					}
					break;
			}
			mWasBreathing = canBreathe;

			return mContinueRunning;
		}

		public override RenderTarget2D Draw(SpriteBatch spriteBatch)
		{
			Rectangle all = new Rectangle(0, 0, DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
			// The vignette appears once any drown time has built up. mFadeFrames is 0 until
			// FADE_OUT, so the black blend applies only at the end.
			if (mDrownFrames > 0)
			{
				float fadeAmount = mDrownFrames / DROWN_FRAMES;
				fadeAmount = Math.Min(fadeAmount, 1f);

				Vector2 radius = THGraphics.DEFAULT_DIMENSIONS * 0.5f;
				// As fadeAmount goes from 0 to 1, the gradient start slides from 1 to −1 and the
				// end from 2 to 0, closing the clear area in.
				float gradientEnd = MathHelper.Lerp(2f, 0f, fadeAmount);
				float gradientStart = MathHelper.Lerp(1f, -1f, fadeAmount);
				Color darkBlue = new Color(189, 255, 255, 255);
				Color outsideColor = darkBlue;
				Color insideColor1 = darkBlue;
				insideColor1.A = 0;
				Color insideColor2 = Color.White;
				//Pull in the end of the blue fog for a bit
				Color insideColor = Color.Lerp(insideColor1, insideColor2, (float)Math.Pow(fadeAmount, 0.25f) * 1.05f);
				Color outsideColor1 = outsideColor;
				outsideColor1.A = 0;
				Color outsideColor2 = Color.White;
				outsideColor = Color.Lerp(outsideColor1, outsideColor2, fadeAmount);
				float blackPct = mFadeFrames / FADE_FRAMES;
				insideColor = Color.Lerp(insideColor, Color.Black, blackPct);
				outsideColor = Color.Lerp(outsideColor, Color.Black, blackPct);

				Effect vignetteEffect = DalviLin.mGame.GetVignetteEffect();
				THGraphics.SetEffectParameter(vignetteEffect, "RenderTargetSize", THGraphics.DEFAULT_DIMENSIONS);
				THGraphics.SetEffectParameter(vignetteEffect, "ViewportSize", THGraphics.DEFAULT_DIMENSIONS);
				THGraphics.SetEffectParameter(vignetteEffect, "Radius", radius);
				THGraphics.SetEffectParameter(vignetteEffect, "GradientStart", gradientStart);
				THGraphics.SetEffectParameter(vignetteEffect, "GradientEnd", gradientEnd);
				// The effect receives outsideColor as its InsideColor parameter, while insideColor
				// tints the blank quad that covers the whole draw area.
				THGraphics.SetEffectParameter(vignetteEffect, "InsideColor", outsideColor.ToVector4());
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, vignetteEffect);
				spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), all, insideColor);
				spriteBatch.End();
			}

			return base.Draw(spriteBatch);
		}
	}

	/// <summary>
	/// Uses zero delay, speed and height and replaces Update entirely. Only the drown timer and
	/// heartbeats run, stopping after 1200 frames, and the inherited Draw shows the vignette.
	/// </summary>
	class THFloodDebugState : THFloodState
	{
		public THFloodDebugState() : base(0, 0, 0)
		{
		}

		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			mDrownFrames += elapsedFrames;
			float fadeAmount = Math.Min(mDrownFrames / DROWN_FRAMES, 1f);
			UpdateHeartBeat(elapsedFrames, fadeAmount);
			if (mDrownFrames >= DROWN_FRAMES)
			{
				return false;
			}
			return true;
		}
	}
}
