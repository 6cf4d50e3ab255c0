/** FILE: THCellularAutomataRenderer.cs
    PURPOSE: Handles generation and tracking of cellular automata texture.
*/

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
// class: THCellularAutomataRenderer
    // handles generation and tracking of cellular automata texture
    internal class THCellularAutomataRenderer
    {
        // attributes
        private GraphicsDeviceManager mDeviceManager;
        private ContentManager mContent;
        /// <summary>
        /// Placeholder size only; the constructor always overwrites both dimensions with its width
        /// and height arguments.
        /// </summary>
        private int mWidth = 128;
        private int mHeight = 128;
        /// <summary>
        /// Ping-pong pair: each step reads one target and renders into the other, so a step never
        /// samples the surface it is writing.
        /// </summary>
        private RenderTarget2D mCellularAutomata1; 
        private RenderTarget2D mCellularAutomata2; 
        /// <summary>
        /// This is the texture the next step reads and the one GetTexture returns. It starts as the
        /// random initialization texture and then alternates between the two render targets.
        /// </summary>
        private Texture2D mCellularAutomataInput; 
        private RenderTarget2D mCellularAutomataOutput; 
        private Texture2D mInitializationTexture;
        private Effect mCellularAutomataEffect;
        /// <summary>
        /// Threshold of accumulated frames for scheduling one automaton step. Update compares with
        /// a strict greater-than, so exactly one elapsed frame does not yet schedule a step.
        /// </summary>
        private const float CELLULAR_AUTOMATA_FRAMES_PER_UPDATE = 1.0f;
        private float mCAFrameCount;
        /// <summary>
        /// Set by Update and cleared by Draw, so at most one step runs per Draw even when several
        /// frames have accumulated.
        /// </summary>
        private bool mUpdateCA;
        private bool mReset;
        private Color[] mInitializationData;

        // constructor
        public THCellularAutomataRenderer(GraphicsDeviceManager deviceManager, ContentManager content, int width, int height, float health, float sickness)
        {
            mDeviceManager = deviceManager;
            mContent = content;
            mWidth = width;
            mHeight = height;

            // With graphics detail at zero, no render targets or shader are created. The renderer
            // then holds only the static noise texture, which GetTexture returns instead.
            if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
            {
                // create Cellular Automata textures and effect
                mCellularAutomata1 = THRenderTargetPool.Alloc(width, height, "CellularAutomata1", RenderTargetUsage.DiscardContents);
                mCellularAutomata2 = THRenderTargetPool.Alloc(width, height, "CellularAutomata2", RenderTargetUsage.DiscardContents);
                mCellularAutomataEffect = DalviLin.mGraphics.CreateShader("THCellularAutomataShader");
                mCellularAutomataEffect.CurrentTechnique = mCellularAutomataEffect.Techniques["DefaultTechnique"];
                // Health and sickness reach the shader only here, once, at construction.
                THGraphics.SetEffectParameter(mCellularAutomataEffect, "TextureSize", new Vector2(width, height));
                THGraphics.SetEffectParameter(mCellularAutomataEffect, "HealthFactor", health);
                THGraphics.SetEffectParameter(mCellularAutomataEffect, "SicknessFactor", sickness);
            }

            // initialize data
            Reset();
        }

        // method; Shutdown
        //
        // shutdown
        public virtual void Shutdown()
        {
            THDebug.Print(THLogPriority.DEBUG, "Shutting down CA.");

            mInitializationTexture.Dispose();
            THRenderTargetPool.Free(ref mCellularAutomata1);
            THRenderTargetPool.Free(ref mCellularAutomata2);
        }

        // method; Reset
        //
        // reset CA map
        private void Reset()
        {
            THDebug.Print(THLogPriority.DEBUG, "Initializing CA data.");

            // Reset runs again from Draw after ScheduleReset, so the previous texture is released
            // before a new one replaces it.
            if (mInitializationTexture != null)
            {
                THDebug.PrintVerbose(THLogPriority.DEBUG, "Disposing of mInitializationTexture.");
                mInitializationTexture.Dispose();
            }

            // initialize cellular automata textures and materials
            mInitializationData = new Color[mWidth * mHeight];
            // Four bytes are drawn per pixel, but only the first of each group is read below. It
            // is copied into R, G and B, which gives opaque gray noise.
            byte[] randomData = new byte[mWidth * mHeight * 4];

            DalviLin.mGame.GetDateTimeRandom().NextBytes(randomData);

            for (int i = 0; i < mInitializationData.Length; ++i)
            {
                mInitializationData[i].R = randomData[(i * 4) + 0];
                mInitializationData[i].G = randomData[(i * 4) + 0];
                mInitializationData[i].B = randomData[(i * 4) + 0];
                mInitializationData[i].A = 255;
            }

            mInitializationTexture = new Texture2D(mDeviceManager.GraphicsDevice, mWidth, mHeight, false, SurfaceFormat.Color);
            mInitializationTexture.SetData<Color>(mInitializationData);
            if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
            {
                // The first step reads the noise and writes into the second target. The swap in
                // Draw then makes that target the input and the first target the next output.
                mCellularAutomataInput = mInitializationTexture;
                mCellularAutomataOutput = mCellularAutomata2;
            }

            mReset = false;

            THDebug.Print(THLogPriority.DEBUG, "Finished initializing CA data.");
        }

        // method; ScheduleReset
        //
        // requests a reset on the next draw
        internal void ScheduleReset()
        {
            // Only raises a flag; the texture is rebuilt inside Draw, before that draw's automaton
            // step.
            mReset = true;
        }

        // method; GetWidth
        //
        // returns CA width
        public int GetWidth()
        {
            return mWidth;
        }

        // method; GetHeight
        //
        // returns CA height
        public int GetHeight()
        {
            return mHeight;
        }

        // method; GetTexture
        //
        // returns texture
        public Texture2D GetTexture()
        {
            if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
            {
                // After each swap the input holds the most recently rendered generation.
                return mCellularAutomataInput;
            }
            else
            {
                return mInitializationTexture;
            }
        }

        // method; Update
        //
        // update CA texture (if necessary)
        internal void Update(float elapsedFrames)
        {
            mCAFrameCount += elapsedFrames;
            // Example: an accumulator at 0.6 plus 1.7 elapsed frames gives 2.3. Two passes
            // subtract 1.0 each, leaving 0.3, and the step flag is set once.
            while (mCAFrameCount > CELLULAR_AUTOMATA_FRAMES_PER_UPDATE)
            {
                mCAFrameCount -= 1.0f;
                mUpdateCA = true;
            }
        }

        // method; Draw
        //
        // draw with SpriteBatch & effects
        internal void Draw(SpriteBatch spriteBatch)
        {
            // reset CA if requested
            if (mReset)
            {
                // Resetting first means a step in the same Draw already starts from the fresh
                // noise.
                Reset();
                mReset = false;
            }

            // update the cellular automata
            if ((DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0) && (mUpdateCA == true))
            {
                Rectangle group = new Rectangle(0, 0, mWidth, mHeight);

                // draw the cellular automata:
                DalviLin.mGraphics.SetRenderTarget(mCellularAutomataOutput);
                mDeviceManager.GraphicsDevice.Clear(Color.Black);
                // Point filtering keeps each texel a discrete cell. Wrap addressing makes
                // neighbors past one edge come from the opposite edge. Opaque blending replaces
                // the cleared contents rather than mixing with them.
                DalviLin.mGraphics.DrawPost(mCellularAutomataOutput, group, mCellularAutomataInput, mCellularAutomataEffect, "DefaultTechnique", SamplerState.PointWrap, BlendState.Opaque);

                // swap ping-pong
                if (mCellularAutomataOutput == mCellularAutomata2)
                {
                    mCellularAutomataOutput = mCellularAutomata1;
                    mCellularAutomataInput = mCellularAutomata2;
                }
                else
                {
                    mCellularAutomataOutput = mCellularAutomata2;
                    mCellularAutomataInput = mCellularAutomata1;
                }

                mUpdateCA = false;
            }
        }
    }
}
