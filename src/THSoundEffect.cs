/*
 * Defines an abstract sound-effect base whose play, pause, pitch, volume and position methods do
 * nothing here, so a derived class supplies that behavior by overriding them. The base itself only
 * stores and reads back the looping flag, and its disposal follows the standard pattern with a
 * finalizer fallback.
 */
using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    abstract class THSoundEffect : IDisposable
    {
        protected int mCurrentIndex = 0;
        protected float mLastFramePlayed = 0.0f;
        protected Vector2 mLastPositionPlayed = Vector2.Zero;
        protected bool mIsLooped;
        protected string mName;
        protected bool mDisposed = false;

        // This flag is used to determine if a pause statement
        // was sent while the sound is playing.
        protected bool mWasPlayingBeforePause = false;

        internal THSoundEffect(THAudio audio, string name, int maxInstances)
        {
        }

        internal virtual void Play()
        {
        }

        internal virtual void Play(float pitch)
        {
        }

        internal virtual void Play(Vector2 position)
        {
        }

        internal virtual void Play(Vector2 position, float pitch)
        {
        }

        internal virtual void SetPosition(Vector2 position)
        {
        }

        internal virtual void SetLooped(bool onoff = true)
        {
            mIsLooped = onoff;
        }

        internal bool GetLooped()
        {
            return mIsLooped;
        }

        internal virtual void Pause()
        {
        }

        internal virtual void Stop()
        {
        }

        internal virtual void FadeOut()
        {
        }

        internal virtual void Resume()
        {
        }

        internal virtual void PauseGame()
        {
        }

        internal virtual void ResumeGame()
        {
        }

        internal virtual void SetPitch(float pitch)
        {
        }

        internal virtual void SetVolume(float volume)
        {
        }

        /// <summary>
        /// Reports zero instances unless a derived class overrides it.
        /// </summary>
        internal virtual int GetNumInstances()
        {
            return 0;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after explicit disposal keeps the finalizer from later
            // running Dispose(false) a second time.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overrides get true from Dispose and false from the finalizer, when other managed objects
        /// may already be finalized, so only the true case should release them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {            
        }

        ~THSoundEffect()
        {
            Dispose(false);
        }

        #endregion

    }
}
