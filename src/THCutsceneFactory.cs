using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	/// <summary>
	/// Holds every cutscene of Dialogue.xml by name, in file order, and builds the state that
	/// plays one.
	/// </summary>
	class THCutsceneFactory
	{
		private IServiceProvider mServices;
		private THCutsceneDataList mCutsceneList;
		private Dictionary<string, THCutsceneData> mCutsceneDictionary;

		public THCutsceneFactory(IServiceProvider services, string xmlFile)
		{
			mServices = services;
			mCutsceneList = (THCutsceneDataList)THXMLDataLoader.Deserialize(xmlFile, typeof(THCutsceneDataList));
			if (mCutsceneList.mCutscenes == null)
			{
				mCutsceneList.mCutscenes = new List<THCutsceneData>();
			}
			mCutsceneDictionary = new Dictionary<string, THCutsceneData>();
			foreach (THCutsceneData cutscene in mCutsceneList.mCutscenes)
			{
				mCutsceneDictionary[cutscene.mName] = cutscene;
			}
		}

		/// <summary>
		/// The cutscene gets a content manager of its own over the same root, because the state
		/// unloads its content when it shuts down. A name with no data gives a state that only
		/// records the key points and ends at once.
		/// </summary>
		internal THCutsceneState CreateCutscene(string name, ContentManager content, DalviLinState nextState = null)
		{
			ContentManager cutsceneContent = new ContentManager(mServices, content.RootDirectory);
			THCutsceneData data;
			if (!mCutsceneDictionary.TryGetValue(name, out data))
			{
				THDebug.PrintVerbose(THLogPriority.DEBUG, "No cutscene data for " + name);
				data = new THCutsceneData();
				data.mName = name;
				return new THDummyCutsceneState(data, cutsceneContent, nextState);
			}
			return new THCutsceneState(data, cutsceneContent, nextState);
		}

		internal bool HasCutscene(string name)
		{
			return mCutsceneDictionary.ContainsKey(name);
		}

		internal int GetCutsceneCount()
		{
			return mCutsceneList.mCutscenes.Count;
		}

		internal string GetCutsceneName(int index)
		{
			return mCutsceneList.mCutscenes[index].mName;
		}

		internal THCutsceneData GetCutsceneData(string name)
		{
			return mCutsceneDictionary[name];
		}

		/// <summary>
		/// All cutscenes in file order, for the editor.
		/// </summary>
		internal List<THCutsceneData> GetCutscenes()
		{
			return mCutsceneList.mCutscenes;
		}
	}
}
