/*
 * Holds one map object and reads and writes it on a binary stream: its name, id, pixel bounds,
 * flip flags, rotation, an optional vertex list and a property set. Property lookups and the
 * object type are passed on to the THProperties instance, so that instance must exist before any
 * of them, or Read, is called. The parameterless constructor creates one, while the full
 * constructor stores whatever it is given. Write and Read use the same field order, and
 * THMapObjectGroup uses the parameterless constructor plus Read to rebuild its objects.
 */
using System.IO;

using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THMapObject
    {
        public string mName = "";
        public uint mID;
        private RectangleF mBoundsPixels;
        public bool mFlipH;
        public bool mFlipV;
        public float mRotation;
        public THProperties mProperties;
        public Vector2[] mVertices;

        internal THMapObject()
        {
            mProperties = new THProperties();
        }

        /// <summary>
        /// MemberwiseClone copies field values only, so the clone shares the original's
        /// THProperties instance and vertex array, and a property changed on either object shows on
        /// both.
        /// </summary>
        internal THMapObject ShallowClone()
        {
            return (THMapObject)MemberwiseClone();
        }

        internal THMapObject(string name, uint id, THProperties tileProperties, RectangleF boundsPixels, bool flipH, bool flipV, float rotation, Vector2[] vertices)
        {
            mName = name;
            mID = id;
            mProperties = tileProperties;
            mBoundsPixels = boundsPixels;
            mFlipH = flipH;
            mFlipV = flipV;
            mRotation = rotation;
            mVertices = vertices;
        }

        internal THMapObjectType GetMapObjectType()
        {
            return mProperties.mType;
        }

        public string GetProperty(string key)
        {
            return mProperties.GetProperty(key);
        }

        public void SetProperty(string key, string value)
        {
            mProperties.SetProperty(key, value);
        }

        internal float GetPropertyAsFloat(string key)
        {
            return mProperties.GetPropertyAsFloat(key);
        }

        internal int GetPropertyAsInt(string key)
        {
            return mProperties.GetPropertyAsInt(key);
        }

        internal bool GetPropertyAsBool(string key)
        {
            return mProperties.GetPropertyAsBool(key);
        }

        internal Vector2 GetPropertyAsVector2(string key)
        {
            return mProperties.GetPropertyAsVector2(key);
        }

        internal THProperties GetProperties()
        {
            return mProperties;
        }

        public RectangleF GetBounds()
        {
            return mBoundsPixels;
        }

        public void SetBounds(RectangleF bounds)
        {
            mBoundsPixels = bounds;
        }

        /// <summary>
        /// Compares squared lengths, so closestDistance comes back squared: a vertex 3 across and 4
        /// up from the position gives 25, not 5. An empty array leaves index at -1 and the distance
        /// at float.MaxValue, and mVertices must not be null.
        /// </summary>
        internal void GetNearestVertex(Vector2 position, out int index, out float closestDistance) {            
            closestDistance = float.MaxValue;
            index = -1;
            for (int i = 0; i < mVertices.Length; i++) {
                float testDistance = (mVertices[i] - position).LengthSquared();
                if (testDistance < closestDistance) {
                    closestDistance = testDistance;
                    index = i;
                }
            }
        }

        public void Write(BinaryWriter output) {
            output.Write(mName);
            output.Write(mID);            
            output.Write(mBoundsPixels.X);
            output.Write(mBoundsPixels.Y);
            output.Write(mBoundsPixels.Width);
            output.Write(mBoundsPixels.Height);
            output.Write(mFlipH);
            output.Write(mFlipV);
            output.Write(mRotation);
            // A null vertex list is written as count 0, the same as an empty one.
            if (mVertices != null) {
                output.Write(mVertices.Length);
                for (int i = 0; i < mVertices.Length; i++) {
                    output.Write(mVertices[i].X);
                    output.Write(mVertices[i].Y);
                }
            } else {
                output.Write(0);
            }
            mProperties.Write(output);
        }

        public void Read(BinaryReader input) {
            mName = input.ReadString();
            mID = input.ReadUInt32();
            mBoundsPixels.X = input.ReadSingle();
            mBoundsPixels.Y = input.ReadSingle();
            mBoundsPixels.Width = input.ReadSingle();
            mBoundsPixels.Height = input.ReadSingle();
            mFlipH = input.ReadBoolean();
            mFlipV = input.ReadBoolean();
            mRotation = input.ReadSingle();
            int vertexCount = input.ReadInt32();
            // A count of zero allocates nothing, so mVertices keeps its earlier value, which is
            // null on a freshly constructed object.
            if (vertexCount > 0) {
                mVertices = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++) {
                    mVertices[i].X = input.ReadSingle();
                    mVertices[i].Y = input.ReadSingle();
                }
            }
            mProperties.Read(input);            
        }
    }
}
