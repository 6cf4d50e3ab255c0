/*
 * Root object the damageable-tile XML is read into, with one list entry per THDamageableTileData
 * element.
 */
namespace WelveRex
{
	using System.Collections.Generic;
	using System.Xml.Serialization;

	public class THDamageableTileSettings
	{
		[XmlElement("THDamageableTileData")]
		public List<THDamageableTileData> mDamageableTileData;
	}
}
