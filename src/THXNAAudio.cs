/*
 * Implements the audio layer with the XNA MediaPlayer for music and SoundEffect for sound effects.
 * Volume levels combine the player's settings with the base class's runtime multipliers in
 * ApplySettings. Music calls wrap MediaPlayer in try/catch and log failures. Sound effects are
 * either shared per name or unique per caller.
 */
using System;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    internal class THXNAAudio : THAudio
    {
        private Song mCurrentSong;
        private ContentManager mContent;
        internal THXNAAudio(ContentManager content)
        {
            mContent = content;
            try
            {
                // The event resets the music timing fields each time the active song changes; a
                // failure to subscribe is logged rather than stopping startup.
                MediaPlayer.ActiveSongChanged += ActiveSongChanged;
            }
            catch(Exception e)
            {
                THDebug.PrintException(THLogPriority.WARN, "Caught exception changing songs.", e);
            }
        }
        
        internal override void ApplySettings()
        {
            // From THAudio -- sets these up.
            base.ApplySettings();

            float sfxVolume = 1.0f; 
            float musicVolume = 1.0f; 
            
            if(DalviLin.mGame.GetSettingsData() != null)
            {
                // Settings store levels from 0 to 10. For example, music 7 times a runtime
                // multiplier of 1.0 gives a MediaPlayer volume of 0.7. With no settings, both
                // levels are full.
                sfxVolume = DalviLin.mGame.GetSettingsData().mSFXVolume/10.0f;
                musicVolume = DalviLin.mGame.GetSettingsData().mMusicVolume/10.0f;
            }

            SoundEffect.MasterVolume = sfxVolume * mSFXVolume;
            MediaPlayer.Volume = musicVolume * mMusicVolume;
        }
        
        internal ContentManager GetContent()
        {
            return mContent;
        }

        internal override void PlaySong(string songName, bool repeat, float muffling = 0.0f, float vocalMix = 0.0f)
        {
            // Only a song that is already playing is skipped; a paused song with the same name
            // restarts from the start.
            if(MediaPlayer.State == MediaState.Playing && mCurrentSongName == songName) {
                return;
            }
            mCurrentSongName = songName;
            try
            {
                THDebug.PrintVerbose(THLogPriority.WARN, "Trying to play " + songName);
                // Sometimes we have "dueling MediaPlayer.Play calls" when entering a hazard room where the previous song has not ended.
                if(MediaPlayer.State == MediaState.Playing || MediaPlayer.State == MediaState.Paused)
                {
                    THDebug.PrintVerbose(THLogPriority.WARN, "Stopping previous song " + mCurrentSong);
                    // The old song is stopped first so two Play calls do not compete.
                    MediaPlayer.Stop();
                }

                THDebug.PrintVerbose(THLogPriority.WARN, "Looking up song " + songName);
                MediaPlayer.IsRepeating = repeat;
                // An unknown song name fails here, and the catch below logs it.
                THTrackListing t = mSoundTrack[songName];
                THDebug.PrintVerbose(THLogPriority.WARN, "Loading song from content " + t.mFileName);
                // Tracks load from the Audio/Music folder of the content root by their listed file
                // name.
                mCurrentSong = mContent.Load<Song>("Audio/Music/"+t.mFileName);
                THDebug.PrintVerbose(THLogPriority.WARN, "Playing track " + t.mFileName);
                MediaPlayer.Play(mCurrentSong);

                // Each new song resets the runtime music multiplier to full and then reapplies the
                // combined volume.
                mMusicVolume = 1.0f;
                ApplySettings();
            }
            catch(Exception e)
            {
                THDebug.PrintException(THLogPriority.ERROR, "Caught exception trying to play song " + songName, e);
            }
        }

        internal override void SetSongVolume(float volume)
        {
            if(mCurrentSong != null)
            {
            }
        }

        internal override void PauseSong()
        {
            try
            {
                MediaPlayer.Pause();
            }
            catch(Exception e)
            {
                THDebug.PrintException(THLogPriority.WARN, "Caught exception pausing song.", e);
            }
        }

        internal override void StopSong()
        {
            try
            {
                if(MediaPlayer.State == MediaState.Playing || MediaPlayer.State == MediaState.Paused)
                {
                    MediaPlayer.Stop();
                }
            }
            catch(Exception e)
            {
                THDebug.PrintException(THLogPriority.ERROR, "Caught exception trying to stop song.", e);
            }
        }

        internal override void ResumeSong()
        {
            try
            {
                MediaPlayer.Resume();
            }
            catch(Exception e)
            {
                THDebug.PrintException(THLogPriority.WARN, "Caught exception resuming song.", e);
            }
        }

        internal override bool IsMusicPlaying()
        {
            return MediaPlayer.State == MediaState.Playing;
        }

        internal override bool IsMusicPaused()
        {
            return MediaPlayer.State == MediaState.Paused;
        }

        internal void ActiveSongChanged(object sender, EventArgs e)
        {
            mMusicStopWatch.Reset();
            mMusicStopWatch.Start();
            // Elapsed seconds are converted to frames at 60 per second; just after the restart
            // this is near zero, and the beat counter starts again.
            mLastMusicFrames = (float)mMusicStopWatch.Elapsed.TotalSeconds * 60.0f;
            mBeatEventsFloat = 0.0f;
        }
        
        internal override THSoundEffect CreateSoundEffect(string name, int maxInstances)
        {
            // One effect is shared per name, and maxInstances only matters for the first caller of
            // that name.
            if(!mSoundEffects.ContainsKey(name))
            {
                mSoundEffects[name] = new THXNASoundEffect(this, name, maxInstances);
            }
            return mSoundEffects[name];
        }

        internal override THSoundEffect CreateUniqueSoundEffect(string name, int maxInstances)
        {
            // Each call builds a new effect that is not stored, so the caller owns it.
            return new THXNASoundEffect(this, name, maxInstances);
        }
    }

}
