/*
 * Loads a whole tile map from a length-prefixed byte block. The block is read fully into memory
 * and then parsed for the tile set name, the map and tile set sizes, and a list of named groups.
 * Each group reads its own data and is kept both in a list, in file order, and in a dictionary for
 * lookup by name. Initialize hands a content manager to every group in the list, so it only has
 * work to do after Read has filled that list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.IO;
using System.Diagnostics;

namespace WelveRex
{
    class THTileMap
    {
        public THTileMap()
        {
        }

        internal void Initialize(ContentManager content)
        {
            for (int i = 0; i < mTileMapGroups.Count; i++)
            {
                mTileMapGroups[i].Initialize(content);
            }
        }

        public void Read(BinaryReader input)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // A length of zero or less skips parsing, which leaves the name, the sizes and the
            // group list at their defaults.
            int compressedLength = input.ReadInt32();

            if (compressedLength > 0)
            {
                byte[] compressed = new byte[compressedLength];

                // A single Read call may return fewer bytes than asked for, so reads repeat until
                // the buffer is full or the stream ends.
                int offset = 0;
                while (offset < compressedLength)
                {
                    int read = input.Read(compressed, offset, compressedLength - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }

                MemoryStream memoryStream = new MemoryStream(compressed, 0, compressedLength);
                BinaryReader binaryReader = new BinaryReader(memoryStream);

                mTileSetName = binaryReader.ReadString();
                mWidthTiles = binaryReader.ReadInt32();
                mHeightTiles = binaryReader.ReadInt32();
                mTileSetWidthTiles = binaryReader.ReadInt32();
                mTileSetHeightTiles = binaryReader.ReadInt32();

                int count = binaryReader.ReadInt32();

                // Groups are read one after another from the same reader, so each one must consume
                // exactly its own bytes for the next to line up.
                for (int c = 0; c < count; c++)
                {
                    THTileMapGroup tileMapData = new THTileMapGroup();
                    tileMapData.Read(binaryReader);
                    mTileMapGroups.Add(tileMapData);

                    // A repeated name overwrites the dictionary entry, so lookup finds the last
                    // group with that name while the list still holds all of them.
                    mTileMapGroupDictionary[tileMapData.GetName()] = tileMapData;
                }

                compressed = null;

                memoryStream.Dispose();
                binaryReader.Dispose();


            }

            stopwatch.Stop();
            THDebug.Print(THLogPriority.DEBUG, "Read of entire tilemap file took " + stopwatch.ElapsedMilliseconds + " ms");

            // A full collection runs after every Read, even when nothing was parsed.
            System.GC.Collect();
        }

        /// <summary>
        /// Returns null for any name that no group was read with.
        /// </summary>
        internal THTileMapGroup GetTileMapGroup(string name)
        {
            if (mTileMapGroupDictionary.ContainsKey(name))
            {
                return mTileMapGroupDictionary[name];
            }
            return null;
        }

        public String mTileSetName;
        public int mWidthTiles;
        public int mHeightTiles;
        public int mTileSetWidthTiles;
        public int mTileSetHeightTiles;

        public List<THTileMapGroup> mTileMapGroups = new List<THTileMapGroup>();
        private Dictionary<String, THTileMapGroup> mTileMapGroupDictionary = new Dictionary<string, THTileMapGroup>();

    }

}
