/*
 * Holds one character's movement parameters and precomputes a jump lookup table that maps each
 * tile offset from a starting tile to the sampled arcs that drop into that tile. The constructor
 * derives gravity and launch speed from jump height and time. CreateJumpLUT then sizes the table
 * from how far a jump plus a fall can reach, samples arcs over several speeds and heights, and
 * mirrors the right-side entries to the left. Path graphs made by CreatePathGraph read the table
 * through GetWorldLUTBounds and GetJumpTrajectories, and the working lists used while building it
 * are dropped afterward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    // this class is for computing character specific walking paths
    internal class THWalkingPathParams : THPathParams
    {
        /// <summary>
        /// Row-major, with mJumpLUTWidth nodes per row. A node with no arcs keeps a null list.
        /// </summary>
        protected THJumpLUTNode[] mJumpLUT;
        protected int mJumpLUTWidth;
        protected int mJumpLUTHeight;

        // the number of tiles affected on one side of a starting point
        protected int mJumpWidthTilesAffected;
        protected int mJumpHeightTilesAffected;
        /// <summary>
        /// Table coordinates of the starting tile. Rows above it are offsets above the start.
        /// </summary>
        protected Point mJumpLUTOriginTile;

        protected float mMaxJumpHeight;
        protected float mMaxJumpTime;
        protected float mMaxSpeed;
        protected float mGravity;
        protected float mMaxJumpSpeed;

        protected const float JUMP_HEIGHT_DIVISION_SIZE = 8;
        protected const int NUM_SPEED_DIVISIONS = 4;
        internal const int MAX_FALL_TILES = 12;
        internal const int MAX_FALL_PIXELS = MAX_FALL_TILES * 16;

        /// <summary>
        /// Maps a table index to the positions of that node's arcs in mJumpTrajectories, in the
        /// same order, so mirrored copies can be found.
        /// </summary>
        protected Dictionary<int, List<int>> mTrajectoryIndices = new Dictionary<int, List<int>>();

        /// <summary>
        /// Every sampled arc, plus the mirrored copies that CreateFlippedJumpLUT appends.
        /// </summary>
        protected List<THJumpTrajectory> mJumpTrajectories;

        internal THWalkingPathParams(THLocomotorType locomotorType, Rectangle localCharBounds, float jumpHeight, float jumpTime, float maxSpeed) :
            base(locomotorType, localCharBounds)
        {
            mMaxJumpHeight = jumpHeight;
            mMaxJumpTime = jumpTime;
            mMaxSpeed = maxSpeed;

            // Rising h in time t from rest at the peak gives g = 2h/t² and a launch speed of 2h/t,
            // negative because Y grows downward. With h = 64 and t = 16, g is 0.5 and the speed is
            // -8.
            mGravity = 2 * jumpHeight / (jumpTime * jumpTime);
            mMaxJumpSpeed = -2 * jumpHeight / jumpTime;
            CreateJumpLUT();
        }

        internal override bool Matches(THLocomotorData locomotorData)
        {
            // A params object is reused only when every movement value matches exactly.
            return base.Matches(locomotorData) &&
                mMaxJumpHeight == locomotorData.mJumpHeight &&
                mMaxJumpTime == locomotorData.mJumpTime &&
                mMaxSpeed == locomotorData.mMaxSpeed;
        }

        internal override THPathGraph CreatePathGraph(THRoom room)
        {
            return new THWalkingPathGraph(this, room);
        }

        internal Rectangle GetWorldLUTBounds(Point worldStartingPoint)
        {
            return new Rectangle(worldStartingPoint.X - mJumpLUTOriginTile.X,
                worldStartingPoint.Y - mJumpLUTOriginTile.Y, mJumpLUTWidth, mJumpLUTHeight);
        }

        /// <summary>
        /// Gets a list of possible jump trajectories at a LUT (local LUT tile)
        /// </summary>
        /// <param name="x">The x-coordinate of the LUT tile to request</param>
        /// <param name="y">The y-coordinate of the LUT tile to reuqest</param>
        internal List<THJumpTrajectory> GetJumpTrajectories(int x, int y)
        {
            // No range check is made here. Callers derive x and y from GetWorldLUTBounds so they
            // stay inside the table.
            int index = y * mJumpLUTWidth + x;
            return mJumpLUT[index].mTrajectories;
        }

        internal int GetJumpWidthTilesAffected()
        {
            return mJumpWidthTilesAffected;
        }

        internal int GetJumpHeightTilesAffected()
        {
            return mJumpHeightTilesAffected;
        }

        internal float GetGravity()
        {
            return mGravity;
        }

        /// <summary>
        /// This computes the trajectories.
        /// Jump Trajectory Generation:
        /// every x (probably 8) pixels of height to cross
        /// every y (probably 25%) speed removed
        /// </summary>
        void CreateJumpLUT()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // trajectories should have at most a certain height and max jump speed 
            // also need a max time to descend from max jump height
            // then the number of tiles affected in all 4 directions can be computed

            float maxJumpRiseHeight = mMaxJumpHeight + mLocalCharBounds.Height;
            // Rows above the start: rise height plus character height, rounded up to whole tiles.
            mJumpHeightTilesAffected = (int)Math.Ceiling((maxJumpRiseHeight) / THConstants.TILE_SIZE);
            // The table adds MAX_FALL_TILES rows below the start row for landings lower than the
            // take-off.
            mJumpLUTHeight = mJumpHeightTilesAffected + MAX_FALL_TILES;

            // use the x - vt = 1/2at^2 formula
            float totalFallHeight = mMaxJumpHeight + MAX_FALL_PIXELS;

            // get the half way height
            float timeToHalfMaxJumpHeight = (float)Math.Sqrt(totalFallHeight * 2 / mGravity);

            float maxBasicWalkDistance;
            // Downward speed is capped at 5 once it is reached, so the time is split into an
            // accelerating part and a constant-speed part. With g 0.5 and a total of 256 pixels,
            // the capped time is 10, 25 pixels are covered while accelerating, and (256 - 25) / 5
            // = 46.2 follows, giving 16 + 10 + 46.2 = 72.2.
            if (timeToHalfMaxJumpHeight * mGravity > 5)
            {
                float timeToMaxSpeed = 5 / mGravity;
                float halfWayBonusJumpX = 0.5f * mGravity * timeToMaxSpeed * timeToMaxSpeed;
                float remainingFlatY = (totalFallHeight - halfWayBonusJumpX) / 5;
                maxBasicWalkDistance = mMaxJumpTime + timeToMaxSpeed + remainingFlatY;
            }
            else
            {
                maxBasicWalkDistance = mMaxJumpTime + timeToHalfMaxJumpHeight;
            }

            // actually, this isn't really accurate, but is just a decent loose bound 
            float maxHorizContactDistance = maxBasicWalkDistance * mMaxSpeed + mLocalCharBounds.Width / 2;
            mJumpWidthTilesAffected = (int)Math.Ceiling(maxHorizContactDistance / THConstants.TILE_SIZE);
            // The left and right halves share the origin column, so n tiles of reach give 2n - 1
            // columns. With n = 5, the table is 9 wide and the origin column is 4.
            mJumpLUTWidth = mJumpWidthTilesAffected * 2 - 1;
            mJumpLUTOriginTile = new Point(mJumpWidthTilesAffected - 1, mJumpHeightTilesAffected);
            mJumpLUT = new THJumpLUTNode[mJumpLUTHeight * mJumpLUTWidth];

            for (int rowIter = 0; rowIter < mJumpLUTHeight; ++rowIter)
            {
                for (int colIter = 0; colIter < mJumpLUTWidth; ++colIter)
                {
                    int index = rowIter * mJumpLUTWidth + colIter;
                    Point fromOriginPoint = new Point(colIter, rowIter);
                    fromOriginPoint = fromOriginPoint - mJumpLUTOriginTile;
                    // Each node records its offset from the origin.
                    mJumpLUT[index].mOffset = fromOriginPoint;
                }
            }

            // Must precede the flip, which depends on the arc list and the index map filled in
            // while sampling.
            CreateJumpTrajectories(mMaxJumpHeight, mMaxSpeed, mGravity);
            CreateFlippedJumpLUT();

            stopwatch.Stop();

            THDebug.Print(THLogPriority.DEBUG, "CreateJumpLUT(" + mMaxJumpHeight + ", " + mMaxJumpTime + ", " + mMaxSpeed + " took " + stopwatch.ElapsedMilliseconds + " ms");

            // clean up to free memory
            mJumpTrajectories = null;
            mTrajectoryIndices = null;
        }

        // flips jump LUT horizontally, since jumps are symmetric
        void CreateFlippedJumpLUT()
        {
            // The count is taken before appending, so the mirror of arc i sits at i +
            // trajectoryCount.
            int trajectoryCount = mJumpTrajectories.Count;

            // create flipped versions of the trajectories and stick them right after
            for (int ii = 0; ii < trajectoryCount; ++ii)
            {
                mJumpTrajectories.Add(mJumpTrajectories[ii].CreateFlippedVersion());
            }

            for (int row = 0; row < mJumpLUTHeight; ++row)
            {
                // Walks outward from the origin, copying column origin+k to origin-k until the
                // right edge is reached. The origin column is left as it is.
                int rightCol = mJumpLUTOriginTile.X + 1;
                int leftCol = mJumpLUTOriginTile.X - 1;
                while (rightCol < mJumpLUTWidth)
                {
                    int rightIndex = row * mJumpLUTWidth + rightCol;
                    int leftIndex = row * mJumpLUTWidth + leftCol;

                    THJumpLUTNode rightNode = mJumpLUT[rightIndex];

                    if (rightNode.mTrajectories != null)
                    {
                        List<int> indices = mTrajectoryIndices[rightIndex];
                        // Arc X positions come from speeds no lower than about zero, so nodes left
                        // of the origin column get their lists only here, by replacement.
                        mJumpLUT[leftIndex].mTrajectories = new List<THJumpTrajectory>(rightNode.mTrajectories.Count);
                        for (int ii = 0; ii < rightNode.mTrajectories.Count; ++ii)
                        {
                            // all the flipped versions are stored at the end
                            int flippedIndex = indices[ii] + trajectoryCount;
                            THJumpTrajectory trajectory = mJumpTrajectories[flippedIndex];
                            mJumpLUT[leftIndex].mTrajectories.Add(trajectory);
                        }
                    }
                    ++rightCol;
                    --leftCol;
                }
            }
        }

        void CreateJumpTrajectories(float maxJumpHeight, float maxSpeed, float gravity)
        {
            mJumpTrajectories = new List<THJumpTrajectory>();

            float speedIncrement = maxSpeed / NUM_SPEED_DIVISIONS;
            int trajectoryIndex = 0;
            // Speeds run from max to zero in NUM_SPEED_DIVISIONS steps, giving 5 values. The -0.01
            // limit keeps the zero step despite float drift. A max height of 64 gives 8 heights
            // times 5 speeds, or 40 arcs.
            for (float curSpeed = maxSpeed; curSpeed >= -0.01f; curSpeed -= speedIncrement)
            {
                for (float curHeight = JUMP_HEIGHT_DIVISION_SIZE; curHeight <= maxJumpHeight; curHeight += JUMP_HEIGHT_DIVISION_SIZE)
                {
                    THJumpTrajectory jumpTrajectory = CreateJumpTrajectory(curHeight, curSpeed, gravity, trajectoryIndex);
                    mJumpTrajectories.Add(jumpTrajectory);
                    // trajectoryIndex must match each arc's position in the list, because the
                    // index map relies on it.
                    ++trajectoryIndex;
                }
            }
        }

        THJumpTrajectory CreateJumpTrajectory(float jumpHeight, float xSpeed, float gravity, int trajectoryIndex)
        {
            THJumpTrajectory jumpTrajectory = new THJumpTrajectory();
            jumpTrajectory.mXSpeed = xSpeed;
            jumpTrajectory.mHeight = jumpHeight;
            jumpTrajectory.mTilesJumpingUpThrough = new List<Point>();
            jumpTrajectory.mTilesFallingDownThrough = new List<Point>();

            // gets the Y velocity at y = 0
            jumpTrajectory.mStartYSpeed = -(float)Math.Sqrt(2 * gravity * jumpHeight);

            // this will create an lUT for a square of blocks, in which the origin has no blocks in it
            // during gameplay, it will obviously be translated to a certain LUT starting tile location
            Vector2 startingPosition = new Vector2(THConstants.TILE_SIZE / 2, 0);

            // Arcs are sampled every 2 time units.
            float timeSpan = 2;

            // Time at which downward speed reaches the cap of 5. With a start of -8 and g 0.5,
            // that is 26.
            float accelerationTime = (5 - jumpTrajectory.mStartYSpeed) / gravity;

            float curTime = 0;

            Point prevTile = new Point(0, 0);

            do
            {
                float yVelocity = jumpTrajectory.mStartYSpeed + gravity * curTime;

                if (!AddPosToTrajectory(startingPosition, yVelocity, jumpTrajectory, trajectoryIndex, ref prevTile))
                {
                    break;
                }

                curTime += timeSpan;

                startingPosition.Y = jumpTrajectory.mStartYSpeed * curTime + 0.5f * gravity * curTime * curTime;
                startingPosition.X = xSpeed * curTime;
            }
            while (curTime < accelerationTime);

            // Snaps to the exact position at the cap time, then falls at a constant 5 per unit,
            // which is 10 pixels per sample.
            startingPosition.Y = jumpTrajectory.mStartYSpeed * accelerationTime + 0.5f * gravity * accelerationTime * accelerationTime;
            startingPosition.X = xSpeed * accelerationTime;

            // Sampling continues until a sample drops below or right of the table.
            while (AddPosToTrajectory(startingPosition, 5, jumpTrajectory, trajectoryIndex, ref prevTile))
            {
                startingPosition.Y += timeSpan * 5;
                startingPosition.X += timeSpan * xSpeed;
            }

            return jumpTrajectory;
        }

        bool AddPosToTrajectory(Vector2 position, float yVel, THJumpTrajectory trajectory, int trajectoryIndex, ref Point previousTile)
        {
            // Tile of the sample point. X is truncated and Y is floored, so points just above the
            // start fall in row -1.
            Point startingTile = new Point((int)position.X / THConstants.TILE_SIZE, (int)Math.Floor(position.Y / (float)THConstants.TILE_SIZE));

            // An arc registers with a node only when it moves into a lower row than the previous
            // sample and is off the start tile, so each node's list holds arcs that descend into
            // it.
            if (previousTile.Y < startingTile.Y && startingTile != Point.Zero)
            {
                // if this node is referencing LUT tiles below our height, quit
                Point adjustedStartingTile = startingTile + mJumpLUTOriginTile;

                // Returning false tells the caller to stop sampling, because the arc has left the
                // table.
                if (adjustedStartingTile.Y >= mJumpLUTHeight || adjustedStartingTile.X >= mJumpLUTWidth)
                {
                    return false;
                }

                // assume this point is actually on the trajectory to the next tile
                // now determine what other LUTs can use this trajectory
                int startingIndex = adjustedStartingTile.Y * mJumpLUTWidth + adjustedStartingTile.X;

                if (mJumpLUT[startingIndex].mTrajectories == null)
                {
                    mTrajectoryIndices[startingIndex] = new List<int>();
                    mJumpLUT[startingIndex].mTrajectories = new List<THJumpTrajectory>();
                }

                // Duplicates are skipped, and the index list is kept in step with the arc list.
                if (!mJumpLUT[startingIndex].mTrajectories.Contains(trajectory))
                {
                    mJumpLUT[startingIndex].mTrajectories.Add(trajectory);
                    mTrajectoryIndices[startingIndex].Add(trajectoryIndex);
                }
            }

            // now get the tiles this trajectory passes through
            RectangleF charBounds = mLocalCharBounds;
            charBounds.Offset(position);
            int left = (int)charBounds.X / 16;
            int right = (int)charBounds.Right / 16;
            int top = (int)Math.Floor(charBounds.Top / (float)THConstants.TILE_SIZE);
            int bottom = (int)Math.Floor(charBounds.Bottom / (float)THConstants.TILE_SIZE);

            // Rising samples record only the rows above the start, from the bottom up. Falling
            // samples record every overlapped tile from the top down, so the graph's falling scan
            // meets tiles in the order the character reaches them.
            if (yVel < 0)
            {
                for (int row = bottom; row >= top; --row)
                {
                    for (int col = left; col <= right; ++col)
                    {
                        Point point = new Point(col, row);
                        if (row < 0 && !trajectory.mTilesJumpingUpThrough.Contains(point))
                        {
                            trajectory.mTilesJumpingUpThrough.Add(point);
                        }
                    }
                }
            }
            else
            {
                for (int row = top; row <= bottom; ++row)
                {
                    for (int col = left; col <= right; ++col)
                    {
                        Point point = new Point(col, row);
                        if (!trajectory.mTilesFallingDownThrough.Contains(point))
                        {
                            trajectory.mTilesFallingDownThrough.Add(point);
                        }
                    }
                }
            }

            // Remembered so the next sample can tell whether it has dropped into a new row.
            previousTile.X = startingTile.X;
            previousTile.Y = startingTile.Y;

            return true;
        }
    }
}
