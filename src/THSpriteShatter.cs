using System;
using Microsoft.Xna.Framework;
using XnaVec2 = Microsoft.Xna.Framework.Vector2;
using XnaVec3 = Microsoft.Xna.Framework.Vector3;
using XnaVec4 = Microsoft.Xna.Framework.Vector4;
using XnaMat = Microsoft.Xna.Framework.Matrix;
using XnaRect = Microsoft.Xna.Framework.Rectangle;
using XnaColor = Microsoft.Xna.Framework.Color;
using XnaMath = Microsoft.Xna.Framework.MathHelper;
using XnaVertex = Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture;
using XnaTexture2D = Microsoft.Xna.Framework.Graphics.Texture2D;
using XnaEffect = Microsoft.Xna.Framework.Graphics.Effect;

#if WINDOWS || MACOS || LINUX
using System.Xml.Serialization;
#elif XBOX360
#endif

#if WINDOWS || MACOS || LINUX
namespace WelveRex
{
    // These are the settings defining how a sprite breaks apart into particles.
    public  class THSpriteShatterData
    {
        [XmlAttribute("mName")]
        public string mName;

        [XmlAttribute("mWidthFragments")]
        public int mWidthFragments = 1;
        [XmlAttribute("mHeightFragments")]
        public int mHeightFragments = 1;

        public float mWidthVariation;
        public float mHeightVariation;

        public XnaVec4 mStaticHeatBlackenW = new XnaVec4(1f, 1f, 1f, 1f);

        public float mRadialSpeed = 5f;                             // pixels per frame
        public float mSpeedVariation = 0.2f;                        // ratio for randomness
        public XnaVec2 mInitialVelocity = new XnaVec2(0f, 0f);      // pixels per frame
        public float mVelocityVariation;                            // ratio for randomness
        public XnaVec2 mAcceleration = new XnaVec2(0f, 0.1f);       // pixels per frame^2
        public float mDrag = 0.1f;                                  // ratio per frame
        public float angleVariation;                                // degrees
        public float mRotationRate = 0.1f;                          // radians per frame
        public float mRotationVariation = 1f;                       // ratio for randomness
        public XnaVec2 mScaleStart = new XnaVec2(1f, 1f);
        public XnaVec2 mScaleEnd = new XnaVec2(1f, 1f);
        public float mFadeStart = 1f;
        public float mFadeEnd;
        public float mMaxAge = 60f;                                 // frames
        public float mAgeVariation;
        public float mFadeInAge;
        public float mFadeOutAge = 1f;

        public int mNumIterations = 2;
        public int mExplosionsInBuffer = 3;
        public THRenderLayer mRenderLayer = THRenderLayer.FG;

        public string mSoundName; THSoundEffect mSoundEffect;
        internal void SetSoundEffect(THSoundEffect sound) { mSoundEffect = sound; }
        internal THSoundEffect GetSoundEffect() { return mSoundEffect; }
        public int GetNumIterations() { return DalviLin.mGame.GetSettingsData().mGraphicsDetail <= 0 ? 1 : mNumIterations; }
        public int GetExplosionsInBuffer() { return DalviLin.mGame.GetSettingsData().mGraphicsDetail <= 0 ? 2 : mExplosionsInBuffer; }
    }

    static class THSpriteShatter
    {
        public static void DoSpriteShatter(THParticleManager particleManager, THSpriteShatterData explosionData, THBaseSprite sourceSprite, XnaEffect effect, bool doDamageGlow = false) {
            var spineSprite = sourceSprite as THSpineSprite;
            if (spineSprite != null) {
                spineSprite.DoSpriteShatter(particleManager, explosionData, effect);
                return;
            }

            DoSpriteShatter(particleManager, explosionData, sourceSprite as THSprite, effect, doDamageGlow);
        }

        public static void DoSpriteShatter(THParticleManager particleManager, THSpriteShatterData explosionData, THSprite sourceSprite, XnaEffect effect, bool doDamageGlow = false)
        {
            XnaVec2 scale = sourceSprite.GetCurrentAnimation().GetScale();
            DoSpriteShatter(particleManager, explosionData, sourceSprite.GetTexture(), effect,
                            sourceSprite.GetPosition(), sourceSprite.GetCurrentFrame().GetSourceRect(),
                            sourceSprite.GetOrigin(), sourceSprite.GetAngle(), scale, XnaColor.White, doDamageGlow);
        }

        public static void DoMultiSpriteShatter(THParticleManager particleManager, THSpriteShatterData explosionData, THMultiSprite sourceSprite, XnaEffect effect) {
            for(int i = sourceSprite.GetLayerCount() - 1; i >= 0; --i) {
                THMSHierarchyLayer layer = sourceSprite.GetLayer(i);
                if(layer.mTexture != null) {
                    XnaVec2 position = layer.GetPosition();
                    XnaVec2 center = new XnaVec2(layer.mTexture.Width, layer.mTexture.Height) * 0.5f + layer.GetOrigin();
                    // For layered sprites at least, the textures never come pre-cropped (unlike normal THSprite's)
                    RectangleF sourceRect = new RectangleF(0f, 0f, layer.mTexture.Width, layer.mTexture.Height);
                    DoSpriteShatter(particleManager, explosionData, layer.mTexture, effect, position, sourceRect, center, layer.GetRotation(), XnaVec2.One, XnaColor.White);
                } else if(layer.mSprite != null) {
                    THSprite sprite = (THSprite)(layer.mSprite);
                    DoSpriteShatter(particleManager, explosionData, sprite, effect);
                }
            }
        }

        public static void DoSpriteShatter(THParticleManager particleManager, THSpriteShatterData explosionData, XnaTexture2D texture, XnaEffect effect, XnaVec2 position, RectangleF sourceBounds, XnaVec2 origin, float angle, XnaVec2 scale, XnaColor color, bool doDamageGlow = false)
        {
            int widthFragments = explosionData.mWidthFragments;
            int heightFragments = explosionData.mHeightFragments;
            int numFragments = widthFragments * heightFragments;
            float fragmentSourceWidth = sourceBounds.Width / widthFragments;
            float fragmentSourceHeight = sourceBounds.Height / heightFragments;

            string techniqueName = "ShatterTechnique";
            if (doDamageGlow)
                techniqueName = "DamageGlowShatterTechnique";

            THParticleBuffer buffer = particleManager.AllocateShatterBuffer(explosionData, texture,
                                                                            explosionData.mRenderLayer, effect, techniqueName, sourceBounds, THRenderType.Alpha);


            buffer.SetDrag(explosionData.mDrag);
            buffer.SetScaleStart(explosionData.mScaleStart);
            buffer.SetScaleEnd(explosionData.mScaleEnd);
            buffer.SetScaleMid((explosionData.mScaleStart + explosionData.mScaleEnd) * 0.5f);
            buffer.SetFadeStart(explosionData.mFadeStart);
            buffer.SetFadeEnd(explosionData.mFadeEnd);
            buffer.SetFadeInAge(explosionData.mFadeInAge);
            buffer.SetFadeOutAge(explosionData.mFadeOutAge);


            buffer.BeginSpawn();

            int numSpawned = buffer.AllocateParticles(ref numFragments);

            if (numFragments == 0)
            {
                buffer.EndSpawn();
                return;
            }

            THParticle[] particles = buffer.GetParticles();
            THParticle particle = new THParticle();

            XnaMat rotation = XnaMat.CreateRotationZ(angle);

            XnaVec2 scaledOrigin = -origin;
            XnaVec2 center = XnaVec2.Transform(new XnaVec2(scaledOrigin.X + sourceBounds.Width * 0.5f, scaledOrigin.Y + sourceBounds.Height * 0.5f) * scale, rotation);
            center += position;
            
            float maxAgeVariation = explosionData.mMaxAge * explosionData.mAgeVariation;

            float radialSpeedVariation = explosionData.mRadialSpeed * explosionData.mSpeedVariation;
            XnaVec2 velocityVariation = explosionData.mInitialVelocity * explosionData.mVelocityVariation;
            float rotationRateVariation = explosionData.mRotationRate * explosionData.mRotationVariation;

            float magnitude = (float)Math.Sqrt(sourceBounds.Width * sourceBounds.Width * .25f + sourceBounds.Height * sourceBounds.Height * .5f);

            float fragmentY = sourceBounds.Y;

            THFastRandom random = DalviLin.mGame.GetDateTimeRandom();

            XnaVec2 fragmentSourceSize = new XnaVec2(fragmentSourceWidth, fragmentSourceHeight);
            int fragmentIndex = numSpawned;

            int numSpawnedPixels = 0;

            float widthVariation = explosionData.mWidthVariation;
            float heightVariation = explosionData.mHeightVariation;

            for (int y = 0; y < heightFragments && numSpawnedPixels < numFragments; y++)
            {
                float fragmentX = sourceBounds.X;
                for (int x = 0; x < widthFragments; x++)
                {
                    float fragmentLeft = MathHelper.Lerp(sourceBounds.X, sourceBounds.Right, (float)random.NextDouble());
                    float fragmentWidth = MathHelper.Lerp(0f, sourceBounds.Right - fragmentLeft, (float)random.NextDouble());
                    float fragmentTop = MathHelper.Lerp(sourceBounds.Y, sourceBounds.Bottom, (float)random.NextDouble());
                    float fragmentHeight = MathHelper.Lerp(0f, sourceBounds.Bottom - fragmentTop, (float)random.NextDouble());

                    RectangleF fragmentBounds = new RectangleF((int)MathHelper.Lerp(fragmentX, fragmentLeft, widthVariation), (int)MathHelper.Lerp(fragmentY, fragmentTop, heightVariation), (int)Math.Ceiling(MathHelper.Lerp(fragmentSourceSize.X, fragmentWidth, widthVariation)), (int)Math.Ceiling(MathHelper.Lerp(fragmentSourceSize.Y, fragmentHeight, heightVariation)));

                    // Set up the texture coordinates
                    particle.mTexCoords.X = (float)fragmentBounds.X / (float)texture.Width;
                    particle.mTexCoords.Y = (float)fragmentBounds.Y / (float)texture.Height;
                    particle.mTexCoords.Width = (float)fragmentBounds.Width / (float)texture.Width;
                    particle.mTexCoords.Height = (float)fragmentBounds.Height / (float)texture.Height;

                    // Set up the position and orientation
                    XnaVec2 scaledFragmentOrigin = (fragmentBounds.Center - sourceBounds.Location);
                    XnaVec2 particlePosition = XnaVec2.Transform((scaledOrigin + scaledFragmentOrigin) * scale, rotation);
                    particle.mPosition = particlePosition + position;
                    particle.mVertexOffset0 = fragmentBounds.GetSize() * new XnaVec2(-0.5f, -0.5f) * scale;
                    particle.mVertexOffset1 = fragmentBounds.GetSize() * new XnaVec2(0.5f, -0.5f) * scale;
                    particle.mVertexOffset2 = fragmentBounds.GetSize() * new XnaVec2(-0.5f, 0.5f) * scale;
                    particle.mVertexOffset3 = fragmentBounds.GetSize() * new XnaVec2(0.5f, 0.5f) * scale;
                    particle.mRotation = angle;

                    float addAngle = XnaMath.ToRadians(explosionData.angleVariation*0.5f);
                    particle.mRotation += MathHelper.Lerp(-addAngle, addAngle, (float)random.NextDouble());

                    // Set up the velocity
                    XnaVec2 relative = particle.mPosition - center;
                    float speedModifier = (float)Math.Pow(relative.Length() / magnitude, 0.4);

                    float radialSpeed = MathHelper.Lerp(explosionData.mRadialSpeed - radialSpeedVariation, explosionData.mRadialSpeed + radialSpeedVariation, (float)random.NextDouble());

                    XnaVec2 initialVelocity = XnaVec2.Lerp(explosionData.mInitialVelocity - velocityVariation, explosionData.mInitialVelocity + velocityVariation, (float)random.NextDouble());
                    
                    particle.mVelocity = initialVelocity + (relative == XnaVec2.Zero ? XnaVec2.Zero : XnaVec2.Normalize(relative) * radialSpeed * speedModifier);
                    particle.mAcceleration = explosionData.mAcceleration;

                    float rotationRate = MathHelper.Lerp(explosionData.mRotationRate - rotationRateVariation, explosionData.mRotationRate + rotationRateVariation, (float)random.NextDouble());
                    if (particle.mVelocity.X < 0f)
                        particle.mRotationRate = -rotationRate;
                    else
                        particle.mRotationRate = rotationRate;

                    // Set up the age, tint
                    particle.mColor = color;
                    particle.mMaxAge = MathHelper.Lerp(explosionData.mMaxAge - maxAgeVariation, explosionData.mMaxAge + maxAgeVariation, (float)random.NextDouble());
                    particle.mAge = 0f;
                    particle.mIsAlive = true;

                    fragmentX += fragmentSourceSize.X;

                    particles[fragmentIndex] = particle; fragmentIndex = (fragmentIndex + 1) % particles.Length;
                    numSpawnedPixels += 1;
                    if(numSpawnedPixels >= numFragments) break;

                } // Width fragments

                fragmentY += fragmentSourceSize.Y;

            } // Height fragments

            buffer.EndSpawn();

        }


    }

}
#endif
