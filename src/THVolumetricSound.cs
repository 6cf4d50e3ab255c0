/*
 * Plays a looping sound tied to a map object's area. The sound is placed at the point in the
 * object's bounds nearest the camera centre. The owner calls OnRoomEnter and OnRoomExit around
 * room changes and Shutdown when it is done. Update should run while the camera moves so the
 * position keeps up.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace WelveRex
{
    internal class THVolumetricSound
    {
        private THSoundEffect mSoundEffect;
        private THMapObject mMapObject;
        private bool mPausedOnEnter;
        private float mVolume = 1.0f;

        internal THVolumetricSound(THMapObject mapObject)
        {
            mMapObject = mapObject;
            // A unique effect with one instance, so each area has its own loop that other callers
            // do not share.
            mSoundEffect = DalviLin.mGame.mAudio.CreateUniqueSoundEffect(mapObject.mName, 1);
            mSoundEffect.SetLooped(true);
            mSoundEffect.Pause();
            // Any value of the PausedOnEnter property, even an empty one, keeps the loop paused on
            // room entry.
            if(mMapObject.GetProperty("PausedOnEnter") != null)
            {
                mPausedOnEnter = true;
            }

            string v = mMapObject.GetProperty("Volume");
            if(v != null)
            {
                // The invariant culture makes "0.5" parse the same on every system locale.
                mVolume = float.Parse(v, CultureInfo.InvariantCulture);
                mSoundEffect.SetVolume(mVolume);
            }

            Update();
        }

        internal void SetVolume(float volume)
        {
            mVolume = volume;
            mSoundEffect.SetVolume(volume);
        }

        internal void OnRoomEnter()
        {
            // The position is set before playback starts. Resume's internal Play falls on the same
            // frame as the Play above, so it does nothing and only the instance resume takes
            // effect.
            Update();
            if(mPausedOnEnter)
            {
                mSoundEffect.Pause();
            }
            else
            {
                mSoundEffect.Play();
                mSoundEffect.Resume();
            }
        }

        internal THSoundEffect GetSoundEffect()
        {
            return mSoundEffect;
        }

        internal void OnRoomExit()
        {
            mSoundEffect.FadeOut();
        }

        internal void Shutdown()
        {
            mSoundEffect.Stop();
            mSoundEffect.Dispose();
        }

        internal void Update()
        {
            Vector2 cameraCenter = DalviLin.GetGameplay().GetCamera().GetFloatBounds().Center;
            RectangleF bounds = mMapObject.GetBounds();

            Vector2 clamp;
            // The camera centre is clamped into the bounds. For example, a centre of (300, 50) and
            // bounds 100..200 by 0..100 give (200, 50), while a camera inside the area puts the
            // sound on the camera.
            clamp.X = MathHelper.Clamp(cameraCenter.X, bounds.X, bounds.Right);
            clamp.Y = MathHelper.Clamp(cameraCenter.Y, bounds.Y, bounds.Bottom);

            mSoundEffect.SetPosition(clamp);
        }
    }
}
