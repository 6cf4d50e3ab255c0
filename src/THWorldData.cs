/*
 * Holds a world's name, main and secret tile map names and its areas, each serialized as a
 * THAreaData element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;


namespace WelveRex
{
  public class THWorldData
  {
    public String mName;
    public String mMainTileMapName;
    public String mSecretWorldTileMapName;

    [XmlElement("THAreaData")]
    public List<THAreaData> mAreas;
  }
}
