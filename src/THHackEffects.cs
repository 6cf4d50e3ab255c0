/*
 * Loads hack effect records from an XML file into a lookup keyed by effect type, and builds timed
 * effects from them. The factory reads the settings once in its constructor. Later calls find a
 * record by type and wrap it in a THHackEffect, which copies the record's duration and counts it
 * down on each Update until it reports done. Two small classes hold the state and frame counts for
 * double-tap and repeated-press input.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    // data
    
    public class THHackEffectSettings
    {
        /// <summary>
        /// Each THHackEffectData element becomes one list entry; the list stays null when the file
        /// has none, which the factory checks.
        /// </summary>
        [XmlElement("THHackEffectData")]
        public List<THHackEffectData> mHackEffectData = null;
    }
    
    public class THHackEffectData
    {
        [XmlAttribute("mType")]
        public THHackEffectType mType;
        
        [XmlAttribute("mBaseCost")]
        public int mBaseCost = 0;
            
        // -1 for infinite
        [XmlAttribute("mDuration")]
        public float mDuration = -1.0f;
    }

    // behavior   
    
    class THHackEffect
    {
        /// <summary>
        /// The record is shared, not copied; the remaining time is kept in mDuration so the
        /// record's own duration never changes.
        /// </summary>
        internal THHackEffectData mData = null;
        
        // -1 for infinite
        internal float mDuration;
        
        internal THHackEffect(THHackEffectData data)
        {
            mData = data;
            mDuration = data.mDuration;
        }
        
        internal virtual void OnApply(THNPC npc) {}
        internal virtual void OnRemove(THNPC npc) {}
        
        /// <summary>
        /// Zero is not below zero, so the next Update subtracts, hits the done branch and returns
        /// false, even for an effect that started infinite.
        /// </summary>
        internal void Cancel()
        {
            mDuration = 0.0f;
        }
        
        /// <summary>
        /// Returns true while the effect is active. Example: a duration of 10 updated by 4 frames
        /// each time goes to 6, then 2, then -2, which is clamped to 0 and returns false.
        /// </summary>
        internal virtual bool Update(float elapsedFrames)
        {
            // infinite hack?
            if(mDuration < 0.0f) {
                return true;
            }
            
            mDuration -= elapsedFrames;
            
            if(mDuration <= 0.0f) {
                mDuration = 0.0f;
                return false;	// indicates done
            }
            
            return true;
        }
    }
    
    class THHackFactory
    {
        private Dictionary<THHackEffectType, THHackEffectData> mHackEffectDataDictionary;

        internal THHackFactory(ContentManager content, string hacksXMLFile)
        {
            THHackEffectSettings theHackEffectSettings = (THHackEffectSettings)THXMLDataLoader.Deserialize(hacksXMLFile, typeof(THHackEffectSettings));
            mHackEffectDataDictionary = new Dictionary<THHackEffectType, THHackEffectData>();
            if (theHackEffectSettings.mHackEffectData != null)
            {
                // A repeated type overwrites the earlier entry, so the last one in the file wins.
                foreach (THHackEffectData theHackEffectData in theHackEffectSettings.mHackEffectData)
                    mHackEffectDataDictionary[theHackEffectData.mType] = theHackEffectData;
            }            
        }

        internal THHackEffectData GetHackEffectData(THHackEffectType name)
        {
            if (mHackEffectDataDictionary.ContainsKey(name))
                return mHackEffectDataDictionary[name];
            return null;
        }

        /// <summary>
        /// Returns null for a type with no loaded record; each call gives a new effect with its own
        /// countdown.
        /// </summary>
        internal THHackEffect CreateHackEffect(THHackEffectType name)
        {
            if (mHackEffectDataDictionary.ContainsKey(name))
                return new THHackEffect(mHackEffectDataDictionary[name]);
            return null;
        }


    }
    

    /// <summary>
    /// Holds only state and frame limits with no methods, so its user must advance mFrames and
    /// mState itself.
    /// </summary>
    class THDoubleTapTracker
    {
        internal const float MAX_FIRST_TAP_FRAMES = 10.0f;
        internal const float MAX_RELEASE_TAP_FRAMES = 10.0f;
        
        internal THDoubleTapState mState = THDoubleTapState.Idle;
        internal THDoubleTapState mLastState = THDoubleTapState.Idle;
        internal float mFrames = 0.0f;
    }
    
    class THRepeatPressTracker
    {
        internal const float FIRST_REPEAT_FRAMES = 30.0f;
        internal const float REPEAT_FRAMES = 6.0f;
        
        internal THRepeatPressState mState = THRepeatPressState.Idle;
        internal THRepeatPressState mLastState = THRepeatPressState.Idle;
        internal float mFrames = 0.0f;
        internal bool mPressed = false;
    }

}
