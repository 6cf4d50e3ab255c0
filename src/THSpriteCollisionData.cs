/*
 * XML-serializable records for sprite attachment points and collision shapes, each field mapped to
 * an XML attribute, with CopySettings copying every field from another record.
 * ComputeTotalCollisionBounds turns a list of collision records into one THCollidable, and
 * THSpriteCollisionList wraps such a list for serialization.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    public class THAttachmentPointData
    {
        [XmlAttribute("mName")] public string mName;
        /// <summary>
        /// Offset from the sprite position, which THSprite mirrors, scales and rotates before use.
        /// </summary>
        [XmlAttribute("mX")] public int mX;
        [XmlAttribute("mY")] public int mY;
        /// <summary>
        /// Added to the sprite's angle when something is placed at this point.
        /// </summary>
        [XmlAttribute("mAngle")] public float mAngle;
        [XmlAttribute("mSpriteIndex")] public int mSpriteIndex; // for spritesheets
        [XmlAttribute("mKeyFrame")] public bool mKeyFrame;

        public void CopySettings(THAttachmentPointData other)
        {
            this.mX = other.mX;
            this.mY = other.mY;
            this.mAngle = other.mAngle;
            this.mSpriteIndex = other.mSpriteIndex;
            this.mName = other.mName;
            this.mKeyFrame = other.mKeyFrame;
        }
    }

    public class THSpriteCollisionData
    {
        [XmlAttribute("mName")] public string mName;

        /// <summary>
        /// The shape defaults to a rectangle when the attribute is absent.
        /// </summary>
        [XmlAttribute("mType")] public THCollidableType mType = THCollidableType.RECTANGLE;
        [XmlAttribute("mX")] public int mX;
        [XmlAttribute("mY")] public int mY;
        [XmlAttribute("mWidth")] public int mWidth;
        [XmlAttribute("mHeight")] public int mHeight;
        [XmlAttribute("mRadius")] public int mRadius;
        /// <summary>
        /// Raw flag bits, stored under the attribute name mColFlags.
        /// </summary>
        [XmlAttribute("mColFlags")] public uint mCollisionFlags;

        public void CopySettings(THSpriteCollisionData other)
        {
            this.mName = other.mName;
            this.mType = other.mType;
            this.mX = other.mX;
            this.mY = other.mY;
            this.mWidth = other.mWidth;
            this.mHeight = other.mHeight;
            this.mRadius = other.mRadius;
            this.mCollisionFlags = other.mCollisionFlags;
        }

        // deserializes our hit/hurt/collision data into a composite THCollidable (could be more efficient, don't call this often)
        internal static THCollidable ComputeTotalCollisionBounds(List<THSpriteCollisionData> collisionList)
        {
            // An empty list yields a default THCollidable, one entry yields that shape directly,
            // and more entries yield a MULTI shape with one child per entry in list order.
            THCollidable totalBounds = new THCollidable();

            // assemble the bounding boxes
            if (collisionList.Count > 0)
            {
                THSpriteCollisionData collisionData = collisionList[0];

                if (collisionList.Count == 1)
                {
                    // there is only one node
                    totalBounds = new THCollidable(collisionData);
                }
                else if (collisionList.Count > 1)
                {
                    // there is more than one node
                    // the created box will be a bounding box around all collision nodes

                    // parent collision contains all child nodes
                    THCollidable parent = new THCollidable(THCollidableType.MULTI, collisionList.Count);
                    totalBounds = parent;
                    for (int i = 0; i < collisionList.Count; i++)
                    {
                        collisionData = collisionList[i];
                        parent.SetChild(new THCollidable(collisionData), i);
                    }
                }
            }
            else
            {
                totalBounds = new THCollidable();
            }

            return (totalBounds);
        }
    }

    public class THSpriteCollisionList
    {
        /// <summary>
        /// XmlElement puts each entry directly under this element as a THSpriteCollisionData
        /// element, with no wrapping list element.
        /// </summary>
        [XmlElement("THSpriteCollisionData")] public List<THSpriteCollisionData> mList;

        public THSpriteCollisionList()
        {
            // Starts non-null, so a list with no entries reads as empty rather than null.
            mList = new List<THSpriteCollisionData>();
        }
    }

}
