/*
 * Defines the XML-bound soundtrack and sound-effect records and a base audio class that keeps a
 * sound-effect cache, a music state and a beat clock. The constructor loads the soundtrack list
 * and starts a stopwatch. LoadContent then creates the game's named sound effects through a
 * by-name cache and sets several of them to loop, pausing some right away. Update, called with the
 * frames elapsed, converts stopwatch time into beats using the current track's tempo, or 45 frames
 * per beat when there is no track. It also counts down fade-outs and starts a queued song when a
 * fade ends. Several playback methods are virtual and have empty bodies in this class.
 */
namespace WelveRex
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Audio;
	using Microsoft.Xna.Framework.Media;
	using System.Xml.Serialization;

	/// <summary>
	/// One soundtrack entry, filled by XmlSerializer from XML attributes of the same names.
	/// </summary>
	public class THTrackListing
	{
		[XmlAttribute("mName")]
		public string mName;

		[XmlAttribute("mFileName")]
		public string mFileName;

		[XmlAttribute("mTitle")]
		public string mTitle;

		[XmlAttribute("mBPM")]
		public float mBPM;

		/// <summary>
		/// Assumes 60 frames per second, so 3600 is the number of frames per minute. For example,
		/// 120 BPM gives 3600 / 120 = 30 frames per beat. An mBPM of 0, which is what a missing
		/// attribute leaves, gives infinity under float division.
		/// </summary>
		public float GetFramesPerBeat()
		{
			return 3600f / mBPM;
		}

		/// <summary>
		/// XmlSerializer sets only the attributes that are present, so this and
		/// mLowHealthMultiplier keep their default of 1 when the XML omits them.
		/// </summary>
		[XmlAttribute("mHealthBarMultiplier")]
		public float mHealthBarMultiplier = 1f;

		[XmlAttribute("mLowHealthMultiplier")]
		public float mLowHealthMultiplier = 1f;
	}

}

namespace WelveRex
{
	using System.Collections.Generic;
	using System.Xml.Serialization;

	/// <summary>
	/// Root of the soundtrack XML. Each THTrackListing child element becomes one list entry, in
	/// document order.
	/// </summary>
	public class THSoundTrackData
	{
		[XmlElement("THTrackListing")]
		public List<THTrackListing> mTracks;
	}
}

namespace WelveRex
{
	using System.Xml.Serialization;

	/// <summary>
	/// Per-effect XML record. mMaxInstances stays at 3 when the attribute is absent.
	/// </summary>
	public class THSoundEffectEntryData
	{
		[XmlAttribute("mName")]
		public string mName;

		[XmlAttribute("mFileName")]
		public string mFileName;

		[XmlAttribute("mMaxInstances")]
		public int mMaxInstances = 3;
	}

}

namespace WelveRex
{
	using System;
	using System.Collections.Generic;

	using System.Diagnostics;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Audio;
	using Microsoft.Xna.Framework.Media;

	using Microsoft.Xna.Framework.Graphics;

	using System.Xml.Serialization;


	/// <summary>
	/// Owns the named sound-effect cache, the soundtrack index by name and the beat counters. In
	/// this class the music state changes only as a flag.
	/// </summary>
	internal class THAudio
	{
		/// <summary>
		/// Options given where CreateSoundEffect takes its instance count. LOOPING asks for a
		/// single instance; the effect is not set to loop, so a sound started with it ends by
		/// itself.
		/// </summary>
		internal static class THPlayOptions
		{
			internal const int LOOPING = 1;
		}

		/// <summary>
		/// Read by QueueSong, FadeOutSong and Update to pick their branch. It starts as STOPPED.
		/// </summary>
		protected THMusicState mMusicState = THMusicState.STOPPED;

		protected string mCurrentSongName;

		/// <summary>
		/// Holds the song to start when the current fade-out finishes, or null when nothing is
		/// queued. QueueSong sets it only during FADING_OUT, and Update clears it after starting
		/// the song.
		/// </summary>
		protected string mQueuedSongName;

		protected bool mQueuedSongRepeat;

		protected float mQueuedSongMuffling;

		protected float mQueuedSongVocalMix;

		protected float mMusicVolume = 1f;

		protected float mSFXVolume = 1f;

		private THSoundTrackData mSoundTrackData;

		protected Dictionary<string, THTrackListing> mSoundTrack;

		/// <summary>
		/// Stopwatch time, in frames, seen by the previous Update. The difference from the current
		/// reading gives that frame's beat advance.
		/// </summary>
		protected float mLastMusicFrames;

		/// <summary>
		/// Started in the constructor, and no method here resets it, so beat time keeps
		/// accumulating across songs.
		/// </summary>
		protected Stopwatch mMusicStopWatch;

		internal const float DEFAULT_FADE_FRAMES = 180f;

		/// <summary>
		/// Counts down by elapsedFrames during a fade. Divided by mTotalFadeOutTicks, it gives the
		/// fade volume.
		/// </summary>
		private float mFadeOutTicks;

		/// <summary>
		/// Starts at 1 so the fade ratio has a nonzero divisor before any fade has been set up.
		/// </summary>
		private float mTotalFadeOutTicks = 1f;

		/// <summary>
		/// 3600 / 80 = 45, which is the frames-per-beat value that GetFramesPerBeat and Update use
		/// as a literal when no track is current.
		/// </summary>
		private const float SILENCE_BPM = 80f;

		/// <summary>
		/// Update sets this from GetBeatCount, which is the previous mBeatsSinceSongStart, not the
		/// previous mBeatEventsFloat.
		/// </summary>
		protected float mLastBeatEventsFloat;

		protected float mBeatEventsFloat;

		protected int mLastBeatEventsInt;

		protected int mTotalBeatEventsInt;

		protected float mLastBeatsSinceSongStart;

		protected float mBeatsSinceSongStart;

		/// <summary>
		/// Advances by the same amount as the other beat counters on every Update. It is exposed
		/// through GetNonSyncedBeatCount.
		/// </summary>
		private float mTotalNonSyncedBeats;

		/// <summary>
		/// Created with CreateUniqueSoundEffect, so it is not in mSoundEffects, and PauseGame,
		/// ResumeGame and StopAllSoundEffects do not reach it.
		/// </summary>
		internal THSoundEffect mApocalypseBuzzSound;

		/// <summary>
		/// This and the sound fields below hold cached effects assigned in LoadContent, and they
		/// stay null until it runs.
		/// </summary>
		internal THSoundEffect mBayDoorOpenLoopSound;

		internal THSoundEffect mBreachAttractorSound;

		internal THSoundEffect mCloseDoorSound;

		internal THSoundEffect mDialogOpenSound;

		internal THSoundEffect mDialogCloseSound;

		internal THSoundEffect mDroneErrorSound;

		internal THSoundEffect mDroneFlySound;

		internal THSoundEffect mDroneTransformSound;

		internal THSoundEffect mInsectBuzzSound;

		internal THSoundEffect mInsectBuzzSound2;

		internal THSoundEffect mFlipSwitchSound;

		internal THSoundEffect mHackDamageSound;

		internal THSoundEffect mHackingBeginSound;

		internal THSoundEffect mHackingTargetAcquireSound;

		internal THSoundEffect mHackSuccessSound;

		internal THSoundEffect mMetalClang1Sound;

		internal THSoundEffect mOpenDoorSound;

		internal THSoundEffect mPotteryBreakSound;

		internal THSoundEffect mSlidingDoorOpenSound;

		internal THSoundEffect mSlidingDoorHitTopSound;

		internal THSoundEffect mSplashSound;

		internal THSoundEffect mThudSound;

		internal THSoundEffect mUndergroundExplosionSound;

		internal THSoundEffect mWaterfallSound;

		internal THSoundEffect mZipChargeSound;

		internal THSoundEffect mEnterUdugDoorSound;

		internal THSoundEffect mSecretWorldEntranceSound;

		internal THSoundEffect mSaveStationActivateSound;

		internal THSoundEffect mMetallicPingSound;

		internal THSoundEffect mGlitchRepelSound;

		internal THSoundEffect mFireWallSound;

		internal THSoundEffect mForceFieldDeactivateSound;

		internal THSoundEffect mGenericExplosionSound;

		internal THSoundEffect mGenericSelectSound;

		internal THSoundEffect mGenericConfirmSound;

		internal THSoundEffect mGenericBackSound;

		internal THSoundEffect mEnterTextSound;

		internal THSoundEffect mGenericInvalidSound;

		internal THSoundEffect mWeaponSelectSound;

		internal THSoundEffect mNanogateSwirlSound;

		internal THSoundEffect mNanogateLeaveSound;

		internal THSoundEffect mTeletypeBlipSound;

		internal THSoundEffect mKeyboardSound;

		internal THSoundEffect mWindowSlideSound;

		internal THSoundEffect mDrillSound;

		internal THSoundEffect mGlitchRaySound;

		internal THSoundEffect mAddressDisruptorSound;

		internal THSoundEffect mGlitchDestructSound;

		internal THSoundEffect mFlameThrower1Sound;

		internal THSoundEffect mFlameThrower2Sound;

		internal THSoundEffect mTendrilsEmergeSound;

		internal THSoundEffect mTendrilsRetractSound;

		internal THSoundEffect mIonBeamSound;

		internal THSoundEffect mTriConeSound;

		internal THSoundEffect mWallTraceSound;

		internal THSoundEffect mShardsSound;

		internal THSoundEffect mDistortionFieldSound;

		internal THSoundEffect mLightningGunSound;

		internal THSoundEffect mLaserTargetSound;

		internal THSoundEffect mFatBeamFireSound;

		internal THSoundEffect mFootstepSound;

		internal THSoundEffect mWallTeleportBeginSound;

		internal THSoundEffect mWallTeleportSuccessSound;

		internal THSoundEffect mWallTeleportFailureSound;

		internal THSoundEffect mWallTeleportChargeSound;

		internal THSoundEffect mAirTeleportSuccessSound;

		internal THSoundEffect mOverclockSound;

		internal THSoundEffect mDroneDrillSound;

		internal THSoundEffect mBreathMeterSound;

		internal THSoundEffect mLowHealthBeepSound;

		/// <summary>
		/// Cache keyed by sound name. CreateSoundEffect fills it, and the game-pause, resume and
		/// stop-all loops walk every entry in it.
		/// </summary>
		protected Dictionary<string, THSoundEffect> mSoundEffects;

		/// <summary>
		/// The soundtrack is loaded at construction, so Soundtrack.xml must be readable before
		/// LoadContent. If two tracks share an mName, the later one wins in mSoundTrack, but both
		/// stay in mTracks for index-based PlaySong.
		/// </summary>
		internal THAudio()
		{
			this.mSoundTrackData = (THSoundTrackData)THXMLDataLoader.Deserialize("Content/XML/Soundtrack.xml", typeof(THSoundTrackData));
			this.mSoundTrack = new Dictionary<string, THTrackListing>();
			foreach (THTrackListing soundTrack in this.mSoundTrackData.mTracks)
			{
				this.mSoundTrack[soundTrack.mName] = soundTrack;
			}
			// Beat timing starts when the object is constructed, not when a song starts.
			this.mMusicStopWatch = Stopwatch.StartNew();
			this.mSoundEffects = new Dictionary<string, THSoundEffect>();
		}

		/// <summary>
		/// In this class it only returns early when there is no settings data. LoadContent and
		/// SetMusicVolume both call it, so an override's work runs at those points.
		/// </summary>
		internal virtual void ApplySettings()
		{
			if (DalviLin.mGame.GetSettingsData() == null)
			{
				return;
			}
		}

		internal virtual void LoadContent()
		{
			THDebug.Print(THLogPriority.INFO, "Loading audio content.");

			// Settings are applied before any effect is created.
			this.ApplySettings();

			// The one-argument overload gives a cap of 1. Where a number is passed, it is the
			// maximum number of simultaneous instances.
			this.mCloseDoorSound = this.CreateSoundEffect("CloseDoor");
			this.mOpenDoorSound = this.CreateSoundEffect("OpenDoor");
			this.mDialogOpenSound = this.CreateSoundEffect("DialogOpen", 2);
			this.mDialogCloseSound = this.CreateSoundEffect("DialogClose", 2);
			this.mDroneErrorSound = this.CreateSoundEffect("DroneError", 2);
			this.mDroneTransformSound = this.CreateSoundEffect("DroneTeleport");
			this.mFlipSwitchSound = this.CreateSoundEffect("FlipSwitch");
			this.mHackDamageSound = this.CreateSoundEffect("GlitchDamage2", 8);
			this.mHackingBeginSound = this.CreateSoundEffect("HackingBegin");
			this.mHackingTargetAcquireSound = this.CreateSoundEffect("HackingTargetAcquire", 4);
			this.mHackSuccessSound = this.CreateSoundEffect("HackSuccess");
			this.mGlitchDestructSound = this.CreateSoundEffect("GlitchDestruct", 4);
			this.mLaserTargetSound = this.CreateSoundEffect("LaserTarget", 2);
			this.mMetalClang1Sound = this.CreateSoundEffect("MetalClang1", 4);
			this.mPotteryBreakSound = this.CreateSoundEffect("PotteryBreak", 2);
			this.mSlidingDoorOpenSound = this.CreateSoundEffect("SlidingDoorOpen");
			this.mSlidingDoorHitTopSound = this.CreateSoundEffect("SlidingDoorHitTop", 2);
			this.mSplashSound = this.CreateSoundEffect("Splash", 2);
			this.mThudSound = this.CreateSoundEffect("Thud", 4);
			this.mUndergroundExplosionSound = this.CreateSoundEffect("UndergroundExplosion", 2);

			// A separate InsectBuzz object, so looping it does not affect the cached
			// mInsectBuzzSound made below from the same name.
			this.mApocalypseBuzzSound = this.CreateUniqueSoundEffect("InsectBuzz", 1);
			this.mApocalypseBuzzSound.SetLooped(true);

			// Some looped effects are paused right after SetLooped, while others such as
			// BreachAttractor and DroneFly are only set to loop.
			this.mBayDoorOpenLoopSound = this.CreateSoundEffect("BayDoorOpenLoop");
			this.mBayDoorOpenLoopSound.SetLooped(true);
			this.mBayDoorOpenLoopSound.Pause();

			this.mBreachAttractorSound = this.CreateSoundEffect("BreachAttractor");
			this.mBreachAttractorSound.SetLooped(true);

			this.mDroneFlySound = this.CreateSoundEffect("DroneFly");
			this.mDroneFlySound.SetLooped(true);

			this.mGlitchRaySound = this.CreateSoundEffect("RapidDeepBlips");
			this.mGlitchRaySound.SetLooped(true);

			// Same sound name as the unique buzz above, but this one goes through the cache and so
			// is reached by the pause and stop loops.
			this.mInsectBuzzSound = this.CreateSoundEffect("InsectBuzz", 1);
			this.mInsectBuzzSound.SetLooped(true);

			this.mInsectBuzzSound2 = this.CreateSoundEffect("InsectBuzz2");
			this.mInsectBuzzSound2.SetLooped(true);

			this.mZipChargeSound = this.CreateSoundEffect("ZipCharge");
			this.mZipChargeSound.SetLooped(true);

			this.mWaterfallSound = this.CreateSoundEffect("Waterfall");
			this.mWaterfallSound.SetLooped(true);
			// The volume is halved before the pause, so the effect keeps that level when something
			// later resumes it.
			this.mWaterfallSound.SetVolume(0.5f);
			this.mWaterfallSound.Pause();

			this.mEnterUdugDoorSound = this.CreateSoundEffect("EnterDoor", 2);
			this.mSecretWorldEntranceSound = this.CreateSoundEffect("SecretWorldEntrance", 2);
			this.mSaveStationActivateSound = this.CreateSoundEffect("SaveStationActivate");
			this.mMetallicPingSound = this.CreateSoundEffect("MetallicPing", 4);
			this.mGlitchRepelSound = this.CreateSoundEffect("GlitchRepel", 4);
			this.mFireWallSound = this.CreateSoundEffect("FireWall1", 2);
			this.mForceFieldDeactivateSound = this.CreateSoundEffect("ForceFieldDeactivate");
			this.mGenericExplosionSound = this.CreateSoundEffect("GenericExplosion1", 2);
			this.mGenericSelectSound = this.CreateSoundEffect("GenericSelect", 2);
			this.mGenericConfirmSound = this.CreateSoundEffect("GenericConfirm", 2);
			this.mGenericBackSound = this.CreateSoundEffect("GenericBack", 2);
			this.mEnterTextSound = this.CreateSoundEffect("EnterText", 2);
			this.mGenericInvalidSound = this.CreateSoundEffect("Invalid", 2);
			this.mWeaponSelectSound = this.CreateSoundEffect("WeaponSelect", 2);
			this.mNanogateSwirlSound = this.CreateSoundEffect("NanogateSwirl");
			this.mNanogateLeaveSound = this.CreateSoundEffect("NanogateLeave");

			this.mTeletypeBlipSound = this.CreateSoundEffect("TeletypeBlip1", 2);
			this.mKeyboardSound = this.CreateSoundEffect("Keyboard", 8);
			this.mWindowSlideSound = this.CreateSoundEffect("WindowSlide", 3);

			this.mTendrilsEmergeSound = this.CreateSoundEffect("TendrilsEmerge");
			this.mTendrilsRetractSound = this.CreateSoundEffect("TendrilsRetract");
			this.mWallTraceSound = this.CreateSoundEffect("WallTrace", 2);
			this.mShardsSound = this.CreateSoundEffect("Shards", 2);
			this.mFatBeamFireSound = this.CreateSoundEffect("FatBeamFire", 2);
			this.mFootstepSound = this.CreateSoundEffect("TraceFootStep", 3);
			this.mWallTeleportBeginSound = this.CreateSoundEffect("WallTeleportBegin", 2);
			this.mWallTeleportSuccessSound = this.CreateSoundEffect("WallTeleportSuccess", 2);
			this.mWallTeleportFailureSound = this.CreateSoundEffect("WallTeleportFailure");
			this.mAirTeleportSuccessSound = this.CreateSoundEffect("AirTeleportSuccess", 2);
			this.mOverclockSound = this.CreateSoundEffect("Overclock", 2);

			this.mBreathMeterSound = this.CreateSoundEffect("BreathMeter", 2);
			this.mLowHealthBeepSound = this.CreateSoundEffect("LowHealthBeep", 2);

			// Looped sounds.
			this.mDrillSound = this.CreateSoundEffect("DrillLoop");
			this.mDrillSound.SetLooped(true);
			this.mDrillSound.Pause();

			this.mAddressDisruptorSound = this.CreateSoundEffect("AddressDisruptor");
			this.mAddressDisruptorSound.SetLooped(true);
			this.mAddressDisruptorSound.Pause();

			this.mFlameThrower1Sound = this.CreateSoundEffect("Flamethrower1");
			this.mFlameThrower1Sound.SetLooped(true);
			this.mFlameThrower1Sound.Pause();

			this.mFlameThrower2Sound = this.CreateSoundEffect("Flamethrower2");
			this.mFlameThrower2Sound.SetLooped(true);
			this.mFlameThrower2Sound.Pause();

			this.mIonBeamSound = this.CreateSoundEffect("IonBeam");
			this.mIonBeamSound.SetLooped(true);
			this.mIonBeamSound.Pause();

			this.mTriConeSound = this.CreateSoundEffect("TriCone");
			this.mTriConeSound.SetLooped(true);
			this.mTriConeSound.Pause();

			this.mDistortionFieldSound = this.CreateSoundEffect("DistortionField");
			this.mDistortionFieldSound.SetLooped(true);
			this.mDistortionFieldSound.Pause();

			this.mLightningGunSound = this.CreateSoundEffect("LightningGun");
			this.mLightningGunSound.SetLooped(true);
			this.mLightningGunSound.Pause();

			this.mWallTeleportChargeSound = this.CreateSoundEffect("WallTeleportCharge");
			this.mWallTeleportChargeSound.SetLooped(true);
			this.mWallTeleportChargeSound.Pause();

			this.mDroneDrillSound = this.CreateSoundEffect("DroneDrill");
			this.mDroneDrillSound.SetLooped(true);
			this.mDroneDrillSound.Pause();
		}

		internal virtual void Shutdown()
		{
		}

		/// <summary>
		/// Returns null for an unknown name. A null songName throws from ContainsKey, which is why
		/// GetCurrentTrack checks first.
		/// </summary>
		internal THTrackListing GetTrack(string songName)
		{
			THTrackListing trackListing;
			if (this.mSoundTrack.ContainsKey(songName))
			{
				trackListing = this.mSoundTrack[songName];
			}
			else
			{
				trackListing = null;
			}
			return trackListing;
		}

		internal THTrackListing GetCurrentTrack()
		{
			THTrackListing trackListing;
			// A null or empty current name returns null before any dictionary lookup.
			if (!string.IsNullOrEmpty(this.mCurrentSongName))
			{
				trackListing = this.GetTrack(this.mCurrentSongName);
			}
			else
			{
				trackListing = null;
			}
			return trackListing;
		}

		internal int GetSongCount()
		{
			List<THTrackListing> tracks = this.mSoundTrackData.mTracks;
			return tracks.Count;
		}

		/// <summary>
		/// An index at or past the track count is ignored. Muffling and vocal mix are passed as 0.
		/// </summary>
		internal void PlaySong(int index, bool repeat = true)
		{
			List<THTrackListing> tracks = this.mSoundTrackData.mTracks;
			if (index < tracks.Count)
			{
				this.PlaySong(this.mSoundTrackData.mTracks[index].mName, repeat, 0f, 0f);
			}
		}

		/// <summary>
		/// Empty in this class. It changes neither mMusicState nor mCurrentSongName, so calls from
		/// QueueSong and Update do only what an override adds.
		/// </summary>
		internal virtual void PlaySong(string songName, bool repeat, float muffling = 0f, float vocalMix = 0f)
		{
		}

		/// <summary>
		/// Outside a fade, the song starts at once. During a fade, asking for the current song
		/// restarts it immediately, while another song is stored for Update to start when the fade
		/// ends. Asking again for the name already queued keeps the stored repeat, muffling and
		/// vocal mix.
		/// </summary>
		internal virtual void QueueSong(string songName, bool repeat, float muffling = 0f, float vocalMix = 0f)
		{
			switch (this.mMusicState)
			{
				case THMusicState.LOADING:
				case THMusicState.PLAYING:
				case THMusicState.STOPPED:
				case THMusicState.PAUSED:
					this.PlaySong(songName, repeat, muffling, vocalMix);
					break;
				case THMusicState.FADING_OUT:
					if (songName == this.mCurrentSongName)
					{
						this.PlaySong(songName, repeat, muffling, vocalMix);
					}
					else if (this.mQueuedSongName != songName)
					{
						this.mQueuedSongName = songName;
						this.mQueuedSongRepeat = repeat;
						this.mQueuedSongMuffling = muffling;
						this.mQueuedSongVocalMix = vocalMix;
					}
					break;
			}
		}

		internal virtual void PauseSong()
		{
			this.mMusicState = THMusicState.PAUSED;
		}

		internal virtual void StopSong()
		{
			this.mMusicState = THMusicState.STOPPED;
		}

		/// <summary>
		/// Duration is in frames, for example DEFAULT_FADE_FRAMES. A fade already running is not
		/// restarted, and a stopped song is left alone. A duration of 0 ends the fade on the next
		/// Update, before the volume ratio would divide by it.
		/// </summary>
		internal virtual void FadeOutSong(float duration)
		{
			switch (this.mMusicState)
			{
				case THMusicState.LOADING:
				case THMusicState.PLAYING:
				case THMusicState.PAUSED:
					this.mMusicState = THMusicState.FADING_OUT;
					this.mFadeOutTicks = duration;
					this.mTotalFadeOutTicks = duration;
					break;
				case THMusicState.FADING_OUT:
				case THMusicState.STOPPED:
					break;
			}
		}

		/// <summary>
		/// Stores the value unclamped, then reapplies settings so an override of ApplySettings can
		/// use it.
		/// </summary>
		internal void SetMusicVolume(float volume)
		{
			this.mMusicVolume = volume;
			this.ApplySettings();
		}

		internal float GetMusicVolume()
		{
			return this.mMusicVolume;
		}

		internal virtual void SetSongVolume(float volume)
		{
		}

		internal virtual void ResumeSong()
		{
		}

		internal virtual bool IsMusicPlaying()
		{
			return true;
		}

		internal virtual bool IsMusicPaused()
		{
			return true;
		}

		/// <summary>
		/// Falls back to 45 frames per beat, which equals 3600 / SILENCE_BPM, when no track is
		/// current.
		/// </summary>
		internal float GetFramesPerBeat()
		{
			float result;
			if (this.GetCurrentTrack() == null)
			{
				result = 45f;
			}
			else
			{
				result = this.GetCurrentTrack().GetFramesPerBeat();
			}
			return result;
		}

		internal float GetBeatEventCount()
		{
			return this.mBeatEventsFloat;
		}

		internal float GetBeatCount()
		{
			return this.mBeatsSinceSongStart;
		}

		internal float GetBeatCountInt()
		{
			return (float)this.mTotalBeatEventsInt;
		}

		/// <summary>
		/// Holds mBeatsSinceSongStart from before the latest Update, so GetBeatCount minus this
		/// value is the last frame's beat advance.
		/// </summary>
		internal float GetLastBeatCount()
		{
			return this.mLastBeatEventsFloat;
		}

		internal int GetLastBeatCountInt()
		{
			return this.mLastBeatEventsInt;
		}

		internal float GetNonSyncedBeatCount()
		{
			return this.mTotalNonSyncedBeats;
		}

		/// <summary>
		/// Maps beat time onto 0..1 with a sine that completes half a cycle every beatsPerPulse
		/// beats, so one full rise and fall takes 2 * beatsPerPulse beats. phaseOffset is in units
		/// of pi, and amplitude above 1 flattens the peaks at the clamp. Example: beatsPerPulse 2
		/// at beat 1 gives sin(pi/2) = 1, so the result is 1. At beat 2 it gives sin(pi) = 0, so
		/// the result is 0.5.
		/// </summary>
		internal float GetPulseValue(float beatsPerPulse, float amplitude = 1f, float phaseOffset = 0f)
		{
			float sinValue = (float)Math.Sin(this.GetBeatCount() * MathHelper.Pi / beatsPerPulse + MathHelper.Pi * phaseOffset) * amplitude;
			float clippedValue = MathHelper.Clamp(sinValue, -1f, 1f);
			return (clippedValue + 1f) * 0.5f;
		}

		/// <summary>
		/// A cached name is returned as is and maxInstances is ignored, so only the first call for
		/// a name sets its instance cap.
		/// </summary>
		internal virtual THSoundEffect CreateSoundEffect(string name, int maxInstances = 1)
		{
			if (!this.mSoundEffects.ContainsKey(name))
			{
				this.mSoundEffects[name] = new THXNASoundEffect(this, name, maxInstances);
			}
			return this.mSoundEffects[name];
		}

		/// <summary>
		/// Bypasses the cache, so every call makes a new effect that the pause, resume and stop-all
		/// loops never see.
		/// </summary>
		internal virtual THSoundEffect CreateUniqueSoundEffect(string name, int maxInstances = 1)
		{
			return new THXNASoundEffect(this, name, maxInstances);
		}

		/// <summary>
		/// One-argument calls bind here rather than to the optional-parameter overload. This routes
		/// to the virtual version with a cap of 1, so overrides still apply.
		/// </summary>
		internal THSoundEffect CreateSoundEffect(string name)
		{
			return this.CreateSoundEffect(name, 1);
		}

		/// <summary>
		/// An unknown name is cached with a cap of 1 on first use, then played.
		/// </summary>
		internal THSoundEffect PlaySoundEffect(string name)
		{
			THSoundEffect sound = this.CreateSoundEffect(name);
			sound.Play();
			return sound;
		}

		/// <summary>
		/// Only looped effects are touched, and one-shot sounds are left alone. ResumeGame mirrors
		/// this.
		/// </summary>
		internal void PauseGame()
		{
			foreach (KeyValuePair<string, THSoundEffect> entry in this.mSoundEffects)
			{
				THSoundEffect sound = entry.Value;
				if (sound.GetLooped())
				{
					sound.PauseGame();
				}
			}
		}

		internal void ResumeGame()
		{
			foreach (KeyValuePair<string, THSoundEffect> entry in this.mSoundEffects)
			{
				THSoundEffect sound = entry.Value;
				if (sound.GetLooped())
				{
					sound.ResumeGame();
				}
			}
		}

		/// <summary>
		/// Stops every cached effect, looped or not. Unique effects are not in the cache and are
		/// not reached.
		/// </summary>
		internal void StopAllSoundEffects()
		{
			foreach (KeyValuePair<string, THSoundEffect> entry in this.mSoundEffects)
			{
				THSoundEffect sound = entry.Value;
				sound.Stop();
			}
		}

		internal float GetCurrentSongFrames()
		{
			// Stopwatch seconds times 60, which is frames at 60 per second since construction.
			return (float)this.mMusicStopWatch.Elapsed.TotalSeconds * 60f;
		}

		/// <summary>
		/// Beat advance comes from stopwatch time rather than elapsedFrames, so beats follow real
		/// time even when frames run long. elapsedFrames drives only the fade countdown. The return
		/// value is the real-time frames since the previous call.
		/// </summary>
		internal virtual float Update(float elapsedFrames)
		{
			float currentSongFrames = (float)this.mMusicStopWatch.Elapsed.TotalSeconds * 60f;

			// Example: the stopwatch at 2.0 s gives 120 frames. If the last call saw 119,
			// bpmFrames is 1, and at 120 BPM each beat counter gains 1/30.
			float bpmFrames = currentSongFrames - this.mLastMusicFrames;
			this.mLastMusicFrames = currentSongFrames;

			this.mLastBeatsSinceSongStart = this.mBeatsSinceSongStart;
			// Snapshots are taken before the counters advance, so they hold last frame's values.
			this.mLastBeatEventsFloat = this.GetBeatCount();

			if (this.GetCurrentTrack() == null)
			{
				// 45 frames per beat is the same fallback that GetFramesPerBeat uses when no track
				// is current.
				this.mBeatEventsFloat += bpmFrames / 45f;
				this.mBeatsSinceSongStart += bpmFrames / 45f;
				this.mTotalNonSyncedBeats += bpmFrames / 45f;
			}
			else
			{
				this.mBeatEventsFloat += bpmFrames / this.GetCurrentTrack().GetFramesPerBeat();
				this.mBeatsSinceSongStart += bpmFrames / this.GetCurrentTrack().GetFramesPerBeat();
				this.mTotalNonSyncedBeats += bpmFrames / this.GetCurrentTrack().GetFramesPerBeat();
			}

			switch (this.mMusicState)
			{
				case THMusicState.FADING_OUT:
					this.mFadeOutTicks -= elapsedFrames;
					if (this.mFadeOutTicks <= 0f)
					{
						// When the countdown runs out, a queued song is started and the queue is
						// cleared. Otherwise the song stops and the countdown is zeroed.
						if (this.mQueuedSongName != null)
						{
							this.PlaySong(this.mQueuedSongName, this.mQueuedSongRepeat, this.mQueuedSongMuffling, this.mQueuedSongVocalMix);
							this.mQueuedSongName = null;
						}
						else
						{
							this.StopSong();
							this.mFadeOutTicks = 0f;
						}
					}
					else
					{
						// The volume falls linearly. With a 180-frame fade and 60 ticks left,
						// SetSongVolume receives 60 / 180 ≈ 0.33.
						float volumeMult = this.mFadeOutTicks / this.mTotalFadeOutTicks;
						this.SetSongVolume(volumeMult);
					}
					break;
			}

			return bpmFrames;
		}
	}
}
