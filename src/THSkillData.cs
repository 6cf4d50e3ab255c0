/*
 * Maps the skill tree from XML. THSkillTreeData holds categories and each category holds its
 * skills, with every scalar read from an XML attribute rather than a child element. THSkillRecord
 * pairs a skill type with a count.
 */
using System.Xml;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.Xml.Serialization;


namespace WelveRex
{
	public class THSkillData
	{
		[XmlAttribute("mType")]
		public string mType;

		[XmlAttribute("mName")]
		public string mName;

		[XmlAttribute("mCost")]
		public int mCost;

		[XmlAttribute("mRequiredSkill")]
		public string mRequiredSkill;

		[XmlAttribute("mRequiredItem")]
		public string mRequiredItem;
	}

	public class THSkillCategory
	{
		[XmlAttribute("mName")]
		public string mName;

		[XmlAttribute("mRequiredItem")]
		public string mRequiredItem;

		/// <summary>
		/// Skills appear as repeated THSkillData child elements directly inside the category
		/// element.
		/// </summary>
		[XmlElement("THSkillData")]
		public List<THSkillData> mSkills = new List<THSkillData>();
	}

	public class THSkillRecord
	{
		[XmlAttribute("mType")]
		public string mType;

		[XmlAttribute("mCount")]
		public int mCount;
	}

	public class THSkillTreeData
	{
		[XmlElement("THSkillCategory")]
		public List<THSkillCategory> mSkillCategories;
	}
}
