/*
 * Holds one credits section read from XML: a title, a list of entry strings and two colours given
 * as hex text. Initialize must be called after deserialising to turn those strings into the
 * colours the getters return; before that both hold the default Color value.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace WelveRex
{
    /// <summary>
    /// XML serializable class that defines a section of credits.
    /// </summary>
    public class THCreditSection
    {
        // seriazable public members
        [XmlAttribute("mHeadingColor")]
        public string mHeadingColorString;

        [XmlAttribute("mEntryColor")]
        public string mEntryColorString;

        [XmlAttribute("mTitle")]
        public string mTitle;

        [XmlElement("THCreditsEntry")]
        public List<string> mCreditsEntries;

        // private members
        private Color mHeadingColor;
        private Color mEntryColor;

        public THCreditSection()
        {
        }

        public Color GetHeadingColor()
        {
            return (mHeadingColor);
        }

        public Color GetEntryColor()
        {
            return (mEntryColor);
        }

        /// <summary>
        /// Initialize the colors.
        /// </summary>
        internal void Initialize()
        {
            // Each string is parsed as base 16; bits 16–23, 8–15 and 0–7 become red, green and
            // blue, and higher bits are ignored, so FF8000 gives (255, 128, 0). Text that is not
            // hex throws.
            uint color = System.Convert.ToUInt32(mHeadingColorString, 16);
            mHeadingColor = new Color((int)(color >> 16) & 0xFF, (int)(color >> 8) & 0xFF, (int)(color & 0xFF));

            color = System.Convert.ToUInt32(mEntryColorString, 16);
            mEntryColor = new Color((int)(color >> 16) & 0xFF, (int)(color >> 8) & 0xFF, (int)(color & 0xFF));
        }

    }
}
