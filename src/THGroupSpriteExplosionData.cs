/*
 * Holds one XML-loaded group sprite explosion entry, with its name read from an attribute and its
 * count, timing and radius as fields.
 */
using System.Xml.Serialization;

namespace WelveRex
{
    public class THGroupSpriteExplosionData
    {
        [XmlAttribute("mName")]
        public string mName;

        public int mCount;
        public float mStartTime;
        public float mDuration;
        public float mRadius;

        public THGroupSpriteExplosionData()
        {
        }
    }
}
