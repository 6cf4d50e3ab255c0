using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	//============================================================================
	//============================================================================
	//============================================================================
	class THPathManager
	{
		private THPathFinder mPathFinder;
		/// <summary>
		/// Lookup by exact locomotor data object is tried first; the list is used for matching on
		/// values.
		/// </summary>
		private Dictionary<THLocomotorData, THPathParams> mPathParamDictionary = new Dictionary<THLocomotorData, THPathParams>();
		private List<THPathParams> mPathParamList = new List<THPathParams>();

		//============================================================================
		//============================================================================
		//============================================================================
		public THPathManager()
		{
			mPathFinder = new THPathFinder();
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal void CachePathParams(THLocomotorData locomotorData)
		{
			if (locomotorData == null)
				return;

			// If no path params match those in the locomotor data, then
			// create new path params and add to our maps.
			if (GetPathParams(locomotorData) == null)
			{
				THPathParams pathParams = null;
				switch (locomotorData.mLocomotorType)
				{
					case THLocomotorType.WALKING:
						pathParams = new THWalkingPathParams(
							locomotorData.mLocomotorType,
							locomotorData.mBounds,
							locomotorData.mJumpHeight,
							locomotorData.mJumpTime,
							(float)locomotorData.mMaxSpeed);
						break;
					case THLocomotorType.FLYING:
						pathParams = new THFlyingPathParams(
							locomotorData.mLocomotorType,
							locomotorData.mBounds);
						break;
				}
				// If valid path params, then add to our structure of all unqiue params.
				if (pathParams != null)
				{
					mPathParamDictionary[locomotorData] = pathParams;
					mPathParamList.Add(pathParams);
				}
			}
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal THPathFinder GetPathFinder()
		{
			return mPathFinder;
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal THPathParams GetPathParams(THLocomotorData locomotorData)
		{
			if (locomotorData == null)
				return null;

			// First look in our dictionary to see if the locomotor data has been seen before.
			if (mPathParamDictionary.ContainsKey(locomotorData))
				return mPathParamDictionary[locomotorData];

			// If locomotor data has not already been seen, now check to see if other path
			// params match that locomotor data (e.g. type, bounds, max speed, etc).
			foreach (THPathParams pathParams in mPathParamList)
			{
				// The first matching params in the list win, so the order of caching matters.
				if (pathParams.Matches(locomotorData))
					return pathParams;
			}
			// No existing path graph matches the given locomotor data.
			return null;
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal THPathGraph CreatePathGraph(THLocomotorData locomotorData, THRoom room)
		{
			if (locomotorData != null)
			{
				THPathParams pathParams = GetPathParams(locomotorData);
				if (pathParams != null)
					return pathParams.CreatePathGraph(room);
			}
			return null;
		}
	}
}
