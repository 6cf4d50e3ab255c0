/*
 * Wraps an XNA SoundEffect in a fixed pool of instances that Play uses in rotation. Pool-wide
 * calls apply pause, resume, loop, pitch and volume to every instance. PauseGame records whether
 * anything was playing so that ResumeGame only restarts sounds that were playing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;

namespace WelveRex
{
    internal class THXNASoundEffect : THSoundEffect
    {
        private SoundEffect mSoundEffect;
        private List<SoundEffectInstance> mInstances;
        private SoundEffectInstance mCurrentInstance;
        private const float VOLUME_MULTIPLIER = 1.0f;

        internal THXNASoundEffect(THAudio audio, string name, int maxInstances) : 
        base(audio, name, maxInstances)
        {
            // The pool size is fixed at construction.
            mInstances = new List<SoundEffectInstance>(maxInstances);
            THXNAAudio xa = (THXNAAudio)audio;
            try
            {
                // Sounds load from the Audio/SoundEffects folder of the content root by name.
                mSoundEffect = xa.GetContent().Load<SoundEffect>("Audio/SoundEffects/"+name);
            }
            catch(System.Exception e)
            {
                THDebug.PrintException(THLogPriority.ERROR, "Caught exception trying to load SoundEffect " + name, e);
            }

            for(int i = 0; i < maxInstances; ++i)
            {
                SoundEffectInstance sound = mSoundEffect.CreateInstance();
                sound.Volume = VOLUME_MULTIPLIER;
                mInstances.Add(sound);
            }

            mCurrentIndex = 0;
            mName = name;
        }

        internal override void Play()
        {
            // A pitch of 0 plays at normal pitch.
            Play(0.0f);
        }

        internal override void Play(float pitch)
        {
            // Prevent multiple instances from being played on the same frame, which can rapidly starve our instance pool.
            if(mLastFramePlayed == DalviLin.mGame.GetTotalRenderFrames()) {
                return;
            }

            if(mInstances.Count > 1)
            {
                // The instance after the current one is the next to be reused, so it is stopped
                // now. For example, with 3 instances and index 0, instance 1 stops, instance 0
                // plays, and the index moves to 1. At most Count-1 plays overlap.
                int previousIndex = (mCurrentIndex+1) % mInstances.Count;
                mInstances[previousIndex].Stop(true);
            }

            mCurrentInstance = mInstances[mCurrentIndex];
            mCurrentInstance.Pitch = pitch;
            mCurrentInstance.Play();
            mLastFramePlayed = DalviLin.mGame.GetTotalRenderFrames();

            mCurrentIndex = (mCurrentIndex + 1) % mInstances.Count;
        }

        internal override void SetLooped(bool onoff)
        {
            mIsLooped = onoff;
            for(int i = 0; i < mInstances.Count; ++i)
            {
                // Only instances whose value differs are written.
                if(mInstances[i].IsLooped != onoff)
                    mInstances[i].IsLooped = onoff;
            }
        }

        internal override void Pause()
        {
            for(int i = 0; i < mInstances.Count; ++i)
            {
                mInstances[i].Pause();
            }
            // A manual pause clears the flag, so ResumeGame will not restart this sound.
            mWasPlayingBeforePause = false;
        }


        internal override void Stop()
        {
            for(int i = 0; i < mInstances.Count; ++i)
            {
                mInstances[i].Stop();
            }
        }

        internal override void Resume()
        {
            // Play starts the current instance unless a play already happened this frame, and then
            // every instance is resumed.
            Play();
            for(int i = 0; i < mInstances.Count; ++i)
            {
                mInstances[i].Resume();
            }
        }

        internal override void PauseGame()
        {
            mWasPlayingBeforePause = false;
            // The flag is set if at least one instance was playing; ResumeGame then resumes the
            // whole pool, not just those instances.
            for(int i = 0; i < mInstances.Count; ++i)
            {
                if(mInstances[i].State == Microsoft.Xna.Framework.Audio.SoundState.Playing)
                {
                    // The flag is set if any instance in the pool was playing and got paused here.
                    mWasPlayingBeforePause = true;
                    mInstances[i].Pause();
                }
            }
        }

        internal override void ResumeGame()
        {
            if(mWasPlayingBeforePause)
            {
                for(int i = 0; i < mInstances.Count; ++i)
                {
                    mInstances[i].Resume();
                }
            }
        }

        internal override void SetPitch(float pitch)
        {
            for(int i = 0; i < mInstances.Count; ++i)
            {
                mInstances[i].Pitch = pitch;
            }
        }

        internal override void SetVolume(float volume)
        {
            for(int i = 0; i < mInstances.Count; ++i)
            {
                // The multiplier is 1.0, so the given volume is applied as is.
                mInstances[i].Volume = volume * VOLUME_MULTIPLIER;
            }
        }

        internal override int GetNumInstances()
        {
            return mInstances.Count;
        }

        internal SoundEffectInstance GetInstance(int index)
        {
            return mInstances[index];
        }
    }
}
