using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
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
	//============================================================================
	class THPathFinder
	{
		internal const int MAX_PATH_BOUNDS_WIDTH = 40;
		internal const int MAX_PATH_BOUNDS_HEIGHT = 22;
		internal const int MAX_PATH_LENGTH = 40;
		private const int MAX_QUEUE_SIZE = MAX_PATH_BOUNDS_WIDTH * MAX_PATH_BOUNDS_HEIGHT;
		/// <summary>
		/// The queue holds at most one room-window's worth of tiles (40 * 22 = 880); searches stop
		/// growing once it is full.
		/// </summary>
		private FastPriorityQueue<THPathLink> mFrontier = new FastPriorityQueue<THPathLink>(MAX_QUEUE_SIZE);
		/// <summary>
		/// Keyed by tile, so a tile reached again by a cheaper route overwrites its entry rather
		/// than adding a second one.
		/// </summary>
		private Dictionary<Point, THPathCost> mCostSoFar = new Dictionary<Point, THPathCost>();
		
		//============================================================================
		//============================================================================
		internal THPathFinder()
		{
		}
		//============================================================================
		//============================================================================
		//============================================================================
		float ComputeCost(THPathLink link)
		{	
			// Cost comes from the link alone; jump and walk links can carry different weights set
			// when the graph is built.
			return link.mCost;
		}
		//============================================================================
		//============================================================================
		float Heuristic(Point goal, Point node2)
		{
			// Straight-line distance in tiles, e.g. from (0,0) to (3,4) it is 5.
			return (goal - node2).ToVector2().Length();
		}
		//============================================================================
		//============================================================================
		internal THPathFindingResults ComputeAStarPath(THPathGraph pathGraph, THPathLink startLink, Point goalPos, out Point closestPos, ref Stack<THPathLink> path)
		{
			THPathFindingResults results = THPathFindingResults.NONE;

			Stopwatch pathStopWatch = new Stopwatch();
			pathStopWatch.Start();

			// Determine path area around the start and goal positions
			RectangleF roomBounds = (RectangleF)DalviLin.GetGameplay().GetCurrentRoom().GetTileBounds();
			// The search window is capped at 40x22 tiles, or the room size if smaller.
			RectangleF pathBounds = new RectangleF(0, 0, Math.Min(MAX_PATH_BOUNDS_WIDTH, roomBounds.Width), Math.Min(MAX_PATH_BOUNDS_HEIGHT, roomBounds.Height));
			Point startPos = startLink.mDestPoint;
			Vector2 pathBoundsCenter = ((startPos + goalPos).ToVector2() / 2);
			// Centre the window between start and goal, e.g. start (10,5) and goal (50,5) give
			// centre (30,5) and a left edge of 10 with width 40.
			pathBounds.Location = pathBoundsCenter - (pathBounds.Size / 2);
			// Correct left or right of pathBounds if needed.
			if (pathBounds.X > startPos.X)
				pathBounds.X = startPos.X;
			else if (pathBounds.Right <= startPos.X)
				pathBounds.X = startPos.X - (pathBounds.Width - 1);
			// Correct top or bottom of pathBounds if needed.
			if (pathBounds.Y > startPos.Y)
				pathBounds.Y = startPos.Y;
			else if (pathBounds.Bottom <= startPos.Y)
				pathBounds.Y = startPos.Y - (pathBounds.Height - 1);
			// Path boundary adjustment in case part of it is outside of bounds.
			Vector2 remainingSize = new Vector2(roomBounds.Width - pathBounds.Width, roomBounds.Height - pathBounds.Height);
			// Keep the whole window inside the room; the upper clamp limit is the room origin plus
			// the spare room size.
			Vector2 minPos = roomBounds.Location;
			Vector2 maxPos = minPos + remainingSize;
			Vector2 clampedLoc = Vector2.Clamp(pathBounds.Location, minPos, maxPos);
			pathBounds.Location = clampedLoc;
			Rectangle searchBounds = (Rectangle)pathBounds;

			THPathLink goalLink = null;
			// Implementation of A*
			// Init frontier
			mFrontier.Clear();
			// The start gets priority zero so it is always dequeued first.
			mFrontier.Enqueue(startLink, 0.0f);
			// Init cost so far
			mCostSoFar.Clear();
			// The start entry must exist before the loop because each neighbour's cost reads the
			// entry of the tile it came from.
			mCostSoFar[startPos] = new THPathCost(startLink);
			// Default to b/c does not start at the closest node
			float closestCost = Single.MaxValue;
			float closestCombinedCost = Single.MaxValue;
			closestPos = startPos;
			// If no neighbour is ever reached, the path falls back to just the start link.
			THPathLink closestLink = startLink;
			// Max path length from start to goal
			float maxPathLength = THPathFinder.MAX_PATH_LENGTH;
			// Debug values
			int numNodesVisited = 0;
			float maxCost = 0;
			float maxLength = 0;
			int numNeighborsVisited = 0;
			int maxNeighbors = 0;
			int maxQueueSize = mFrontier.Count;
			THPathLink currentLink = null;
			while (mFrontier.Count > 0)
			{
				currentLink = mFrontier.Dequeue();
				numNodesVisited++;
				// Goal found
				if (currentLink.mDestPoint == goalPos)
				{
					// Stopping on dequeue rather than on enqueue means the goal is taken with the
					// lowest priority it reached.
					results |= THPathFindingResults.GOAL_FOUND;
					goalLink = currentLink;
					break;
				}
				// Process neighbors
				List<THPathLink> neighbors = pathGraph.GetNeighbors(currentLink.mDestPoint);
				if (neighbors != null)
				{
					foreach (THPathLink nextLink in neighbors)
					{
						// debug
						numNeighborsVisited++;
						maxNeighbors = Math.Max(maxNeighbors, neighbors.Count);

						Point nextLinkDestPoint = nextLink.mDestPoint;
						THPathCost nextCostSoFar = new THPathCost();
						// Each tile's cost so far must be recorded before its neighbours are
						// expanded, so this lookup always finds an entry.
						nextCostSoFar.mCost = mCostSoFar[currentLink.mDestPoint].mCost + ComputeCost(nextLink);
						nextCostSoFar.mLength = mCostSoFar[currentLink.mDestPoint].mLength + 1;
						nextCostSoFar.mLink = nextLink;
						
						// Ensure we don't go beyond a max path length
						if (nextCostSoFar.mLength >= maxPathLength)
							continue;

						// Ensure we update cost so far if we find a new path to the next node.
						if (mCostSoFar.ContainsKey(nextLinkDestPoint) == false ||
								nextCostSoFar.mCost < mCostSoFar[nextLinkDestPoint].mCost)
						{
							// The entry is replaced, and a duplicate queue entry for the same link
							// can follow; mParent is overwritten to the newer source.
							mCostSoFar[nextLinkDestPoint] = nextCostSoFar;

							// Compute heuristic distance from this neighbor to the goal
							float nextLinkHeuristic = Heuristic(goalPos, nextLinkDestPoint);
							float totalCostWithHeuristic = nextCostSoFar.mCost + nextLinkHeuristic;
							// If the next link is closer to the goal than any other so far, set it as the closest link.
							if (nextLinkHeuristic < closestCost ||
									(nextLinkHeuristic == closestCost && totalCostWithHeuristic < closestCombinedCost))
							{
								closestCombinedCost = totalCostWithHeuristic;
								closestCost = nextLinkHeuristic;
								closestPos = nextLinkDestPoint;
								closestLink = nextLink;
							}

							// Priority is cost so far plus straight distance to the goal.
							mFrontier.Enqueue(nextLink, totalCostWithHeuristic);

							// debug
							maxCost = Math.Max(maxCost, nextCostSoFar.mCost);
							maxLength = Math.Max(maxLength, (float)nextCostSoFar.mLength);
							maxQueueSize = Math.Max(mFrontier.Count, maxQueueSize);
							// track the previous node we got to this next node from - for backtracking to reconstruct path.
							nextLink.mParent = currentLink;

							// if too many links in frontier, just break out and use the closest current.
							if (mFrontier.Count >= mFrontier.MaxSize)
							{
								break;
							}
						}
					}
				}
			}
			// The caller's stack is reused; it is cleared here so old entries do not mix into the
			// new path.
			path.Clear();
			// Use the closest link if the goal was not found
			currentLink = goalLink;
			if (goalLink == null)
				currentLink = closestLink;
			else
				currentLink = goalLink;

			// Reaching the start as the best link means no neighbour got closer to the goal than
			// the start itself.
			if (currentLink.mDestPoint == startLink.mDestPoint) {
				// difference between GOAL_FOUND and ALREADY_AT_CLOSEST is that ALREADY_AT_CLOSEST reports true
				// if it reaches the closest point but the goal is not reachable. 
				results |= THPathFindingResults.ALREADY_AT_CLOSEST;
			}

			// Reconstruct path
			path.Push(currentLink);
			// The walk back follows mParent until it reaches the start link, and pushing onto a
			// stack puts the start on top for the caller.
			while (currentLink != startLink)
			{
				currentLink = currentLink.mParent;
				path.Push(currentLink);
			}
			
			pathStopWatch.Stop();
			// Ticks are divided by the tick frequency to get seconds, then multiplied by 1000 for
			// milliseconds.
			double time = ((double)pathStopWatch.ElapsedTicks / (double)(Stopwatch.Frequency)) * 1000;
			THDebug.Print(THLogPriority.DEBUG, 
				"Visted " + numNodesVisited + " nodes, "
				+ " maxCost: " + maxCost 
				+ ", maxLength: " + maxLength 
				+ ", Max " + maxNeighbors + " neighbors"
				+ ", " + numNeighborsVisited + " total"
				+ ", largest Queue: " + maxQueueSize
				+ ", max Queue: " + mFrontier.MaxSize
				+ ",  took " + time + " ms");
			return results;
		}
		//============================================================================ ThetaStar - is a variant of A* with any angle pathing.
		//============================================================================
		//============================================================================
		internal THPathFindingResults ComputeThetaStarPath(THPathGraph pathGraph, THPathLink startLink, Point goalPos, out Point closestPos, ref Stack<THPathLink> path, Rectangle charTileBounds)
		{
			THPathFindingResults results = THPathFindingResults.NONE;

			Stopwatch pathStopWatch = new Stopwatch();
			pathStopWatch.Start();

			// Determine path area around the start and goal positions
			RectangleF roomBounds = (RectangleF)DalviLin.GetGameplay().GetCurrentRoom().GetTileBounds();
			RectangleF pathBounds = new RectangleF(0, 0, Math.Min(MAX_PATH_BOUNDS_WIDTH, roomBounds.Width), Math.Min(MAX_PATH_BOUNDS_HEIGHT, roomBounds.Height));
			Point startPos = startLink.mDestPoint;
			Vector2 pathBoundsCenter = ((startPos + goalPos).ToVector2() / 2);
			pathBounds.Location = pathBoundsCenter - (pathBounds.Size / 2);
			// Correct left or right of pathBounds if needed.
			if (pathBounds.X > startPos.X)
				pathBounds.X = startPos.X;
			else if (pathBounds.Right <= startPos.X)
				pathBounds.X = startPos.X - (pathBounds.Width - 1);
			// Correct top or bottom of pathBounds if needed.
			if (pathBounds.Y > startPos.Y)
				pathBounds.Y = startPos.Y;
			else if (pathBounds.Bottom <= startPos.Y)
				pathBounds.Y = startPos.Y - (pathBounds.Height - 1);
			// Path boundary adjustment in case part of it is outside of bounds.
			Vector2 remainingSize = new Vector2(roomBounds.Width - pathBounds.Width, roomBounds.Height - pathBounds.Height);
			Vector2 minPos = roomBounds.Location;
			Vector2 maxPos = minPos + remainingSize;
			Vector2 clampedLoc = Vector2.Clamp(pathBounds.Location, minPos, maxPos);
			pathBounds.Location = clampedLoc;
			Rectangle searchBounds = (Rectangle)pathBounds;

			THPathLink goalLink = null;
			// Implementation of A*
			// Init frontier
			startLink.mParent = null;
			mFrontier.Clear();
			mFrontier.Enqueue(startLink, 0.0f);
			// Init cost so far
			mCostSoFar.Clear();
			mCostSoFar[startPos] = new THPathCost(startLink);
			// Default to b/c does not start at the closest node
			float closestCost = Single.MaxValue;
			float closestCombinedCost = Single.MaxValue;
			closestPos = startPos;
			THPathLink closestLink = startLink;
			// Max path length from start to goal
			float maxPathLength = THPathFinder.MAX_PATH_LENGTH;
			// Debug values
			int numNodesVisited = 0;
			float maxCost = 0;
			float maxLength = 0;
			int numNeighborsVisited = 0;
			int maxNeighbors = 0;
			int maxQueueSize = mFrontier.Count;
			THPathLink currentLink = null;
			while (mFrontier.Count > 0)
			{
				currentLink = mFrontier.Dequeue();
				numNodesVisited++;
				// Goal found
				if (currentLink.mDestPoint == goalPos)
				{
					results |= THPathFindingResults.GOAL_FOUND;
					goalLink = currentLink;
					break;
				}
				// Process neighbors
				List<THPathLink> neighbors = pathGraph.GetNeighbors(currentLink.mDestPoint);
				if (neighbors != null)
				{
					foreach (THPathLink nextLink in neighbors)
					{
						// debug
						numNeighborsVisited++;
						maxNeighbors = Math.Max(maxNeighbors, neighbors.Count);

						Point nextLinkDestPoint = nextLink.mDestPoint;
						THPathCost nextCostSoFar = new THPathCost();
						nextCostSoFar.mLink = nextLink;
						THPathLink nextParentLink;

						// We will skip unnecessary intermediate nodes and directly connect to node 's'.
						if (currentLink.mParent != null && LineOfSight(currentLink.mParent.mDestPoint, nextLink.mDestPoint, charTileBounds))
						{
							THPathCost curSourceCost = mCostSoFar[currentLink.mParent.mDestPoint];
							// A shortcut costs the straight distance from the grandparent, not the
							// sum of the link costs along the way.
							float dist = Heuristic(nextLink.mDestPoint, currentLink.mParent.mDestPoint);
							nextCostSoFar.mCost = curSourceCost.mCost + dist;
							// A shortcut still adds only one to the length, so it skips the
							// intermediate links in the count.
							nextCostSoFar.mLength = curSourceCost.mLength + 1;
							nextParentLink = currentLink.mParent;
						}
						// We will connect the nextLink normally. (same as Astar)
						else
						{
							nextCostSoFar.mCost = mCostSoFar[currentLink.mDestPoint].mCost + ComputeCost(nextLink);
							nextCostSoFar.mLength = mCostSoFar[currentLink.mDestPoint].mLength + 1;
							nextParentLink = currentLink;
						}

						// Ensure we don't go beyond a max path length
						if (nextCostSoFar.mLength >= maxPathLength)
							continue;

						// Ensure we update cost so far if we find a new path to the next node.
						if (mCostSoFar.ContainsKey(nextLinkDestPoint) == false || nextCostSoFar.mCost < mCostSoFar[nextLinkDestPoint].mCost)
						{
							mCostSoFar[nextLinkDestPoint] = nextCostSoFar;

							// Compute heuristic distance from this neighbor to the goal
							float nextLinkHeuristic = Heuristic(goalPos, nextLinkDestPoint);
							float totalCostWithHeuristic = nextCostSoFar.mCost + nextLinkHeuristic;
							// If the next link is closer to the goal than any other so far, set it as the closest link.
							if (nextLinkHeuristic < closestCost ||
									(nextLinkHeuristic == closestCost && totalCostWithHeuristic < closestCombinedCost))
							{
								closestCombinedCost = totalCostWithHeuristic;
								closestCost = nextLinkHeuristic;
								closestPos = nextLinkDestPoint;
								closestLink = nextLink;
							}

							mFrontier.Enqueue(nextLink, totalCostWithHeuristic);

							// debug
							maxCost = Math.Max(maxCost, nextCostSoFar.mCost);
							maxLength = Math.Max(maxLength, (float)nextCostSoFar.mLength);
							maxQueueSize = Math.Max(mFrontier.Count, maxQueueSize);

							// track the previous node we got to this next node from - for backtracking to reconstruct path.
							nextLink.mParent = nextParentLink;

							// if too many links in frontier, just break out and use the closest current.
							if (mFrontier.Count >= mFrontier.MaxSize)
							{
								break;
							}
						}
					}
				}
			}
			path.Clear();
			// Use the closest link if the goal was not found
			currentLink = goalLink;
			if (goalLink == null)
				currentLink = closestLink;
			else
				currentLink = goalLink;

			// Reconstruct path
			if (currentLink.mDestPoint == startLink.mDestPoint) {
				// difference between GOAL_FOUND and ALREADY_AT_CLOSEST is that ALREADY_AT_CLOSEST reports true
				// if it reaches the closest point but the goal is not reachable. 
				results |= THPathFindingResults.ALREADY_AT_CLOSEST;
			}
			path.Push(currentLink);
			while (currentLink != startLink)
			{
				currentLink = currentLink.mParent;
				path.Push(currentLink);
			}

			pathStopWatch.Stop();
			double time = ((double)pathStopWatch.ElapsedTicks / (double)(Stopwatch.Frequency)) * 1000;
			THDebug.Print(THLogPriority.DEBUG,
				"Visted " + numNodesVisited + " nodes, "
				+ " maxCost: " + maxCost
				+ ", maxLength: " + maxLength
				+ ", Max " + maxNeighbors + " neighbors"
				+ ", " + numNeighborsVisited + " total"
				+ ", largest Queue: " + maxQueueSize
				+ ", max Queue: " + mFrontier.MaxSize
				+ ",  took " + time + " ms");
			return results;
		}
		//============================================================================ Lazy ThetaStar - optimization for any angle path, to not check line of sight until needed.
		//============================================================================
		//============================================================================
		internal THPathFindingResults ComputeLazyThetaStarPath(THPathGraph pathGraph, THPathLink startLink, Point goalPos, out Point closestPos, ref Stack<THPathLink> path, Rectangle charTileBounds)
		{
			THPathFindingResults results = THPathFindingResults.NONE;

			Stopwatch pathStopWatch = new Stopwatch();
			pathStopWatch.Start();

			// Determine path area around the start and goal positions
			RectangleF roomBounds = (RectangleF)DalviLin.GetGameplay().GetCurrentRoom().GetTileBounds();
			RectangleF pathBounds = new RectangleF(0, 0, Math.Min(MAX_PATH_BOUNDS_WIDTH, roomBounds.Width), Math.Min(MAX_PATH_BOUNDS_HEIGHT, roomBounds.Height));
			Point startPos = startLink.mDestPoint;
			Vector2 pathBoundsCenter = ((startPos + goalPos).ToVector2() / 2);
			pathBounds.Location = pathBoundsCenter - (pathBounds.Size / 2);
			// Correct left or right of pathBounds if needed.
			if (pathBounds.X > startPos.X)
				pathBounds.X = startPos.X;
			else if (pathBounds.Right <= startPos.X)
				pathBounds.X = startPos.X - (pathBounds.Width - 1);
			// Correct top or bottom of pathBounds if needed.
			if (pathBounds.Y > startPos.Y)
				pathBounds.Y = startPos.Y;
			else if (pathBounds.Bottom <= startPos.Y)
				pathBounds.Y = startPos.Y - (pathBounds.Height - 1);
			// Path boundary adjustment in case part of it is outside of bounds.
			Vector2 remainingSize = new Vector2(roomBounds.Width - pathBounds.Width, roomBounds.Height - pathBounds.Height);
			Vector2 minPos = roomBounds.Location;
			Vector2 maxPos = minPos + remainingSize;
			Vector2 clampedLoc = Vector2.Clamp(pathBounds.Location, minPos, maxPos);
			pathBounds.Location = clampedLoc;
			Rectangle searchBounds = (Rectangle)pathBounds;

			THPathLink goalLink = null;
			// Implementation of A*
			// Init frontier
			startLink.mParent = startLink;
			mFrontier.Clear();
			mFrontier.Enqueue(startLink, 0.0f);
			// Init cost so far
			mCostSoFar.Clear();
			mCostSoFar[startPos] = new THPathCost(startLink);
			// Default to b/c does not start at the closest node
			float closestCost = Single.MaxValue;
			float closestCombinedCost = Single.MaxValue;
			closestPos = startPos;
			THPathLink closestLink = startLink;
			// Max path length from start to goal
			float maxPathLength = THPathFinder.MAX_PATH_LENGTH;
			// Debug values
			int numNodesVisited = 0;
			float maxCost = 0;
			float maxLength = 0;
			int numNeighborsVisited = 0;
			int maxNeighbors = 0;
			int maxQueueSize = mFrontier.Count;
			THPathLink currentLink = null;
			// Iterate through frontier to find goal.
			while (mFrontier.Count > 0)
			{
				currentLink = mFrontier.Dequeue();
				numNodesVisited++;
				// Lazy - only update parent, when it is just popped from the queue.
				UpdateParent(pathGraph, currentLink, charTileBounds);
				// Goal found
				if (currentLink.mDestPoint == goalPos)
				{
					results |= THPathFindingResults.GOAL_FOUND;
					goalLink = currentLink;
					THDebug.Print("LazyThetaStar:  Goal found - " + goalLink.mDestPoint);
					break;
				}
				// For Lazy version, check and update the parent/source.
				THPathLink source = currentLink.mParent;
				// The cost is read from the source tile, not the current tile, because neighbours
				// are costed straight from the source.
				THPathCost CurSourceCost = mCostSoFar[source.mDestPoint];
				// Process neighbors
				List<THPathLink> neighbors = pathGraph.GetNeighbors(currentLink.mDestPoint);
				// Iterate through node's neighbors to see if there are any more paths to be added to the frontier.
				if (neighbors != null)
				{
					foreach (THPathLink nextLink in neighbors)
					{
						// debug
						numNeighborsVisited++;
						maxNeighbors = Math.Max(maxNeighbors, neighbors.Count);

						Point nextLinkDestPoint = nextLink.mDestPoint;
						THPathCost nextCostSoFar = new THPathCost();
						// Lazy
						float dist = Heuristic(nextLink.mDestPoint, source.mDestPoint);
						nextCostSoFar.mCost = CurSourceCost.mCost + dist;
						nextCostSoFar.mLength = CurSourceCost.mLength + 1;
						nextCostSoFar.mLink = nextLink;

						// Ensure we don't go beyond a max path length
						if (nextCostSoFar.mLength >= maxPathLength)
							continue;

						// Ensure we update cost so far if we find a new path to the next node.
						if (mCostSoFar.ContainsKey(nextLinkDestPoint) == false ||
								 nextCostSoFar.mCost < mCostSoFar[nextLinkDestPoint].mCost)
						{
							mCostSoFar[nextLinkDestPoint] = nextCostSoFar;

							// Compute heuristic distance from this neighbor to the goal
							float nextLinkHeuristic = Heuristic(goalPos, nextLinkDestPoint);
							float totalCostWithHeuristic = nextCostSoFar.mCost + nextLinkHeuristic;
							// If the next link is closer to the goal than any other so far, set it as the closest link.
							if (nextLinkHeuristic < closestCost ||
									(nextLinkHeuristic == closestCost && totalCostWithHeuristic < closestCombinedCost))
							{
								closestCombinedCost = totalCostWithHeuristic;
								closestCost = nextLinkHeuristic;
								closestPos = nextLinkDestPoint;
								closestLink = nextLink;
							}

							mFrontier.Enqueue(nextLink, totalCostWithHeuristic);

							// debug
							maxCost = Math.Max(maxCost, nextCostSoFar.mCost);
							maxLength = Math.Max(maxLength, (float)nextCostSoFar.mLength);
							maxQueueSize = Math.Max(mFrontier.Count, maxQueueSize);

							// track the previous node we got to this next node from - for backtracking to reconstruct path.
							// Lazy
							nextLink.mParent = source;

							// if too many links in frontier, just break out and use the closest current.
							if (mFrontier.Count >= mFrontier.MaxSize)
							{
								THDebug.Print("LazyThetaStar:  Frontier larger than max size.");
								break;
							}
						}

					}
				}
			}
			path.Clear();
			// Use the closest link if the goal was not found
			currentLink = goalLink;
			if (goalLink == null)
				currentLink = closestLink;
			else
				currentLink = goalLink;

			// Reconstruct path
			if (currentLink.mDestPoint == startLink.mDestPoint) {
				// difference between GOAL_FOUND and ALREADY_AT_CLOSEST is that ALREADY_AT_CLOSEST reports true
				// if it reaches the closest point but the goal is not reachable. 
				results |= THPathFindingResults.ALREADY_AT_CLOSEST;
			}
			// The fallback closest link may never have been dequeued, so its parent is checked
			// here before the path is rebuilt.
			UpdateParent(pathGraph, currentLink, charTileBounds);
			path.Push(currentLink);
			while (currentLink != startLink)
			{
				currentLink = currentLink.mParent;
				path.Push(currentLink);
			}

			pathStopWatch.Stop();
			double time = ((double)pathStopWatch.ElapsedTicks / (double)(Stopwatch.Frequency)) * 1000;
			THDebug.Print(THLogPriority.DEBUG,
				"Visted " + numNodesVisited + " nodes, "
				+ " maxCost: " + maxCost
				+ ", maxLength: " + maxLength
				+ ", Max " + maxNeighbors + " neighbors"
				+ ", " + numNeighborsVisited + " total"
				+ ", largest Queue: " + maxQueueSize
				+ ", max Queue: " + mFrontier.MaxSize
				+ ",  took " + time + " ms");
			return results;
		}
		//============================================================================
		//============================================================================
		//============================================================================
		void UpdateParent(THPathGraph pathGraph, THPathLink currentLink, Rectangle charTileBounds)
		{
			if (!LineOfSight(currentLink.mParent.mDestPoint, currentLink.mDestPoint, charTileBounds))
			{
				// Starting at MaxValue makes the first costed neighbour always win the comparison
				// below.
				float bestCost = Single.MaxValue;
				var neighbors = pathGraph.GetNeighbors(currentLink.mDestPoint);
				if (neighbors != null)
				{
					foreach (var nbLink in neighbors)
					{
						if (mCostSoFar.ContainsKey(nbLink.mDestPoint) == true)
						{
							var CurSourceCost = mCostSoFar[nbLink.mDestPoint];
							// The stored entry's link is the one that reached that neighbour tile,
							// and it is used as the new parent.
							var source = CurSourceCost.mLink;
							float dist = Heuristic(source.mDestPoint, currentLink.mDestPoint);
							THPathCost newCost;
							// This adds to the stored cost so far for that tile.
							newCost.mCost = CurSourceCost.mCost + dist;
							newCost.mLength = CurSourceCost.mLength + 1;
							newCost.mLink = source;
							// Ensure we update if we find a new shorter path to reach the current node.
							if (newCost.mCost < bestCost)
							{
								bestCost = newCost.mCost;
								currentLink.mParent = source;
								// The best cost is kept locally so the shared link's mCost, which
								// ComputeCost returns, is left as built.
								mCostSoFar[currentLink.mDestPoint] = newCost;
							}
						}
					}
				}
			}
		}
		//============================================================================
		//============================================================================
		//============================================================================
		bool LineOfSight(Point point1, Point point2, Rectangle charTileBounds)
		{
			bool los = false;
			THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			// Compute line of sight with boundaries of our character.
			if (charTileBounds.Width == 0) {
				if (charTileBounds.Height == 0) {
					// If character is only 1 pixel points are the same.
					if (THRectanglePhysics.ComputeDeepestRayIntersectionTile(point1, point2, tileMapGroup))
						los = true;
				}
				else {
					// Check top or bottom only.
					Point p1Top = point1;
					p1Top.Y += charTileBounds.Top;
					Point p2Top = point2;
					p2Top.Y += charTileBounds.Top;
					if (!THRectanglePhysics.ComputeDeepestRayIntersectionTile(p1Top, p2Top, tileMapGroup))
					{
						Point p1Bottom = point1;
						p1Bottom.Y += charTileBounds.Bottom;
						Point p2Bottom = point2;
						p2Bottom.Y += charTileBounds.Bottom;
						if (THRectanglePhysics.ComputeDeepestRayIntersectionTile(p1Bottom, p2Bottom, tileMapGroup))
							los = true;
					}
					else
						los = true;
				}
			}
			else if (charTileBounds.Height == 0) {
				// Check left or right only.
				Point p1Left = point1;
				p1Left.X += charTileBounds.Left;
				Point p2Left = point2;
				p2Left.X += charTileBounds.Left;
				// Check left or right only.
				if (!THRectanglePhysics.ComputeDeepestRayIntersectionTile(p1Left, p2Left, tileMapGroup))
				{
					Point p1Right = point1;
					p1Right.X += charTileBounds.Right;
					Point p2Right = point2;
					p2Right.X += charTileBounds.Right;
					if (THRectanglePhysics.ComputeDeepestRayIntersectionTile(p1Right, p2Right, tileMapGroup))
						los = true;
				}
				else
					los = true;
			}
			else {
				// Check top left.
				Point p1TopLeft = point1;
				p1TopLeft.X += charTileBounds.Left;
				p1TopLeft.Y += charTileBounds.Top;
				Point p2TopLeft = point2;
				p2TopLeft.X += charTileBounds.Left;
				p2TopLeft.Y += charTileBounds.Top;
				if (!THRectanglePhysics.ComputeDeepestRayIntersectionTile(p1TopLeft, p2TopLeft, tileMapGroup))
				{
					// Check top right.
					Point p1TopRight = point1;
					p1TopRight.X += charTileBounds.Right;
					p1TopRight.Y += charTileBounds.Top;
					Point p2TopRight = point2;
					p2TopRight.X += charTileBounds.Right;
					p2TopRight.Y += charTileBounds.Top;
					if (!THRectanglePhysics.ComputeDeepestRayIntersectionTile(p1TopRight, p2TopRight, tileMapGroup))
					{
						// Check bottom left.
						Point p1BottomLeft = point1;
						p1BottomLeft.X += charTileBounds.Left;
						p1BottomLeft.Y += charTileBounds.Bottom;
						Point p2BottomLeft = point2;
						p2BottomLeft.X += charTileBounds.Left;
						p2BottomLeft.Y += charTileBounds.Bottom;
						if (!THRectanglePhysics.ComputeDeepestRayIntersectionTile(p1BottomLeft, p2BottomLeft, tileMapGroup))
						{
							// Check bottom right.
							Point p1BottomRight = point1;
							p1BottomRight.X += charTileBounds.Right;
							p1BottomRight.Y += charTileBounds.Bottom;
							Point p2BottomRight = point2;
							p2BottomRight.X += charTileBounds.Right;
							p2BottomRight.Y += charTileBounds.Bottom;
							if (THRectanglePhysics.ComputeDeepestRayIntersectionTile(p1BottomRight, p2BottomRight, tileMapGroup))
								los = true;
						} else
							los = true;
					} else
						los = true;
				} else
					los = true;
			}
			// los holds whether any ray was blocked, so it is inverted to give visibility.
			return !los;
		}
	}
}
