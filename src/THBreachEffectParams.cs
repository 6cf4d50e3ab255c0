/*
 * Holds tuning values for a breach effect as public, mutable fields, each starting at the default
 * written beside it. A new instance therefore carries a complete default set that callers can
 * override field by field. It has no behaviour of its own.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    public class THBreachEffectParams
    {
        /// <summary>
        /// Same default technique name as THParallaxData.
        /// </summary>
        public string mTechnique = "DefaultTechnique";
        public float mGradientStartY = 0;
        public float mGradientEndY = 120.0f;
        /// <summary>
        /// Colours are red, green, blue and alpha bytes from 0 to 255.
        /// </summary>
        public Color mGradientStartColor = new Color(178, 92, 86, 255);
        public Color mGradientEndColor = new Color(255, 206, 151, 255);
        public bool mReflected = false;

        public float mVignetteStart = 0.4f;
        public float mVignetteEnd = 1.0f;
        public Vector2 mVignetteRadius = new Vector2(60, 30);
        public Color mVignetteColor = new Color(146, 88, 109, 128);

        public float mScanlineBeatsPerScreen = 3;
        public float mScanlineBeatsPerPeriod = 2;

        public float mScanGlowRadius = 0.25f;
        public float mScanGlowBrightness = 0.075f;
        public float mBloomOffset = 0.0f;

        public float mParticleMinRadius = 64.0f;
        public float mParticleMaxRadius = 160.0f;
        public float mParticleRandomizeFrames = 32.0f;
        public float mParticleMaxXSpeed = 0.5f;
        public float mParticleMinYSpeed = 0.3f;
        public float mParticleMaxYSpeed = 0.5f;
        public float mParticleBrightness = 0.65f;
        public float mHueRange = 0.1f;
        public float mBeatsPerHueCycle = 12.0f;

        public float mBloomContrast = 1.1f;
        public float mBloomSaturation = 1.6f;
        public float mBloomWidth = 2.5f;
        /// <summary>
        /// Vector4 components are floats: 1.0 for each colour channel and 0.6 for W.
        /// </summary>
        public Vector4 mBloomTint = new Vector4( 1.0f, 1.0f, 1.0f, 0.6f );
    }
}
