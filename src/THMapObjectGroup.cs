/*
 * Names a list of map objects, finds one by name, and writes or reads the whole list as name,
 * count, then each object. The parameterless constructor leaves the list null until Read builds
 * it.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THMapObjectGroup
    {
        private string mName;
        private List<THMapObject> mObjectList;

        internal THMapObjectGroup()
        {
        }

        internal THMapObjectGroup(string name, List<THMapObject> objects)
        {
            mName = name;
            mObjectList = objects;
        }

        internal string GetName()
        {
            return mName;
        }

        /// <summary>
        /// Linear scan that returns the first object whose name matches exactly, or null when none
        /// does, so later objects with the same name are never returned.
        /// </summary>
        internal THMapObject GetObject(string name)
        {
            foreach (THMapObject obj in mObjectList)
            {
                if (obj.mName == name)
                {
                    return obj;
                }
            }

            return null;
        }

        internal List<THMapObject> GetObjects()
        {
            return mObjectList;
        }

        public void Write(BinaryWriter output)
        {
            output.Write(mName);
            output.Write(mObjectList.Count);
            for (int i = 0; i < mObjectList.Count; i++)
            {
                mObjectList[i].Write(output);
            }
        }

        public void Read(BinaryReader input)
        {
            mName = input.ReadString();
            int objectCount = input.ReadInt32();
            // Read replaces the list rather than adding to it, and builds each object with the
            // parameterless constructor so that its property set exists before THMapObject.Read
            // fills it.
            mObjectList = new List<THMapObject>();
            for (int i = 0; i < objectCount; i++)
            {
                THMapObject mapObject = new THMapObject();
                mapObject.Read(input);
                mObjectList.Add(mapObject);
            }
        }
    }
}
