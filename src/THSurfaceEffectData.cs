using System.Collections.Generic;
using System.Linq;

#if WINDOWS || MACOS || LINUX
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
#elif XBOX360
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
#endif

#if WINDOWS || MACOS || LINUX
namespace WelveRex {
    // Data from which THSurface objects are instanced
    public class THSurfaceEffectData {
        [XmlAttribute("mName")]
        public string mName;
        public float mViscosity;

        // Sound effect definitions
        public string mFootstepSound;
        public string mLandingSound;
        public string mRustleSound;
        public string mDamageSound;
        public string mSplashSound;

        public int mDamage;
        public string mJumpingExplosion;
        public string mSplashExplosion;
        public string mRunningExplosion;
        public string mLandingExplosion;
        public bool mAttachRunningExplosion;

        public string mFootstepParticleSpawner;
        public int mNumFootstepParticles;
        public int mNumLandingParticles;

        public float mRustlePeriod = 20;
        public float mDamagePeriod = 5;
        public float mTimeScale = 1;
        public bool mClipToField = false;
        public bool mDestructsOnTouch = false;
        public bool mCanDrown = false;
    }

    // Holds THSurfaceEffectData settings read from XML
    public class THSurfaceEffectSettings {
        [XmlElement("THSurfaceEffectData")]
        public List<THSurfaceEffectData> mSurfaceEffects; // all surface effect data
    }
}
#endif
