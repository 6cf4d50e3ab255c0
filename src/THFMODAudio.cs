/*
 * Implements the THAudio backend on FMOD Studio. The constructor creates the studio system, loads
 * the four banks and fetches the music and sound-effect buses. PlaySong swaps the single current
 * song event, caches the IDs of its "Muffling" and "Mix" parameters, and registers
 * EventInstanceCallback. That static callback writes timing and beat fields back into the audio
 * object it reaches through DalviLin.mGame.mAudio. Update must run every frame so FMOD processes
 * queued commands and the listener follows the camera. THFMODSoundEffect builds its instances
 * through GetStudioSystem.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

using FMOD;
using FMOD.Studio;

namespace WelveRex
{
	internal class THFMODAudio : THAudio
	{
        private FMOD.System mCoreSystem;

        private FMOD.Studio.System mStudioSystem;

        private FMOD.Studio.Bank mMasterBank;
        private FMOD.Studio.Bank mStringsBank;

        private FMOD.Studio.Bank mMusicBank;
        private FMOD.Studio.Bank mSoundEffectsBank;

        private FMOD.Studio.Bus mMusicBus;
        private FMOD.Studio.Bus mSoundEffectsBus;

        private FMOD.Studio.EventInstance mCurrentSong;

        private const float LISTENER_DISTANCE_FROM_SCREEN = 5f;

        /// <summary>
        /// These hold FMOD parameter IDs for the current song. A data1 equal to INVALID_PARAM_INDEX
        /// means the song has no such parameter, or no song is loaded yet.
        /// </summary>
        private PARAMETER_ID mMufflingIndex;
        private PARAMETER_ID mVocalMixIndex;

        private const uint INVALID_PARAM_INDEX = uint.MaxValue;

        private EVENT_CALLBACK mEventInstanceCallback = null;

        internal delegate void MarkerDelegate();
        internal event MarkerDelegate mMarkerEvent;

		internal THFMODAudio(ContentManager content)
		{
            mMufflingIndex.data1 = INVALID_PARAM_INDEX;
            mVocalMixIndex.data1 = INVALID_PARAM_INDEX;

            // 64 software channels are mixed for real. The 1024 passed to initialize is the
            // maximum number of virtual channels.
            int cSoftwareChannels = 64;
            int cMaxChannels = 1024;

            FMOD.Studio.System.create(out mStudioSystem);
            mStudioSystem.getCoreSystem(out mCoreSystem);
            // FMOD only accepts software channel count and output format before initialize, so
            // these calls must stay above it.
            mCoreSystem.setSoftwareChannels(cSoftwareChannels);
            mCoreSystem.setSoftwareFormat(0, FMOD.SPEAKERMODE.STEREO, 0);
            // VOL0_BECOMES_VIRTUAL lets channels at zero volume go virtual instead of taking a
            // real channel.
            mStudioSystem.initialize(cMaxChannels, FMOD.Studio.INITFLAGS.NORMAL, FMOD.INITFLAGS.VOL0_BECOMES_VIRTUAL, (IntPtr)0);

            mStudioSystem.loadBankFile(THUtil.PlatformPath("Content/Audio/FMOD/MasterBank.bank"), FMOD.Studio.LOAD_BANK_FLAGS.NORMAL, out mMasterBank);
            // The strings bank is what lets FMOD resolve "event:/..." and "bus:/..." paths. The
            // getBus and getEvent lookups by path depend on it. Load results are not checked.
            mStudioSystem.loadBankFile(THUtil.PlatformPath("Content/Audio/FMOD/MasterBank.strings.bank"), FMOD.Studio.LOAD_BANK_FLAGS.NORMAL, out mStringsBank);

            mStudioSystem.loadBankFile(THUtil.PlatformPath("Content/Audio/FMOD/Music.bank"), FMOD.Studio.LOAD_BANK_FLAGS.NORMAL, out mMusicBank);
            mStudioSystem.loadBankFile(THUtil.PlatformPath("Content/Audio/FMOD/SoundEffects.bank"), FMOD.Studio.LOAD_BANK_FLAGS.NORMAL, out mSoundEffectsBank);

            mStudioSystem.getBus("bus:/Music", out mMusicBus);
            mStudioSystem.getBus("bus:/SoundEffects", out mSoundEffectsBus);
        }

        #region Win32 API
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);
        #endregion

        internal override void ApplySettings()
        {
            base.ApplySettings();
            
            // Volumes default to full when no settings data exists.
            float settingsSFXVolume = 1f;
            float settingsMusicVolume = 1f;
            if (DalviLin.mGame.GetSettingsData() != null)
            {
                // Settings store volumes on a 0–10 scale. For example, a setting of 7 combined
                // with an mSFXVolume of 0.5 gives a bus volume of 0.7 × 0.5 = 0.35.
                settingsSFXVolume = DalviLin.mGame.GetSettingsData().mSFXVolume / 10f;
                settingsMusicVolume = DalviLin.mGame.GetSettingsData().mMusicVolume / 10f;
            }

            mSoundEffectsBus.setVolume(settingsSFXVolume * mSFXVolume);
            mMusicBus.setVolume(settingsMusicVolume * mMusicVolume);
        }

        internal FMOD.Studio.System GetStudioSystem()
        {
            return mStudioSystem;
        }

		internal override void LoadContent()
		{
			base.LoadContent();
        }

        internal override void Shutdown()
        {
            base.Shutdown();

            mCoreSystem.release();
        }


		internal override void PlaySong(string songName, bool repeat, float muffling = 0, float vocalMix = 0)
		{
            // Any queued song is dropped, whether the call replays the current song or starts a
            // new one.
            mQueuedSongName = null;

            // If the same song is already playing, only its parameters change, and a fade-out in
            // progress is cancelled by restoring full volume. Unlike a fresh start, zero values
            // are applied here, so passing 0 resets muffling or mix.
            if (IsMusicPlaying() && mCurrentSongName == songName)
			{
                if (mMufflingIndex.data1 != INVALID_PARAM_INDEX)
                {
                    mCurrentSong.setParameterByID(mMufflingIndex, muffling, false);
                }

                if (mVocalMixIndex.data1 != INVALID_PARAM_INDEX)
                {
                    mCurrentSong.setParameterByID(mVocalMixIndex, vocalMix, false);
                }

                if (mMusicState == THMusicState.FADING_OUT)
                {
                    mMusicState = THMusicState.PLAYING;
                    SetSongVolume(1f);
                }

				return;
			}

            // Kept only so the log can name the song being stopped.
            string oldCurSongName = mCurrentSongName;

            // The new name is stored before loading is attempted, so it stays set even when the
            // lookup below fails.
            mCurrentSongName = songName;
			try
			{
                THDebug.PrintVerbose(THLogPriority.WARN, "Trying to play " + songName);

                

                // The previous instance is stopped, released and its handle cleared, so isValid
                // reports false afterwards. The cached parameter IDs belong to the old event and
                // are reset.
                if (mCurrentSong.isValid())
                {
                    THDebug.PrintVerbose(THLogPriority.WARN, "Stopping previous song " + oldCurSongName);

                    StopSong();

                    mCurrentSong.release();
                    mEventInstanceCallback = null;
                    mCurrentSong.clearHandle();
                    mMufflingIndex.data1 = INVALID_PARAM_INDEX;
                    mVocalMixIndex.data1 = INVALID_PARAM_INDEX;
                }

                THDebug.PrintVerbose(THLogPriority.WARN, "Looking up song " + songName);
                // An unknown song name makes this indexer throw KeyNotFoundException. The catch
                // below logs it, and by then any previous song is already stopped and released.
                THTrackListing track = mSoundTrack[songName];
                THDebug.PrintVerbose(THLogPriority.WARN, "Loading song from content " + track.mFileName);

                FMOD.RESULT fResult;
                FMOD.Studio.EventDescription eventDescription;
                // Event paths are built from the track's file name; for example, "Theme" becomes
                // "event:/Music/Theme".
                fResult = mStudioSystem.getEvent("event:/Music/" + track.mFileName, out eventDescription);
                

                // A missing description means the event path did not resolve. In that case nothing
                // plays and mMusicState keeps whatever value it had before.
                if (!eventDescription.hasHandle())
                {
                    THDebug.PrintVerbose(THLogPriority.ERROR, "Failed to load " + track.mFileName);
                    return;
                }

                fResult = eventDescription.createInstance(out mCurrentSong);
                THDebug.PrintVerbose(THLogPriority.WARN, "Created song event instance: " + track.mFileName + ", FMOD.RESULT: " + fResult.ToString());

                if (mCurrentSong.hasHandle())
                {
                    FMOD.Studio.PARAMETER_DESCRIPTION paramDescription;

                    fResult = eventDescription.getParameterDescriptionByName("Muffling", out paramDescription);
                    if (fResult != FMOD.RESULT.OK)
                    {
                        mMufflingIndex.data1 = INVALID_PARAM_INDEX;
                    }
                    else
                    {
                        mMufflingIndex = paramDescription.id;
                    }
                    

                    // On a fresh start only non-zero values are sent, so a 0 leaves the parameter
                    // at the event's own default.
                    if (muffling != 0 && mMufflingIndex.data1 != INVALID_PARAM_INDEX)
                    {
                        fResult = mCurrentSong.setParameterByID(mMufflingIndex, muffling, false);
                    }

                    

                    fResult = eventDescription.getParameterDescriptionByName("Mix", out paramDescription);
                    if (fResult != FMOD.RESULT.OK)
                    {
                        mVocalMixIndex.data1 = INVALID_PARAM_INDEX;
                    }
                    else
                    {
                        mVocalMixIndex = paramDescription.id;
                    }

                    if (vocalMix != 0 && mVocalMixIndex.data1 != INVALID_PARAM_INDEX)
                    {
                        fResult = mCurrentSong.setParameterByID(mVocalMixIndex, vocalMix, false);
                    }

                    

                    // The delegate is stored in a field so it stays referenced, and is not
                    // garbage-collected, while native FMOD holds a pointer to it.
                    mEventInstanceCallback = (FMOD.Studio.EVENT_CALLBACK)EventInstanceCallback;
                    // STARTED resets the timing state, TIMELINE_MARKER raises mMarkerEvent, and
                    // TIMELINE_BEAT updates the beat counters.
                    fResult = mCurrentSong.setCallback(
                        mEventInstanceCallback,
                        FMOD.Studio.EVENT_CALLBACK_TYPE.STARTED | FMOD.Studio.EVENT_CALLBACK_TYPE.TIMELINE_MARKER | FMOD.Studio.EVENT_CALLBACK_TYPE.TIMELINE_BEAT
                        );
                    THDebug.PrintVerbose(THLogPriority.DEBUG, "Adding event callback to : " + track.mFileName + ", FMOD.RESULT: " + fResult.ToString());
                }

                

                THDebug.PrintVerbose(THLogPriority.WARN, "Playing track " + track.mFileName);

                // The state stays LOADING until the STARTED callback sets it to PLAYING.
                mMusicState = THMusicState.LOADING;
                // The song volume factor is reset to 1 before ApplySettings, so the music bus gets
                // the plain settings volume.
                mMusicVolume = 1f;
                ApplySettings();

                mCurrentSong.start();

                
			}
			catch (Exception e)
			{
				THDebug.PrintException(THLogPriority.ERROR, "Caught exception trying to play song " + songName, e);
			}
		}

		/// <summary>
		/// This volume is per instance and stacks with the music bus volume set in ApplySettings.
		/// </summary>
		internal override void SetSongVolume(float volume)
		{
            if (mCurrentSong.isValid())
			{
                mCurrentSong.setVolume(volume);
			}
		}

		internal override void PauseSong()
		{
            try
            {
                if (mCurrentSong.isValid())
                {
                    mCurrentSong.setPaused(true);
                    mMusicState = THMusicState.PAUSED;
                }
            }
            catch (Exception e)
            {
                THDebug.PrintException(THLogPriority.WARN, "Caught exception pausing song.", e);
            }
		}
		
		internal override void StopSong()
		{
            try
            {
                if (mCurrentSong.isValid())
                {
                    mCurrentSong.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                }
            }
            catch (Exception e)
            {
                THDebug.PrintException(THLogPriority.ERROR, "Caught exception trying to stop song.", e);
            }

            // The state becomes STOPPED even when no song exists or stop threw an exception.
            mMusicState = THMusicState.STOPPED;
		}

		internal override void ResumeSong()
		{
            try
            {
                if (mCurrentSong.isValid())
                {
                    mCurrentSong.setPaused(false);
                    mMusicState = THMusicState.PLAYING;
                }
            }
            catch (Exception e)
            {
                THDebug.PrintException(THLogPriority.WARN, "Caught exception resuming song.", e);
            }
		}

		internal override bool IsMusicPlaying()
		{
			bool ret = false;

            if (mCurrentSong.isValid())
			{
                FMOD.Studio.PLAYBACK_STATE state;
                mCurrentSong.getPlaybackState(out state);

                // Only the PLAYING state counts; STARTING, SUSTAINING, STOPPING and STOPPED all
                // return false.
                if (state == FMOD.Studio.PLAYBACK_STATE.PLAYING)
                {
                    ret = true;
                }
			}

			return ret;
		}

		internal override bool IsMusicPaused()
		{
			bool ret = false;

            if (mCurrentSong.isValid())
			{
                mCurrentSong.getPaused(out ret);
			}

			return ret;
		}

		/// <summary>
		/// Effects are cached by name, so a later call with the same name ignores its maxInstances
		/// and returns the existing pool.
		/// </summary>
		internal override THSoundEffect CreateSoundEffect(string name, int maxInstances)
		{
            if (!mSoundEffects.ContainsKey(name))
			{
                mSoundEffects[name] = new THFMODSoundEffect(this, name, maxInstances);
			}

            return mSoundEffects[name];
		}

		internal override THSoundEffect CreateUniqueSoundEffect(string name, int maxInstances)
		{
            // Bypasses the cache, so each call builds a fresh instance pool that the caller owns.
            return new THFMODSoundEffect(this, name, maxInstances);
		}

        /// <summary>
        /// Static because FMOD calls it from native code; it reaches the instance through
        /// DalviLin.mGame.mAudio, so the active audio object must be this class. Always returns OK so
        /// FMOD continues normally.
        /// </summary>
        public static FMOD.RESULT EventInstanceCallback(FMOD.Studio.EVENT_CALLBACK_TYPE type, FMOD.Studio.EventInstance eventInstance, IntPtr parameters)
        {
            THFMODAudio audio = (THFMODAudio)DalviLin.mGame.mAudio;

            switch (type)
            {
                case FMOD.Studio.EVENT_CALLBACK_TYPE.STARTED:
                {
                    audio.mMusicStopWatch.Reset();
                    audio.mMusicStopWatch.Start();

                    // Music time is counted in 60-per-second frames measured from the stopwatch
                    // just restarted, so this is close to zero.
                    audio.mLastMusicFrames = (float)audio.mMusicStopWatch.Elapsed.TotalSeconds * 60f;

                    audio.mBeatsSinceSongStart = 0f;

                    audio.mLastBeatEventsFloat = 0f;
                    audio.mBeatEventsFloat = 0f;

                    audio.mLastBeatEventsInt = 0;
                    audio.mTotalBeatEventsInt = 0;

                    audio.mMusicState = THMusicState.PLAYING;
                    break;
                }
                case FMOD.Studio.EVENT_CALLBACK_TYPE.TIMELINE_MARKER:
                {
                    if (audio.mMarkerEvent != null)
                    {
                        audio.mMarkerEvent();
                    }

                    break;
                }
                case FMOD.Studio.EVENT_CALLBACK_TYPE.TIMELINE_BEAT:
                {
                    FMOD.Studio.TIMELINE_BEAT_PROPERTIES props = (FMOD.Studio.TIMELINE_BEAT_PROPERTIES)Marshal.PtrToStructure(parameters, typeof(FMOD.Studio.TIMELINE_BEAT_PROPERTIES));
                    // The beat is flattened into a running count. For bar 3, beat 2 and a lower
                    // signature of 4: (3 − 1) × 4 + 2 = 10.
                    int beat = (props.bar - 1) * props.timesignaturelower + props.beat;

                    // The previous count is kept so the difference between the two fields gives
                    // the beats since the last beat event.
                    audio.mLastBeatEventsInt = audio.mTotalBeatEventsInt;
                    audio.mTotalBeatEventsInt = beat;
                    break;
                }
            }
            
            return FMOD.RESULT.OK;
        }

		internal override float Update(float elapsedFrames)
		{
            // Processes FMOD Studio's queued commands and callbacks, so this must run every frame.
            mStudioSystem.update();

            FMOD.ATTRIBUTES_3D attributes;
            attributes = new FMOD.ATTRIBUTES_3D();
            attributes.up.y = 1f;
            attributes.forward.z = 1f;

            if (DalviLin.IsGameplay())
            {
                Vector2 camPosition = DalviLin.GetGameplay().GetCamera().GetPosition();
                // Positions are divided by 16, the same scale THFMODSoundEffect.SetPosition uses.
                // For example, a camera at (320, 160) puts the listener at (20, 10, −5).
                attributes.position.x = camPosition.X / 16f;
                attributes.position.y = camPosition.Y / 16f;
            }
            else
            {
                // Outside gameplay the listener sits at a fixed point.
                attributes.position.x = 13.5f;
                attributes.position.y = 7.5f;
            }
            // Sound effects are placed at z = 0, so the listener stays 5 units in front of the
            // plane they play on.
            attributes.position.z = -LISTENER_DISTANCE_FROM_SCREEN;
            mStudioSystem.setListenerAttributes(0, attributes);
            return base.Update(elapsedFrames);
		}
	}
}
