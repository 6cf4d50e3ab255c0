/*
 * Brings the player into a room after a load, fading the screen up from black. If the save has not
 * completed "DLG_IntroLanding", the helicopter sprite plays its intro and Update pins the camera,
 * hero and bodyguard to its bones until OnHeliLanded, fired when an animation finishes, reveals
 * both characters and moves to BEGIN_PLAY. Otherwise the hero is placed at the landed helicopter
 * and only the fade runs. BEGIN_PLAY gives the hero to the room, unpauses it, starts the landing
 * cutscene if it is still due, and returns false to end the state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	class THIntroLoadState : DalviLinState
	{
		/// <summary>
		/// WAIT_FOR_HELI is left only through the OnHeliLanded callback; FADE_IN is left once
		/// brightness reaches 1.
		/// </summary>
		enum THIntroLoadSubState
		{
			FADE_IN,
			WAIT_FOR_HELI,
			BEGIN_PLAY,
			WAIT_FOR_FRAPS,
		}

		/// <summary>
		/// Fade lengths in frames; Initialize picks one per path and stores it in mFrameTotal.
		/// </summary>
		private const float FADE_IN_DURATION_FLYING				= 180.0f;
		private const float FADE_IN_DURATION_LANDED				= 90.0f;
		/// <summary>
		/// Reused as the camera's position smoothing when it starts following the hero.
		/// </summary>
		private const float PAUSE_DURATION						= 30.0f;

		private THIntroLoadSubState mSubState;
		private float				mFrameTotal;
		private float				mFrameCount;

		private THHero				mHero;
		private THBodyGuard			mBodyGuard;
		private THIndrasHeli		mIndrasHeli;
		private THSpineSprite		mHeliSprite;

		private string				mSavePoint;

		/// <summary>
		/// Initialize advances the helicopter sprite by this many frames at once, so its animation
		/// starts 750 frames in rather than at frame zero.
		/// </summary>
		private const float			INTRO_START_FRAME = 750;

		public THIntroLoadState(THHero character, string savePoint)
		{
			mHero = character;
			mSavePoint = savePoint;
		}

		public override void		Initialize()
		{
			THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
			mIndrasHeli = room.GetNPC("IndrasHeli") as THIndrasHeli;
			mHeliSprite = mIndrasHeli.GetSprite() as THSpineSprite;

			mHero.SetState(THHeroStates.IDLE);
			mHero.GetSprite().PlayAnimation("Idle", true);
			mHero.SetPaused(true);

			mBodyGuard = room.GetNPC("BodyGuard") as THBodyGuard;
			mBodyGuard.GetSprite().SetVisible(false);

			// The same save flag is checked again in BEGIN_PLAY to decide whether the landing
			// cutscene still needs to start.
			if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_IntroLanding"))
			{
				mHeliSprite.PlayAnimation("Intro", false);
				mHeliSprite.QueueAnimation("Landed");
				// The callback clears itself when it runs, so it fires only once.
				mHeliSprite.SetOnFinishDelegate(OnHeliLanded);
				mHeliSprite.Update(INTRO_START_FRAME);

				THCamera cam = DalviLin.GetGameplay().GetCamera();
				// The camera is detached and unclamped so it can sit on the helicopter outside the
				// room bounds; UpdateCameraPos turns clamping back on later.
				cam.Detach();
				cam.SetClampToCurrentRoom(false);

				mHero.SetVisible(false);

				UpdateCameraPos();

				mSubState = THIntroLoadSubState.WAIT_FOR_HELI;
				mFrameTotal = FADE_IN_DURATION_FLYING;
			}
			else
			{
				mHeliSprite.PlayAnimation("Idle", false);
				mHeliSprite.Update(INTRO_START_FRAME);

				mHero.SetPosition(mHeliSprite.GetAttachmentPoint("IndraBone"));
				mHero.SetVisible(true);

				mSubState = THIntroLoadSubState.FADE_IN;
				mFrameTotal = FADE_IN_DURATION_LANDED;
			}

			mFrameCount = 0;
			// Both paths start fully black, and Update ramps brightness as mFrameCount /
			// mFrameTotal.
			DalviLin.mGraphics.SetScreenBrightness(0);

			THTriggerRegion savePointTrigger = room.GetTriggerRegion(mSavePoint);
			savePointTrigger.SetTriggered(true);

			base.Initialize();
		}

		/// <summary>
		/// Called every WAIT_FOR_HELI frame, it copies the helicopter bone positions onto the hero,
		/// bodyguard and camera. Room clamping is re-enabled once the camera bone passes below the
		/// room's vertical centre (larger Y), and it is not turned off again here.
		/// </summary>
		private void			UpdateCameraPos()
		{
			Vector2 indraPos = mHeliSprite.GetAttachmentPoint("IndraBone");
			Vector2 bodyGuardPos = mHeliSprite.GetAttachmentPoint("BodyGuardBone");
			Vector2 camPos = mHeliSprite.GetAttachmentPoint("bodybone");

			mHero.SetPosition(indraPos);
			mBodyGuard.SetPosition(bodyGuardPos);
			mBodyGuard.SetPosition(camPos);

			THCamera cam = DalviLin.GetGameplay().GetCamera();
			cam.SetPosition(camPos);

			float roomMidpoint = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF().Center.Y;
			if (camPos.Y > roomMidpoint)
			{
				cam.SetClampToCurrentRoom(true);
			}

			// A zero-time camera update applies the new position and clamping in the same frame.
			cam.Update(0);
		}

		private void			OnHeliLanded(THBaseSprite sprite, string animationName)
		{
			sprite.SetOnFinishDelegate(null);

			mHero.SetPosition(mHeliSprite.GetAttachmentPoint("IndraBone"));
			mHero.SetVisible(true);

			mBodyGuard.SetPosition(mHeliSprite.GetAttachmentPoint("BodyGuardBone"));
			mBodyGuard.GetSprite().SetVisible(true);

			THCamera cam = DalviLin.GetGameplay().GetCamera();
			// The camera eases from the helicopter bone onto the hero instead of snapping to it.
			cam.SetPositionSmoothing(PAUSE_DURATION);
			DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
			cam.Follow(mHero.GetSprite(), false);

			// The next Update runs BEGIN_PLAY whether or not this path's fade has reached full
			// brightness.
			mSubState = THIntroLoadSubState.BEGIN_PLAY;
		}

		public override bool	Update(float elapsedFrames, float elapsedMusicFrames)
		{
			switch (mSubState)
			{
				case THIntroLoadSubState.WAIT_FOR_FRAPS:
				{
					if (DalviLin.mGame.mInput.mKeyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.F9))
					{
						mSubState = THIntroLoadSubState.FADE_IN;
						// Runs the FADE_IN step inside this same call, so the key press does not
						// cost a frame.
						return Update(elapsedFrames, elapsedMusicFrames);
					}
					break;
				}
				case THIntroLoadSubState.FADE_IN:
				{
					// Brightness is computed before the count advances, so the first frame is 0.
					// At 1 frame per update with mFrameTotal 90, brightness hits 1 on the 91st
					// update and BEGIN_PLAY runs on the next one.
					float screenBrightness = MathHelper.Clamp(mFrameCount / mFrameTotal, 0, 1);
					DalviLin.mGraphics.SetScreenBrightness(screenBrightness);
					mFrameCount += elapsedFrames;

					if (screenBrightness >= 1)
					{
						mSubState = THIntroLoadSubState.BEGIN_PLAY;
					}
					break;
				}
				case THIntroLoadSubState.WAIT_FOR_HELI:
				{
					float screenBrightness = MathHelper.Clamp(mFrameCount / mFrameTotal, 0, 1);
					DalviLin.mGraphics.SetScreenBrightness(screenBrightness);
					mFrameCount += elapsedFrames;
					UpdateCameraPos();
					break;
				}
				case THIntroLoadSubState.BEGIN_PLAY:
				{
					THRoom curRoom = DalviLin.GetGameplay().GetCurrentRoom();
					Vector2 roomCenter = curRoom.GetPixelBounds().Center.ToVector2();

					DalviLin.mGame.GetCurrentSave().mSaveRoomPos = mHero.GetPosition();

					DalviLin.GetGameplay().GetCurrentRoom().AddHero(mHero);

					mHero.SetPaused(false);
					mHero.SetInputPaused(false);
					DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);

					if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_IntroLanding"))
					{
						THCutsceneState cs = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_IntroLanding", DalviLin.GetGameplay().GetContent(), null);
						DalviLin.mGame.AddUIState(cs);
					}

					// Returning false ends the state, so BEGIN_PLAY runs only once.
					return false;
				}
			}

			return true;
		}

		public override RenderTarget2D		Draw(SpriteBatch spriteBatch)
		{
			return base.Draw(spriteBatch);
		}
	}
}
