/*
 * Sets up the Microsoft.Xna.Framework graphics device and runs the post-processing that turns the
 * 432x240 game image into the final frame on the back buffer. The constructor and ApplySettings
 * size the window or full screen from the settings data. LoadContent must then run to create the
 * sprite batch, generated textures, pooled render targets and shaders that the draw methods use.
 * Each frame, Update advances the CRT fade and the breach particles. DrawComposite or
 * DrawBreachComposite then chains blur, bloom, the UI overlay, color correction, fade and at most
 * one full-screen effect through the post buffers, and BlitRenderTargetToBackBuffer letterboxes
 * the result. Effect strengths sit in fields that other code sets and these draws read.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
namespace WelveRex
{
    /// <summary>
    /// Several methods reach the shared instance through DalviLin.mGraphics instead of this, for
    /// render target changes, shader loading and texture lookups.
    /// </summary>
    internal class THGraphics
    {
        #region Type Declarations

        enum THScreenScaleType
        {
        }

        #endregion

        /// <summary>
        /// Base resolution of the draw buffers at render-target scale 1. In windowed mode it is
        /// multiplied by the settings' window scale.
        /// </summary>
        public const int DEFAULT_DRAW_BUFFER_WIDTH = 432;

        public const int DEFAULT_DRAW_BUFFER_HEIGHT = 240;

        public const int HORZ_RESOLUTION = DEFAULT_DRAW_BUFFER_WIDTH;

        public const int VERT_RESOLUTION = DEFAULT_DRAW_BUFFER_HEIGHT;

        /// <summary>
        /// 432 / 27 and 240 / 15 both give 16, so the screen is 27 by 15 tiles of 16 pixels.
        /// </summary>
        public const int SCREEN_WIDTH_TILES = 27;

        public const int SCREEN_HEIGHT_TILES = 15;

        /// <summary>
        /// The same 432x240 size in three forms for effect parameters and rectangles. These do not
        /// follow SetRenderTargetScale.
        /// </summary>
        public static readonly Vector2 DEFAULT_DIMENSIONS = new(432f, 240f);

        public static readonly Rectangle DEFAULT_BOUNDS = new(0, 0, 432, 240);

        public static readonly Vector4 DEFAULT_BOUNDS_VECTOR4 = new(0f, 0f, 432f, 240f);

        /// <summary>
        /// The 128 by 128 size also appears as a literal in LoadContent's CellularAutomataSize
        /// parameter and in GetCellularAutomataDimensions, so all three have to change together.
        /// </summary>
        private const int mCellularAutomataWidth = 128;

        private const int mCellularAutomataHeight = 128;

        private const float GAMMA = 1f;

        /// <summary>
        /// DrawComposite writes these same values, 1.1, 1 and -0.1, as literals into the blur
        /// effect's contrast, saturation and offset parameter.
        /// </summary>
        private const float BLOOM_CONTRAST = 1.1f;

        private const float BLOOM_SATURATION = 1f;

        private const float BLOOM_OFFSET = -0.1f;

        private const float BLOOM_SCALE = 0.5f;

        private const float BLOOM_WIDTH = 1f;

        /// <summary>
        /// With 3 beats per screen and 2 screens per period, DrawComposite's CRT scanline position
        /// repeats every 6 beats, which matches its modulo 6 and divide by 3.
        /// </summary>
        internal const float SCANLINE_BEATS_PER_SCREEN = 3f;

        internal const float SCANLINE_SCREENS_PER_PERIOD = 2f;

        /// <summary>
        /// The same 160 that LoadContent inflates the particle spawn rectangle by on each side.
        /// </summary>
        internal const float BREACH_PARTICLE_MAX_RADIUS = 160f;

        /// <summary>
        /// Eight particles; the particle array and the packed shader array are both sized 8 to
        /// match.
        /// </summary>
        private const int NUM_BREACH_PARTICLES = 8;

        /// <summary>
        /// Per-particle state for the breach background. Particles are stored by value in an array,
        /// so Update writes each field back through the array index rather than through a copy.
        /// </summary>
        private struct THBreachEffectParticle
        {
            /// <summary>
            /// Unwrapped position that accumulates velocity every frame and is never wrapped.
            /// </summary>
            internal Vector2 mInPos;

            /// <summary>
            /// Position sent to the shader: mInPos shifted by camera parallax, then wrapped into
            /// the padded screen rectangle.
            /// </summary>
            internal Vector2 mOutPos;

            internal Vector2 mVelocity;

            internal float mRadius;

            internal float mAge;

            /// <summary>
            /// Frames left before a new random velocity is picked. When it reaches zero or below,
            /// the configured period is added back.
            /// </summary>
            internal float mRandomizeFrames;

            internal float mBrightness;
        }

        private GraphicsDeviceManager mDeviceManager;

        private ContentManager mContent;

        private THScreenScaleType mScreenScaleType;

        /// <summary>
        /// Post buffers 1, 2 and 5 are sized to the draw buffer. Buffers 3, 4 and the final
        /// composite are a fixed 1296x720, three times the base resolution.
        /// </summary>
        private RenderTarget2D mPostBuffer1;

        private RenderTarget2D mPostBuffer2;

        private RenderTarget2D mPostBuffer3;

        private RenderTarget2D mPostBuffer4;

        private RenderTarget2D mPostBuffer5;

        private RenderTarget2D mFinalCompositeBuffer;

        /// <summary>
        /// Fixed 432x240 overlay that the composites stretch over the image after bloom and before
        /// color correction.
        /// </summary>
        private RenderTarget2D mUIBuffer;

        private SpriteBatch mSpriteBatch;

        private Texture2D mBlankTexture;

        private Texture2D mGrayTexture;

        private Texture2D mStaticTexture;

        private Texture2D mTransparentTexture;

        /// <summary>
        /// Random source bytes, four per pixel; only the first three of each group become R, G and
        /// B.
        /// </summary>
        private byte[] mStaticTextureBytes;

        /// <summary>
        /// 256x256 random colors uploaded to mStaticTexture. The field is public and is also
        /// returned by GetStaticTextureColors.
        /// </summary>
        public Color[] mStaticTextureColors;

        /// <summary>
        /// Rerolled from GetDateTimeRandom on every composite call, so the static pattern shifts
        /// each frame.
        /// </summary>
        private Vector2 mStaticTextureOffset;

        private Texture2D mStaticFileTexture;

        private List<Texture2D> mRandomGlitchTextures = new();

        private Texture2D mTriangleWhiteTexture;

        private Texture2D mRasterDistortionTexture;

        private Texture2D mHSyncGlitchTexture;

        private BlendState mSubtractBlendState;

        private BlendState mLightenBlendState;

        private BlendState mDarkenBlendState;

        private BlendState mMultiplyBlendState;

        private BlendState mDoubleAndMultiplyBlendState;

        private BlendState mUIBlendState;

        private BlendState mOpaqueBlendState;

        /// <summary>
        /// Last target passed to SetRenderTarget; null means the back buffer.
        /// </summary>
        private RenderTarget2D mCurrentRenderTarget;

        private RasterizerState mWireframeRasterizerState;

        private RasterizerState mScissorRasterizerState;

        private Effect mBreachEffect;

        private Effect mBlurEffect;

        private Effect mBreachBombEffect;

        private Effect mBreachTransitionEffect;

        private Effect mColorCorrectionEffect;

        private Effect mDistortionEffect;

        private Effect mGateBreakerEffect;

        private Effect mScanlineEffect;

        private Effect mHallucinationEffect;

        private Color mFadeColor = Color.Black;

        /// <summary>
        /// Set by SetRenderTargetScale. The draw width and height below are 432 and 240 times this
        /// value, truncated.
        /// </summary>
        private float mRenderTargetScale = 1f;

        private int mDrawBufferWidth = 432;

        private int mDrawBufferHeight = 240;

        private int mStaticTextureWidth = 256;

        private int mStaticTextureHeight = 256;

        /// <summary>
        /// At 0 the screen is fully covered by mFadeColor. At 1 or more, no fade overlay is drawn.
        /// </summary>
        private float mScreenBrightness;

        private float mBloomBrightness;

        private float mCRTEffectStrength;

        /// <summary>
        /// SetCRTEffectAmount records the start, target and duration of a fade. Update then
        /// interpolates mCRTEffectStrength from start to target as mCRTEffectFadeFrames grows.
        /// </summary>
        private float mCRTEffectLerpStart;

        private float mCRTEffectLerpTarget;

        private float mCRTEffectFadeDuration;

        private float mCRTEffectFadeFrames;

        private float mCRTSyncError;

        /// <summary>
        /// GetCRTEffectAmount adds this on top of the faded strength, so it can switch the CRT pass
        /// on without touching the fade.
        /// </summary>
        private float mCRTEffectAdder;

        private float mBreachTransitionEffectStrength;

        /// <summary>
        /// Transition thresholds: once the strength passes a threshold, the matching part of the
        /// transition shader switches on or ramps up. SetBreachTransitionEffectParams can replace
        /// all of them except this tile size threshold.
        /// </summary>
        private float mBreachTransitionTileSizeThreshold = 0.5f;

        private float mBreachTransitionPixelizationAmount = 2f;

        private float mBreachTransitionPixelizationThreshold = 0.5f;

        private float mBreachTransitionSnowThreshold = 0.5f;

        private float mBreachTransitionScanlineThreshold = 0.75f;

        private float mBreachTransitionHSyncThreshold = 0.9f;

        private float mBreachTransitionHSyncIncrements = 100f;

        private float mBreachTransitionVSyncThreshold = 0.6f;

        private float mBreachTransitionUVCorruptionMin;

        private float mBreachTransitionUVCorruptionMax = 0.15f;

        private float mBreachTransitionMinTileOffset = 32f;

        private float mBreachTransitionMaxTileOffset = 40f;

        private float mPostCreditsEffectStrength;

        private float mBreachBombRadius;

        private THBreachEffectParams mBreachEffectParams;

        private float mGateBreakerEffectStrength;

        /// <summary>
        /// Eight entries, matching NUM_BREACH_PARTICLES.
        /// </summary>
        private THBreachEffectParticle[] mBreachParticles = new THBreachEffectParticle[8];

        /// <summary>
        /// Scratch array, repacked on each breach draw as x, y, radius and brightness per particle
        /// for the shader's array parameter.
        /// </summary>
        private Vector4[] mBreachParticlePosRadiusBrightness = new Vector4[8];

        /// <summary>
        /// Creates the device manager with the HiDef profile and builds the blend and rasterizer
        /// states once, so every getter hands out the same objects. ApplySettings runs here before
        /// the settings may exist, and LoadContent calls it again later.
        /// </summary>
        public THGraphics(DalviLin game)
        {
            THDebug.Print(THLogPriority.INFO, "Creating Graphics Device Manager.");
            mDeviceManager = new GraphicsDeviceManager(game);
            mDeviceManager.GraphicsProfile = GraphicsProfile.HiDef;
            ApplySettings();
            // Reverse subtract with factors One and One gives destination minus source, which
            // darkens what is already drawn.
            mSubtractBlendState = new BlendState
            {
                ColorSourceBlend = Blend.One,
                ColorDestinationBlend = Blend.One,
                ColorBlendFunction = BlendFunction.ReverseSubtract,
                AlphaSourceBlend = Blend.One,
                AlphaDestinationBlend = Blend.One,
                AlphaBlendFunction = BlendFunction.ReverseSubtract
            };
            // Keeps the larger of source and destination per channel.
            mLightenBlendState = new BlendState
            {
                ColorSourceBlend = Blend.One,
                ColorDestinationBlend = Blend.One,
                ColorBlendFunction = BlendFunction.Max,
                AlphaSourceBlend = Blend.One,
                AlphaDestinationBlend = Blend.One,
                AlphaBlendFunction = BlendFunction.Max
            };
            // Keeps the smaller of source and destination per channel.
            mDarkenBlendState = new BlendState
            {
                ColorSourceBlend = Blend.One,
                ColorDestinationBlend = Blend.One,
                ColorBlendFunction = BlendFunction.Min,
                AlphaSourceBlend = Blend.One,
                AlphaDestinationBlend = Blend.One,
                AlphaBlendFunction = BlendFunction.Min
            };
            // Color becomes source times zero plus destination times source color, a plain
            // multiply. For example, a 0.5 gray source halves the destination.
            mMultiplyBlendState = new BlendState
            {
                ColorSourceBlend = Blend.Zero,
                ColorDestinationBlend = Blend.SourceColor,
                ColorBlendFunction = BlendFunction.Add,
                AlphaSourceBlend = Blend.SourceAlpha,
                AlphaDestinationBlend = Blend.InverseSourceAlpha,
                AlphaBlendFunction = BlendFunction.Add
            };
            // Source times destination plus destination times source, which is twice the product.
            // A 0.5 source leaves the destination unchanged, and a white source doubles it.
            mDoubleAndMultiplyBlendState = new BlendState
            {
                ColorSourceBlend = Blend.DestinationColor,
                ColorDestinationBlend = Blend.SourceColor,
                ColorBlendFunction = BlendFunction.Add,
                AlphaSourceBlend = Blend.SourceAlpha,
                AlphaDestinationBlend = Blend.InverseSourceAlpha,
                AlphaBlendFunction = BlendFunction.Add
            };
            // Normal alpha blending for color, but alpha keeps the larger of the two values, so
            // translucent UI never lowers alpha already in the target.
            mUIBlendState = new BlendState
            {
                ColorSourceBlend = Blend.SourceAlpha,
                ColorDestinationBlend = Blend.InverseSourceAlpha,
                ColorBlendFunction = BlendFunction.Add,
                AlphaSourceBlend = Blend.One,
                AlphaDestinationBlend = Blend.One,
                AlphaBlendFunction = BlendFunction.Max
            };
            // Source replaces destination, alpha included.
            mOpaqueBlendState = new BlendState
            {
                ColorSourceBlend = Blend.One,
                ColorDestinationBlend = Blend.Zero,
                ColorBlendFunction = BlendFunction.Add,
                AlphaSourceBlend = Blend.One,
                AlphaDestinationBlend = Blend.Zero,
                AlphaBlendFunction = BlendFunction.Add
            };
            // Draws triangle edges only, with no face culling.
            mWireframeRasterizerState = new RasterizerState
            {
                CullMode = CullMode.None,
                FillMode = FillMode.WireFrame
            };
            // Turns the scissor test on and culling off. Callers must set the device's
            // ScissorRectangle themselves.
            mScissorRasterizerState = new RasterizerState
            {
                CullMode = CullMode.None,
                ScissorTestEnable = true
            };
        }

        /// <summary>
        /// Pushes the settings to the device manager, with VSync on when no settings are loaded.
        /// Full screen uses the display mode's size. Windowed mode uses 432x240 times mWindowScale:
        /// scale 3 gives 1296x720, and on a 1920x1080 display the window is centered at (312, 180).
        /// </summary>
        internal void ApplySettings()
        {
            if (DalviLin.mGame.GetSettingsData() != null)
            {
                mDeviceManager.SynchronizeWithVerticalRetrace = DalviLin.mGame.GetSettingsData().mVSync;
            }
            else
            {
                mDeviceManager.SynchronizeWithVerticalRetrace = true;
            }

            // On the first call no device exists yet. Applying once creates it, so that
            // DisplayMode can be read below.
            if (mDeviceManager.GraphicsDevice == null)
            {
                mDeviceManager.ApplyChanges();
            }

            // Without loaded settings there is no window scale or mode to apply yet. LoadContent
            // applies them again later.
            if (DalviLin.mGame.GetSettingsData() == null)
            {
                return;
            }

            // Fallback display size, used only if the device still does not exist.
            int num = 1920;
            int num2 = 1080;
            if (mDeviceManager.GraphicsDevice != null)
            {
                num = mDeviceManager.GraphicsDevice.DisplayMode.Width;
                num2 = mDeviceManager.GraphicsDevice.DisplayMode.Height;
            }

            // The window size is always a whole multiple of the base resolution.
            int num3 = 432 * DalviLin.mGame.GetSettingsData().mWindowScale;
            int num4 = 240 * DalviLin.mGame.GetSettingsData().mWindowScale;
            if (DalviLin.mGame.GetSettingsData().mFullscreen)
            {
                mDeviceManager.IsFullScreen = true;
                mDeviceManager.PreferredBackBufferWidth = num;
                mDeviceManager.PreferredBackBufferHeight = num2;
                THDebug.Print(THLogPriority.INFO, "Requesting fullscreen: " + num + " x " + num2);
            }
            else
            {
                mDeviceManager.IsFullScreen = false;
                mDeviceManager.PreferredBackBufferWidth = num3;
                mDeviceManager.PreferredBackBufferHeight = num4;
                THDebug.Print(THLogPriority.INFO, "Requesting windowed: " + num3 + " x " + num4);
            }

            // No depth buffer is requested; every sprite batch in this class passes
            // DepthStencilState.None.
            mDeviceManager.PreferredDepthStencilFormat = DepthFormat.None;
            mDeviceManager.ApplyChanges();
            PresentationParameters presentationParameters = mDeviceManager.GraphicsDevice.PresentationParameters;
            THDebug.Print(THLogPriority.INFO, "Device Status: " + mDeviceManager.GraphicsDevice.GraphicsDeviceStatus);
            THDebug.Print(THLogPriority.INFO, "Presentation parameters: " + presentationParameters.BackBufferWidth + " x " + presentationParameters.BackBufferHeight);
            THDebug.Print(THLogPriority.INFO, "\tSurfaceFormat: " + presentationParameters.BackBufferFormat + ",  DepthStencilFormat: " + presentationParameters.DepthStencilFormat);
            THDebug.Print(THLogPriority.INFO, "\tPresentation Interval: " + presentationParameters.PresentationInterval + ",  RenderTargetUsage: " + presentationParameters.RenderTargetUsage);
            THDebug.Print(THLogPriority.INFO, "\tVSync: " + mDeviceManager.SynchronizeWithVerticalRetrace);
            // Windowed mode only. Centering reads the display mode from the device, which exists
            // after ApplyChanges.
            if (!DalviLin.mGame.GetSettingsData().mFullscreen)
            {
                DalviLin.mGame.Window.Position = new Point((mDeviceManager.GraphicsDevice.DisplayMode.Width - num3) / 2, (mDeviceManager.GraphicsDevice.DisplayMode.Height - num4) / 2);
            }
        }

        /// <summary>
        /// Must run before any draw. It reapplies the settings now that they exist, loads the
        /// glitch and utility textures, builds the generated textures, allocates render targets and
        /// shaders, and seeds the breach particles. mContent is stored before any CreateShader
        /// call, because CreateShader needs it.
        /// </summary>
        internal void LoadContent(ContentManager content)
        {
            THDebug.Print(THLogPriority.INFO, "LoadContent: Reapplying Graphics Settings.");
            ApplySettings();
            mContent = content;
            THDebug.Print(THLogPriority.INFO, "Creating sprite batch");
            mSpriteBatch = new SpriteBatch(mDeviceManager.GraphicsDevice);
            mRandomGlitchTextures.Add(content.Load<Texture2D>("Art/Textures/Glitches/RandomGlitchTexture1"));
            mRandomGlitchTextures.Add(content.Load<Texture2D>("Art/Textures/Glitches/RandomGlitchTexture2"));
            mHSyncGlitchTexture = content.Load<Texture2D>("Art/Textures/Glitches/HSyncGlitch1");
            mStaticFileTexture = content.Load<Texture2D>("Art/Textures/Glitches/StaticTexture");
            mRasterDistortionTexture = mContent.Load<Texture2D>("Art/Textures/Glitches/RasterDistortion");
            mTriangleWhiteTexture = content.Load<Texture2D>("Art/Textures/Utility/TriangleWhite");
            // The same 64-entry (8x8) array is refilled and uploaded in turn for the white, gray
            // and transparent textures.
            mBlankTexture = new Texture2D(mDeviceManager.GraphicsDevice, 8, 8);
            Color[] array = new Color[64];
            for (var i = 0; i < array.Length; i++)
            {
                array[i] = Color.White;
            }

            mBlankTexture.SetData(array);
            mGrayTexture = new Texture2D(mDeviceManager.GraphicsDevice, 8, 8);
            for (var j = 0; j < array.Length; j++)
            {
                array[j] = Color.Gray;
            }

            mGrayTexture.SetData(array);
            mTransparentTexture = new Texture2D(mDeviceManager.GraphicsDevice, 8, 8);
            for (var k = 0; k < array.Length; k++)
            {
                array[k] = Color.Transparent;
            }

            mTransparentTexture.SetData(array);
            mStaticTexture = new Texture2D(mDeviceManager.GraphicsDevice, mStaticTextureWidth, mStaticTextureHeight);
            mStaticTextureColors = new Color[mStaticTextureWidth * mStaticTextureHeight];
            mStaticTextureBytes = new byte[mStaticTextureWidth * mStaticTextureHeight * 4];
            // Static noise takes four random bytes per pixel from GetDateTimeRandom. Alpha is
            // forced to 255, so the texture is opaque.
            var dateTimeRandom = DalviLin.mGame.GetDateTimeRandom();
            dateTimeRandom.NextBytes(mStaticTextureBytes);
            for (var l = 0; l < mStaticTextureColors.Length; l++)
            {
                mStaticTextureColors[l].R = mStaticTextureBytes[l * 4];
                mStaticTextureColors[l].G = mStaticTextureBytes[l * 4 + 1];
                mStaticTextureColors[l].B = mStaticTextureBytes[l * 4 + 2];
                mStaticTextureColors[l].A = byte.MaxValue;
            }

            THDebug.Print(THLogPriority.INFO, "Setting static data colors.");
            mStaticTexture.SetData(mStaticTextureColors);
            THDebug.Print(THLogPriority.INFO, "Done setting static data colors.");
            RebuildRenderTargets();
            // The UI buffer stays 432x240 whatever the render-target scale, and
            // RebuildRenderTargets leaves it alone.
            mUIBuffer = THRenderTargetPool.Alloc(432, 240, "THGraphics.UIBuffer", RenderTargetUsage.DiscardContents);
            // CreateShader returns null for a shader that fails to load. The draw methods
            // dereference these fields, so each of them has to load.
            mBlurEffect = CreateShader("THBlurShader");
            mBreachEffect = CreateShader("THBreachShader");
            mBreachBombEffect = CreateShader("THBreachBombShader");
            mBreachTransitionEffect = CreateShader("THBreachTransitionShader");
            mColorCorrectionEffect = CreateShader("THColorCorrectionShader");
            // These two load through the global DalviLin.mGraphics instance and so use that
            // instance's content manager.
            mDistortionEffect = DalviLin.mGraphics.CreateShader("THDistortionShader");
            mGateBreakerEffect = DalviLin.mGraphics.CreateShader("THGateBreakerShader");
            mHallucinationEffect = CreateShader("THHallucinationShader");
            mScanlineEffect = CreateShader("THScanlineShader");
            // The initializer already sets Z to 1, so the color-correction parameter receives (0,
            // 1, 1, 0).
            Vector4 vector = new(0f, 1f, 1f, 0f)
            {
                Z = 1f
            };
            SetEffectParameter(mColorCorrectionEffect, "gOffset_Multiplier_Gamma_null", vector);
            // Matches the 128x128 cellular automata size constants.
            SetEffectParameter(mBreachEffect, "CellularAutomataSize", new Vector2(128f, 128f));
            // Spawn area is the 216x120 half-size screen inflated by 160 on each side: x runs from
            // -160 to 376 and y from -160 to 280.
            RectangleF rectangleF = new(0f, 0f, 216f, 120f);
            rectangleF.Inflate(160f, 160f);
            for (var m = 0; m < mBreachParticles.Length; m++)
            {
                // Particles are spread evenly down the spawn area. With 8 particles, particle 4
                // starts at y = -160 + 0.5 * 440 = 60.
                float num = (float)m / (float)mBreachParticles.Length;
                THBreachEffectParticle particle = new()
                {
                    mInPos = new Vector2(dateTimeRandom.NextFloat(rectangleF.Left, rectangleF.Right), rectangleF.Top + num * rectangleF.Height)
                };
                particle.mOutPos = particle.mInPos;
                particle.mVelocity = new Vector2(dateTimeRandom.NextFloat(0.3f, 0.5f), 1f);
                particle.mRadius = 0f;
                particle.mAge = dateTimeRandom.NextFloat();
                particle.mBrightness = 0f;
                // A randomize count of zero makes the first Update pick a fresh velocity from the
                // breach params.
                particle.mRandomizeFrames = 0f;
                mBreachParticles[m] = particle;
            }
        }

        /// <summary>
        /// Frees and reallocates the six post buffers through THRenderTargetPool, reading sizes
        /// from DalviLin.mGraphics. Buffers 1, 2 and 5 follow the draw size, for example 648x360 at
        /// scale 1.5. Buffers 3, 4 and the final composite stay 1296x720.
        /// </summary>
        internal void RebuildRenderTargets()
        {
            THRenderTargetPool.Free(ref mPostBuffer1);
            THRenderTargetPool.Free(ref mPostBuffer2);
            THRenderTargetPool.Free(ref mPostBuffer3);
            THRenderTargetPool.Free(ref mPostBuffer4);
            THRenderTargetPool.Free(ref mPostBuffer5);
            THRenderTargetPool.Free(ref mFinalCompositeBuffer);
            mPostBuffer1 = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "THGraphics.PostBuffer1", RenderTargetUsage.DiscardContents);
            mPostBuffer2 = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "THGraphics.PostBuffer2", RenderTargetUsage.DiscardContents);
            mPostBuffer3 = THRenderTargetPool.Alloc(1296, 720, "THGraphics.PostBuffer3", RenderTargetUsage.DiscardContents);
            mPostBuffer4 = THRenderTargetPool.Alloc(1296, 720, "THGraphics.PostBuffer4", RenderTargetUsage.DiscardContents);
            mPostBuffer5 = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "THGraphics.PostBuffer5", RenderTargetUsage.DiscardContents);
            mFinalCompositeBuffer = THRenderTargetPool.Alloc(1296, 720, "THGraphics.FinalCompositeBuffer", RenderTargetUsage.DiscardContents);
        }

        /// <summary>
        /// Loads an effect from the Shaders folder of the content manager that LoadContent set. Any
        /// exception is logged and turned into a null return, so callers get null instead of a
        /// throw.
        /// </summary>
        public Effect CreateShader(string name)
        {
            name = "Shaders/" + name;
            THDebug.Print(THLogPriority.INFO, "Creating shader " + name);
            try
            {
                return mContent.Load<Effect>(name);
            }
            catch (Exception ex)
            {
                THDebug.Print(THLogPriority.INFO, "Failed to load shader " + name + ", " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Sets the three viewport parameters from the current draw size and the camera's size and
        /// top-left.
        /// </summary>
        internal void SetEffectViewport(Effect effect, THCamera camera)
        {
            SetEffectParameter(effect, "RenderTargetSize", GetDrawDimensions());
            SetEffectParameter(effect, "ViewportSize", camera.GetSize());
            SetEffectParameter(effect, "ViewportPos", camera.GetTopLeft());
        }

        /// <summary>
        /// UI variant: both sizes are the fixed 432x240, and ViewportPos keeps whatever value the
        /// effect already had.
        /// </summary>
        internal void SetUIViewport(Effect effect)
        {
            var defaultDimensions = DEFAULT_DIMENSIONS;
            SetEffectParameter(effect, "RenderTargetSize", defaultDimensions);
            SetEffectParameter(effect, "ViewportSize", defaultDimensions);
        }

        /// <summary>
        /// Every overload looks the parameter up by name and skips it silently when the effect has
        /// none, so a misspelled name does nothing instead of throwing. The effect itself must not
        /// be null.
        /// </summary>
        public static void SetEffectParameter(Effect effect, string parameterName, float value)
        {
            EffectParameter effectParameter = effect.Parameters[parameterName];
            effectParameter?.SetValue(value);
        }

        public static void SetEffectParameter(Effect effect, string parameterName, Vector2 value)
        {
            EffectParameter effectParameter = effect.Parameters[parameterName];
            effectParameter?.SetValue(value);
        }

        public static void SetEffectParameter(Effect effect, string parameterName, Vector3 value)
        {
            EffectParameter effectParameter = effect.Parameters[parameterName];
            effectParameter?.SetValue(value);
        }

        public static void SetEffectParameter(Effect effect, string parameterName, Vector4 value)
        {
            EffectParameter effectParameter = effect.Parameters[parameterName];
            effectParameter?.SetValue(value);
        }

        /// <summary>
        /// Colors reach the shader as a Vector4 with channels scaled to 0..1.
        /// </summary>
        public static void SetEffectParameter(Effect effect, string parameterName, Color value)
        {
            EffectParameter effectParameter = effect.Parameters[parameterName];
            effectParameter?.SetValue(value.ToVector4());
        }

        public static void SetEffectParameter(Effect effect, string parameterName, Vector4[] value)
        {
            EffectParameter effectParameter = effect.Parameters[parameterName];
            effectParameter?.SetValue(value);
        }

        public static void SetEffectParameter(Effect effect, string parameterName, Texture2D value)
        {
            EffectParameter effectParameter = effect.Parameters[parameterName];
            effectParameter?.SetValue(value);
        }

        /// <summary>
        /// Only a real change rebuilds anything. Sizes are truncated, so scale 1.5 gives 648x360.
        /// The game's own render targets are rebuilt after this class's.
        /// </summary>
        internal void SetRenderTargetScale(float scale)
        {
            if (scale != mRenderTargetScale)
            {
                mRenderTargetScale = scale;
                mDrawBufferWidth = (int)(432f * scale);
                mDrawBufferHeight = (int)(240f * scale);
                RebuildRenderTargets();
                DalviLin.mGame.RebuildRenderTargets();
            }
        }

        public float GetRenderTargetScale()
        {
            return mRenderTargetScale;
        }

        public GraphicsDeviceManager GetDeviceManager()
        {
            return mDeviceManager;
        }

        public SpriteBatch GetSpriteBatch()
        {
            return mSpriteBatch;
        }

        public RenderTarget2D GetUIBuffer()
        {
            return mUIBuffer;
        }

        internal RenderTarget2D GetPostBuffer4()
        {
            return mPostBuffer4;
        }

        /// <summary>
        /// Maps a render type to a blend state. Distortion uses the subtract state, and unlisted
        /// types fall back to non-premultiplied alpha.
        /// </summary>
        internal BlendState GetBlendState(THRenderType renderType)
        {
            switch (renderType)
            {
                case THRenderType.START:
                    return BlendState.Additive;
                case THRenderType.Alpha:
                    return BlendState.NonPremultiplied;
                case THRenderType.Distortion:
                    return mSubtractBlendState;
                case THRenderType.Lighten:
                    return mLightenBlendState;
                case THRenderType.Darken:
                    return mDarkenBlendState;
                case THRenderType.Multiply:
                    return mMultiplyBlendState;
                case THRenderType.UIAlpha:
                    return mUIBlendState;
                default:
                    return BlendState.NonPremultiplied;
            }
        }

        public BlendState GetSubtractBlendState()
        {
            return mSubtractBlendState;
        }

        public BlendState GetLightenBlendState()
        {
            return mLightenBlendState;
        }

        public BlendState GetDarkenBlendState()
        {
            return mDarkenBlendState;
        }

        public BlendState GetMultiplyBlendState()
        {
            return mMultiplyBlendState;
        }

        public BlendState GetDoubleAndMultiplyBlendState()
        {
            return mDoubleAndMultiplyBlendState;
        }

        public BlendState GetUIBlendState()
        {
            return mUIBlendState;
        }

        public RasterizerState GetScissorRasterizerState()
        {
            return mScissorRasterizerState;
        }

        public RasterizerState GetWireframeRasterizerState()
        {
            return mWireframeRasterizerState;
        }

        public BlendState GetOpaqueBlendState()
        {
            return mOpaqueBlendState;
        }

        internal Effect GetColorCorrectionEffect()
        {
            return mColorCorrectionEffect;
        }

        internal Effect GetBreachEffect()
        {
            return mBreachEffect;
        }

        public float GetScreenBrightness()
        {
            return mScreenBrightness;
        }

        /// <summary>
        /// Clamped below at zero only. DrawComposite treats any value of 1 or more as no fade.
        /// </summary>
        internal void SetScreenBrightness(float fade)
        {
            mScreenBrightness = fade;
            if (mScreenBrightness < 0f)
            {
                mScreenBrightness = 0f;
            }
        }

        internal void SetFadeColor(Color color)
        {
            mFadeColor = color;
        }

        internal void SetBloomBrightness(float fade)
        {
            mBloomBrightness = fade;
        }

        public Texture2D GetBlankTexture()
        {
            return mBlankTexture;
        }

        public Texture2D GetGrayTexture()
        {
            return mGrayTexture;
        }

        public Texture2D GetTriangleWhiteTexture()
        {
            return mTriangleWhiteTexture;
        }

        public Texture2D GetRasterDistortionTexture()
        {
            return mRasterDistortionTexture;
        }

        public Texture2D GetStaticTexture()
        {
            return mStaticTexture;
        }

        /// <summary>
        /// LoadContent adds two glitch textures, so the valid indexes are 0 and 1.
        /// </summary>
        public Texture2D GetRandomGlitchTexture(int index)
        {
            return mRandomGlitchTextures[index];
        }

        public int GetRandomGlitchTextureCount()
        {
            return mRandomGlitchTextures.Count;
        }

        public Color[] GetStaticTextureColors()
        {
            return mStaticTextureColors;
        }

        public Point GetStaticTextureDimensions()
        {
            return new Point(mStaticTextureWidth, mStaticTextureHeight);
        }

        public Vector2 GetStaticTextureOffset()
        {
            return mStaticTextureOffset;
        }

        /// <summary>
        /// Switches the device target and records it for GetCurrentRenderTarget; null selects the
        /// back buffer.
        /// </summary>
        internal void SetRenderTarget(RenderTarget2D target)
        {
            DalviLin.mGame.GraphicsDevice.SetRenderTarget(target);
            mCurrentRenderTarget = target;
        }

        /// <summary>
        /// Requires loaded settings data.
        /// </summary>
        internal void ToggleFullScreen()
        {
            SetFullScreen(!DalviLin.mGame.GetSettingsData().mFullscreen);
        }

        /// <summary>
        /// Does nothing when the mode already matches. Otherwise it applies the new mode and saves
        /// the settings to Settings.xml.
        /// </summary>
        internal void SetFullScreen(bool onoff)
        {
            if (DalviLin.mGame.GetSettingsData().mFullscreen != onoff)
            {
                DalviLin.mGame.GetSettingsData().mFullscreen = onoff;
                ApplySettings();
                DalviLin.mGame.GetSaveManager().SaveObject(DalviLin.mGame.GetSettingsData(), "Settings.xml");
            }
        }

        /// <summary>
        /// Stores the new scale but applies it only in windowed mode; in full screen it waits for
        /// the next ApplySettings. Unlike SetFullScreen, this does not save the settings.
        /// </summary>
        internal void SetWindowScale(int windowScale)
        {
            if (DalviLin.mGame.GetSettingsData().mWindowScale != windowScale)
            {
                DalviLin.mGame.GetSettingsData().mWindowScale = windowScale;
                if (!DalviLin.mGame.GetSettingsData().mFullscreen)
                {
                    ApplySettings();
                }
            }
        }

        public RenderTarget2D GetCurrentRenderTarget()
        {
            return mCurrentRenderTarget;
        }

        public int GetDrawWidth()
        {
            return mDrawBufferWidth;
        }

        public int GetDrawHeight()
        {
            return mDrawBufferHeight;
        }

        public Vector2 GetDrawDimensions()
        {
            return new Vector2(mDrawBufferWidth, mDrawBufferHeight);
        }

        public Rectangle GetDrawBounds()
        {
            return new Rectangle(0, 0, mDrawBufferWidth, mDrawBufferHeight);
        }

        /// <summary>
        /// Same 128x128 as the constants, returned as a new Point on each call.
        /// </summary>
        public Point GetCellularAutomataDimensions()
        {
            return new Point(128, 128);
        }

        /// <summary>
        /// Starts a fade from the current strength to amount over the given frames. With frames 0
        /// the strength jumps at once, so Update never divides by a zero duration for this fade.
        /// </summary>
        internal void SetCRTEffectAmount(float amount, float frames)
        {
            mCRTEffectLerpStart = mCRTEffectStrength;
            mCRTEffectLerpTarget = amount;
            mCRTEffectFadeFrames = 0f;
            mCRTEffectFadeDuration = frames;
            if (frames == 0f)
            {
                mCRTEffectLerpStart = amount;
                mCRTEffectStrength = amount;
            }
        }

        /// <summary>
        /// Sum of the faded strength and the adder. DrawComposite runs the CRT pass whenever this
        /// is above zero.
        /// </summary>
        public float GetCRTEffectAmount()
        {
            return mCRTEffectStrength + mCRTEffectAdder;
        }

        internal void SetCRTEffectAdder(float amount)
        {
            mCRTEffectAdder = amount;
        }

        internal void SetCRTVSyncError(float amount)
        {
            mCRTSyncError = amount;
        }

        internal void SetBreachTransitionEffectAmount(float amount)
        {
            mBreachTransitionEffectStrength = amount;
        }

        /// <summary>
        /// Replaces the transition tuning values. The tile size threshold is not among them and
        /// keeps its 0.5.
        /// </summary>
        internal void SetBreachTransitionEffectParams(float pixelizationAmount, float pixelizationThreshold, float snowThreshold, float scanlineThreshold, float hSyncThreshold, float hSyncIncrements, float vSyncThreshold, float uvCorruptionMin, float uvCorruptionMax, float minTileOffset, float maxTileOffset)
        {
            mBreachTransitionPixelizationAmount = pixelizationAmount;
            mBreachTransitionPixelizationThreshold = pixelizationThreshold;
            mBreachTransitionSnowThreshold = snowThreshold;
            mBreachTransitionScanlineThreshold = scanlineThreshold;
            mBreachTransitionHSyncThreshold = hSyncThreshold;
            mBreachTransitionHSyncIncrements = hSyncIncrements;
            mBreachTransitionVSyncThreshold = vSyncThreshold;
            mBreachTransitionUVCorruptionMin = uvCorruptionMin;
            mBreachTransitionUVCorruptionMax = uvCorruptionMax;
            mBreachTransitionMinTileOffset = minTileOffset;
            mBreachTransitionMaxTileOffset = maxTileOffset;
        }

        internal float GetBreachTransitionEffectAmount()
        {
            return mBreachTransitionEffectStrength;
        }

        internal void SetPostCreditsEffectAmount(float amount)
        {
            mPostCreditsEffectStrength = amount;
        }

        internal float GetPostCreditsEffectAmount()
        {
            return mPostCreditsEffectStrength;
        }

        internal void SetBreachBombRadius(float amount)
        {
            mBreachBombRadius = amount;
        }

        internal float GetBreachBombRadius()
        {
            return mBreachBombRadius;
        }

        /// <summary>
        /// Null is ignored, so breach params cannot be cleared through this setter once set.
        /// </summary>
        internal void SetBreachEffectParams(THBreachEffectParams value)
        {
            if (value != null)
            {
                mBreachEffectParams = value;
            }
        }

        internal THBreachEffectParams GetBreachEffectParams()
        {
            return mBreachEffectParams;
        }

        internal void SetGateBreakerEffectStrength(float amount)
        {
            mGateBreakerEffectStrength = amount;
        }

        /// <summary>
        /// Advances state by frames. First it moves the CRT fade: with start 0, target 1 and
        /// duration 30, after 15 frames the fraction is 0.5 and the strength 0.5, and past 30
        /// frames the fraction stays clamped at 1. Then, in gameplay with breach params set, it
        /// moves the eight breach particles.
        /// </summary>
        internal void Update(float elapsedFrames, float elapsedMusicFrames)
        {
            if (mCRTEffectLerpTarget != mCRTEffectStrength)
            {
                mCRTEffectFadeFrames += elapsedFrames;
                float amount = mCRTEffectFadeFrames / mCRTEffectFadeDuration;
                amount = MathHelper.Clamp(amount, 0f, 1f);
                mCRTEffectStrength = MathHelper.Lerp(mCRTEffectLerpStart, mCRTEffectLerpTarget, amount);
            }

            if (DalviLin.IsGameplay() && mBreachEffectParams != null)
            {
                // Half the camera top-left, scaled again by 0.25 below, so particles shift by an
                // eighth of camera movement.
                Vector2 vector = DalviLin.GetGameplay().GetCamera().GetTopLeft() * 0.5f;
                THFastRandom dateTimeRandom = DalviLin.mGame.GetDateTimeRandom();
                // Brightness cycles every 240 frames and radius every 360 frames.
                float num = 240f;
                float num2 = 360f;
                for (var i = 0; i < mBreachParticles.Length; i++)
                {
                    float num3 = mBreachParticles[i].mAge;
                    num3 += elapsedFrames;
                    Vector2 mVelocity = mBreachParticles[i].mVelocity;
                    float num4 = mBreachParticles[i].mRandomizeFrames;
                    num4 -= elapsedFrames;
                    // When the countdown runs out, one period is added back instead of a reset, so
                    // the leftover fraction is kept. A new velocity is then drawn from the params'
                    // speed ranges.
                    if (num4 <= 0f)
                    {
                        num4 += mBreachEffectParams.mParticleRandomizeFrames;
                        mVelocity.X = dateTimeRandom.NextFloat(0f - mBreachEffectParams.mParticleMaxXSpeed, mBreachEffectParams.mParticleMaxXSpeed);
                        mVelocity.Y = dateTimeRandom.NextFloat(mBreachEffectParams.mParticleMinYSpeed, mBreachEffectParams.mParticleMaxYSpeed);
                    }

                    Vector2 vector2 = mBreachParticles[i].mInPos;
                    vector2 += mVelocity * elapsedFrames;
                    // Sine of age over 240 frames, mapped to 0..1 and then to 0.5..1. Age 60 gives
                    // sin(pi/2) = 1 and brightness 1; age 180 gives -1 and brightness 0.5.
                    float value = (float)Math.Sin(num3 / num * ((float)Math.PI * 2f));
                    value = (value + 1f) * 0.5f;
                    value = MathHelper.Lerp(0.5f, 1f, value);
                    // Same shape over 360 frames for the radius: age 90 gives the max radius and
                    // age 270 the min.
                    float value2 = (float)Math.Sin(num3 / num2 * ((float)Math.PI * 2f));
                    value2 = (value2 + 1f) * 0.5f;
                    value2 = MathHelper.Lerp(mBreachEffectParams.mParticleMinRadius, mBreachEffectParams.mParticleMaxRadius, value2);
                    // The wrap area is the 216x120 half-size screen padded by the max radius on
                    // every side, and THUtil.Wrap is applied against its edges on each axis.
                    RectangleF rectangleF = new(0f, 0f, 216f, 120f);
                    rectangleF.Inflate(mBreachEffectParams.mParticleMaxRadius, mBreachEffectParams.mParticleMaxRadius);
                    Vector2 vector3 = vector2 - vector * 0.25f;
                    vector3.X = THUtil.Wrap(vector3.X, rectangleF.X, rectangleF.Right);
                    vector3.Y = THUtil.Wrap(vector3.Y, rectangleF.Y, rectangleF.Bottom);
                    // Writing through the array index updates each struct in place. mInPos keeps
                    // the unwrapped position.
                    mBreachParticles[i].mAge = num3;
                    mBreachParticles[i].mRandomizeFrames = num4;
                    mBreachParticles[i].mInPos = vector2;
                    mBreachParticles[i].mOutPos = vector3;
                    mBreachParticles[i].mVelocity = mVelocity;
                    mBreachParticles[i].mBrightness = value;
                    mBreachParticles[i].mRadius = value2;
                }
            }
        }

        /// <summary>
        /// Runs one full-screen pass. It binds renderTarget (null means the back buffer), selects
        /// the technique if one is named, gives the effect the target and destination sizes, and
        /// stretches sourceTexture over destinationRectangle in an immediate sprite batch. With a
        /// null effect it is a plain copy and no parameters are set.
        /// </summary>
        internal void DrawPost(RenderTarget2D renderTarget, Rectangle destinationRectangle, Texture2D sourceTexture, Effect effect, string technique, SamplerState samplerState, BlendState blendState)
        {
            DalviLin.mGraphics.SetRenderTarget(renderTarget);
            if (effect != null)
            {
                if (technique != null)
                {
                    effect.CurrentTechnique = effect.Techniques[technique];
                }

                Vector2 zero = Vector2.Zero;
                // RenderTargetSize comes from the target, or from the back buffer when the target
                // is null.
                zero = renderTarget != null ? new Vector2(renderTarget.Width, renderTarget.Height) : new Vector2(mSpriteBatch.GraphicsDevice.PresentationParameters.BackBufferWidth, mSpriteBatch.GraphicsDevice.PresentationParameters.BackBufferHeight);
                SetEffectParameter(effect, "RenderTargetSize", zero);
                SetEffectParameter(effect, "ViewportSize", new Vector2(destinationRectangle.Width, destinationRectangle.Height));
            }

            mSpriteBatch.Begin(SpriteSortMode.Immediate, blendState, samplerState, DepthStencilState.None, RasterizerState.CullNone, effect);
            mSpriteBatch.Draw(sourceTexture, destinationRectangle, Color.White);
            mSpriteBatch.End();
        }

        /// <summary>
        /// Feeds the transition shader from mBreachTransitionEffectStrength and the tuning fields,
        /// then renders inputBuffer through it into renderTarget. With flicker reduction on, the
        /// strength is rounded by THUtil.Round at 0.25 steps and the beat-driven tile offset phase
        /// is held at 0.
        /// </summary>
        internal void DrawBreachTransitionEffect(RenderTarget2D renderTarget, RenderTarget2D inputBuffer)
        {
            DalviLin.mGraphics.SetRenderTarget(renderTarget);
            Effect effect = mBreachTransitionEffect;
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            float breachTransitionEffectAmount = GetBreachTransitionEffectAmount();
            bool mFlickerReduction = DalviLin.mGame.GetSettingsData().mFlickerReduction;
            if (mFlickerReduction)
            {
                breachTransitionEffectAmount = THUtil.Round(breachTransitionEffectAmount, 0.25f);
            }

            if (DalviLin.IsGameplay())
            {
                SetEffectParameter(effect, "ViewportPos", DalviLin.GetGameplay().GetCamera().GetTopLeft());
            }

            // Breach mode always uses 16-pixel tiles, whatever the strength.
            bool num = DalviLin.GetGameplay().IsBreach();
            Vector2 zero = new(8f, 8f);
            if (num || breachTransitionEffectAmount > mBreachTransitionTileSizeThreshold)
            {
                zero = new Vector2(16f, 16f);
            }

            // This is an integer division, so the factor is a whole number. 1296 / 432 gives 3 and
            // tiles of 24 or 48, while 648 / 432 gives 1.
            float num2 = renderTarget.Width / DEFAULT_DRAW_BUFFER_WIDTH;
            zero *= num2;
            Vector2 value = new(renderTarget.Width, renderTarget.Height);
            // Past the threshold, the pixelated size is divided by the factor times the amount. A
            // 1296x720 target with the default amount 2 gives 216x120.
            if (breachTransitionEffectAmount > mBreachTransitionPixelizationThreshold)
            {
                value /= num2 * mBreachTransitionPixelizationAmount;
            }

            SetEffectParameter(effect, "Strength", breachTransitionEffectAmount);
            SetEffectParameter(effect, "TileSize", zero);
            SetEffectParameter(effect, "PixelatedScreenSize", value);
            SetEffectParameter(effect, "ColorCorruptionAmount", breachTransitionEffectAmount * 0.5f);
            SetEffectParameter(effect, "ShiftCorruptionAmount", MathHelper.SmoothStep(0f, 1f, breachTransitionEffectAmount));
            // Each sub-effect ramps from 0 at its threshold to 1 at full strength. Snow, with
            // threshold 0.5, at strength 0.75 gives 0.25 / 0.5 = 0.5.
            float value2 = MathHelper.Clamp(breachTransitionEffectAmount - mBreachTransitionSnowThreshold, 0f, 1f);
            value2 /= 1f - mBreachTransitionSnowThreshold;
            SetEffectParameter(effect, "SnowAmount", value2);
            float value3 = MathHelper.Clamp(breachTransitionEffectAmount - mBreachTransitionScanlineThreshold, 0f, 1f);
            value3 /= 1f - mBreachTransitionScanlineThreshold;
            SetEffectParameter(effect, "ScanlineAmount", value3);
            // HSync ramps over the last 0.1 of strength and is rounded to eighths. Strength 0.95
            // gives 0.5, which is sent as 0.5 * 5E-05 = 2.5E-05.
            float num3 = MathHelper.Clamp(breachTransitionEffectAmount - mBreachTransitionHSyncThreshold, 0f, 1f);
            num3 /= 1f - mBreachTransitionHSyncThreshold;
            float hSyncIncrements = 8f;
            num3 = THUtil.Round(num3, 1f / hSyncIncrements);
            // VSync ramps over the last 0.4 and is rounded to steps of 0.2. Strength 0.84 gives
            // 0.24 / 0.4 = 0.6.
            float value4 = MathHelper.Clamp(breachTransitionEffectAmount - mBreachTransitionVSyncThreshold, 0f, 1f);
            value4 /= 1f - mBreachTransitionVSyncThreshold;
            value4 = THUtil.Round(value4, 0.2f);
            SetEffectParameter(effect, "VSyncError", value4);
            SetEffectParameter(effect, "HSyncError", num3 * 5E-05f);
            SetEffectParameter(effect, "StaticTexture", mStaticFileTexture);
            SetEffectParameter(effect, "HSyncGlitchTexture", mHSyncGlitchTexture);
            SetEffectParameter(effect, "StaticSize", new Vector2(mStaticTextureWidth, mStaticTextureHeight));
            SetEffectParameter(effect, "StaticOffset", mStaticTextureOffset);
            SetEffectParameter(effect, "BrightnessMultiplier", 1f);
            // Beat phase in eighths of an 8-beat cycle. A beat count of 13 gives 13 mod 8 = 5, a
            // phase of 0.625, and a max tile offset of 32 + 0.625 * 8 = 37.
            float num4 = THUtil.Round(DalviLin.mGame.mAudio.GetNonSyncedBeatCount(), 1f);
            num4 %= 8f;
            num4 /= 8f;
            if (mFlickerReduction)
            {
                num4 = 0f;
            }

            // UV corruption grows linearly with strength between the min and max fields, 0 to 0.15
            // by default.
            float value5 = MathHelper.Lerp(mBreachTransitionUVCorruptionMin, mBreachTransitionUVCorruptionMax, breachTransitionEffectAmount);
            SetEffectParameter(effect, "UVCorruptionAmount", value5);
            float value6 = MathHelper.Lerp(mBreachTransitionMinTileOffset, mBreachTransitionMaxTileOffset, num4);
            value6 = THUtil.Round(value6, 1f);
            SetEffectParameter(effect, "MaxTileOffset", value6);
            Rectangle rectangle = new(0, 0, renderTarget.Width, renderTarget.Height);
            DrawPost(renderTarget, rectangle, inputBuffer, mBreachTransitionEffect, "DefaultTechnique", SamplerState.PointWrap, BlendState.NonPremultiplied);
        }

        /// <summary>
        /// Reuses the transition shader for the post-credits look, driven by
        /// mPostCreditsEffectStrength. It differs from DrawBreachTransitionEffect in three values:
        /// snow is the strength times 4, scanlines are fixed at 0.5, and brightness rises from 1 to
        /// 4. For example, strength 0.25 gives snow 1 and brightness 1.75.
        /// </summary>
        internal void DrawPostCreditsEffect(RenderTarget2D renderTarget, RenderTarget2D inputBuffer)
        {
            DalviLin.mGraphics.SetRenderTarget(renderTarget);
            Effect effect = mBreachTransitionEffect;
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            float postCreditsEffectAmount = GetPostCreditsEffectAmount();
            bool mFlickerReduction = DalviLin.mGame.GetSettingsData().mFlickerReduction;
            if (mFlickerReduction)
            {
                postCreditsEffectAmount = THUtil.Round(postCreditsEffectAmount, 0.25f);
            }

            if (DalviLin.IsGameplay())
            {
                SetEffectParameter(effect, "ViewportPos", DalviLin.GetGameplay().GetCamera().GetTopLeft());
            }

            bool num = DalviLin.GetGameplay().IsBreach();
            Vector2 zero = new(8f, 8f);
            if (num || postCreditsEffectAmount > mBreachTransitionTileSizeThreshold)
            {
                zero = new Vector2(16f, 16f);
            }

            float num2 = renderTarget.Width / DEFAULT_DRAW_BUFFER_WIDTH;
            zero *= num2;
            Vector2 value = new(renderTarget.Width, renderTarget.Height);
            if (postCreditsEffectAmount > mBreachTransitionPixelizationThreshold)
            {
                value /= num2 * mBreachTransitionPixelizationAmount;
            }

            SetEffectParameter(effect, "Strength", postCreditsEffectAmount);
            SetEffectParameter(effect, "TileSize", zero);
            SetEffectParameter(effect, "PixelatedScreenSize", value);
            SetEffectParameter(effect, "ColorCorruptionAmount", postCreditsEffectAmount * 0.5f);
            SetEffectParameter(effect, "ShiftCorruptionAmount", MathHelper.SmoothStep(0f, 1f, postCreditsEffectAmount));
            float value2 = postCreditsEffectAmount * 4f;
            SetEffectParameter(effect, "SnowAmount", value2);
            float value3 = 0.5f;
            SetEffectParameter(effect, "ScanlineAmount", value3);
            float num3 = MathHelper.Clamp(postCreditsEffectAmount - mBreachTransitionHSyncThreshold, 0f, 1f);
            num3 /= 1f - mBreachTransitionHSyncThreshold;
            float hSyncIncrements = 8f;
            num3 = THUtil.Round(num3, 1f / hSyncIncrements);
            float value4 = MathHelper.Clamp(postCreditsEffectAmount - mBreachTransitionVSyncThreshold, 0f, 1f);
            value4 /= 1f - mBreachTransitionVSyncThreshold;
            value4 = THUtil.Round(value4, 0.2f);
            SetEffectParameter(effect, "VSyncError", value4);
            SetEffectParameter(effect, "HSyncError", num3 * 5E-05f);
            SetEffectParameter(effect, "StaticTexture", mStaticFileTexture);
            SetEffectParameter(effect, "HSyncGlitchTexture", mHSyncGlitchTexture);
            SetEffectParameter(effect, "StaticSize", new Vector2(mStaticTextureWidth, mStaticTextureHeight));
            SetEffectParameter(effect, "StaticOffset", mStaticTextureOffset);
            // Brightness multiplier is 1 at strength 0 and 4 at strength 1; the breach transition
            // always sends 1.
            float value5 = MathHelper.Lerp(1f, 4f, postCreditsEffectAmount);
            SetEffectParameter(effect, "BrightnessMultiplier", value5);
            float num4 = THUtil.Round(DalviLin.mGame.mAudio.GetNonSyncedBeatCount(), 1f);
            num4 %= 8f;
            num4 /= 8f;
            if (mFlickerReduction)
            {
                num4 = 0f;
            }

            float value6 = MathHelper.Lerp(mBreachTransitionUVCorruptionMin, mBreachTransitionUVCorruptionMax, postCreditsEffectAmount);
            SetEffectParameter(effect, "UVCorruptionAmount", value6);
            float value7 = MathHelper.Lerp(mBreachTransitionMinTileOffset, mBreachTransitionMaxTileOffset, num4);
            value7 = THUtil.Round(value7, 1f);
            SetEffectParameter(effect, "MaxTileOffset", value7);
            Rectangle rectangle = new(0, 0, renderTarget.Width, renderTarget.Height);
            DrawPost(renderTarget, rectangle, inputBuffer, mBreachTransitionEffect, "DefaultTechnique", SamplerState.PointWrap, BlendState.NonPremultiplied);
        }

        /// <summary>
        /// Renders inputBuffer through the bomb shader into renderTarget, with full snow and
        /// scanlines and the cellular automata texture from gameplay. The circle is centered at
        /// THEndingState.BREACH_BOMB_CENTER with the current mBreachBombRadius, in red. An active
        /// gameplay state is required, because the camera is read without a check.
        /// </summary>
        internal void DrawBreachBombEffect(RenderTarget2D renderTarget, RenderTarget2D inputBuffer)
        {
            DalviLin.mGraphics.SetRenderTarget(renderTarget);
            Effect effect = mBreachBombEffect;
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            THGameplayState gameplay = DalviLin.GetGameplay();
            THCamera camera = gameplay.GetCamera();
            // Tiles are always 16 base pixels here, with no breach or strength switch, and
            // pixelation always divides by the width factor times 2.
            Vector2 zero = new(16f, 16f);
            float num = renderTarget.Width / DEFAULT_DRAW_BUFFER_WIDTH;
            zero *= num;
            Vector2 value = new(renderTarget.Width, renderTarget.Height);
            value /= num * 2f;
            SetEffectParameter(effect, "TileSize", zero);
            SetEffectParameter(effect, "PixelatedScreenSize", value);
            SetEffectParameter(effect, "CellularAutomataTexture", gameplay.GetCellularAutomataTexture());
            SetEffectParameter(effect, "CellularAutomataSize", gameplay.GetCellularAutomataTexture().Bounds.Size.ToVector2());
            SetEffectParameter(effect, "ViewportPos", camera.GetTopLeft());
            SetEffectParameter(effect, "BombCenter", THEndingState.BREACH_BOMB_CENTER);
            SetEffectParameter(effect, "BombRadius", mBreachBombRadius);
            SetEffectParameter(effect, "BombColor", new Color(255, 0, 0));
            float value2 = 1f;
            float value3 = 1f;
            SetEffectParameter(effect, "SnowAmount", value2);
            SetEffectParameter(effect, "ScanlineAmount", value3);
            SetEffectParameter(effect, "StaticTexture", mStaticFileTexture);
            SetEffectParameter(effect, "StaticSize", new Vector2(mStaticTextureWidth, mStaticTextureHeight));
            SetEffectParameter(effect, "StaticOffset", mStaticTextureOffset);
            Texture2D rasterDistortionTexture = DalviLin.mGraphics.GetRasterDistortionTexture();
            SetEffectParameter(effect, "RasterDistortionTexture", rasterDistortionTexture);
            SetEffectParameter(effect, "RasterDistortionSize", new Vector2(rasterDistortionTexture.Width, rasterDistortionTexture.Height));
            // Beats are passed unrounded here, unlike the whole-beat phase in the transition
            // effects.
            SetEffectParameter(effect, "Beats", DalviLin.mGame.mAudio.GetNonSyncedBeatCount());
            float value4 = 0.5f;
            SetEffectParameter(effect, "UVCorruptionAmount", value4);
            float value5 = 4f;
            SetEffectParameter(effect, "MaxTileOffset", value5);
            Rectangle rectangle = new(0, 0, renderTarget.Width, renderTarget.Height);
            DrawPost(renderTarget, rectangle, inputBuffer, mBreachBombEffect, "DefaultTechnique", SamplerState.PointWrap, BlendState.NonPremultiplied);
        }

        /// <summary>
        /// Passes strength, beat count, the base 432x240 size and the camera position to the gate
        /// breaker shader and draws opaquely. DrawPost sets the target.
        /// </summary>
        internal void DrawGateBreakerEffect(RenderTarget2D renderTarget, RenderTarget2D inputBuffer)
        {
            Effect effect = mGateBreakerEffect;
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            float gateBreakerEffectStrength = mGateBreakerEffectStrength;
            if (DalviLin.IsGameplay())
            {
                Vector2 topLeft = DalviLin.GetGameplay().GetCamera().GetTopLeft();
                SetEffectParameter(effect, "ViewportPos", topLeft);
            }

            float nonSyncedBeatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
            SetEffectParameter(effect, "Beats", nonSyncedBeatCount);
            SetEffectParameter(effect, "Strength", gateBreakerEffectStrength);
            SetEffectParameter(effect, "OriginalSize", DEFAULT_DIMENSIONS);
            Rectangle rectangle = new(0, 0, renderTarget.Width, renderTarget.Height);
            DrawPost(renderTarget, rectangle, inputBuffer, effect, "DefaultTechnique", SamplerState.PointWrap, BlendState.Opaque);
        }

        /// <summary>
        /// Normal frame path. At graphics detail above 0, it runs an optional distortion pass, a
        /// two-pass blur and bloom at draw size, the UI over the bloomed image, and color
        /// correction into mPostBuffer2. At detail 0, the input and UI are only copied into
        /// mPostBuffer2. A fade overlay follows. Then the first active effect, in the order CRT,
        /// breach transition, post credits, breach bomb, gate breaker, renders and is blitted; if
        /// none is active, mPostBuffer2 is blitted.
        /// </summary>
        internal void DrawComposite(RenderTarget2D inputBuffer, RenderTarget2D distortionBuffer)
        {
            Rectangle drawBounds = GetDrawBounds();
            // A new static offset every frame, so the noise moves.
            mStaticTextureOffset.X = (float)DalviLin.mGame.GetDateTimeRandom().NextDouble();
            mStaticTextureOffset.Y = (float)DalviLin.mGame.GetDateTimeRandom().NextDouble();
            if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
            {
                // With a distortion buffer, the input is warped into mPostBuffer5, which then
                // serves as the input for the rest of the chain. Without one, the distortion
                // texture parameter is set to flat gray and no pass runs.
                if (distortionBuffer != null)
                {
                    DalviLin.mGraphics.SetRenderTarget(mPostBuffer5);
                    SetEffectParameter(mDistortionEffect, "DistortionTexture", distortionBuffer);
                    DalviLin.mGraphics.DrawPost(mPostBuffer5, drawBounds, inputBuffer, mDistortionEffect, "DistortionTechnique", SamplerState.PointClamp, BlendState.Opaque);
                    inputBuffer = mPostBuffer5;
                }
                else
                {
                    SetEffectParameter(mDistortionEffect, "DistortionTexture", DalviLin.mGraphics.GetGrayTexture());
                }

                // The blur step is one texel of the current input.
                SetEffectParameter(mBlurEffect, "gBloomWidth", new Vector2(1f / inputBuffer.Width, 1f / inputBuffer.Height));
                DrawPost(mPostBuffer1, drawBounds, inputBuffer, mBlurEffect, "GaussianBlurHorizontalTechnique", SamplerState.PointClamp, BlendState.Opaque);
                DrawPost(mPostBuffer2, drawBounds, mPostBuffer1, mBlurEffect, "GaussianBlurVerticalTechnique", SamplerState.PointClamp, BlendState.Opaque);
                // mPostBuffer1's horizontal blur has already been consumed, so the bloom pass
                // combines the input with the blurred mPostBuffer2 back into it.
                DalviLin.mGraphics.SetRenderTarget(mPostBuffer1);
                SetEffectParameter(mBlurEffect, "BlurredTexture", mPostBuffer2);
                Vector4 value = new(1f, 1f, 1f, 1f);
                // Bloom tint alpha is half the bloom brightness, so brightness 1 gives 0.5.
                value.W *= mBloomBrightness * 0.5f;
                SetEffectParameter(mBlurEffect, "gBloomTint", value);
                Vector4 value2 = default(Vector4);
                value2.X = 1.1f;
                value2.Y = 1f;
                value2.Z = -0.1f;
                SetEffectParameter(mBlurEffect, "gBloomContrast_Saturation_Offset_null", value2);
                DrawPost(mPostBuffer1, drawBounds, inputBuffer, mBlurEffect, "BloomTechnique", SamplerState.PointClamp, BlendState.Opaque);
                // Still targeting mPostBuffer1, so the UI goes on after bloom and is then color
                // corrected along with the scene.
                mSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                mSpriteBatch.Draw(mUIBuffer, drawBounds, mUIBuffer.Bounds, Color.White);
                mSpriteBatch.End();
                DrawPost(mPostBuffer2, GetDrawBounds(), mPostBuffer1, mColorCorrectionEffect, "ColorCorrectionTechnique", SamplerState.PointClamp, BlendState.Opaque);
            }
            else
            {
                // Low detail: a plain copy with no effect, so there is no distortion, bloom or
                // color correction.
                DrawPost(mPostBuffer2, drawBounds, inputBuffer, null, null, SamplerState.PointClamp, BlendState.Opaque);
                mSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                mSpriteBatch.Draw(mUIBuffer, drawBounds, mUIBuffer.Bounds, Color.White);
                mSpriteBatch.End();
            }

            // This overlay lands on mPostBuffer2, the target both branches leave bound, so it
            // covers the UI too. Brightness 0 draws the fade color solid; 0.5 draws it half way to
            // transparent.
            if (mScreenBrightness < 1f)
            {
                mSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                Color color = Color.Lerp(mFadeColor, Color.Transparent, mScreenBrightness);
                mSpriteBatch.Draw(GetBlankTexture(), GetDrawBounds(), color);
                mSpriteBatch.End();
            }

            // The CRT pass works at 1296x720. PixelSize is 1296/432 by 720/240, both 3, and
            // ScanGlowRadius is 180.
            if (GetCRTEffectAmount() > 0f)
            {
                Effect effect = mScanlineEffect;
                effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                float crtEffectAmount = GetCRTEffectAmount();
                SetEffectParameter(effect, "Strength", crtEffectAmount);
                SetEffectParameter(effect, "VSyncError", mCRTSyncError * 2f);
                SetEffectParameter(effect, "HSyncError", mCRTSyncError * 0.75f);
                SetEffectParameter(effect, "StaticTexture", mStaticTexture);
                SetEffectParameter(effect, "HSyncGlitchTexture", mHSyncGlitchTexture);
                SetEffectParameter(effect, "HalfStaticSize", new Vector2(mStaticTextureWidth / 2f, mStaticTextureHeight / 2f));
                SetEffectParameter(effect, "StaticOffset", mStaticTextureOffset);
                Vector2 defaultDimensions = DEFAULT_DIMENSIONS;
                Vector2 value3 = new Vector2(mFinalCompositeBuffer.Width, mFinalCompositeBuffer.Height) / defaultDimensions;
                SetEffectParameter(effect, "PixelSize", value3);
                SetEffectParameter(effect, "ScanGlowRadius", mFinalCompositeBuffer.Height * 0.25f);
                // The scanline edge sweeps every 6 beats: beat mod 6, times 720, over 3, minus
                // 360. Beat 0 gives -360, beat 3 gives 360, and beat 4.5 gives 720.
                float nonSyncedBeatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
                nonSyncedBeatCount %= 6f;
                nonSyncedBeatCount *= mFinalCompositeBuffer.Height;
                nonSyncedBeatCount /= 3f;
                nonSyncedBeatCount -= mFinalCompositeBuffer.Height * 0.5f;
                SetEffectParameter(effect, "EdgeY", nonSyncedBeatCount);
                Rectangle rectangle = new(0, 0, mFinalCompositeBuffer.Width, mFinalCompositeBuffer.Height);
                DrawPost(mFinalCompositeBuffer, rectangle, mPostBuffer2, mScanlineEffect, "DefaultTechnique", SamplerState.PointWrap, BlendState.Opaque);
                // Blur and bloom repeat at high resolution. The bloom tint alpha uses only the
                // faded strength, without the adder, times 0.3, and saturation is raised to 1.6.
                SetEffectParameter(mBlurEffect, "gBloomWidth", new Vector2(1f / mFinalCompositeBuffer.Width, 1f / mFinalCompositeBuffer.Height));
                DrawPost(mPostBuffer3, rectangle, mFinalCompositeBuffer, mBlurEffect, "GaussianBlurHorizontalTechnique", SamplerState.PointClamp, BlendState.Opaque);
                DrawPost(mPostBuffer4, rectangle, mPostBuffer3, mBlurEffect, "GaussianBlurVerticalTechnique", SamplerState.PointClamp, BlendState.Opaque);
                DalviLin.mGraphics.SetRenderTarget(mPostBuffer3);
                SetEffectParameter(mBlurEffect, "BlurredTexture", mPostBuffer4);
                Vector4 value4 = new(1f, 1f, 1f, mCRTEffectStrength);
                value4.W *= 0.3f;
                SetEffectParameter(mBlurEffect, "gBloomTint", value4);
                Vector4 value5 = default(Vector4);
                value5.X = 1.1f;
                value5.Y = 1.6f;
                value5.Z = 0f;
                SetEffectParameter(mBlurEffect, "gBloomContrast_Saturation_Offset_null", value5);
                DrawPost(mPostBuffer3, rectangle, mFinalCompositeBuffer, mBlurEffect, "BloomTechnique", SamplerState.PointClamp, BlendState.Opaque);
                // The CRT frame ends here, so the later effects are skipped for this frame.
                BlitRenderTargetToBackBuffer(mPostBuffer3);
                return;
            }

            // The remaining effects read mPostBuffer2 and write into mPostBuffer1, which is free
            // after the bloom pass.
            if (GetBreachTransitionEffectAmount() > 0f)
            {
                DrawBreachTransitionEffect(mPostBuffer1, mPostBuffer2);
                BlitRenderTargetToBackBuffer(mPostBuffer1);
                return;
            }

            if (GetPostCreditsEffectAmount() > 0f)
            {
                DrawPostCreditsEffect(mPostBuffer1, mPostBuffer2);
                BlitRenderTargetToBackBuffer(mPostBuffer1);
                return;
            }

            if (GetBreachBombRadius() > 0f)
            {
                DrawBreachBombEffect(mPostBuffer1, mPostBuffer2);
                BlitRenderTargetToBackBuffer(mPostBuffer1);
                return;
            }

            if (mGateBreakerEffectStrength > 0f)
            {
                DrawGateBreakerEffect(mPostBuffer1, mPostBuffer2);
                BlitRenderTargetToBackBuffer(mPostBuffer1);
                return;
            }

            // No post effect is active, and mPostBuffer2 already holds the corrected, faded frame.
            BlitRenderTargetToBackBuffer(mPostBuffer2);
        }

        /// <summary>
        /// Breach frame path, rendered entirely at 1296x720 in the final composite. The breach
        /// shader combines inputBuffer with the parallax layer, static, particles and the gameplay
        /// cellular automata. Blur, bloom, UI, color correction and fade follow, and only the
        /// breach transition can be applied on top. It requires gameplay with a camera, plus breach
        /// params whose technique name exists in the breach effect.
        /// </summary>
        internal void DrawBreachComposite(RenderTarget2D inputBuffer, RenderTarget2D parallaxBuffer)
        {
            mStaticTextureOffset.X = (float)DalviLin.mGame.GetDateTimeRandom().NextDouble();
            mStaticTextureOffset.Y = (float)DalviLin.mGame.GetDateTimeRandom().NextDouble();
            SetRenderTarget(mFinalCompositeBuffer);
            Effect breachEffect = mBreachEffect;
            SetEffectParameter(breachEffect, "ParallaxTexture", parallaxBuffer);
            SetEffectParameter(breachEffect, "StaticTexture", mStaticTexture);
            SetEffectParameter(breachEffect, "StaticSize", new Vector2(mStaticTextureWidth, mStaticTextureHeight));
            float nonSyncedBeatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
            if (mBreachEffectParams != null)
            {
                breachEffect.CurrentTechnique = breachEffect.Techniques[mBreachEffectParams.mTechnique];
                SetEffectParameter(breachEffect, "GradientStartColor", mBreachEffectParams.mGradientStartColor.ToVector4());
                SetEffectParameter(breachEffect, "GradientEndColor", mBreachEffectParams.mGradientEndColor.ToVector4());
                SetEffectParameter(breachEffect, "GradientStartY", mBreachEffectParams.mGradientStartY);
                SetEffectParameter(breachEffect, "GradientEndY", mBreachEffectParams.mGradientEndY);
                if (mBreachEffectParams.mReflected)
                {
                    SetEffectParameter(breachEffect, "GradientReflection", 1f);
                }
                else
                {
                    SetEffectParameter(breachEffect, "GradientReflection", 0f);
                }

                SetEffectParameter(breachEffect, "VignetteRadius", mBreachEffectParams.mVignetteRadius);
                SetEffectParameter(breachEffect, "VignetteStart", mBreachEffectParams.mVignetteStart);
                SetEffectParameter(breachEffect, "VignetteEnd", mBreachEffectParams.mVignetteEnd);
                SetEffectParameter(breachEffect, "VignetteColor", mBreachEffectParams.mVignetteColor.ToVector4());
                SetEffectParameter(breachEffect, "ScanGlowBrightness", mBreachEffectParams.mScanGlowBrightness);
                SetEffectParameter(breachEffect, "ScanGlowRadius", mFinalCompositeBuffer.Height * mBreachEffectParams.mScanGlowRadius);
                SetEffectParameter(breachEffect, "ParticleBrightness", mBreachEffectParams.mParticleBrightness);
                SetEffectParameter(breachEffect, "HueRange", mBreachEffectParams.mHueRange);
                SetEffectParameter(breachEffect, "BeatsPerHueCycle", mBreachEffectParams.mBeatsPerHueCycle);
                // Same sweep as the CRT scanline, but taken from the params. With 3 beats per
                // screen and 2 per period, the edge moves from -360 to just under 1080 over 6
                // beats.
                float num = mBreachEffectParams.mScanlineBeatsPerScreen * mBreachEffectParams.mScanlineBeatsPerPeriod;
                float value = nonSyncedBeatCount % num;
                value *= mFinalCompositeBuffer.Height;
                value /= mBreachEffectParams.mScanlineBeatsPerScreen;
                value -= mFinalCompositeBuffer.Height * 0.5f;
                SetEffectParameter(breachEffect, "EdgeY", value);
                SetEffectParameter(mBlurEffect, "gBloomTint", mBreachEffectParams.mBloomTint);
                Vector4 value2 = default(Vector4);
                value2.X = mBreachEffectParams.mBloomContrast;
                value2.Y = mBreachEffectParams.mBloomSaturation;
                value2.Z = mBreachEffectParams.mBloomOffset;
                SetEffectParameter(mBlurEffect, "gBloomContrast_Saturation_Offset_null", value2);
                // Bloom width is measured in texels of the composite, so width 1 gives 1/1296 by
                // 1/720.
                SetEffectParameter(mBlurEffect, "gBloomWidth", new Vector2(mBreachEffectParams.mBloomWidth / mFinalCompositeBuffer.Width, mBreachEffectParams.mBloomWidth / mFinalCompositeBuffer.Height));
            }

            // Against half the base size, PixelSize is 1296/216 by 720/120, both 6.
            Vector2 halfDimensions = DEFAULT_DIMENSIONS / 2f;
            Vector2 value3 = new Vector2(mFinalCompositeBuffer.Width, mFinalCompositeBuffer.Height) / halfDimensions;
            SetEffectParameter(breachEffect, "PixelSize", value3);
            for (var i = 0; i < mBreachParticles.Length; i++)
            {
                THBreachEffectParticle particle = mBreachParticles[i];
                // Copies out each particle's wrapped position, radius and brightness for the
                // shader array.
                mBreachParticlePosRadiusBrightness[i] = new Vector4(particle.mOutPos.X, particle.mOutPos.Y, particle.mRadius, particle.mBrightness);
            }

            SetEffectParameter(breachEffect, "ParticlePosRadiusBrightness", mBreachParticlePosRadiusBrightness);
            THGameplayState gameplay = DalviLin.GetGameplay();
            THCamera camera = gameplay.GetCamera();
            SetEffectParameter(DalviLin.mGraphics.GetBreachEffect(), "CellularAutomataTexture", gameplay.GetCellularAutomataTexture());
            SetEffectParameter(DalviLin.mGraphics.GetBreachEffect(), "ViewportPos", camera.GetTopLeft() * 0.5f);
            SetEffectParameter(breachEffect, "Beats", nonSyncedBeatCount);
            // Background brightness starts at 1 and falls with platform contrast c as Lerp(1, 0,
            // sqrt(c / 2)). c = 0.5 gives sqrt(0.25) = 0.5; c = 2 gives 0.
            float x = 1f;
            float mPlatformContrast = DalviLin.mGame.GetSettingsData().mPlatformContrast;
            if (mPlatformContrast > 0f)
            {
                mPlatformContrast *= 0.5f;
                mPlatformContrast = (float)Math.Sqrt(mPlatformContrast);
                x = MathHelper.Lerp(x, 0f, mPlatformContrast);
            }

            SetEffectParameter(breachEffect, "BackgroundBrightness", x);
            Rectangle rectangle = new(0, 0, mFinalCompositeBuffer.Width, mFinalCompositeBuffer.Height);
            DrawPost(mFinalCompositeBuffer, rectangle, inputBuffer, mBreachEffect, mBreachEffectParams.mTechnique, SamplerState.PointWrap, BlendState.Opaque);
            // This blur samples with linear filtering, unlike the point-sampled blur in
            // DrawComposite.
            DrawPost(mPostBuffer3, rectangle, mFinalCompositeBuffer, mBlurEffect, "GaussianBlurHorizontalTechnique", SamplerState.LinearClamp, BlendState.Opaque);
            DrawPost(mPostBuffer4, rectangle, mPostBuffer3, mBlurEffect, "GaussianBlurVerticalTechnique", SamplerState.LinearClamp, BlendState.Opaque);
            DalviLin.mGraphics.SetRenderTarget(mPostBuffer3);
            SetEffectParameter(mBlurEffect, "BlurredTexture", mPostBuffer4);
            DrawPost(mPostBuffer3, rectangle, mFinalCompositeBuffer, mBlurEffect, "BloomTechnique", SamplerState.PointClamp, BlendState.Opaque);
            // The 432x240 UI buffer is stretched over the composite, drawn into mPostBuffer3 after
            // bloom.
            mSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
            mSpriteBatch.Draw(mUIBuffer, rectangle, mUIBuffer.Bounds, Color.White);
            mSpriteBatch.End();
            // Color correction writes back into the final composite, which the fade then covers.
            DrawPost(mFinalCompositeBuffer, rectangle, mPostBuffer3, mColorCorrectionEffect, "ColorCorrectionTechnique", SamplerState.PointClamp, BlendState.Opaque);
            if (mScreenBrightness < 1f)
            {
                mSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                Color color = Color.Lerp(mFadeColor, Color.Transparent, mScreenBrightness);
                mSpriteBatch.Draw(GetBlankTexture(), rectangle, color);
                mSpriteBatch.End();
            }

            // The transition reads the finished composite and writes mPostBuffer4, which is free
            // after the vertical blur. At 1296 wide it uses width factor 3.
            if (GetBreachTransitionEffectAmount() > 0f)
            {
                DrawBreachTransitionEffect(mPostBuffer4, mFinalCompositeBuffer);
                BlitRenderTargetToBackBuffer(mPostBuffer4);
                return;
            }

            BlitRenderTargetToBackBuffer(mFinalCompositeBuffer);
        }

        /// <summary>
        /// Same breach shader setup as DrawBreachComposite, but with the vignette neutralized and
        /// no bloom, UI, color correction or fade. The 1296x720 result is shrunk into inputBuffer
        /// at the current draw size, replacing that buffer's contents. Nothing is blitted to the
        /// screen.
        /// </summary>
        internal void DrawBreachBackgroundScreenshot(RenderTarget2D inputBuffer, RenderTarget2D parallaxBuffer)
        {
            mStaticTextureOffset.X = (float)DalviLin.mGame.GetDateTimeRandom().NextDouble();
            mStaticTextureOffset.Y = (float)DalviLin.mGame.GetDateTimeRandom().NextDouble();
            SetRenderTarget(mFinalCompositeBuffer);
            Effect breachEffect = mBreachEffect;
            SetEffectParameter(breachEffect, "ParallaxTexture", parallaxBuffer);
            SetEffectParameter(breachEffect, "StaticTexture", mStaticTexture);
            SetEffectParameter(breachEffect, "StaticSize", new Vector2(mStaticTextureWidth, mStaticTextureHeight));
            float nonSyncedBeatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
            if (mBreachEffectParams != null)
            {
                breachEffect.CurrentTechnique = breachEffect.Techniques[mBreachEffectParams.mTechnique];
                SetEffectParameter(breachEffect, "GradientStartColor", mBreachEffectParams.mGradientStartColor.ToVector4());
                SetEffectParameter(breachEffect, "GradientEndColor", mBreachEffectParams.mGradientEndColor.ToVector4());
                SetEffectParameter(breachEffect, "GradientStartY", mBreachEffectParams.mGradientStartY);
                SetEffectParameter(breachEffect, "GradientEndY", mBreachEffectParams.mGradientEndY);
                if (mBreachEffectParams.mReflected)
                {
                    SetEffectParameter(breachEffect, "GradientReflection", 1f);
                }
                else
                {
                    SetEffectParameter(breachEffect, "GradientReflection", 0f);
                }

                SetEffectParameter(breachEffect, "VignetteRadius", new Vector2(0f, 0f));
                SetEffectParameter(breachEffect, "VignetteStart", 1f);
                SetEffectParameter(breachEffect, "VignetteEnd", 1f);
                SetEffectParameter(breachEffect, "VignetteColor", new Vector4(1f, 1f, 1f, 0f));
                SetEffectParameter(breachEffect, "ScanGlowBrightness", mBreachEffectParams.mScanGlowBrightness);
                SetEffectParameter(breachEffect, "ScanGlowRadius", mFinalCompositeBuffer.Height * mBreachEffectParams.mScanGlowRadius);
                SetEffectParameter(breachEffect, "ParticleBrightness", mBreachEffectParams.mParticleBrightness);
                SetEffectParameter(breachEffect, "HueRange", mBreachEffectParams.mHueRange);
                SetEffectParameter(breachEffect, "BeatsPerHueCycle", mBreachEffectParams.mBeatsPerHueCycle);
                float num = mBreachEffectParams.mScanlineBeatsPerScreen * mBreachEffectParams.mScanlineBeatsPerPeriod;
                float value = nonSyncedBeatCount % num;
                value *= mFinalCompositeBuffer.Height;
                value /= mBreachEffectParams.mScanlineBeatsPerScreen;
                value -= mFinalCompositeBuffer.Height * 0.5f;
                SetEffectParameter(breachEffect, "EdgeY", value);
            }

            Vector2 halfDimensions = DEFAULT_DIMENSIONS / 2f;
            Vector2 value2 = new Vector2(mFinalCompositeBuffer.Width, mFinalCompositeBuffer.Height) / halfDimensions;
            SetEffectParameter(breachEffect, "PixelSize", value2);
            for (var i = 0; i < mBreachParticles.Length; i++)
            {
                THBreachEffectParticle particle = mBreachParticles[i];
                mBreachParticlePosRadiusBrightness[i] = new Vector4(particle.mOutPos.X, particle.mOutPos.Y, particle.mRadius, particle.mBrightness);
            }

            SetEffectParameter(breachEffect, "ParticlePosRadiusBrightness", mBreachParticlePosRadiusBrightness);
            THGameplayState gameplay = DalviLin.GetGameplay();
            THCamera camera = gameplay.GetCamera();
            SetEffectParameter(breachEffect, "CellularAutomataTexture", gameplay.GetCellularAutomataTexture());
            SetEffectParameter(breachEffect, "ViewportPos", camera.GetTopLeft() * 0.5f);
            SetEffectParameter(breachEffect, "Beats", nonSyncedBeatCount);
            Rectangle rectangle = new(0, 0, mFinalCompositeBuffer.Width, mFinalCompositeBuffer.Height);
            DrawPost(mFinalCompositeBuffer, rectangle, inputBuffer, mBreachEffect, mBreachEffectParams.mTechnique, SamplerState.PointWrap, BlendState.Opaque);
            // The destination is the draw size, so at scale 1 the 1296x720 image shrinks by a
            // factor of 3 to 432x240.
            Rectangle rectangle2 = new(0, 0, mDrawBufferWidth, mDrawBufferHeight);
            DalviLin.mGraphics.SetRenderTarget(inputBuffer);
            mSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
            mSpriteBatch.Draw(mFinalCompositeBuffer, rectangle2, Color.White);
            mSpriteBatch.End();
        }

        /// <summary>
        /// Letterboxes or pillarboxes the source into the back buffer, keeping its aspect ratio.
        /// For 1920x1080 and a 432x240 source, 1.78 &lt;= 1.8, so the height is 1920 / 1.8 + 0.5
        /// truncated to 1067 and y = 6. For 2560x1080, the width is 1080 * 1.8 + 0.5 truncated to
        /// 1944 and x = 308.
        /// </summary>
        internal void BlitRenderTargetToBackBuffer(RenderTarget2D sourceRenderTarget)
        {
            PresentationParameters presentationParameters = mDeviceManager.GraphicsDevice.PresentationParameters;
            SamplerState samplerState = SamplerState.PointClamp;
            DalviLin.mGraphics.SetRenderTarget(null);
            float num = (float)presentationParameters.BackBufferWidth / (float)presentationParameters.BackBufferHeight;
            Rectangle destinationRectangle;
            float num2 = (float)sourceRenderTarget.Width / (float)sourceRenderTarget.Height;
            // A back buffer no wider than the source in aspect fills the width and centers
            // vertically. Otherwise it fills the height and centers horizontally.
            if (num <= num2)
            {
                int num3 = (int)((float)presentationParameters.BackBufferWidth / num2 + 0.5f);
                int y = (presentationParameters.BackBufferHeight - num3) / 2;
                destinationRectangle = new Rectangle(0, y, presentationParameters.BackBufferWidth, num3);
            }
            else
            {
                int num4 = (int)((float)presentationParameters.BackBufferHeight * num2 + 0.5f);
                int x = (presentationParameters.BackBufferWidth - num4) / 2;
                destinationRectangle = new Rectangle(x, 0, num4, presentationParameters.BackBufferHeight);
            }

            // Clearing first makes the bars outside destinationRectangle black.
            mDeviceManager.GraphicsDevice.Clear(ClearOptions.Target, Color.Black, 1f, 0);
            mSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, samplerState, DepthStencilState.None, RasterizerState.CullNone);
            mSpriteBatch.Draw(sourceRenderTarget, destinationRectangle, Color.White);
            mSpriteBatch.End();
        }
    }
}
