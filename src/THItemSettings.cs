/*
 * XML root for item configuration: a default sprite sheet name plus lists of item data and item
 * bag data. XmlElement on each list makes its items appear as repeated THItemData and
 * THItemBagData sibling elements, with no wrapper element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using log4net;


namespace WelveRex
{
    public class THItemSettings
    {
        public String mDefaultSpriteSheet;
        
        [XmlElement("THItemData")]
        public List<THItemData> mItemDataList;

        [XmlElement(ElementName = "THItemBagData")]
        public List<THItemBagData> mItemBagDataList;
    }
}
