/*
 * Manages a fixed pool of FMOD event instances for one sound effect, all created up front from
 * "event:/SoundEffects/" plus the name. The Play overloads start the pooled instances in
 * round-robin order and drop repeat plays within the same render frame. Pause, stop, fade, pitch
 * and volume act on every instance. PauseGame records whether anything was actually playing, so
 * that ResumeGame resumes only in that case.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

using FMOD.Studio;

namespace WelveRex
{
	class THFMODSoundEffect : THSoundEffect
	{
        List<EventInstance> mInstances;
        EventInstance mCurrentInstance;

        private const float VOLUME_MULTIPLIER = 1f;

        internal THFMODSoundEffect(THAudio audio, string name, int maxInstances)
            : base(audio, name, maxInstances)
        {
            // The cast throws InvalidCastException unless the audio object is a THFMODAudio.
            THFMODAudio fmodAudio = (THFMODAudio)audio;
            mInstances = new List<EventInstance>(maxInstances);
            
            FMOD.RESULT result;
            FMOD.Studio.EventDescription eventDesc;
            result = fmodAudio.GetStudioSystem().getEvent("event:/SoundEffects/" + name, out eventDesc);
            // If the event cannot be found, the pool stays empty and every later Play only logs an
            // error.
            if (result != FMOD.RESULT.OK)
            {
                THDebug.Print(THLogPriority.ERROR, "Caught exception trying to load SoundEffect " + name + "; Result: " + result);
            }
            else
            {
                for (int i = 0; i < maxInstances; i++)
                {
                    // createInstance results are not checked. After the loop, mCurrentInstance
                    // refers to the last instance created.
                    result = eventDesc.createInstance(out mCurrentInstance);
                    mCurrentInstance.setVolume(VOLUME_MULTIPLIER);
                    mInstances.Add(mCurrentInstance);
                }
            }

            mCurrentIndex = 0;
            mName = name;
        }

        internal override void Play()
        {
            Play(1f);
        }

        internal override void Play(float pitch)
        {
            // A second play in the same render frame is dropped, so each effect starts at most
            // once per frame.
            if (mLastFramePlayed == DalviLin.mGame.GetTotalRenderFrames())
            {
                return;
            }
            else if (mInstances.Count > 0)
            {
                mCurrentInstance = mInstances[mCurrentIndex];
                mCurrentInstance.setPitch(pitch);
                mCurrentInstance.start();
                mLastFramePlayed = DalviLin.mGame.GetTotalRenderFrames();

                // The index wraps: with 3 instances it runs 0, 1, 2, 0. Starting an instance that
                // is still playing restarts it.
                mCurrentIndex = (mCurrentIndex + 1) % mInstances.Count;
            }
            else
            {
                THDebug.Print(THLogPriority.ERROR, "ERROR!  No instances of sound " + mName + " found.");
            }
        }

        internal override void Play(Vector2 position)
        {
            Play(position, 1f);
        }

        internal override void Play(Vector2 position, float pitch)
        {
            // Positional plays are dropped only when they fall in the same frame and lie within 16
            // units of mLastPositionPlayed. For example, a second sound 10 units away is skipped,
            // while one 20 units away plays.
            float distBetween = (position - mLastPositionPlayed).Length();

            if (mLastFramePlayed == DalviLin.mGame.GetTotalRenderFrames() && distBetween < 16f)
            {
                return;
            }
            else if (mInstances.Count > 0)
            {
                mCurrentInstance = mInstances[mCurrentIndex];
                SetPosition(position);
                mCurrentInstance.setPitch(pitch);
                mCurrentInstance.start();

                mLastFramePlayed = DalviLin.mGame.GetTotalRenderFrames();

                mCurrentIndex = (mCurrentIndex + 1) % mInstances.Count;
            }
            else
            {
                THDebug.Print(THLogPriority.ERROR, "ERROR!  No instances of sound " + mName + " found.");
            }
        }

        /// <summary>
        /// Moves only mCurrentInstance, which is the instance most recently chosen by Play, using
        /// the same divide-by-16 scale as the listener. z stays 0.
        /// </summary>
        internal override void SetPosition(Vector2 position)
        {
            FMOD.ATTRIBUTES_3D attributes;
            attributes = new FMOD.ATTRIBUTES_3D();
            attributes.up.y = 1f;
            attributes.forward.z = 1f;

            attributes.position.x = position.X / 16f;
            attributes.position.y = position.Y / 16f;
            mCurrentInstance.set3DAttributes(attributes);
        }

        internal override void SetLooped(bool onoff)
        {
            mIsLooped = onoff;
        }

        internal override void Pause()
        {
            for (int i = 0; i < mInstances.Count; i++)
            {
                mInstances[i].setPaused(true);
            }
            // Clearing the flag makes a later ResumeGame do nothing for this effect.
            mWasPlayingBeforePause = false;
        }

        internal override void Stop()
        {
            for (int i = 0; i < mInstances.Count; i++)
            {
                mInstances[i].stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            }
        }

        internal override void FadeOut()
        {
            for (int i = 0; i < mInstances.Count; i++)
            {
                // ALLOWFADEOUT lets each event play its fade-out instead of cutting off.
                mInstances[i].stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }
        }

        internal override void Resume()
        {
            for (int i = 0; i < mInstances.Count; i++)
            {
                mInstances[i].setPaused(false);
            }
        }

        internal override void PauseGame()
        {
            mWasPlayingBeforePause = false;
            for (int i = 0; i < mInstances.Count; i++)
            {
                FMOD.Studio.PLAYBACK_STATE state;
                mInstances[i].getPlaybackState(out state);

                bool paused = false;
                mInstances[i].getPaused(out paused);

                // The flag is set if any instance in the pool was playing and got paused here.
                if (paused || state == PLAYBACK_STATE.STOPPED || state == PLAYBACK_STATE.STOPPING)
                {
                    continue;
                }
                else
                {
                    mWasPlayingBeforePause = true;
                    mInstances[i].setPaused(true);
                }
            }
        }

        internal override void ResumeGame()
        {
            // When the flag is set, every instance is unpaused, including any that were paused by
            // other means.
            if (mWasPlayingBeforePause)
            {
                for (int i = 0; i < mInstances.Count; i++)
                {
                    mInstances[i].setPaused(false);
                }
            }
        }

        internal override void SetPitch(float pitch)
        {
            for (int i = 0; i < mInstances.Count; i++)
            {
                mInstances[i].setPitch(pitch);
            }
        }

        internal override void SetVolume(float volume)
        {
            for (int i = 0; i < mInstances.Count; i++)
            {
                mInstances[i].setVolume(volume * VOLUME_MULTIPLIER);
            }
        }

        internal override int GetNumInstances()
        {
            return mInstances.Count;
        }

        internal EventInstance GetInstance(int index)
        {
            // An index outside 0 to GetNumInstances() − 1 throws ArgumentOutOfRangeException.
            return mInstances[index];
        }

        protected override void Dispose(bool disposing)
        {
            // The mDisposed guard makes repeat calls no-ops. Each instance is stopped before it is
            // released, and the disposing argument is not consulted.
            if (!mDisposed)
            {
                foreach (EventInstance instance in mInstances)
                {
                    instance.stop(STOP_MODE.IMMEDIATE);
                    instance.release();
                }

                mDisposed = true;
            }
        }

	}
}
