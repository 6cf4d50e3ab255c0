/*
 * Declares the XML-serializable description of a multi-sprite: size, frame rate, layer hierarchy,
 * draw order, animations, collision shapes and muzzles. THMultiSprite deserializes this and turns
 * it into runtime tables.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelveRex
{
    public class THMSCollisionData
    {
        [XmlAttribute("mCollisionIndex")]
        public int mCollisionIndex;

        [XmlAttribute("mName")]
        public string mName;

        /// <summary>
        /// Keeps RECTANGLE when the XML omits mType.
        /// </summary>
        [XmlAttribute("mType")]
        public THCollidableType mType = THCollidableType.RECTANGLE;

        [XmlAttribute("mCenterX")]
        public float mCenterX;

        [XmlAttribute("mCenterY")]
        public float mCenterY;

        [XmlAttribute("mWidth")]
        public float mWidth;

        [XmlAttribute("mHeight")]
        public float mHeight;

        [XmlAttribute("mRadius")]
        public int mRadius;

        /// <summary>
        /// Read as a uint and cast to THSpriteCollisionFlags when collision transforms are applied.
        /// </summary>
        [XmlAttribute("mColFlags")]
        public uint mCollisionFlags;
    }

    /// <summary>
    /// THMultiSprite also uses this type for its runtime muzzle copies, which hold the world
    /// position and angle.
    /// </summary>
    public class THMSMuzzleData
    {
        [XmlAttribute("mName")]
        public string mName;

        [XmlAttribute("mMuzzleIndex")]
        public int mMuzzleIndex;

        [XmlAttribute("mX")]
        public float mX;

        [XmlAttribute("mY")]
        public float mY;

        [XmlAttribute("mAngle")]
        public float mAngle;
    }

    public class THMultiSpriteData
    {
        /// <summary>
        /// Fields without attributes are read as child elements named after the field. The lists
        /// marked XmlElement appear as repeated AnimationData, Collision and Muzzle elements.
        /// </summary>
        public float mVersion;
        public int mWidth;
        public int mHeight;
        public float mFPS;
        public THMSHierarchyData mHierarchyData;
        public THMSDrawOrderData mDrawOrderData;

        [XmlElement("AnimationData")]
        public List<THMSAnimationData> mAnimationData;

        [XmlElement("Collision")]
        public List<THMSCollisionData> mCollisionData;

        [XmlElement("Muzzle")]
        public List<THMSMuzzleData> mMuzzleData;
    }
}
