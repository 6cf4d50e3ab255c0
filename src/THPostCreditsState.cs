/*
 * Plays the post-credits scene. Initialize makes Indra the hero, loads the "Afterworld" room,
 * places her at the first "AfterworldSpawnPoint" region, starts the "DLG_EndingSamara" cutscene
 * and loops a wind track. Update then steps through its substates in order: a 60-frame pause, a
 * 120-frame fade of the glitch effect down to quarter strength, a wait for the cutscene, a
 * 120-frame fade back up that ends on a black screen, another 60-frame pause, and a hand-off to
 * THFinalScoreState. Both fades share mGlitchLerp, which runs from 1 down to 0 and back to 1.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THPostCreditsState))]
	class THPostCreditsState : DalviLinState
	{
		private enum THPostCreditsSubState
		{
			PAUSE1,
			FADE_IN,
			WAIT_FOR_CUTSCENE1_TO_FINISH,
			FADE_OUT,
			PAUSE2,
			LOAD_NEXT,
		}

		private const float PAUSE1_DURATION					= 60;
		private const float FADE_IN_DURATION				= 120;
		private const float FADE_OUT_DURATION				= 120;
		private const float PAUSE2_DURATION					= 60;
		/// <summary>
		/// Floor of the post-credits effect strength: glitchPower = Lerp(0.25, 1, mGlitchLerp)
		/// never drops below 0.25.
		/// </summary>
		private const float MIN_GLITCH_AMOUNT				= 1.0f / 4.0f;

		/// <summary>
		/// Breach-transition shader settings, passed unchanged on every FADE_IN frame; only the UV
		/// corruption maximum varies.
		/// </summary>
		internal const float PIXELIZATION_AMOUNT			= 2;
		internal const float PIXELIZATION_THRESHOLD			= 1.0f / 2.0f;
		internal const float SNOW_THRESHOLD					= 0 / 2.0f;
		internal const float SCANLINE_THRESHOLD				= 1.0f / 4.0f;
		internal const float HSYNCTHRESHOLD					= 1.0f / 4.0f;
		internal const float HSYNC_INCREMENTS				= 4;
		internal const float VSYNCTHRESHOLD					= 0.60f;
		internal const float UVCORRUPTIONMIN				= 0.0f;
		internal const float UVCORRUPTIONMAX				= 1.0f;
		internal const float MIN_TILE_OFFSET				= 1.0f;
		internal const float MAX_TILE_OFFSET				= 2.0f;

		private THPostCreditsSubState	mSubState;
		private THCutsceneState			mCutscene;

		/// <summary>
		/// Set at declaration rather than in Initialize; FADE_IN counts it down from 1, meaning
		/// full glitch.
		/// </summary>
		private float					mGlitchLerp = 1;
		private float					mFrameCount;

		private THIndra					mIndra;

		/// <summary>
		/// Registers Create under "PostCreditsState" so the factory can build this state by name;
		/// Create ignores its content argument.
		/// </summary>
		public static void AddToFactory()
		{
			DalviLinStateFactory.AddDelegate("PostCreditsState", Create);
		}

		public static DalviLinState Create(ContentManager content)
		{
			return new THPostCreditsState();
		}

		public THPostCreditsState()
		{
			// Pauses input on whichever hero is current at construction, before Initialize
			// replaces that hero with Indra.
			DalviLin.GetGameplay().GetHero().SetInputPaused(true);
		}

		public override void	Initialize()
		{
			mFrameCount = 0;

			THWorldLayer gs = DalviLin.GetGameplay().GetCurrentWorldLayer();
			mIndra = DalviLin.GetGameplay().GetIndra();
			DalviLin.GetGameplay().SetHero(mIndra);

			mIndra.SetFacing(THFacingDirs.Left);
			string roomName				= "Afterworld";
			THRoom room					= DalviLin.GetGameplay().LoadRoom(gs, mIndra, roomName);
			List<THGenericRegion> gens	= DalviLin.GetGameplay().LoadRoom(gs, mIndra, roomName).GetGenericRegionsMatching("AfterworldSpawnPoint");

			mIndra.InitializeSprite(DalviLin.GetGameplay().GetContent(), "Indra", null);
			// Requires at least one matching region, since indexing an empty list throws.
			mIndra.SetPosition(gens[0].GetBounds().CreateBoundingRect().GetBottomCenter());

			mCutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_EndingSamara", DalviLin.GetGameplay().GetContent(), null);
			DalviLin.mGame.AddUIState(mCutscene);

			DalviLin.mGame.mAudio.PlaySong("AV2_AfterworldWind", true);

			mSubState		= THPostCreditsSubState.PAUSE1;

			base.Initialize();
		}

		public override bool	Update(float elapsedFrames, float elapsedMusicFrames)
		{
			switch (mSubState)
			{
				case THPostCreditsSubState.PAUSE1:
				{
					mFrameCount += elapsedFrames;
					if (mFrameCount >= PAUSE1_DURATION)
					{
						mSubState = THPostCreditsSubState.FADE_IN;
					}
					break;
				}
				case THPostCreditsSubState.FADE_IN:
				{
					// At 1 frame per update, mGlitchLerp is 0.5 after 60 frames, giving
					// glitchPower 0.625 and uvCorruptionMax 0.575. Clamping happens before the
					// lerps, so the last frame uses exactly 0.25 and 0.15.
					mGlitchLerp -= elapsedFrames / FADE_IN_DURATION;
					if (mGlitchLerp <= 0)
					{
						mGlitchLerp = 0;
						mSubState = THPostCreditsSubState.WAIT_FOR_CUTSCENE1_TO_FINISH;
					}

					float glitchPower = MathHelper.Lerp(MIN_GLITCH_AMOUNT, 1, mGlitchLerp);
					float uvCorruptionMax = MathHelper.Lerp(0.15f, UVCORRUPTIONMAX, mGlitchLerp);
					DalviLin.mGraphics.SetBreachTransitionEffectParams(PIXELIZATION_AMOUNT, PIXELIZATION_THRESHOLD, SNOW_THRESHOLD, SCANLINE_THRESHOLD, HSYNCTHRESHOLD, HSYNC_INCREMENTS, VSYNCTHRESHOLD, UVCORRUPTIONMIN, uvCorruptionMax, MIN_TILE_OFFSET, MAX_TILE_OFFSET);

					DalviLin.mGraphics.SetPostCreditsEffectAmount(glitchPower);
					break;
				}
				case THPostCreditsSubState.WAIT_FOR_CUTSCENE1_TO_FINISH:
				{
					// The cutscene was added as a UI state in Initialize; here it is only polled.
					if (mCutscene.IsFinished())
					{
						mSubState = THPostCreditsSubState.FADE_OUT;
					}
					break;
				}
				case THPostCreditsSubState.FADE_OUT:
				{
					// Rises by 1/120 per frame. On reaching 1, the effect is switched off and the
					// screen set black instead of showing full glitch, and mFrameCount is reset
					// for PAUSE2.
					mGlitchLerp += elapsedFrames / FADE_OUT_DURATION;
					if (mGlitchLerp >= 1)
					{
						mGlitchLerp = 1;
						mFrameCount = 0;
						DalviLin.mGraphics.SetPostCreditsEffectAmount(0);
						DalviLin.mGraphics.SetScreenBrightness(0);
						mSubState = THPostCreditsSubState.PAUSE2;
					}
					else
					{
						float glitchPower = MathHelper.Lerp(MIN_GLITCH_AMOUNT, 1, mGlitchLerp);
						DalviLin.mGraphics.SetPostCreditsEffectAmount(glitchPower);
					}
					break;
				}
				case THPostCreditsSubState.PAUSE2:
				{
					mFrameCount += elapsedFrames;
					if (mFrameCount >= PAUSE2_DURATION)
					{
						mSubState = THPostCreditsSubState.LOAD_NEXT;
					}
					break;
				}
				case THPostCreditsSubState.LOAD_NEXT:
				{
					// The current save goes to the score screen; returning false ends this state
					// once mNextState is set.
					mNextState = new THFinalScoreState(DalviLin.mGraphics.GetDeviceManager(), DalviLin.mGame.mContent, DalviLin.mGame.GetCurrentSave());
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
