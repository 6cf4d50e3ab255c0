using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;


namespace WelveRex
{
    /// <summary>
    /// This defines all of the variables and methods that
    /// should be defined by game states.  Provides handy
    /// virtualized update and draw calls.
    /// </summary>
    class DalviLinState
    {
        /// <summary>
        /// Set by a subclass to hand off to another state. It stays null here unless a subclass
        /// sets it.
        /// </summary>
        protected DalviLinState mNextState;
        bool mPaused;
        protected bool mFinished;

        public DalviLinState()
        {
            mPaused = false;
        }

        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Shutdown - called shortly before a state is deleted
        /// </summary>
        public virtual void Shutdown()
        {
            THDebug.PrintVerbose(THLogPriority.DEBUG, "Calling shutdown on state " + this.ToString());
            // Shutdown marks the state finished, so overrides should call base.Shutdown.
            mFinished = true;
        }

        /// <summary>
        /// RebuildRenderTargets - called after the graphics pipeline is reset; ensures that all render targets are recreated.
        /// </summary>
        public virtual void RebuildRenderTargets()
        {
        }

        /// <summary>
        /// Pause controls the paused state of the game - it's expected that any update method will check to see
        /// if the game is paused or not and respond accordingly.
        /// </summary>
        internal void SetPaused(bool onoff)
        {
            mPaused = onoff;
        }

        public DalviLinState GetNextState()
        {
            return mNextState;
        }

        public bool GetPaused()
        {
            return mPaused;
        }

        /// <summary>
        /// Callback executed when leaving a thGameplayState.
        /// </summary>
        internal virtual void OnRoomDeactivate()
        {
        }

        internal bool IsFinished()
        {
            return mFinished;
        }

        internal void SetFinished(bool onoff)
        {
            mFinished = onoff;
        }

        /// <summary>
        /// Called once per game update, this will update individual game states.
        /// </summary>
        /// <param name="elapsedFrames">The number of gameplay frames since it was last called.</param>
        /// <param name="elapsedMusicFrames">The number of frames of game music elapsed elapsed (useful for synchronizing visuals to beat counts)</param>
        public virtual bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            // Returning false signals that the state is done. Subclasses return false once they
            // have scheduled their exit.
            return true;
        }


        /// <summary>
        /// Draws to custom render targets being housed by objects.
        /// </summary>
        public virtual void DrawToCustomRenderTargets(SpriteBatch spriteBatch)
        {
        }

        /// <summary>
        /// Publicly-accessible method that draws the entire game state -- this is what would normally be exposed
        /// for rendering purposes.
        /// </summary>        
        public virtual RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // Null means this state produced no render target of its own.
            return null;
        }


        /// <summary>
        /// Called if a state wants to render HUD elements.
        /// </summary>        
        public virtual void DrawHUD(SpriteBatch spriteBatch)
        {
        }


    }
}
