/*
 * Plays a screen-glitch effect with camera shake and rumble, without changing rooms. Construction
 * starts the shake and rumble. Update then ramps the shake and breach effect up through
 * GLITCH_OUT, and GLITCH_IN fades the effect back out. It then returns false so the state manager
 * drops the state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THElevatorDebugTransition : DalviLinState
    {
        const float GLITCH_START = 120f;
        const float GLITCH_END = 240f;
        const float GLITCH_DURATION = 120.0f;
        const float RUMBLE_DURATION = 240.0f;
        const float BREACH_TRANSITION_STRENGTH = 1.0f;

        enum THDebugTransitionState
        {
            GLITCH_IN,
            GLITCH_OUT
        }

        /// <summary>
        /// Frames counted within the current sub-state; reset to zero on the switch to GLITCH_IN.
        /// </summary>
        float mGlitchFrameCount;
        THDebugTransitionState mSubState;

        THSoundEffect mRumbleSound;
		THSoundEffect mGlitchSound;

        public THElevatorDebugTransition()
        {
            // Starts in GLITCH_OUT; GLITCH_IN is only reached from it.
            mSubState = THDebugTransitionState.GLITCH_OUT;

            DalviLin.GetGameplay().GetCamera().StartShake(3, 0, -1);

			mGlitchSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransition", (int)THSoundCategory.MenuGameplayFX);
			mRumbleSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransitionRumble", (int)THSoundCategory.MenuGameplayFX);
            mRumbleSound.Play();
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            switch (mSubState)
            {
                case THDebugTransitionState.GLITCH_OUT:
                        float lastFrameCount = mGlitchFrameCount;
                        mGlitchFrameCount += elapsedFrames;

                        // Ramps the shake from 0 toward 6 over the first 240 frames; from frame
                        // 120 the block below overwrites it in the same call.
                        if (mGlitchFrameCount < RUMBLE_DURATION)
                        {
                            float factor = mGlitchFrameCount / RUMBLE_DURATION;
                            DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(6.0f * factor);
                        }

                        // GLITCH_END minus GLITCH_START equals GLITCH_DURATION, so factor runs
                        // from 0 to 1. At frame 180 the rumble ramp first sets 4.5, then factor
                        // 0.5 gives an effect of 0.5 and a shake of 2.0.
                        if (mGlitchFrameCount >= GLITCH_START && mGlitchFrameCount < GLITCH_END)
                        {
                            // Plays only on the update that crosses frame 120. If one step jumps
                            // from below 120 to 240 or more, this block is skipped and the sound
                            // never plays.
                            if (lastFrameCount < GLITCH_START) mGlitchSound.Play();
                            float factor = (mGlitchFrameCount - GLITCH_START) / (GLITCH_DURATION);
                            float power = 0.0f;

                            power = MathHelper.Lerp(0.0f, BREACH_TRANSITION_STRENGTH, factor);
                            DalviLin.mGraphics.SetBreachTransitionEffectAmount(power);

                            DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(4.0f * factor);
                        }
                        else if (mGlitchFrameCount >= GLITCH_END)
                        {
                            mGlitchFrameCount = 0.0f;

                            mSubState = THDebugTransitionState.GLITCH_IN;
                            DalviLin.GetGameplay().GetCamera().EndShake();
                            mRumbleSound.Stop();
                        }
                        break;

                case THDebugTransitionState.GLITCH_IN:

                        mGlitchFrameCount += elapsedFrames;
                        if (mGlitchFrameCount < GLITCH_DURATION)
                        {
                            // Fades the effect from 1 down to 0; at frame 30 factor is 0.75.
                            float factor = 1.0f - (mGlitchFrameCount / GLITCH_DURATION);
                            float power = 0.0f;

                            power = MathHelper.Lerp(0.0f, BREACH_TRANSITION_STRENGTH, factor);
                            DalviLin.mGraphics.SetBreachTransitionEffectAmount(power);
                        }
                        else
                        {
                            // The last in-range step leaves a value above zero, so zero is set
                            // explicitly before returning false.
                            DalviLin.mGraphics.SetBreachTransitionEffectAmount(0.0f);
                            return false;
                        }
                        break;
            }

            return true;
        }
    }
}
