/*
 * A shuttle that runs around the vertices of the nearest path object in order at SPEED per frame,
 * wrapping from the last vertex back to the first. mCentroid is its point on the path; the drawn
 * position adds a wave offset rotated into the current travel direction, and the sprite can also
 * be turned to face that direction. The wave amplitude, wave rate and rotation flag come from map
 * object properties read in the constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THRailShuttle))]
    class THRailShuttle : THNPC
    {
        const float SPEED = 2.0f;

        /// <summary>
        /// The path object nearest the spawn point, found in the constructor.
        /// </summary>
        THMapObject mPathObject;
        int mCurrentIndex;
        /// <summary>
        /// Running total of frames that drives the wave phase.
        /// </summary>
        float mElapsedFrames;
        Vector2 mCurrentDirection;
        /// <summary>
        /// Position on the path itself, without the wave offset.
        /// </summary>
        Vector2 mCentroid;
        Vector2 mWaveOffset;
        float mWavePerBeat;
        float mWaveAmplitude;
        bool mVelocityAligned;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THRailShuttle", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THRailShuttle(content, npcData, position, mapObject);
        }

        public THRailShuttle(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position)
        {
            mSprite.PlayAnimation("Idle");
            mCurrentDirection = Vector2.UnitX;
            mVelocity = Vector2.Zero;
            // The shuttle starts on the nearest vertex of that path, not at its spawn point.
            DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(position, out mPathObject, out mCurrentIndex);
            mCentroid = mPathObject.mVertices[mCurrentIndex];
            mPosition = mCentroid;

            mWaveAmplitude = mapObject.GetPropertyAsFloat("WaveAmplitude");
            mWavePerBeat = mapObject.GetPropertyAsFloat("WavePerBeat");
            mVelocityAligned = mapObject.GetPropertyAsBool("VelocityAligned");

            BeginMotion();
        }

        internal void BeginMotion()
        {
            float vertexDistance;
            // Re-selects the vertex nearest the current position, which after construction is the
            // vertex the shuttle was placed on.
            mPathObject.GetNearestVertex(mPosition, out mCurrentIndex, out vertexDistance);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                mElapsedFrames += elapsedFrames;

                //get the next vert
                var nextIndex = (mCurrentIndex + 1) % mPathObject.mVertices.Length;
                var nextVertex = mPathObject.mVertices[nextIndex];

                //figure out how far along we should have traveled
                var segment = (nextVertex - mCentroid);
                float distance = segment.Length();
                // Arrival is any distance up to SPEED, not scaled by elapsedFrames. The centroid
                // snaps to the vertex, but the lines below still move it along the previous
                // direction this frame, and the wave offset keeps its last value.
                if (distance <= SPEED)
                {
                    mCurrentIndex = nextIndex;
                    mCentroid = nextVertex;
                    PlayAdditionalSound("Ricochet", mPosition);
                }
                else
                {
                    // Safe division because distance is greater than SPEED here.
                    mCurrentDirection = segment / distance;

                    float rad = THUtil.GetAngleFromVector(mCurrentDirection);

                    if (mVelocityAligned){
                        mSprite.SetAngle(rad);
                    }

                    mWaveOffset = DalviLinObject.ComputeWaveMotion(mElapsedFrames, 0.0f, 0.0f, mWavePerBeat, 0, mWaveAmplitude);

                    var rot = Matrix.CreateRotationZ(rad);
                    // Rotating by the travel angle keeps the wave oriented relative to the segment
                    // being followed.
                    mWaveOffset = Vector2.Transform(mWaveOffset, rot);
                }

                mVelocity = mCurrentDirection * SPEED;
                mCentroid += mVelocity * elapsedFrames;
                mPosition = mCentroid + mWaveOffset;
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
