/*
 * Plays a short fade-in after a power is obtained. It waits in silence for mSilenceDuration
 * frames, then over mFadeInDuration frames raises sprite tiles, the background and bloom together.
 * At the end it re-enables sprite tiles and queues the Disruptor dialogue. The durations are
 * public statics: the silence length is read once in the constructor and the fade length when the
 * fade begins.
 */
namespace WelveRex
{
	internal class THEpiphanyState : DalviLinState
	{
		private enum THEpiphanySubState
		{
			SILENCE,
			FADE_IN
		}

		public static float mSilenceDuration = 18f;

		public static float mFadeInDuration = 45f;

		private THEpiphanyState.THEpiphanySubState mSubState;

		private float mFrameTotal;

		private float mFrameCount;

		public THEpiphanyState()
		{
			this.mSubState = THEpiphanyState.THEpiphanySubState.SILENCE;
			this.mFrameCount = 0f;
			this.mFrameTotal = THEpiphanyState.mSilenceDuration;
		}

		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			switch (this.mSubState)
			{
			case THEpiphanyState.THEpiphanySubState.SILENCE:
				this.mFrameCount += elapsedFrames;
				if (this.mFrameCount >= this.mFrameTotal)
				{
					this.mFrameTotal = THEpiphanyState.mFadeInDuration;
					this.mFrameCount = 0f;
					this.mSubState = THEpiphanyState.THEpiphanySubState.FADE_IN;
				}
				break;
			case THEpiphanyState.THEpiphanySubState.FADE_IN:
			{
				this.mFrameCount += elapsedFrames;
				// Sprite tiles go from half to full brightness while the background and bloom go
				// from 0 to 1. For example, halfway through the 45 frames the amount is 0.5 and
				// the tiles are at 0.75.
				float amount = Microsoft.Xna.Framework.MathHelper.Clamp(this.mFrameCount / this.mFrameTotal, 0f, 1f);
				DalviLin.GetGameplay().SetSpriteTileBrightness(0.5f + amount * 0.5f);
				DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().SetBackgroundBrightness(amount);
				DalviLin.mGraphics.SetBloomBrightness(amount);
				// This is the only path that returns false, after the dialogue has been added.
				if (this.mFrameCount >= this.mFrameTotal)
				{
					DalviLin.GetGameplay().SetSpriteTilesEnabled(true);
					THCutsceneState state = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_ObtainedDisruptor", DalviLin.GetGameplay().GetContent(), null);
					DalviLin.mGame.AddUIState(state);
					return false;
				}
				break;
			}
			}
			return true;
		}
	}
}
