/*
 * Moves a platform along a map path object. At creation it snaps to the nearest path vertex, and
 * an ACTIVATE hack starts it travelling vertex by vertex toward the farther end of the path, where
 * it stops. BeginMotion chooses the start vertex and direction. UpdateInternal then steps at 1
 * unit per frame with no tile collision until an end vertex is reached.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    [THFactory(typeof(THPlatformDrone))]
    internal class THPlatformDrone : THNPC
    {
        #region Type Declarations

        enum THPlatformDroneStates
        {
            MOVING,
            IDLE,
        }

        #endregion

        /// <summary>
        /// Path shared by the constructor, BeginMotion and the updates. mCurrentIndex is the vertex
        /// last reached, and mVertexDelta (+1 or -1) is the direction of travel.
        /// </summary>
        private THMapObject mPathObject;

        private int mCurrentIndex;

        private const float SPEED = 1f;

        private THPlatformDroneStates mState;

        private int mVertexDelta = 1;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THPlatformDrone", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THPlatformDrone(content, npcData, position);
        }

        public THPlatformDrone(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            this.mSprite.PlayAnimation("Idle", true);
            this.mVelocity = Vector2.Zero;
            // The nearest path and vertex are looked up in the current room, and the drone is then
            // placed exactly on that vertex.
            DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(position, out this.mPathObject, out this.mCurrentIndex);
            this.SetPosition(this.mPathObject.mVertices[this.mCurrentIndex]);
        }

        protected override void ApplyInstantHack(THHackEffect hack)
        {
            base.ApplyInstantHack(hack);
            THHackEffectType hackType = hack.mData.mType;
            if (hackType == THHackEffectType.ACTIVATE)
            {
                this.BeginMotion();
            }
        }

        /// <summary>
        /// Restarts from the vertex nearest the current position, heading toward whichever end has
        /// more vertices left, with ties going forward. For example, with 5 vertices and nearest
        /// index 1 there is 1 vertex behind and 3 ahead, so the delta is +1.
        /// </summary>
        internal void BeginMotion()
        {
            int nearestIndex;
            float nearestDistance;
            this.mPathObject.GetNearestVertex(this.mPosition, out nearestIndex, out nearestDistance);
            int verticesBehind = nearestIndex;
            int verticesAhead = this.mPathObject.mVertices.Length - 1 - nearestIndex;
            this.mCurrentIndex = nearestIndex;
            // If the start vertex is already an end, the farther end is the opposite one, so nearestIndex +
            // delta stays in range.
            if (verticesAhead >= verticesBehind)
            {
                this.mVertexDelta = 1;
            }
            else
            {
                this.mVertexDelta = -1;
            }
            this.mState = THPlatformDroneStates.MOVING;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (this.mIsAlive && !this.mPaused)
            {
                THPlatformDroneStates state = this.mState;
                if (state != THPlatformDroneStates.IDLE)
                {
                    if (state == THPlatformDroneStates.MOVING)
                    {
                        int nextIndex = this.mCurrentIndex + this.mVertexDelta;
                        Vector2 toNext = this.mPathObject.mVertices[nextIndex] - this.mPosition;
                        float distance = toNext.Length();
                        Vector2 direction = toNext / distance;
                        // Within 1 unit the vertex counts as reached. An intermediate vertex just
                        // advances the index without snapping, while index 0 or the last index
                        // stops motion and snaps exactly onto the vertex.
                        if (distance <= 1f)
                        {
                            this.mCurrentIndex = nextIndex;
                            if (nextIndex == 0 || nextIndex >= this.mPathObject.mVertices.Length - 1)
                            {
                                this.mState = THPlatformDroneStates.IDLE;
                                this.mPosition = this.mPathObject.mVertices[this.mCurrentIndex];
                                this.mVelocity = Vector2.Zero;
                            }
                        }
                        else
                        {
                            // Moves in a straight line at 1 unit per frame, ignoring terrain.
                            this.mVelocity = direction * 1f;
                            this.mPosition += this.mVelocity * elapsedFrames;
                        }
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
