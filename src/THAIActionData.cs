/*
 * XML-serialised settings for one AI action. Name, action type and class name are read from XML
 * attributes, and the other public fields use the serializer's default mapping. The values are
 * consumed by the action factory and by the action classes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    public class THAIActionData {
        [XmlAttribute( "mName" )]
        public string mName;

        [XmlAttribute( "mActionType" )]
        public THAIActionType mActionType;

        /// <summary>
        /// Key the action factory uses to choose which creation delegate builds this action.
        /// </summary>
        [XmlAttribute( "mClass" )]
        public string mClass;

        public float mMinRange;
        public float mMaxRange;

        public float mMinTurretAngle;
        public float mMaxTurretAngle;
       
        public float mShotDuration;
        public string mWeapon;
        public string mMuzzleName;

        public float mCoolDown;     // if nonzero, NPC will never execute this action within
        // this number of frames

        public int mShotsPerVolley = 1;
        public float mFramesPerShot = 12f;
    }
}
