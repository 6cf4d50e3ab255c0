/** FILE: THExplosionSettings.cs
    PURPOSE: Loads explosion object settings from XML.
*/

using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelveRex
{
// class: THExplosionSettings
    // explosion and shatter settings loaded from XML
    public class THExplosionSettings
    {
        /// <summary>
        /// Without a wrapper element, repeated elements of these names deserialize straight into
        /// the lists.
        /// </summary>
        [XmlElement( "THSpriteExplosion")]
        public List<THSpriteExplosionData> mSpriteExplosions;
        [XmlElement("THSpriteShatter")]
        public List<THSpriteShatterData> mDeathShatters;
    }
}
