/*
 * Holds seven particle buffer lists, all created empty up front, so code can index 0 to 6 and add
 * buffers without first checking for a missing list.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THParticleManagerLayer
    {
        public THParticleManagerLayer()
        {
            mBufferLists = new List<List<THParticleBuffer>>();
            for(int i = 0; i < 7; i++)
            {
                mBufferLists.Add(new List<THParticleBuffer>());
            }
        }

        public List<List<THParticleBuffer>> mBufferLists;
    }
}
