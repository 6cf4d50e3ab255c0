// Stand-in for the FMOD core C# API (namespace FMOD, FMOD Studio 2.x wrapper), written from the
// calls in src/THFMODAudio.cs and src/THFMODSoundEffect.cs. No registry serves FMOD, and no audio
// device is rebuilt here: nothing is ever heard. Only the members the game calls exist.
// The Studio half (banks, events, instances) is in FMODStudio.cs.

namespace FMOD
{
    /// <summary>
    /// Result codes. Only the codes this stand-in answers exist; their numeric values are not
    /// FMOD's and the game only compares against OK or logs the name.
    /// </summary>
    public enum RESULT
    {
        OK,
        ERR_FILE_NOTFOUND,
        ERR_EVENT_NOTFOUND,
        ERR_INVALID_HANDLE,
        ERR_INVALID_PARAM,
    }

    public enum SPEAKERMODE
    {
        DEFAULT,
        STEREO,
    }

    [global::System.Flags]
    public enum INITFLAGS : uint
    {
        NORMAL = 0,
        VOL0_BECOMES_VIRTUAL = 0x100,
    }

    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR forward;
        public VECTOR up;
    }

    /// <summary>
    /// The core system handed out by Studio.System.getCoreSystem. It accepts the software mixer
    /// settings and keeps none, as there is no mixer.
    /// </summary>
    public struct System
    {
        internal CoreSystemState mState;

        public RESULT setSoftwareChannels(int numSoftwareChannels)
        {
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            return RESULT.OK;
        }

        public RESULT setSoftwareFormat(int sampleRate, SPEAKERMODE speakerMode, int numRawSpeakers)
        {
            if (mState == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            return RESULT.OK;
        }

        public RESULT release()
        {
            if (mState == null || mState.mReleased)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            mState.mReleased = true;
            return RESULT.OK;
        }
    }

    internal class CoreSystemState
    {
        internal bool mReleased;
    }
}
