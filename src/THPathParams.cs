/*
 * Describes the movement settings a path graph is built for, a locomotor type and character
 * bounds, so that locomotor data with equal settings can share one params object.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	//============================================================================
	//============================================================================
	//============================================================================
	class THPathParams
	{
		protected THLocomotorType mLocomotorType;
		protected Rectangle mLocalCharBounds;

		//============================================================================
		// Constructor for THPathParams class.
		//============================================================================
		internal THPathParams(THLocomotorType locomotorType, Rectangle localCharBounds)
		{
			mLocomotorType = locomotorType;
			mLocalCharBounds = localCharBounds;
		}
		//============================================================================
		// Determines whether the given locomotor data has the same locomotor type
		// and boundaries.
		//============================================================================
		internal virtual bool Matches(THLocomotorData locomotorData)
		{
			// Both fields must be equal; Rectangle equality compares position and size, so bounds
			// of the same size at a different offset do not match.
			return ((mLocomotorType == locomotorData.mLocomotorType) && (mLocalCharBounds == locomotorData.mBounds));
		}
		//============================================================================
		// Create a path graph for a given room.
		//============================================================================
		internal virtual THPathGraph CreatePathGraph(THRoom room)
		{
			// The base class builds no graph and returns null, which THPathManager.CreatePathGraph
			// passes on to its caller.
			return null;
		}
		//============================================================================
		// Return local path bounds.
		//============================================================================
		internal Rectangle GetLocalCharBounds()
		{
			return mLocalCharBounds;
		}
	}
}
