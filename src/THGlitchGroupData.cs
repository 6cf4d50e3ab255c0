/*
 * Declares the XML-serialized data for glitchable tile groups. Each THGlitchGroupData names the
 * hack type and level a weapon needs, its glitch points, and a base state and optional glitched
 * state; each state lists the tile properties to apply and the visual to draw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    public class THTileGlitchStateData
    {
        public string mVisualType;

        [XmlElement("THTileGlitchProperty")]
        public List<THTileGlitchProperties> mProperties;

        //SWAP (shifted to the right)
        public Rectangle mSwapLogicalTilesetBounds;
        public Rectangle mSwapVisuallTilesetBounds;//offset from tile bounds other than cursor not being centered
        public uint mShiftDirs;
    }

    public class THGlitchGroupData
    {
        [XmlAttribute("mName")]
        public string mName;
        public int mGlitchLevel = 1;
        public THGlitchType mGlitchType = THGlitchType.ADDRESS;
        public int mGlitchPoints;
        public bool mUnidirectional;
        public THTileGlitchStateData mBaseState;

        /// <summary>
        /// When null, AddTileGroup creates only the base visual. Glitch then has no glitched state
        /// to switch to from the base state.
        /// </summary>
        public THTileGlitchStateData mGlitchedState;//optional
    }
}
