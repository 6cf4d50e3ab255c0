/*
 * Tuning values for a locomotor, mostly read from XML attributes; field initialisers act as
 * defaults when an attribute is absent. SetSpeedCategory picks among the three speeds, and mBounds
 * defaults to a 14 by 14 box centred on the origin.
 */
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace WelveRex
{
    public class THLocomotorData
    {
        [XmlAttribute("mLocomotorType")]
        public THLocomotorType mLocomotorType;
        
        [XmlAttribute("mBaseSpeed")]
        public float mBaseSpeed = 1.0f;
        
        [XmlAttribute("mSneakSped")]
        public float mSneakSpeed = 0.5f;
        
        [XmlAttribute("mMaxSpeed")]
        public float mMaxSpeed = 1.5f;

        [XmlAttribute("mJumpHeight")]
        public float mJumpHeight = 40.0f;

        [XmlAttribute("mJumpTime")]
        public float mJumpTime = 24.0f;

        public Rectangle mBounds = new Rectangle(-7, -7, 14, 14);
    }
}
