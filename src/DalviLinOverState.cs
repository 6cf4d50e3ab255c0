/*
 * A state that clears its paused flag when constructed; its Update does nothing else and returns
 * true on every call.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class DalviLinOverState : DalviLinState
    {
        public DalviLinOverState() : base()
        {
            SetPaused(false);
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            return true;
        }
    }
}
