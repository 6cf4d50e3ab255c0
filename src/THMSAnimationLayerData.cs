/*
 * Holds one layer's keyframe tracks for one animation as XmlSerializer reads them: the animation
 * index, proxy name and object name as attributes, followed by lists of translation, rotation,
 * scale, flip, visibility and alpha keys.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    public class THMSAnimationLayerData
    {
        [XmlAttribute("mAnimationIndex")]
        public int mAnimationIndex;
        [XmlAttribute("mProxyName")]
        public string mProxyName;
        [XmlAttribute("mObjName")]
        public string mObjName;

        /// <summary>
        /// Because XmlElement is applied to the list, each key is a repeated element directly under
        /// the layer, with no wrapping element.
        /// </summary>
        [XmlElement("TranslationKey")]
        public List<THVector2Key> mTranslationKeys;
        [XmlElement("RotationKey")]
        public List<THFloatKey> mRotationKeys;
        [XmlElement("ScaleKey")]
        public List<THVector2Key> mScaleKeys;
        [XmlElement("FlipHKey")]
        public List<THBoolKey> mFlipHKeys;
        [XmlElement("FlipVKey")]
        public List<THBoolKey> mFlipVKeys;
        [XmlElement("VisibilityKey")]
        public List<THBoolKey> mVisibilityKeys;
        [XmlElement("AlphaKey")]
        public List<THFloatKey> mAlphaKeys;

        /// <summary>
        /// Has no XML attribute, so XmlSerializer reads it as an mOrigin child element.
        /// </summary>
        public Vector2 mOrigin = Vector2.Zero;
    }
}
