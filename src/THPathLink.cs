/*
 * Describes one directed move in a path graph, with where it ends, what kind of move it is, an
 * optional jump trajectory and its cost, and doubles as a priority queue node so the path finder
 * can enqueue links directly.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Priority_Queue;

namespace WelveRex
{
	//============================================================================
	//============================================================================
	// Using Priority_Queue/FastPriorityQueueNode for slight performance improvement.
	//============================================================================
	class THPathLink : FastPriorityQueueNode
	{
		/// <summary>
		/// Set by each search to the link this one was reached from, so a path is rebuilt by
		/// following mParent back to the start; graph links are shared, so each search overwrites
		/// values left by the last.
		/// </summary>
		internal THPathLink mParent;
		internal Point mDestPoint;
		internal THPathLinkType mType;
		internal THJumpTrajectory mJumpTrajectory;
		internal float mCost;
		//============================================================================ Constructors
		//============================================================================
		//============================================================================
		internal THPathLink(Point sourcePoint, Point destPoint, THPathLinkType type, float cost)
			: this(sourcePoint, destPoint, type, cost, null)
		{
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal THPathLink(Point sourcePoint, Point destPoint, THPathLinkType type, float cost, THJumpTrajectory jumpTrajectory)
		{
			mDestPoint = destPoint;
			mType = type;
			mCost = cost;
			mJumpTrajectory = jumpTrajectory;
			mParent = null;
		}
	}
}
