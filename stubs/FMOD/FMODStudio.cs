// Stand-in for the FMOD Studio 2.x C# API (namespace FMOD.Studio), written from the calls in
// src/THFMODAudio.cs and src/THFMODSoundEffect.cs. No registry serves FMOD and no audio device is
// rebuilt: nothing is heard, but every instance keeps its play state (started, paused, stopped)
// and callback, and its timeline runs on the real clock, so the game's queries and callbacks
// behave as with sound. Volume, pitch and parameter values are checked and answer OK, but are not
// kept, as nothing reads them back.
//
// Banks. loadBankFile opens the path as given (relative paths resolve against the working
// directory, as FMOD does). A missing file answers ERR_FILE_NOTFOUND. An existing file loads; it
// is read as plain UTF-8 text, one declaration per line, and every other line (a real binary
// bank, '#' comments, blank lines) is skipped, so such a bank loads but declares nothing:
//
//     bus:/Music
//     event:/Music/AV2_8AggressiveLooped loop length=96 bpm=120 timesig=4/4 param=Muffling param=Mix marker=32
//     event:/SoundEffects/Jump length=0.4
//
//   bus:/<path>    a bus that getBus finds ("bus:/" itself, the master bus, always exists).
//   event:/<path>  an event that getEvent finds, followed by optional words:
//     length=<s>   timeline length in seconds. Without it an instance plays until it is stopped.
//     loop         the timeline wraps at length instead of stopping there.
//     bpm=<n>      tempo: a TIMELINE_BEAT callback fires every 60/n seconds from time 0.
//     timesig=<u>/<l>  time signature for the beats' bar and beat numbers (default 4/4).
//     param=<name> a parameter getParameterDescriptionByName finds (repeatable).
//     marker=<s>   a TIMELINE_MARKER callback at that time in seconds (repeatable).
//
// Events and buses of all loaded banks share one set of paths; any other path answers
// ERR_EVENT_NOTFOUND (so THFMODSoundEffect logs the sound and keeps an empty pool, and
// THFMODAudio.PlaySong finds no event handle). Callbacks fire from System.update, as in FMOD:
// STARTED on the first update after start, then markers and beats as the timeline passes them.

using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Globalization;
using global::System.IO;
using global::System.Runtime.InteropServices;

namespace FMOD.Studio
{
    [global::System.Flags]
    public enum INITFLAGS : uint
    {
        NORMAL = 0,
    }

    [global::System.Flags]
    public enum LOAD_BANK_FLAGS : uint
    {
        NORMAL = 0,
    }

    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE,
    }

    public enum PLAYBACK_STATE
    {
        PLAYING,
        STOPPED,
        STARTING,
        STOPPING,
    }

    [global::System.Flags]
    public enum EVENT_CALLBACK_TYPE : uint
    {
        STARTED = 0x00000008,
        TIMELINE_MARKER = 0x00000800,
        TIMELINE_BEAT = 0x00001000,
    }

    public delegate RESULT EVENT_CALLBACK(EVENT_CALLBACK_TYPE type, EventInstance eventInstance, global::System.IntPtr parameters);

    public struct PARAMETER_ID
    {
        public uint data1;
        public uint data2;
    }

    public struct PARAMETER_DESCRIPTION
    {
        public PARAMETER_ID id;
    }

    /// <summary>
    /// Handed to a TIMELINE_BEAT callback through its parameters pointer. Bar and beat are
    /// 1-based.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TIMELINE_BEAT_PROPERTIES
    {
        public int bar;
        public int beat;
        public int timesignaturelower;
    }

    #region Handles

    public struct System
    {
        internal StudioSystemState mState;

        public static RESULT create(out System system)
        {
            system = new System();
            system.mState = new StudioSystemState();
            return RESULT.OK;
        }

        public RESULT getCoreSystem(out FMOD.System coreSystem)
        {
            coreSystem = new FMOD.System();
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            coreSystem.mState = mState.mCoreSystem;
            return RESULT.OK;
        }

        public RESULT initialize(int maxChannels, INITFLAGS studioFlags, FMOD.INITFLAGS flags, global::System.IntPtr extraDriverData)
        {
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            mState.mClock.Restart();
            return RESULT.OK;
        }

        public RESULT loadBankFile(string fileName, LOAD_BANK_FLAGS flags, out Bank bank)
        {
            bank = new Bank();
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (!File.Exists(fileName))
            {
                return RESULT.ERR_FILE_NOTFOUND;
            }
            bank.mState = mState.LoadBank(fileName);
            return RESULT.OK;
        }

        public RESULT getBus(string path, out Bus bus)
        {
            bus = new Bus();
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (!mState.mBuses.TryGetValue(path, out bus.mState))
            {
                return RESULT.ERR_EVENT_NOTFOUND;
            }
            return RESULT.OK;
        }

        public RESULT getEvent(string path, out EventDescription eventDescription)
        {
            eventDescription = new EventDescription();
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (!mState.mEvents.TryGetValue(path, out eventDescription.mState))
            {
                return RESULT.ERR_EVENT_NOTFOUND;
            }
            return RESULT.OK;
        }

        public RESULT setListenerAttributes(int listener, FMOD.ATTRIBUTES_3D attributes)
        {
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            return RESULT.OK;
        }

        /// <summary>
        /// Advances every live instance by the real time since the last update and fires their
        /// callbacks.
        /// </summary>
        public RESULT update()
        {
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            mState.Update();
            return RESULT.OK;
        }
    }

    public struct Bank
    {
        internal BankState mState;
    }

    public struct Bus
    {
        internal BusState mState;

        public RESULT setVolume(float volume)
        {
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            return RESULT.OK;
        }
    }

    public struct EventDescription
    {
        internal EventDescriptionState mState;

        public bool hasHandle()
        {
            return mState != null;
        }

        public RESULT createInstance(out EventInstance instance)
        {
            instance = new EventInstance();
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            instance.mState = new EventInstanceState(mState);
            mState.mSystem.mInstances.Add(instance.mState);
            return RESULT.OK;
        }

        public RESULT getParameterDescriptionByName(string name, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = new PARAMETER_DESCRIPTION();
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (!mState.mParameters.Contains(name))
            {
                return RESULT.ERR_EVENT_NOTFOUND;
            }
            parameter.id = mState.mSystem.GetParameterID(name);
            return RESULT.OK;
        }
    }

    public struct EventInstance
    {
        internal EventInstanceState mState;

        public bool hasHandle()
        {
            return mState != null;
        }

        /// <summary>
        /// False once the handle is cleared, or once a released instance has stopped (FMOD then
        /// destroys it).
        /// </summary>
        public bool isValid()
        {
            return mState != null && !mState.IsDestroyed();
        }

        public void clearHandle()
        {
            mState = null;
        }

        public RESULT release()
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            mState.mReleased = true;
            return RESULT.OK;
        }

        /// <summary>
        /// Starts the instance, or restarts it from the beginning if it is already playing.
        /// </summary>
        public RESULT start()
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            mState.mPlaybackState = PLAYBACK_STATE.STARTING;
            mState.mPosition = 0f;
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (mState.mPlaybackState != PLAYBACK_STATE.STOPPED)
            {
                // A fade-out takes until the next update; an immediate stop is done at once.
                mState.mPlaybackState = mode == STOP_MODE.IMMEDIATE ? PLAYBACK_STATE.STOPPED : PLAYBACK_STATE.STOPPING;
            }
            return RESULT.OK;
        }

        public RESULT setParameterByID(PARAMETER_ID id, float value, bool ignoreSeekSpeed)
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            string name = mState.mDescription.mSystem.GetParameterName(id);
            if (name == null || !mState.mDescription.mParameters.Contains(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            return RESULT.OK;
        }

        public RESULT setCallback(EVENT_CALLBACK callback, EVENT_CALLBACK_TYPE callbackMask)
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            mState.mCallback = callback;
            mState.mCallbackMask = callbackMask;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            return RESULT.OK;
        }

        public RESULT setPitch(float pitch)
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            return RESULT.OK;
        }

        public RESULT setPaused(bool paused)
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            mState.mPaused = paused;
            return RESULT.OK;
        }

        public RESULT getPaused(out bool paused)
        {
            paused = false;
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            paused = mState.mPaused;
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            state = PLAYBACK_STATE.STOPPED;
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state = mState.mPlaybackState;
            return RESULT.OK;
        }

        public RESULT set3DAttributes(FMOD.ATTRIBUTES_3D attributes)
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            return RESULT.OK;
        }
    }

    #endregion

    #region State behind the handles

    internal class StudioSystemState
    {
        internal FMOD.CoreSystemState mCoreSystem = new FMOD.CoreSystemState();
        internal Dictionary<string, EventDescriptionState> mEvents = new Dictionary<string, EventDescriptionState>();
        internal Dictionary<string, BusState> mBuses = new Dictionary<string, BusState>();
        internal List<EventInstanceState> mInstances = new List<EventInstanceState>();
        internal List<string> mParameterNames = new List<string>();
        internal Stopwatch mClock = new Stopwatch();
        private double mLastUpdateSeconds;

        internal StudioSystemState()
        {
            mBuses["bus:/"] = new BusState();
        }

        /// <summary>
        /// Parameter IDs are unique per parameter name across the system; data1 is the name's
        /// index and never uint.MaxValue.
        /// </summary>
        internal PARAMETER_ID GetParameterID(string name)
        {
            int index = mParameterNames.IndexOf(name);
            if (index < 0)
            {
                index = mParameterNames.Count;
                mParameterNames.Add(name);
            }
            PARAMETER_ID id = new PARAMETER_ID();
            id.data1 = (uint)index;
            return id;
        }

        internal string GetParameterName(PARAMETER_ID id)
        {
            if (id.data2 != 0 || id.data1 >= (uint)mParameterNames.Count)
            {
                return null;
            }
            return mParameterNames[(int)id.data1];
        }

        internal BankState LoadBank(string fileName)
        {
            BankState bank = new BankState();
            foreach (string rawLine in File.ReadAllLines(fileName))
            {
                string[] words = rawLine.Split(new char[] { ' ', '\t' }, global::System.StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0].StartsWith("bus:/"))
                {
                    if (!mBuses.ContainsKey(words[0]))
                    {
                        mBuses[words[0]] = new BusState();
                    }
                }
                else if (words[0].StartsWith("event:/"))
                {
                    EventDescriptionState description = new EventDescriptionState();
                    description.mSystem = this;
                    description.mPath = words[0];
                    for (int i = 1; i < words.Length; i++)
                    {
                        ReadEventWord(description, words[i]);
                    }
                    description.mMarkers.Sort();
                    mEvents[description.mPath] = description;
                }
            }
            return bank;
        }

        private static void ReadEventWord(EventDescriptionState description, string word)
        {
            int equals = word.IndexOf('=');
            string key = equals < 0 ? word : word.Substring(0, equals);
            string value = equals < 0 ? "" : word.Substring(equals + 1);
            switch (key)
            {
                case "loop":
                    description.mLoop = true;
                    break;
                case "length":
                    description.mLength = float.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "bpm":
                    description.mBPM = float.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "timesig":
                    string[] parts = value.Split('/');
                    description.mBeatsPerBar = int.Parse(parts[0], CultureInfo.InvariantCulture);
                    description.mTimeSignatureLower = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    break;
                case "param":
                    description.mParameters.Add(value);
                    break;
                case "marker":
                    description.mMarkers.Add(float.Parse(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        internal void Update()
        {
            double now = mClock.Elapsed.TotalSeconds;
            float elapsed = (float)(now - mLastUpdateSeconds);
            mLastUpdateSeconds = now;

            // Copied, because a callback may create instances.
            EventInstanceState[] instances = mInstances.ToArray();
            foreach (EventInstanceState instance in instances)
            {
                instance.Update(elapsed);
            }
            mInstances.RemoveAll(instance => instance.IsDestroyed());
        }
    }

    internal class BankState
    {
    }

    internal class BusState
    {
    }

    internal class EventDescriptionState
    {
        internal StudioSystemState mSystem;
        internal string mPath;
        internal float mLength;
        internal bool mLoop;
        internal float mBPM;
        internal int mBeatsPerBar = 4;
        internal int mTimeSignatureLower = 4;
        internal HashSet<string> mParameters = new HashSet<string>();
        internal List<float> mMarkers = new List<float>();
    }

    internal class EventInstanceState
    {
        internal EventDescriptionState mDescription;
        internal PLAYBACK_STATE mPlaybackState = PLAYBACK_STATE.STOPPED;
        internal bool mPaused;
        internal bool mReleased;
        internal float mPosition;
        internal EVENT_CALLBACK mCallback;
        internal EVENT_CALLBACK_TYPE mCallbackMask;

        internal EventInstanceState(EventDescriptionState description)
        {
            mDescription = description;
        }

        internal bool IsDestroyed()
        {
            return mReleased && mPlaybackState == PLAYBACK_STATE.STOPPED;
        }

        internal void Update(float elapsed)
        {
            switch (mPlaybackState)
            {
                case PLAYBACK_STATE.STOPPING:
                    mPlaybackState = PLAYBACK_STATE.STOPPED;
                    return;
                case PLAYBACK_STATE.STOPPED:
                    return;
            }
            if (mPaused)
            {
                return;
            }
            if (mPlaybackState == PLAYBACK_STATE.STARTING)
            {
                // The timeline starts running from the next update on.
                mPlaybackState = PLAYBACK_STATE.PLAYING;
                Fire(EVENT_CALLBACK_TYPE.STARTED, global::System.IntPtr.Zero);
                return;
            }
            float from = mPosition;
            float to = from + elapsed;
            float length = mDescription.mLength;
            // A loop region wraps as often as the elapsed time covers it; without one the
            // instance stops at the end of its timeline.
            while (length > 0f && to >= length && mPlaybackState == PLAYBACK_STATE.PLAYING)
            {
                PassTimeline(from, length);
                if (!mDescription.mLoop)
                {
                    mPlaybackState = PLAYBACK_STATE.STOPPED;
                    mPosition = length;
                    return;
                }
                from = 0f;
                to -= length;
            }
            if (mPlaybackState == PLAYBACK_STATE.PLAYING)
            {
                PassTimeline(from, to);
                mPosition = to;
            }
        }

        /// <summary>
        /// Fires the markers and beats whose time t lies in [from, to).
        /// </summary>
        private void PassTimeline(float from, float to)
        {
            foreach (float marker in mDescription.mMarkers)
            {
                if (marker >= from && marker < to)
                {
                    Fire(EVENT_CALLBACK_TYPE.TIMELINE_MARKER, global::System.IntPtr.Zero);
                }
            }
            if (mDescription.mBPM > 0f)
            {
                float secondsPerBeat = 60f / mDescription.mBPM;
                int first = (int)global::System.Math.Ceiling(from / secondsPerBeat);
                for (int index = first; index * secondsPerBeat < to; index++)
                {
                    TIMELINE_BEAT_PROPERTIES beat = new TIMELINE_BEAT_PROPERTIES();
                    beat.bar = index / mDescription.mBeatsPerBar + 1;
                    beat.beat = index % mDescription.mBeatsPerBar + 1;
                    beat.timesignaturelower = mDescription.mTimeSignatureLower;
                    global::System.IntPtr parameters = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TIMELINE_BEAT_PROPERTIES)));
                    try
                    {
                        Marshal.StructureToPtr(beat, parameters, false);
                        Fire(EVENT_CALLBACK_TYPE.TIMELINE_BEAT, parameters);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(parameters);
                    }
                }
            }
        }

        private void Fire(EVENT_CALLBACK_TYPE type, global::System.IntPtr parameters)
        {
            if (mCallback != null && (mCallbackMask & type) != 0)
            {
                EventInstance instance = new EventInstance();
                instance.mState = this;
                mCallback(type, instance, parameters);
            }
        }
    }

    #endregion
}
