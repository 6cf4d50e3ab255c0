/*
 * Keeps a fixed-capacity ring of particles, advances them each frame and draws them as one batch
 * of textured quads. Live particles fill a contiguous run of slots from mOldestIndex, wrapping
 * past the end. Spawning appends after the newest and, once the ring is full, overwrites the
 * oldest, while Update squeezes out expired particles so the run stays contiguous. Spawning is
 * bracketed by BeginSpawn, one or more AllocateParticles calls and EndSpawn, which runs post-spawn
 * plugins. Draw derives scale and fade from each particle's age, and the bounds queries derive
 * scale from it; an age of 1 means expired.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THParticleBuffer
    {
        /// <summary>
        /// Source settings, null when built with the plain texture constructor; SetAdditionalScale
        /// reads it directly, so it needs a buffer built from spawner data.
        /// </summary>
        private THParticleSpawnerData mSpawnerData;
        private Texture2D mTexture;
        private Effect mEffect;
        private EffectTechnique mTechnique;
        /// <summary>
        /// Frame list of the named animation, or null when none was found.
        /// </summary>
        private List<THFrameData> mFrames;
        private bool mIsLooping;
        private THRenderType mRenderType;
        /// <summary>
        /// Particle ring: the live run starts at mOldestIndex and spans mAliveCount slots, wrapping
        /// modulo the array length.
        /// </summary>
        private THParticle[] mParticles;
        /// <summary>
        /// Per-frame UV rectangle and four corner offsets, built only when the named animation is
        /// found; while null, SimulateParticle leaves each particle's texture coordinates and
        /// offsets as they are.
        /// </summary>
        private THParticleFrame[] mFrameInfo;
        /// <summary>
        /// Four vertices per particle, rebuilt by Draw for the live particles only.
        /// </summary>
        private THParticleVertexFormat[] mVertices;
        /// <summary>
        /// Six indices per particle, two triangles per quad; filled once and never changed
        /// afterwards.
        /// </summary>
        private short[] mIndices;
        private DynamicVertexBuffer mVertexBuffer;
        private DynamicIndexBuffer mIndexBuffer;
        private int mStride;
        private int mAliveCount;
        private float mDrag;
        private bool mVelocityAligned;
        /// <summary>
        /// First slot of the live run; only AllocateParticles and Clear move it.
        /// </summary>
        private int mOldestIndex;
        /// <summary>
        /// Start slot and size of the block handed out since the last BeginSpawn, exposed through
        /// GetSpawnStart and GetSpawnCount.
        /// </summary>
        private int mSpawnStart;
        private int mSpawnCount;
        /// <summary>
        /// Normalized ages from 0 to 1: scale goes from start to mid over [0, mScaleInAge] and from
        /// mid towards end over [mScaleOutAge, 1].
        /// </summary>
        private float mScaleInAge;
        /// <summary>
        /// The fade value rises from mFadeStart to mFadeEnd over [0, mFadeInAge] and returns
        /// towards mFadeStart over [mFadeOutAge, 1].
        /// </summary>
        private float mFadeInAge;
        private bool mUseScissorRect;
        private Rectangle mScissorRect;
        private THFastRandom mRandom;
        private List<THParticlePlugin> mPostSpawnPlugins = new List<THParticlePlugin>();
        private List<THParticlePlugin> mPreUpdatePlugins = new List<THParticlePlugin>();
        private List<THParticlePlugin> mPostUpdatePlugins = new List<THParticlePlugin>();
        /// <summary>
        /// Defaults for buffers not built from spawner data: scale and fade stay 1 across the whole
        /// life.
        /// </summary>
        private float mScaleOutAge = 0.5f;
        private Vector2 mScaleStart = new Vector2(1f, 1f);
        private Vector2 mScaleMid = new Vector2(1f, 1f);
        private Vector2 mScaleEnd = new Vector2(1f, 1f);
        private float mFadeOutAge = 0.5f;
        private float mFadeStart = 1f;
        private float mFadeEnd = 1f;
        /// <summary>
        /// Frames shown per animation frame, used only by looping animations; mFrameCount is the
        /// length used for frame selection.
        /// </summary>
        private float mFrameDelay = 1f;
        private int mFrameCount = 1;
        private float mBrightness = 1f;
        /// <summary>
        /// Passed unchanged to the effect's Intensity parameter, whereas mBrightness multiplies
        /// each particle's fade factor.
        /// </summary>
        private float mIntensity = 1f;

        /*-----------------------------------------------------------------------------
         * Construction
         -----------------------------------------------------------------------------*/

        protected THParticleBuffer(ContentManager content, Effect effect, 
            string technique, THRenderType renderType, int size)
        {
            mEffect = effect;
            // Looked up by name here and made current only for the duration of Draw.
            mTechnique = effect.Techniques[technique];
            mStride = THParticleVertexFormat.VertexDeclaration.VertexStride;
            mRenderType = renderType;
            // Fixed default seed; the spawner-data constructor reseeds from its own seed, and
            // OnRoomActivate repeats whichever applies.
            mRandom = new THFastRandom(1934232355);

            mParticles = new THParticle[size];
            for (int i = 0; i < mParticles.Length; i++)
                mParticles[i].mIsAlive = false;
            // Vertex and index arrays are sized for the full capacity, so Draw never reallocates.
            mVertices = new THParticleVertexFormat[mParticles.Length * 4];

            mIndices = new short[mParticles.Length * 6];

            // Indices are 16-bit, so every vertex number stays in range only while size * 4 fits
            // in a short, that is size up to 8192.
            short j = 0;
            int k = 0;
            for (int i = 0; i < mParticles.Length; i++)
            {
                // Corner 0 is the minimum corner, 1 adds the width, 2 adds the height and 3 adds
                // both; the triangles are 0-1-2 and 1-3-2. For the second particle j is 4, giving
                // 4,5,6,5,7,6.
                mIndices[k++] = j;
				mIndices[k++] = (short)(j + 1);
				mIndices[k++] = (short)(j + 2);
				mIndices[k++] = (short)(j + 1);
				mIndices[k++] = (short)(j + 3);
				mIndices[k++] = (short)(j + 2);
                j += 4;
            }

            // Dynamic, write-only buffers are refilled with Discard in every Draw.
            mVertexBuffer = new DynamicVertexBuffer(DalviLin.mGame.GraphicsDevice, typeof(THParticleVertexFormat),
                mVertices.Length, BufferUsage.WriteOnly);

            mIndexBuffer = new DynamicIndexBuffer(DalviLin.mGame.GraphicsDevice, IndexElementSize.SixteenBits,
                mIndices.Length, BufferUsage.WriteOnly);
        }

        /// <summary>
        /// Runs the base setup, reseeds the RNG, loads the sprite sheet, texture and frames, then
        /// copies the scale and fade settings. Without a sprite sheet name the texture stays null
        /// until SetTexture is called.
        /// </summary>
        public THParticleBuffer(ContentManager content, THParticleSpawnerData spawnerData, 
            Effect effect, string technique, int size)
            : this(content, effect, technique, spawnerData.mRenderType, size)
        {
            mSpawnerData = spawnerData;
            mRandom.Reinitialise(spawnerData.mSeed);
            if (!string.IsNullOrEmpty(spawnerData.mSpriteSheet))
            {
                // The sprite sheet description is read from the packed-sprites folder, and its
                // texture name picks the image to load.
                THSpriteData sprite = ((THSpriteSheetData)THXMLDataLoader.Deserialize("Content/Art/Sprites/Packed/" + spawnerData.mSpriteSheet, typeof(THSpriteSheetData)))
                    .mSpriteData;
                // A colour scheme selects the texture variant whose name is the texture name, an
                // underscore and the scheme.
                if (!string.IsNullOrEmpty(spawnerData.mColorScheme))
                {
                    mTexture = content.Load<Texture2D>("Art/Sprites/Packed/" + 
                        sprite.mTextureName + "_" + spawnerData.mColorScheme);
                }
                else
                {
                    mTexture = content.Load<Texture2D>("Art/Sprites/Packed/" + 
                        sprite.mTextureName);
                }
                
                /* find the specific animation we want */
                mFrames = null;
                // The first animation with a matching name wins; without a match mFrames stays
                // null, looping stays off and no frame data is built.
                if(!string.IsNullOrEmpty(spawnerData.mAnimation))
                {
                    foreach (THSpriteAnimationData a in sprite.mAnimations)
                    {
                        if (a.mName == spawnerData.mAnimation)
                        {
                            mFrames = a.mFramesList;
                            mIsLooping = a.mIsLooping;
                            break;
                        }
                    }
                }

                if(mFrames != null)
                {
                    mFrameInfo = new THParticleFrame[mFrames.Count];

                    /* find UVs per animation frame */
                    for(int i = 0; i < mFrames.Count; i++)
                    {
                        /* compute UV's of each frame of animation */
                        RectangleF r = (RectangleF)mFrames[i].GetSourceRect();
                        // UVs are the frame's source rectangle divided by the texture size; a
                        // 32x32 rectangle at (64, 0) in a 256x128 texture gives (0.25, 0, 0.125,
                        // 0.25).
                        mFrameInfo[i].mUVs = new RectangleF(r.X / mTexture.Width, r.Y / mTexture.Height,
                            r.Width / mTexture.Width, r.Height / mTexture.Height);

                        /* compute the vertex offsets for each frame */
                        Vector2 origin = new Vector2(mFrames[i].mOriginX, mFrames[i].mOriginY);
                        Vector2 crop = new Vector2(mFrames[i].mCropX, mFrames[i].mCropY);
                        // Corner offsets are relative to the frame origin, shifted by the crop.
                        // With origin (16, 16), crop (2, 0), width 20 and height 30, corner 0 is
                        // (-14, -16) and corner 3 is (6, 14).
                        mFrameInfo[i].mVertexOffset0.X = -origin.X + crop.X;
                        mFrameInfo[i].mVertexOffset0.Y = -origin.Y + crop.Y;

                        mFrameInfo[i].mVertexOffset1.X = -origin.X + crop.X + mFrames[i].mUVWidth;
                        mFrameInfo[i].mVertexOffset1.Y = -origin.Y + crop.Y;

                        mFrameInfo[i].mVertexOffset2.X = -origin.X + crop.X;
                        mFrameInfo[i].mVertexOffset2.Y = -origin.Y + crop.Y + mFrames[i].mUVHeight;

                        mFrameInfo[i].mVertexOffset3.X = -origin.X + crop.X + mFrames[i].mUVWidth;
                        mFrameInfo[i].mVertexOffset3.Y = -origin.Y + crop.Y + mFrames[i].mUVHeight;
                    }

                    // An explicit delay of at least 0.01 wins; otherwise the first frame's delay
                    // is used, but never below 1, so a delay of 0 becomes 1.
                    if(spawnerData.mFrameDelay >= 0.01f)
                    {
                        mFrameDelay = spawnerData.mFrameDelay;
                    }
                    else
                    {
                        mFrameDelay = Math.Max(1f, mFrames[0].mDelay);
                    }
                    mFrameCount = mFrames.Count;
                }
            }
            // Copied whether or not a sprite sheet was loaded; SetAdditionalScale later rebuilds
            // the scales from these spawner values.
            mFadeStart = mSpawnerData.mFadeStart;
            mFadeEnd = mSpawnerData.mFadeEnd;
            mFadeInAge = mSpawnerData.mFadeInAge;
            mFadeOutAge = mSpawnerData.mFadeOutAge;
            mScaleInAge = mSpawnerData.mScaleInAge;
            mScaleOutAge = mSpawnerData.mScaleOutAge;
            mScaleStart = mSpawnerData.mScaleStart;
            mScaleMid = mSpawnerData.mScaleMid;
            mScaleEnd = mSpawnerData.mScaleEnd;
        }

        internal THParticleFrame[] GetFrameInfo()
        {
            return mFrameInfo;
        }
        /// <summary>
        /// Restores the device copy of the vertices from the CPU array, uploading four vertices per
        /// live particle; with none alive nothing is sent.
        /// </summary>
        void VertexBufferContentLost(object sender, EventArgs e)
        {
            int i = mAliveCount * 4;
            if (i > 0)
            {
                mVertexBuffer.SetData(0, mVertices, 0, i, mStride);
            }
        }
        /// <summary>
        /// The index pattern never changes, so the whole array can be re-sent as is.
        /// </summary>
        void IndexBufferContentLost(object sender, EventArgs e)
        {
            mIndexBuffer.SetData(mIndices);
        }
        /// <summary>
        /// Walks the live run marking each slot dead, then resets the ring to empty at slot 0;
        /// slots outside the run are left as they are.
        /// </summary>
        internal void Clear()
        {
            int j = mOldestIndex;
            for (int i = 0; i < mAliveCount; i++)
            {
                mParticles[j].mIsAlive = false;
                j = (j + 1) % mParticles.Length;
            }

            mAliveCount = 0;
            mSpawnCount = 0;
            mSpawnStart = 0;
            mOldestIndex = 0;
        }
        /// <summary>
        /// Restarts the random sequence from the same seed used at construction, so each activation
        /// starts the same sequence again.
        /// </summary>
        internal void OnRoomActivate()
        {
            if(mSpawnerData != null)
            {
                mRandom.Reinitialise(mSpawnerData.mSeed);
            }
            else
            {
                mRandom.Reinitialise(1934232355);
            }
        }
        public THFastRandom GetRandom()
        {
            return mRandom;
        }
        internal void SetTexture(Texture2D texture)
        {
            mTexture = texture;
        }

		/// <summary>
		/// Uses a caller-supplied texture with no spawner data or animation frames, so scale and
		/// fade keep the field defaults until the setters change them.
		/// </summary>
		public THParticleBuffer(ContentManager content, Texture2D texture, Effect effect, 
			string technique, THRenderType renderType, int size)
			: this(content, effect, technique, renderType, size)
		{
			mTexture = texture;
		}

        internal void Shutdown()
        {
            mIndexBuffer.Dispose();
            mVertexBuffer.Dispose();
        }
        public THParticle[] GetParticles()
        {
            return mParticles;
        }
        public int GetAliveCount()
        {
            return mAliveCount;
        }
        public int GetOldestIndex()
        {
            return mOldestIndex;
        }
        internal THParticleSpawnerData GetSpawnerData()
        {
            return mSpawnerData;
        }
        public int GetSpawnStart()
        {
            return mSpawnStart;
        }
        public int GetSpawnCount()
        {
            return mSpawnCount;
        }
        public Texture2D GetTexture()
        {
            return mTexture;
        }
        /// <summary>
        /// Adds the offset to the spawner's own scales rather than the current ones, so repeated
        /// calls don't accumulate.
        /// </summary>
        internal void SetAdditionalScale(Vector2 scale)
        {
            mScaleStart = mSpawnerData.mScaleStart + scale;
            mScaleMid = mSpawnerData.mScaleMid + scale;
            mScaleEnd = mSpawnerData.mScaleEnd + scale;
        }
        /// <summary>
        /// Plugins run in insertion order, and one added twice runs twice per update.
        /// </summary>
        internal void AddPreUpdatePlugin(THParticlePlugin plugin)
        {
            mPreUpdatePlugins.Add(plugin);
        }
        internal void RemovePreUpdatePlugin(THParticlePlugin plugin)
        {
            if (mPreUpdatePlugins.Contains(plugin))
            {
                mPreUpdatePlugins.Remove(plugin);
            }
        }
        internal void AddPostUpdatePlugin(THParticlePlugin plugin)
        {
            mPostUpdatePlugins.Add(plugin);
        }
        internal void AddPostSpawnPlugin(THParticlePlugin plugin)
        {
            mPostSpawnPlugins.Add(plugin);
        }
        /// <summary>
        /// New particles go right after the newest live one, and the count of the spawn range
        /// restarts at 0.
        /// </summary>
        internal void BeginSpawn()
        {
            mSpawnStart = (mOldestIndex + mAliveCount) % mParticles.Length;
            mSpawnCount = 0;
        }
        /// <summary>
        /// Post-spawn plugins run with zero elapsed time and a third argument of true, after all
        /// blocks for this spawn have been allocated.
        /// </summary>
        internal void EndSpawn()
        {
            foreach (THParticlePlugin p in mPostSpawnPlugins)
            {
                p.Update(this, 0, true);
            }
        }

        /// <summary>
        /// Reserves count consecutive slots after those already handed out in this spawn and
        /// returns the first. Count is clamped to the capacity through the ref, and the old
        /// contents of the slots are left for the caller to overwrite.
        /// </summary>
        public int AllocateParticles(ref int count)
        {
            if (count > mParticles.Length)
            {
                count = mParticles.Length;
            }

            // i is the first slot, j the slot just past the block and k its last slot, all
            // wrapped.
            int i = (mSpawnStart + mSpawnCount) % mParticles.Length;
            int j = i + count;
            j %= mParticles.Length;
            int k = (i + count - 1) % mParticles.Length;

            mSpawnCount += count;
            // A live particle in the last slot means the block ran into the oldest particles, so
            // the ring is full and its oldest member follows the block. With capacity 10,
            // particles alive in slots 5-7 and a block of 4 at 8, k is 1 and free, so the count
            // becomes 7. With eight alive from slot 0 and a block of 5 at 8, k is 2 and alive, so
            // the oldest becomes 3 and the count 10.
            if (mParticles[k].mIsAlive)
            {
                mOldestIndex = j;
                mAliveCount = mParticles.Length;
                return i;
            }
            // Otherwise the block fitted in free slots and simply extends the live run.
            mAliveCount += count;
            if (mAliveCount > mParticles.Length)
            {
                throw new Exception("Miscalculated particle alive count.");
            }
            return i;
        }
        internal void SetDrag(float drag)
        {
            mDrag = drag;
        }
        internal void SetVelocityAligned(bool onoff)
        {
            mVelocityAligned = onoff;
        }
        internal void SetBrightness(float brightness)
        {
            mBrightness = brightness;
        }
        internal void SetIntensity(float intensity)
        {
            mIntensity = intensity;
        }
        internal void SetScaleStart(Vector2 scaleStart)
        {
            mScaleStart = scaleStart;
        }
        internal void SetScaleMid(Vector2 scaleMid)
        {
            mScaleMid = scaleMid;
        }
        internal void SetScaleEnd(Vector2 scaleEnd)
        {
            mScaleEnd = scaleEnd;
        }
        internal void SetFadeInAge(float age)
        {
            mFadeInAge = age;
        }
        internal void SetFadeOutAge(float age)
        {
            mFadeOutAge = age;
        }
        internal void SetFadeStart(float fade)
        {
            mFadeStart = fade;
        }
        internal void SetFadeEnd(float fade)
        {
            mFadeEnd = fade;
        }
        internal void EnableScissorRect(bool onoff)
        {
            mUseScissorRect = onoff;
        }
        internal void SetScissorRect(Rectangle rect)
        {
            mScissorRect = rect;
        }
        /// <summary>
        /// Advances one particle by elapsedFrames with simple Euler steps, then updates its age and
        /// animation frame.
        /// </summary>
        internal void SimulateParticle(ref THParticle particle, float elapsedFrames)
        {
            // Position moves with the old velocity before acceleration and drag apply, so a
            // velocity change reaches position one step later.
            particle.mPosition += particle.mVelocity * elapsedFrames;
            particle.mVelocity += particle.mAcceleration * elapsedFrames;
            // Drag removes a fraction of velocity in proportion to elapsed time: a drag of 0.1
            // over 1 frame keeps 90 percent.
            particle.mVelocity -= particle.mVelocity * mDrag * elapsedFrames;
            // Velocity-aligned particles face their direction of travel and ignore their rotation
            // rate.
            if (mVelocityAligned)
            {
                particle.mRotation = THUtil.GetAngleFromVector(Vector2.Normalize(particle.mVelocity));
            }
            else
            {
                particle.mRotation += particle.mRotationRate * elapsedFrames;
            }
            particle.mTotalElapsedFrames += elapsedFrames;
            // Age is elapsed frames over lifetime, capped at 1, so 30 of 60 frames gives 0.5.
            // Without a positive lifetime the age isn't advanced here, so the particle lives until
            // something else sets its age to 1.
            if (particle.mMaxAge > 0f)
            {
                particle.mAge = Math.Min(particle.mTotalElapsedFrames / particle.mMaxAge, 1f);
            }
            // mHoldFirstFrame keeps whatever frame the particle already has.
            if(mFrameInfo != null && !mSpawnerData.mHoldFirstFrame)
            {
                int currentFrame;
                if (mIsLooping)
                {
                    // Looping frames advance every mFrameDelay frames, offset by the particle ID
                    // so particles are out of step; 25 frames, delay 10, ID 3 and 4 frames give
                    // (int)5.5 % 4 = 1.
                    currentFrame = (int)((particle.mTotalElapsedFrames / mFrameDelay) +
                        (float)particle.mID) % mFrameCount; 
                }
                else
                {
                    // Non-looping frames spread over the lifetime. The 0.001 shift keeps age 1 on
                    // the last frame instead of one past the end, and at age 0 the small negative
                    // value truncates to frame 0. With 4 frames, age 0.5 gives (int)1.996 = 1.
                    currentFrame = (int)((particle.mAge - 0.001f) * mFrameCount);
                }

                particle.mTexCoords = mFrameInfo[currentFrame].mUVs;
                particle.mVertexOffset0 = mFrameInfo[currentFrame].mVertexOffset0;
                particle.mVertexOffset1 = mFrameInfo[currentFrame].mVertexOffset1;
                particle.mVertexOffset2 = mFrameInfo[currentFrame].mVertexOffset2;
                particle.mVertexOffset3 = mFrameInfo[currentFrame].mVertexOffset3;
            }
        }
        /// <summary>
        /// Runs the pre-update plugins, then ages and compacts the live run, then the post-update
        /// plugins.
        /// </summary>
        internal void Update(float elapsedFrames)
        {
            foreach (THParticlePlugin p in mPreUpdatePlugins)
            {
                p.Update(this, elapsedFrames, false);
            }

            // k is the write slot and m the read slot, both starting at the oldest. Survivors are
            // packed back to back from mOldestIndex, which stays put, while the count is rebuilt.
            int k = mOldestIndex;
            int m = mOldestIndex;
            int i = mAliveCount;
            mAliveCount = 0;
            bool flag = false;

            for (int j = 0; j < i; j++)
            {
                // Only particles below age 1 survive; one that reaches 1 during this step is kept
                // until the next Update.
                if (mParticles[m].mAge < 1f)
                {
                    SimulateParticle(ref mParticles[m], elapsedFrames);
                    // Once an expired particle has been skipped, later survivors move down into
                    // the gap and their old slot is marked dead and expired, so the vacated tail
                    // reads as free to AllocateParticles.
                    if (m != k)
                    {
                        mParticles[k] = mParticles[m];
                        mParticles[m].mAge = 1f;
                        mParticles[m].mIsAlive = false;
                    }
                    k = (k + 1) % mParticles.Length;
                    mAliveCount++;
                }
                else
                {
                    // Expired particles are marked dead and left behind the write slot.
                    flag = true;
                    mParticles[m].mIsAlive = false;
                }
                m = (m + 1) % mParticles.Length;
            }

            foreach (THParticlePlugin p in mPostUpdatePlugins)
            {
                p.Update(this, elapsedFrames, false);
            }
        }

        /// <summary>
        /// Gives the size of a particle's current quad as a box centred on the particle; width and
        /// height are the absolute components of the rotated, scaled diagonal from corner 0 to
        /// corner 3. The scale rules match Draw.
        /// </summary>
        public RectangleF GetLocalBounds(int i)
        {
            float scaleInRange = mScaleInAge;
            // A zero range becomes 0.01 to avoid dividing by zero, which makes the scale jump
            // straight to its target.
            if (scaleInRange == 0f)
            {
                scaleInRange = 0.01f;
            }
            float scaleOutRange = 1f - mScaleOutAge;
            if (scaleOutRange == 0f)
            {
                scaleOutRange = 0.01f;
            }
            Vector2 scale;
            // The scale-in factor goes from 0 at birth to 1 at mScaleInAge; with mScaleInAge 0.2
            // and age 0.1, (0.2 - 0.1) / 0.2 = 0.5 gives 0.5, halfway from start to mid scale.
            float scaleIn = (mScaleInAge - mParticles[i].mAge) / scaleInRange;
            scaleIn = 1f - MathHelper.Clamp(scaleIn, 0f, 1f);
            scale = Vector2.Lerp(mScaleStart, mScaleMid, scaleIn);
            // The scale-out factor goes from 0 at mScaleOutAge to 1 at age 1, blending towards the
            // end scale; with mScaleOutAge 0.5 and age 0.75 it is 0.5.
            float scaleOut = (mParticles[i].mAge - mScaleOutAge) / scaleOutRange;
            scaleOut = MathHelper.Clamp(scaleOut, 0f, 1f);
            scale = Vector2.Lerp(scale, mScaleEnd, scaleOut);

           
            RectangleF result;
            result = default(RectangleF);
            Vector2 offset0 = mParticles[i].mVertexOffset0 * scale;
            // Only the diagonal is rotated, not all four corners.
            Vector2 extent = mParticles[i].mVertexOffset3 * scale - offset0;
            Matrix matrix = Matrix.CreateRotationZ(mParticles[i].mRotation);
            extent = Vector2.Transform(extent, matrix);
            result.Width = Math.Abs(extent.X);
            result.Height = Math.Abs(extent.Y);
            Vector2 location = new Vector2(-result.Width * 0.5f, -result.Height * 0.5f);
            result.Location = location;
            return result;
        }

        /// <summary>
        /// Gives unrotated quad bounds relative to the particle position, placed at scaled corner 0
        /// and sized to reach corner 3; a negative scale gives a negative width or height.
        /// </summary>
        public RectangleF GetScaledLocalBounds(int i)
        {
            float scaleInRange = mScaleInAge;
            if (scaleInRange == 0f)
            {
                scaleInRange = 0.01f;
            }
            float scaleOutRange = 1f - mScaleOutAge;
            if (scaleOutRange == 0f)
            {
                scaleOutRange = 0.01f;
            }
            Vector2 scale;
            float scaleIn = (mScaleInAge - mParticles[i].mAge) / scaleInRange;
            scaleIn = 1f - MathHelper.Clamp(scaleIn, 0f, 1f);
            scale = Vector2.Lerp(mScaleStart, mScaleMid, scaleIn);
            float scaleOut = (mParticles[i].mAge - mScaleOutAge) / scaleOutRange;
            scaleOut = MathHelper.Clamp(scaleOut, 0f, 1f);
            scale = Vector2.Lerp(scale, mScaleEnd, scaleOut);

           
            RectangleF result;
            result = default(RectangleF);
            Vector2 offset0 = mParticles[i].mVertexOffset0 * scale;
            Vector2 offset3 = mParticles[i].mVertexOffset3 * scale;
            result.X = offset0.X;
            result.Y = offset0.Y;
            Vector2 size = offset3 - offset0;
            result.Width = size.X;
            result.Height = size.Y;
            return result;
        }

        /// <summary>
        /// Bounds in world space: the centred local box moved to the particle's position.
        /// </summary>
        public THCollidable GetCollidable(int i)
        {
            RectangleF localBounds = GetLocalBounds(i);
            localBounds.Offset(mParticles[i].mPosition);
            return new THCollidable(localBounds);
        }

        internal void ComputeDamage(THCharacter character, THWeapon weapon, float damageEndAge)
        {
            ComputeDamage(character, character.GetAllegiance(), weapon, damageEndAge);
        }

        /// <summary>
        /// Each live particle younger than damageEndAge applies area damage for the given
        /// allegiance and is passed to SkewerTilesInBounds, once per call.
        /// </summary>
        internal void ComputeDamage(THCharacter attacker, THAllegiance allegiance, THWeapon weapon, float damageEndAge)
        {
            int i = mOldestIndex;
            for (int j = 0; j < mAliveCount; j++)
            {
                if (mParticles[i].mAge < damageEndAge)
                {
                    THCollidable c = GetCollidable(i);
                    weapon.ComputeAOECharacterCollisionAndDamage(attacker, allegiance, c);
                    weapon.SkewerTilesInBounds(c);
                }
                i = (i + 1) % mParticles.Length;
            }
        }
        /// <summary>
        /// Marks particles whose position lies inside bounds as expired by setting their age to 1;
        /// Update then drops them, and until then they still count as live.
        /// </summary>
        internal void KillParticlesInBounds(RectangleF bounds)
        {
            int n = GetAliveCount();
            int particleIndex = GetOldestIndex();
            if (n == 0)
                return;

            for (int i = 0; i < n; i++)
            {
                Vector2 p = mParticles[particleIndex].mPosition;
                if (bounds.Contains(p))
                {
                    mParticles[particleIndex].mAge = 1.0f;
                }
                particleIndex = (particleIndex + 1) % mParticles.Length;
            }
        }
        /// <summary>
        /// Builds one quad per live particle, uploads them and draws all quads in a single indexed
        /// call with the stored technique. Afterwards it restores the technique and, when a scissor
        /// was used, the scissor and rasterizer state.
        /// </summary>
        internal void Draw(GraphicsDevice device, Vector2 viewPortPos, Vector2 viewPortSize) 
        {
            int spriteDataIndex = 0;
            // Zero ranges become 0.01 so the divisions below stay finite.
            float fadeInRange = mFadeInAge;
            if (fadeInRange == 0f)
            {
                fadeInRange = 0.01f;
            }
            float fadeOutRange = 1f - mFadeOutAge;
            if (fadeOutRange == 0f)
            {
                fadeOutRange = 0.01f;
            }
            float scaleInRange = mScaleInAge;
            if (scaleInRange == 0f)
            {
                scaleInRange = 0.01f;
            }
            float scaleOutRange = 1f - mScaleOutAge;
            if (scaleOutRange == 0f)
            {
                scaleOutRange = 0.01f;
            }

            // Walks from the newest live particle back to the oldest, so the oldest particle's
            // quad comes last in the vertex array.
            int endIndex = (mOldestIndex + mAliveCount) % mParticles.Length;
            int particleIndex;
            if (endIndex == 0)
            {
                particleIndex = mParticles.Length - 1;
            }
            else
            {
                particleIndex = endIndex - 1;
            }

            for (int i = 0; i < mAliveCount; i++)
            {
                Color colour = mParticles[particleIndex].mColor;
                Vector2 scale = Vector2.Zero;
                // amount rises from 0 to 1 over the fade-in and falls back to 0 over the fade-out,
                // and the smaller of the two covers any overlap. For fade-in 0.1, fade-out 0.8 and
                // age 0.9, fade-in is 1 and fade-out 1 - 0.5 = 0.5, so amount is 0.5 and a 0-to-1
                // fade gives half strength.
                float fadeIn = (mFadeInAge - mParticles[particleIndex].mAge) / fadeInRange;
                fadeIn = 1f - MathHelper.Clamp(fadeIn, 0f, 1f);
                float fadeOut = (mParticles[particleIndex].mAge - mFadeOutAge) / fadeOutRange;
                fadeOut = 1f - MathHelper.Clamp(fadeOut, 0f, 1f);
                float amount = Math.Min(fadeIn, fadeOut);

                // Alpha rendering scales only the alpha byte, and other render types scale all
                // four channels.
                if (mRenderType == THRenderType.Alpha)
                {
					colour.A = (byte)((float)colour.A * (MathHelper.Lerp(mFadeStart, mFadeEnd, amount) * mBrightness));
                }
                else
                {
					colour *= MathHelper.Lerp(mFadeStart, mFadeEnd, amount) * mBrightness;
                }
                float scaleIn = (mScaleInAge - mParticles[particleIndex].mAge) / scaleInRange;
                scaleIn = 1f - MathHelper.Clamp(scaleIn, 0f, 1f);
                scale = Vector2.Lerp(mScaleStart, mScaleMid, scaleIn);
                float scaleOut = (mParticles[particleIndex].mAge - mScaleOutAge) / scaleOutRange;
                scaleOut = MathHelper.Clamp(scaleOut, 0f, 1f);
                scale = Vector2.Lerp(scale, mScaleEnd, scaleOut);
                Matrix matrix = Matrix.CreateRotationZ(mParticles[particleIndex].mRotation);
                Vector2 pos = mParticles[particleIndex].mPosition;
                // Positions are truncated to whole pixels before the offsets are added.
                pos.X = (int)pos.X;
                pos.Y = (int)pos.Y;
                // Each corner is the frame offset, scaled, rotated about the particle and added to
                // its position; its UV is the matching corner of mTexCoords.
                Vector2 offset = mParticles[particleIndex].mVertexOffset0 * scale;
                offset = Vector2.Transform(offset, matrix);
                mVertices[spriteDataIndex].Position.X = pos.X + offset.X;
                mVertices[spriteDataIndex].Position.Y = pos.Y + offset.Y;
                mVertices[spriteDataIndex].TextureCoordinate.X = mParticles[particleIndex].mTexCoords.X;
                mVertices[spriteDataIndex].TextureCoordinate.Y = mParticles[particleIndex].mTexCoords.Y;
                mVertices[spriteDataIndex].Color = colour;
                spriteDataIndex++;
                offset = mParticles[particleIndex].mVertexOffset1 * scale;
                offset = Vector2.Transform(offset, matrix);
                mVertices[spriteDataIndex].Position.X = pos.X + offset.X;
                mVertices[spriteDataIndex].Position.Y = pos.Y + offset.Y;
                mVertices[spriteDataIndex].TextureCoordinate.X = mParticles[particleIndex].mTexCoords.X + mParticles[particleIndex].mTexCoords.Width;
                mVertices[spriteDataIndex].TextureCoordinate.Y = mParticles[particleIndex].mTexCoords.Y;
                mVertices[spriteDataIndex].Color = colour;
                spriteDataIndex++;
                offset = mParticles[particleIndex].mVertexOffset2 * scale;
                offset = Vector2.Transform(offset, matrix);
                mVertices[spriteDataIndex].Position.X = pos.X + offset.X;
                mVertices[spriteDataIndex].Position.Y = pos.Y + offset.Y;
                mVertices[spriteDataIndex].TextureCoordinate.X = mParticles[particleIndex].mTexCoords.X;
                mVertices[spriteDataIndex].TextureCoordinate.Y = mParticles[particleIndex].mTexCoords.Y + mParticles[particleIndex].mTexCoords.Height;
                mVertices[spriteDataIndex].Color = colour;
                spriteDataIndex++;
                offset = mParticles[particleIndex].mVertexOffset3 * scale;
                offset = Vector2.Transform(offset, matrix);
                mVertices[spriteDataIndex].Position.X = pos.X + offset.X;
                mVertices[spriteDataIndex].Position.Y = pos.Y + offset.Y;
                mVertices[spriteDataIndex].TextureCoordinate.X = mParticles[particleIndex].mTexCoords.X + mParticles[particleIndex].mTexCoords.Width;
                mVertices[spriteDataIndex].TextureCoordinate.Y = mParticles[particleIndex].mTexCoords.Y + mParticles[particleIndex].mTexCoords.Height;
                mVertices[spriteDataIndex].Color = colour;
                spriteDataIndex++;
                particleIndex--;
                if (particleIndex < 0)
                {
                    particleIndex = mParticles.Length - 1;
                }
            }

            int vertexCount = mAliveCount * 4;
            // Discard lets the driver hand over fresh storage instead of waiting on the previous
            // draw, and the unchanged index array is re-sent the same way.
            mVertexBuffer.SetData(0, mVertices, 0, vertexCount, mStride, SetDataOptions.Discard);
            mIndexBuffer.SetData(mIndices, 0, mIndices.Length, SetDataOptions.Discard);

            // Scissor clipping uses a shared scissor rasterizer state and is undone after drawing.
            if (mUseScissorRect)
            {
                device.RasterizerState = DalviLin.mGraphics.GetScissorRasterizerState();
                device.ScissorRectangle = mScissorRect;
            }

            device.Indices = mIndexBuffer;
            device.SetVertexBuffer(mVertexBuffer);
            device.Textures[0] = mTexture;

            THGraphics.SetEffectParameter(mEffect, "RenderTargetSize", DalviLin.mGraphics.GetDrawDimensions());
            THGraphics.SetEffectParameter(mEffect, "ViewportSize", viewPortSize);
            THGraphics.SetEffectParameter(mEffect, "ViewportPos", viewPortPos);
            THGraphics.SetEffectParameter(mEffect, "Intensity", mIntensity);
            THGraphics.SetEffectParameter(mEffect, "ScreenTexture", mTexture);
            
            // The effect is shared, so its current technique is swapped only for this draw and put
            // back afterwards.
            EffectTechnique oldTechnique = mEffect.CurrentTechnique;
            mEffect.CurrentTechnique = mTechnique;

            foreach (EffectPass pass in mEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Draws two triangles per live particle, reading only the first mAliveCount * 4
                // vertices.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexCount, 0, mAliveCount * 2);
            }
            
            device.SetVertexBuffer(null);

            if (mUseScissorRect)
            {
                // Afterwards the scissor covers the full draw area and culling is off.
                device.ScissorRectangle = new Rectangle(0, 0, DalviLin.mGraphics.GetDrawWidth(),
                    DalviLin.mGraphics.GetDrawHeight());
                device.RasterizerState = RasterizerState.CullNone;
            }

            mEffect.CurrentTechnique = oldTechnique;
        }
    }
}
