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

        private THMapObject mPathObject;

        private int mCurrentIndex;

        private const float SPEED = 1f;

        private THPlatformDroneStates mState;

        /// <summary>
        /// Direction along the path's vertex list: +1 toward the last vertex, -1 toward vertex 0.
        /// </summary>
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
            // A path object must exist in the current room when this is constructed; mPathObject
            // is used without a null check.
            DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(position, out this.mPathObject, out this.mCurrentIndex);
            this.SetPosition(this.mPathObject.mVertices[this.mCurrentIndex]);
        }

        protected override void ApplyInstantHack(THHackEffect hack)
        {
            base.ApplyInstantHack(hack);
            THHackEffectType mType = hack.mData.mType;
            if (mType == THHackEffectType.ACTIVATE)
            {
                this.BeginMotion();
            }
        }

        internal void BeginMotion()
        {
            int num;
            float num2;
            // Starts from the nearest vertex and heads for the farther end. A tie goes forward,
            // e.g. 5 vertices at index 2 gives 2 behind and 2 ahead, so delta is +1.
            this.mPathObject.GetNearestVertex(this.mPosition, out num, out num2);
            int num3 = num;
            int num4 = this.mPathObject.mVertices.Length - 1 - num;
            this.mCurrentIndex = num;
            // If the start vertex is already an end, the farther end is the opposite one, so num +
            // delta stays in range.
            if (num4 >= num3)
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
                THPlatformDroneStates tHPlatformDroneStates = this.mState;
                if (tHPlatformDroneStates != THPlatformDroneStates.IDLE)
                {
                    if (tHPlatformDroneStates == THPlatformDroneStates.MOVING)
                    {
                        // Target is the next vertex; mCurrentIndex only advances once within 1
                        // unit of it.
                        int num = this.mCurrentIndex + this.mVertexDelta;
                        Vector2 vector2 = this.mPathObject.mVertices[num] - this.mPosition;
                        float num2 = vector2.Length();
                        Vector2 vector3 = vector2 / num2;
                        // This check runs before the divide result is used, so a zero distance
                        // never becomes a movement direction.
                        if (num2 <= 1f)
                        {
                            this.mCurrentIndex = num;
                            // Stops at either end of the path and snaps exactly onto the end
                            // vertex; a new ACTIVATE sends it back the other way.
                            if (num == 0 || num >= this.mPathObject.mVertices.Length - 1)
                            {
                                this.mState = THPlatformDroneStates.IDLE;
                                this.mPosition = this.mPathObject.mVertices[this.mCurrentIndex];
                                this.mVelocity = Vector2.Zero;
                            }
                        }
                        else
                        {
                            this.mVelocity = vector3 * 1f;
                            this.mPosition += this.mVelocity * elapsedFrames;
                        }
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
