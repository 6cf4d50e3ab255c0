/*
 * Plain data holder pairing an NPC with a reticle sprite and an integer index; it has no
 * behaviour, so callers fill the fields directly.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    class THNPCReticleEntry
    {
        internal THNPC mNPC;
        internal THSprite mReticleSprite;
        internal int mIndex;

        internal THNPCReticleEntry()
        {
        }
    }
}
