/*
 * Holds one layer of tile ids in row-major order, with its render layer, render type and position.
 * Write emits the layer, the type, the tile count and then each tile. Read takes the same header
 * and then fills the tiles row by row as raw bytes.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using System.Diagnostics;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THTileLayer
    {
        internal uint[] mTiles;
        internal int mWidthTiles;
        internal int mHeightTiles;
        /// <summary>
        /// These defaults hold until Read replaces them from the stream.
        /// </summary>
        internal THRenderLayer mRenderLayer = THRenderLayer.FG;
        internal THRenderType mRenderType = THRenderType.Alpha;

        internal Vector2 GetPosition()
        {
            return mPosition;
        }
        internal void SetPosition(Vector2 position)
        {
            mPosition = position;
        }
        private Vector2 mPosition = Vector2.Zero;

        public THTileLayer()
        {
        }

        public THTileLayer(int size)
        {
            mTiles = new uint[size];
        }

        public void Write(BinaryWriter output)
        {
            // write renderlayer as uint
            // write rendertype as uint
            // write mTiles count as uint
            // write mTiles for count

            output.Write((uint)mRenderLayer);
            output.Write((uint)mRenderType);
            // Length is an int, so the count is written as a four-byte signed value, which matches
            // ReadInt32 in Read.
            output.Write(mTiles.Length);
            for (int i = 0; i < mTiles.Length; i++)
            {
                output.Write(mTiles[i]);
            }
        }
        public void Read(BinaryReader input, int widthTiles, int heightTiles)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // read renderlayer as uint
            // read rendertype as uint
            // read mTiles count as uint
            // read mTiles for count


            mRenderLayer = (THRenderLayer)input.ReadUInt32();
            mRenderType = (THRenderType)input.ReadUInt32();
            int tempCount = (int)input.ReadInt32();
            // The array is sized from the stored count, but only heightTiles rows of widthTiles
            // tiles are copied. The count must therefore be at least widthTiles*heightTiles, or
            // the block copy runs past the array.
            mTiles = new uint[tempCount];

            // Each tile id is four bytes. A row of 10 tiles is 40 bytes, so row 2 starts at byte
            // 80, which is tile index 20.
            int rowSize = 4 * widthTiles;
            byte[] bytes = new byte[rowSize];
            for (int y = 0; y < heightTiles; y++)
            {
                input.Read(bytes, 0, rowSize);
                System.Buffer.BlockCopy(bytes, 0, mTiles, rowSize * y, rowSize);
            }

            mWidthTiles = widthTiles;
            mHeightTiles = heightTiles;
            stopwatch.Stop();
            THDebug.Print(THLogPriority.DEBUG, "THTileLayer.Read " + mTiles.Length + " tiles in " + stopwatch.ElapsedMilliseconds + " ms");

        }


    };
}
