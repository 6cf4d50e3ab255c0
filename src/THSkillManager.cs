/*
 * Loads the skill tree once from the given file and flattens every category's skills into one
 * dictionary keyed by skill name, for lookup.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
	class THSkillManager
	{
		readonly THSkillTreeData mSkillTreeData;
		private Dictionary<string, THSkillData> mSkillData;

		internal THSkillManager(ContentManager content, string skillsFile)
		{
			mSkillTreeData = (THSkillTreeData)THXMLDataLoader.Deserialize(skillsFile, typeof (THSkillTreeData));

			mSkillData = new Dictionary<string, THSkillData>();

			foreach (THSkillCategory category in mSkillTreeData.mSkillCategories)
			{
				foreach (THSkillData skill in category.mSkills)
				{
					// A name used in two categories keeps the later category's entry.
					mSkillData[skill.mName] = skill;
				}
			}
		}

		public THSkillTreeData GetSkillTreeData()
		{
			return mSkillTreeData;
		}

		public THSkillData GetSkillData(string name)
		{
			// The IsNullOrEmpty test avoids Dictionary.ContainsKey throwing on a null key. Null,
			// empty and unknown names all yield null.
			if (!String.IsNullOrEmpty(name) && mSkillData.ContainsKey(name))
			{
				return mSkillData[name];
			}
			else
			{
				return null;
			}
		}
	}

}
