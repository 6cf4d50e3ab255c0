/*
 * Declares a leaderboard screen state whose empty constructor adds nothing beyond the camera setup
 * inherited from THPrimaryState.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    class THLeaderboardState : THPrimaryState
    {
        public THLeaderboardState() 
        {
        }
    }
}
