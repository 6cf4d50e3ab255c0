/*
 * Maps TMX map XML onto classes for XmlSerializer. Attributes and child elements bind to fields by
 * the names given in the XML attributes, and THTMXData is the root for the "map" element. A map
 * holds tilesets and groups; groups hold tile layers and object groups. Objects and tiles carry
 * property lists and optional polyline or ellipse shapes. Polyline points and layer data stay as
 * raw text.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace WelveRex
{
	[Serializable]
	public class THTMXTileSetImage
	{
		[XmlAttribute("source")]
		public string mFileName;

		[XmlAttribute("width")]
		public int mWidthPixels;

		[XmlAttribute("height")]
		public int mHeightPixels;		
	}
	
	[Serializable]
	public class THTMXPropertyData
	{
		[XmlAttribute("name")]
		public string mName;
		
		[XmlAttribute("value")]
		public string mValue;
	}
	
	[Serializable]
	public class THTMXPropertyList
	{
		[XmlElement("property")]
		public List<THTMXPropertyData> mPropertyList;
	}
	
	[Serializable]
	public class THTMXTilePolyLine
	{
		[XmlAttribute("points")]
		public string mPoints;
	}
	
	
	/// <summary>
	/// Has no fields; only its presence matters, since an ellipse element makes mEllipse non-null.
	/// </summary>
	[Serializable]
	public class THTMXTileEllipse
	{
	}
	
	[Serializable]
	public class THTMXTileCollisionObject
	{
		[XmlAttribute("x")]
		public float mXPixels;

		[XmlAttribute("y")]
		public float mYPixels;

		[XmlElement("polyline")]
		public THTMXTilePolyLine mPolyLine;
		
		[XmlElement("ellipse")]
		public THTMXTileEllipse mEllipse;
	}
	
	[Serializable]
	public class THTMXTileCollisionGroup
	{
		[XmlElement("object")]
		public List<THTMXTileCollisionObject> mCollisionObjects;
	}
	
	[Serializable]
	public class THTMXTileSetTileData
	{
		[XmlAttribute("id")]
		public int mID;

		[XmlElement("properties")]
		public THTMXPropertyList mProperties;

		[XmlElement("objectgroup")]
		public THTMXTileCollisionGroup mCollisionGroup;
	}
	
	
	[Serializable]
	public class THTMXTileSetData
	{
		[XmlAttribute("firstgid")]
		public int mFirstGID;

		[XmlAttribute("name")]
		public string mName;

		[XmlAttribute("tilewidth")]
		public int mTileWidth;

		[XmlAttribute("tileheight")]
		public int mTileHeight;

		[XmlElement("image")]
		public THTMXTileSetImage mImage;
		
		[XmlElement("tile")]
		public List<THTMXTileSetTileData> Tiles;

	}
	
	[Serializable]
	public class THTMXTileMapLayerDataValues
	{
		#region Type Declarations

		/// <summary>
		/// Member names must equal the attribute text exactly, so "csv" binds while "CSV" makes
		/// deserialization fail.
		/// </summary>
		public enum THTMXDataEncoding
		{
			csv,
			base64,
		}

		public enum THTMXDataCompression
		{
			gzip,
			zlib,
		}

		#endregion

		[XmlAttribute("encoding")]
		public THTMXDataEncoding mEncoding;

		/// <summary>
		/// With no compression attribute the field keeps its default, the first member gzip, so a
		/// missing attribute and gzip read the same.
		/// </summary>
		[XmlAttribute("compression")]
		public THTMXDataCompression mCompression;

		/// <summary>
		/// Holds the data element's text undecoded.
		/// </summary>
		[XmlText]
		public string mValue;
	}
	
	
	[Serializable]
	public class THTMXTileMapLayerData
	{
		[XmlAttribute("name")]
		public string mName;

		[XmlAttribute("width")]
		public int mWidthTiles;

		[XmlAttribute("height")]
		public int mHeightTiles;
		
		[XmlElement("properties")]
		public THTMXPropertyList mProperties;
		
		[XmlElement("data")]
		public THTMXTileMapLayerDataValues mData;
	}

	[Serializable]
	public class THTMXMapObjectData
	{
		[XmlAttribute("name")]
		public string mName;
		
		[XmlAttribute("id")]
		public uint mObjectID;

		[XmlAttribute("type")]
		public string mType;

		[XmlAttribute("x")]
		public float mXPixels;

		[XmlAttribute("y")]
		public float mYPixels;

		[XmlAttribute("width")]
		public float mWidthPixels;

		[XmlAttribute("height")]
		public float mHeightPixels;

		[XmlAttribute("rotation")]
		public float mRotation;

		/// <summary>
		/// A missing gid attribute leaves this initial value, so a missing gid can be told apart
		/// from gid 0.
		/// </summary>
		[XmlAttribute("gid")]
		public uint mGID = 0xFFFFFFFF;

		[XmlElement("properties")]
		public THTMXPropertyList mProperties;
		
		[XmlElement("polyline")]
		public THTMXTilePolyLine mPolyLine;
		
		public THTMXMapObjectData ShallowClone()
		{
			// MemberwiseClone copies field values, so the clone shares its property list and
			// polyline objects with the source.
			return (THTMXMapObjectData)this.MemberwiseClone();
		}
	}

	// this corresponds to the "objectgroup" nodes, not the "group" nodes.
	[Serializable]
	public class THTMXObjectGroupData
	{
		[XmlAttribute("name")]
		public string mName;
		
		[XmlAttribute("width")]
		public int mWidthTiles;
		
		[XmlAttribute("height")]
		public int mHeightTiles;

		[XmlElement("object")]
		public List<THTMXMapObjectData> mObjects;
	}

	// these correspond to "group" nodes.
	[Serializable]
	public class THTMXTileMapGroupData
	{
		[XmlAttribute("name")]
		public string mName;	
		
		[XmlElement("layer")]
		public List<THTMXTileMapLayerData> mLayers;
		
		[XmlElement("objectgroup")]
		public List<THTMXObjectGroupData> mObjectGroups;
	}

	[Serializable]
	[XmlRoot("map")]
	public class THTMXData
	{
		[XmlAttribute("orientation")]
		public string mOrientation;

		[XmlAttribute("width")]
		public int mWidthTiles;

		[XmlAttribute("height")]
		public int mHeightTiles;

		[XmlAttribute("tilewidth")]
		public int mTileWidth;

		[XmlAttribute("tileheight")]
		public int mTileHeight;
		
		[XmlElement("tileset")]
		public List<THTMXTileSetData> mTilesets;
		
		[XmlElement("group")]
		public List<THTMXTileMapGroupData> mTileMapGroups;
	}
}
