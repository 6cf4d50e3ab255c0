/*
 * Data records for an NPC that XmlSerializer reads: THNPCData holds a character's name, class,
 * allegiance, hit and hack points, art sources, sounds, effects, drops and AI links, with lists of
 * hack options and animation entries. Fields marked XmlAttribute come from attributes, XmlElement
 * lists from repeated child elements of the given name, and other public fields from child
 * elements named after the field. A field the XML leaves out keeps its initializer value. The copy
 * constructor builds a new record from another, with new list objects holding the same items.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// One hack offered by the NPC: an effect type, its level and a cost override, each read from
    /// an attribute.
    /// </summary>
    public class THNPCHackInfo
    {
        [XmlAttribute("mType")]
        public THHackEffectType mType;

        [XmlAttribute("mHackLevel")]
        public int mHackLevel;

        /// <summary>
        /// Stays -1 when the element has no mCostOverride attribute.
        /// </summary>
        [XmlAttribute("mCostOverride")]
        public int mCostOverride = -1;

    };

    /// <summary>
    /// Pairs an animation type string with an animation name, both read from attributes.
    /// </summary>
    public class THNPCAnimationEntry
    {
        [XmlAttribute("mType")]
        public string mType;

        [XmlAttribute("mName")]
        public string mName;
    };

    public class THNPCData
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances, and
        /// declaring the copy constructor removes the implicit one, so this must stay.
        /// </summary>
        public THNPCData()
        {
        }

        /// <summary>
        /// Copies field by field; each field declared below is assigned here, so a new field needs
        /// its own line here or copies keep only its initializer value.
        /// </summary>
        public THNPCData(THNPCData other)
        {
            mName = other.mName;
            mClass = other.mClass;

            mAllegiance = other.mAllegiance;
            mHitPoints = other.mHitPoints;

            mHackPoints = other.mHackPoints;

            mPersistent = other.mPersistent;

            mHardness = other.mHardness;
            mHackLevel = other.mHackLevel;
            mThreatLevel = other.mThreatLevel;

            mMultiSpriteXML = other.mMultiSpriteXML;
            mProxySpriteSheet = other.mProxySpriteSheet;
            mSpriteSheet = other.mSpriteSheet;
            mSpinePath = other.mSpinePath;
            mSpineIsBinary = other.mSpineIsBinary;
            mColorScheme = other.mColorScheme;

            mHackable = other.mHackable;
            mIdleAnim = other.mIdleAnim;

            mHurtSound = other.mHurtSound;

            // A null list stays null in the copy; otherwise the copy gets a new list of the same
            // items, so adding or removing entries leaves the source list unchanged.
            if (other.mAdditionalSounds != null)
            {
                mAdditionalSounds = new List<THSoundEffectEntryData>(other.mAdditionalSounds.Count);
                mAdditionalSounds.AddRange(other.mAdditionalSounds);
            }

            if (other.mAnimations != null)
            {
                // THNPCAnimationEntry is a class, so both records share the same entry objects;
                // changing one entry's fields shows in both.
                mAnimations = new List<THNPCAnimationEntry>(other.mAnimations.Count);
                mAnimations.AddRange(other.mAnimations);
            }

            if (other.mHackInfo != null)
            {
                // THNPCHackInfo is a class as well, so hack entries are shared between source and
                // copy.
                mHackInfo = new List<THNPCHackInfo>(other.mHackInfo.Count);
                mHackInfo.AddRange(other.mHackInfo);
            }

            if (other.mActions != null)
            {
                mActions = new List<THAIActionData>(other.mActions.Count);
                mActions.AddRange(other.mActions);
            }

            mDoDamageGlow = other.mDoDamageGlow;
            mPulseColor = other.mPulseColor;
            mPulseRate = other.mPulseRate;

            mSpeedFactor = other.mSpeedFactor;
            mStunResistance = other.mStunResistance;
            mKnockbackResistance = other.mKnockbackResistance;
            mDamageImpact = other.mDamageImpact;


            mDeathExplosion = other.mDeathExplosion;
            mDeathDistortion = other.mDeathDistortion;
            mDeathShatter = other.mDeathShatter;
            mDeathDuration = other.mDeathDuration;
            mDeathExplosionPeriod = other.mDeathExplosionPeriod;
            mHealthDropChance = other.mHealthDropChance;
            mHealthDropPoints = other.mHealthDropPoints;
            mNanoDropPoints = other.mNanoDropPoints;

            mGlitchNPC = other.mGlitchNPC;
            mGlitchVisual = other.mGlitchVisual;
            mMountable = other.mMountable;

            // Weapon, AI and locomotor data are assigned directly; no deep copy is made here.
            mMeleeWeapon = other.mMeleeWeapon;
            mAIData = other.mAIData;

            mLocomotorData = other.mLocomotorData;
        }

        [XmlAttribute("mName")]
        public string mName;

        [XmlAttribute("mClass")]
        public string mClass;

        /// <summary>
        /// FOE unless the XML gives an mAllegiance attribute.
        /// </summary>
        [XmlAttribute("mAllegiance")]
        public THAllegiance mAllegiance = THAllegiance.FOE;

        [XmlAttribute("mHitPoints")]
        public int mHitPoints = 1;

        [XmlAttribute("mHackPoints")]
        public int mHackPoints = 100;

        /// <summary>
        /// Fields without attributes are read from child elements named after the field.
        /// </summary>
        public bool mPersistent;

        public int mHardness;
        public int mHackLevel;

        public float mThreatLevel = 1f;

        public string mMultiSpriteXML;
        public string mProxySpriteSheet;
        public string mSpriteSheet;
        public string mSpinePath;
        public bool mSpineIsBinary = false;
        public string mColorScheme;

        public bool mHackable = true;

        public string mIdleAnim = null;

        public string mHurtSound = null;

        /// <summary>
        /// Each mAdditionalSound child element adds one entry; the copy constructor treats a null
        /// list as absent.
        /// </summary>
        [XmlElement("mAdditionalSound")]
        public List<THSoundEffectEntryData> mAdditionalSounds;

        /// <summary>
        /// Each mAnimation child element adds one THNPCAnimationEntry.
        /// </summary>
        [XmlElement("mAnimation")]
        public List<THNPCAnimationEntry> mAnimations;

        public bool mDoDamageGlow = false;

        public Vector4 mPulseColor = Vector4.Zero;
        public float mPulseRate = 1f;

        public float mSpeedFactor = 1f;

        public float mStunResistance = 0f;
        public float mKnockbackResistance = 0f;
        public string mDamageImpact = null;

        public string mDeathExplosion = null;
        public string mDeathDistortion = null;
        public string mDeathShatter = null;
        public float mDeathDuration;
        public float mDeathExplosionPeriod;

        /// <summary>
        /// A 0.2 chance applies unless the XML sets mHealthDropChance; both point counts default to
        /// -1.
        /// </summary>
        public float mHealthDropChance = 0.2f;
        public int mHealthDropPoints = -1;

        public int mNanoDropPoints = -1;

        public string mGlitchNPC;
        public string mGlitchVisual = "NPCCorruptionGlitch";

        public bool mMountable;

        /// <summary>
        /// Each THNPCHackInfo child element adds one hack option.
        /// </summary>
        [XmlElement("THNPCHackInfo")]
        public List<THNPCHackInfo> mHackInfo;

        public THWeaponData mMeleeWeapon;

        public THAIData mAIData;
        public THLocomotorData mLocomotorData;

        /// <summary>
        /// Each THAIActionData child element adds one action entry.
        /// </summary>
        [XmlElement("THAIActionData")]
        public List<THAIActionData> mActions;
    }
}
