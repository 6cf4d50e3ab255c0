/*
 * Reads a glitch XML file into THGlitchSettings, then indexes its visual entries and group entries
 * by name in two dictionaries. Lookups return null for unknown names, and either list may be
 * absent from the file.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;

namespace WelveRex
{
	/// <summary>
	/// Element names map each repeated XML element to its list; a list with no matching elements
	/// stays null.
	/// </summary>
	public class THGlitchSettings
	{
		[XmlElement("THGlitchVisualData")]
		public List<THGlitchVisualData> mGlitchVisualData = null;
		
		[XmlElement("THGlitchGroupData")]
		public List<THGlitchGroupData> mGlitchGroupData = null;
	};
	
	internal class THGlitchFactory
	{
		/// <summary>
		/// Duplicate names keep the last entry read, because entries are stored by indexer.
		/// </summary>
		public THGlitchFactory(ContentManager content, string glitchesXMLFile)
		{
			THGlitchSettings settings = null;
			
			settings = (THGlitchSettings)THXMLDataLoader.Deserialize(glitchesXMLFile, typeof(THGlitchSettings));
			
			mGlitchVisualDataDictionary = new Dictionary<string, THGlitchVisualData>();
			if(settings.mGlitchVisualData != null)
			{
				foreach(THGlitchVisualData glitchData in settings.mGlitchVisualData)
				{
					mGlitchVisualDataDictionary[glitchData.mName] = glitchData;
				}
			}
			
			mIsGlitchableTileDataDictionary = new Dictionary<string, THGlitchGroupData>();
			if(settings.mGlitchGroupData != null)
			{
				foreach(THGlitchGroupData data in settings.mGlitchGroupData)
				{
					mIsGlitchableTileDataDictionary[data.mName] = data;
				}
			}
		}
		
		public THGlitchVisualData GetGlitchVisualData(string name)
		{
			if(mGlitchVisualDataDictionary.ContainsKey(name))
			{
				return mGlitchVisualDataDictionary[name];
			}
			return null;
		}
		
		/// <summary>
		/// Looks up group data, not visual data, returning null when missing.
		/// </summary>
		public THGlitchGroupData GetGlitchableTileData(string name)
		{
			if(mIsGlitchableTileDataDictionary.ContainsKey(name))
			{
				return mIsGlitchableTileDataDictionary[name];
			}
			return null;
		}
		
		private Dictionary<string, THGlitchGroupData> mIsGlitchableTileDataDictionary;
		private Dictionary<string, THGlitchVisualData> mGlitchVisualDataDictionary;
	}
}
