using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    public class THSpriteTileData
    {
        // these are for editing purposes
        [XmlAttribute("mAnimationName")]
        public string mAnimationName;
        public Vector2 mPosition;
        public bool mRandomize;
        public float mHighContrastBrightness;

        public bool mLockToBeat = true;
        /// <summary>
        /// Larger values make the animation slower and its fade longer.
        /// </summary>
        public float mTimeStretch = 1; // higher values = slower but longer fade
        public bool mAutoUpdate = true;
    }

    public class THAreaData
    {
        // One auto-map cell covers one screen.
        public const int AUTOMAP_SCREEN_WIDTH = THWorldLayer.SCREEN_WIDTH;
        public const int AUTOMAP_SCREEN_HEIGHT = THWorldLayer.SCREEN_HEIGHT;

        public string mName;

        public string mMusicTrack;
        public string mSpriteTileSheet;

        public Color mMapColor;    // used for full map, so that parts of an area are always the same color

        public bool mVisible = true;
        public bool mExcludedFromCount;   // if true, the room won't be counted in room count %s

        [XmlElement("THSpriteTileData")]
        public List<THSpriteTileData> mSpriteTiles;
    }
}
