/*
 * Builds a layered sprite from a multi-sprite XML file, a sprite-sheet XML file and a packed
 * texture, then animates it by evaluating a keyframe animation each update and pushing the
 * resulting transforms down a tree of layers. Construction loads the sprite sheet first and builds
 * the layer tree; the Add*Layer methods are the only writers of the layer lists. It then orders
 * the render list and creates the collision, muzzle and animation tables, starting on the first
 * animation. Update accumulates time, advances the current state (and the previous one while
 * blending), raises the finish callback, applies transforms, refreshes collision bounds, then
 * updates proxies. ApplyCollisionTransform and ApplyMuzzleTransform turn authored shapes into the
 * world values the queries return.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.IO;
using System;
using System.Xml.Serialization;

namespace WelveRex
{
    class THMultiSprite : THBaseSprite
    {
        private THMultiSpriteData mMultiSpriteData;

        // This object contains a hierarchy of layers loaded from multi-sprite data.
        private THMSHierarchyLayer mHierarchyRoot = null;

        // The layers are indexed in depth-first order.
        private List<THMSHierarchyLayer> mHierarchyLayers = null;
        /// <summary>
        /// Only layers with a non-empty name are added here. A repeated name keeps the last layer
        /// added.
        /// </summary>
        private Dictionary<string, THMSHierarchyLayer> mHierarchyDictionary = null;

        // These lists contains pointers to respective layer types.
        private Dictionary<int, THMSHierarchyLayer> mRenderLayerDictionary = new Dictionary<int, THMSHierarchyLayer>();
        /// <summary>
        /// Draw walks this list in order. AddRenderLayer fills it in registration order, or, when
        /// draw-order data exists, the constructor fills it from that data.
        /// </summary>
        private List<THMSHierarchyLayer> mRenderLayers = new List<THMSHierarchyLayer>();
        private List<THMSHierarchyLayer> mProxyLayers = null;
        private Dictionary<string, THMSHierarchyLayer> mProxyDictionary = null;
        private List<THMSHierarchyLayer> mObjectLayers = null;

        private bool mPauseTransformAnimation = false;
        private bool mPauseProxyAnimation = false;

        // Frame accumulator and rate management.
        private bool mEnableScaleRandomization = true;
        private float mFPS = 60.0f;
        /// <summary>
        /// Update hands the animations time only in whole multiples of this step; any remainder
        /// waits in mFrameAccumulator for later calls.
        /// </summary>
        private float mFramesPerUpdate = 1.0f;
        private float mFrameAccumulator = 0.0f;

        // Blend helpers.
        private float mTotalBlendFrames = 0.0f;
        /// <summary>
        /// Counts down from mTotalBlendFrames after a blended PlayAnimation. While it is above
        /// zero, the previous state keeps updating and is mixed in.
        /// </summary>
        private float mCurrentBlendFrames = 0.0f;
        private THMultiSpriteAnimationState mCurrentAnimationState;
        /// <summary>
        /// A struct copy of the current state taken in PlayAnimation, so it keeps the old animation
        /// and frame count apart from later changes to mCurrentAnimationState.
        /// </summary>
        private THMultiSpriteAnimationState mPreviousAnimationState;

        // Collision helpers.
        private List<THMSCollisionData> mCollisionData = null;
        private Dictionary<string, THMSCollisionData> mCollisionDictionary = null;
        private List<THMSMuzzleData> mMuzzleData = null;
        /// <summary>
        /// One MULTI collidable whose child i mirrors mCollisionData[i]. GetWorldCollisionBounds
        /// returns it directly, so callers see it change as transforms are applied.
        /// </summary>
        private THCollidable mWorldCollisionBounds = default;

        // Muzzle helpers.
        private List<THMSMuzzleData> mOutMuzzles = null;
        /// <summary>
        /// Maps muzzle names to the runtime copies in mOutMuzzles, not to the authored data, so
        /// lookups return transformed positions.
        /// </summary>
        private Dictionary<string, THMSMuzzleData> mMuzzleDictionary = null;


        // The animation list contains all animations.
        private Dictionary<string, THMultiSpriteAnimation> mAnimationDictionary = null;
        private List<THMultiSpriteAnimation> mAnimationList = null;


        public THMultiSprite(ContentManager content, string multiSpriteXML, string spriteSheetXML)
        {
            ///////////////////////////////////////////////////////////////////////
            // Load sprite sheet data first.  The multi-sprite data references
            // the texture name contained in the sprite sheet data.  Load it first.
            ///////////////////////////////////////////////////////////////////////
            THSpriteSheetData spriteSheetData = (THSpriteSheetData)THXMLDataLoader.Deserialize(spriteSheetXML, typeof(THSpriteSheetData));
            // The texture asset name comes from the sprite sheet data and is loaded from the
            // packed sprites folder.
            Texture2D texture = (Texture2D)content.Load<Texture2D>("Art/Sprites/Packed/" + spriteSheetData.mSpriteData.mTextureName);

            mMultiSpriteData = (THMultiSpriteData)THXMLDataLoader.Deserialize(multiSpriteXML, typeof(THMultiSpriteData));
            string directory = Path.GetDirectoryName(multiSpriteXML);
            // Remove drops the first characters without checking them, so multiSpriteXML is
            // expected to lie under Content\\; the result is a directory relative to the content
            // root.
            directory = directory.Remove(0, "Content\\".Length);

            ///////////////////////////////////////////////////////////////////////
            // Create the layer hierarchy objects.
            ///////////////////////////////////////////////////////////////////////
            // Create the layer lists.
            mHierarchyLayers = new List<THMSHierarchyLayer>();
            mHierarchyDictionary = new Dictionary<string, THMSHierarchyLayer>();
            mProxyLayers = new List<THMSHierarchyLayer>();
            mProxyDictionary = new Dictionary<string, THMSHierarchyLayer>();
            mObjectLayers = new List<THMSHierarchyLayer>();

            // Generate the hierarchy tree and add each layer to the hierarchy list.
            mHierarchyRoot = new THMSHierarchyLayer(this, null, content, directory, mMultiSpriteData.mHierarchyData.mLayers[0], spriteSheetData.mSpriteData, texture);

            if (mMultiSpriteData.mDrawOrderData != null &&
                mMultiSpriteData.mDrawOrderData.mLayers != null &&
                mMultiSpriteData.mDrawOrderData.mLayers.Count > 0)
            {
                if (mRenderLayers.Count > 0)
                {
                    mRenderLayers.Clear();
                }

                // Create the render layer list based on the draw order data.
                foreach (THMSDrawOrderLayerData layerData in mMultiSpriteData.mDrawOrderData.mLayers)
                {
                    // Draw-order entries name layers by animation index. An index with no
                    // registered render layer makes the dictionary indexer throw
                    // KeyNotFoundException.
                    THMSHierarchyLayer renderLayer = mRenderLayerDictionary[layerData.mAnimationIndex];
                    mRenderLayers.Add(renderLayer);
                }
            }

            ///////////////////////////////////////////////////////////////////////
            // Parse misc data.
            ///////////////////////////////////////////////////////////////////////
            // FPS
            mFPS = mMultiSpriteData.mFPS;

            ///////////////////////////////////////////////////////////////////////
            // Parse collision data.
            ///////////////////////////////////////////////////////////////////////
            mCollisionData = mMultiSpriteData.mCollisionData;
            mCollisionDictionary = new Dictionary<string,THMSCollisionData>();
            foreach (THMSCollisionData collision in mCollisionData)
            {
                // With a repeated collision name, this dictionary keeps the last entry while
                // GetCollisionIndex returns the first matching position.
                mCollisionDictionary[collision.mName] = collision;
            }

            // Create the world collision bounds node that will be shared by all collidables..
            mWorldCollisionBounds = new THCollidable(THCollidableType.MULTI, mCollisionData.Count);

            // Add the collidables to the multi-collidable so they are full constructed.
            for (int i = 0; i < mCollisionData.Count; i++)
            {
                // Child order matches mCollisionData, so ApplyCollisionTransform can use one index
                // for both.
                THCollidable child = new THCollidable(mCollisionData[i]);
                mWorldCollisionBounds.SetChild(child, i);
            }

            ///////////////////////////////////////////////////////////////////////
            // Parse muzzle data.
            ///////////////////////////////////////////////////////////////////////
            mMuzzleData = mMultiSpriteData.mMuzzleData;

            // Create an out data list.
            mOutMuzzles = new List<THMSMuzzleData>();

            // Copy muzzle data to the out data list and populate the dictionary.
            mMuzzleDictionary = new Dictionary<string,THMSMuzzleData>();
            foreach (THMSMuzzleData muzzleData in mMuzzleData)
            {
                // Each out entry starts with default values (zero position and angle, no name)
                // until ApplyMuzzleTransform fills it. mOutMuzzles keeps the same order as
                // mMuzzleData.
                THMSMuzzleData outData = new THMSMuzzleData();
                mOutMuzzles.Add(outData);
                mMuzzleDictionary[muzzleData.mName] = outData;
            }

            ///////////////////////////////////////////////////////////////////////
            // Parse transform animation data.
            ///////////////////////////////////////////////////////////////////////
            // Create the animation container structures.
            mAnimationDictionary = new Dictionary<string, THMultiSpriteAnimation>();
            mAnimationList = new List<THMultiSpriteAnimation>();
            // The constructor starts the sprite on the first entry of this list at frame zero, so
            // the data needs at least one animation. With a repeated name, both animations stay in
            // the list but the dictionary keeps the last one.
            foreach (THMSAnimationData animationData in mMultiSpriteData.mAnimationData)
            {
                THMultiSpriteAnimation animation = new THMultiSpriteAnimation(this, animationData);
                mAnimationList.Add(animation);
                mAnimationDictionary[animationData.mName] = animation;
            }

            // Start at the first animation in the list.
            mCurrentAnimationState.mAnimation = mAnimationList[0];
        }

        public THMSCollisionData GetCollision(string name)
        {
            if (mCollisionDictionary.ContainsKey(name))
            {
                return mCollisionDictionary[name];
            }

            return null;
        }

        /// <summary>
        /// Returns the position in mCollisionData, which is also the child slot in
        /// mWorldCollisionBounds, or -1 for an unknown name.
        /// </summary>
        public int GetCollisionIndex(string name)
        {
            if (mCollisionDictionary.ContainsKey(name))
            {
                for (int i = 0; i < mCollisionData.Count; i++)
                {
                    if (mCollisionData[i].mName == name)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Mirrors the authored centre across the local origin on a horizontal flip, then places it
        /// through parentTransform. Example: centre (10, 5) with a horizontal flip becomes (-10,
        /// 5); under a parent that only translates by (100, 50), the world centre is (90, 55).
        /// </summary>
        internal void ApplyCollisionTransform(int index, Matrix parentTransform, SpriteEffects flip)
        {
            THMSCollisionData collision = mCollisionData[index];
            THCollidable outCollidable = mWorldCollisionBounds.GetChildCollision(index);

            // Apply transform to the center position.
            Vector3 collisionPosition = new Vector3(collision.mCenterX, collision.mCenterY, 0.0f);
            if ((flip & SpriteEffects.FlipHorizontally) != 0)
            {
                collisionPosition.X = -collisionPosition.X;
            }
            Matrix u = Matrix.CreateTranslation(collisionPosition) * parentTransform;
            Vector3 finalCenter = u.Translation;

            outCollidable.mCenter.X = finalCenter.X;
            outCollidable.mCenter.Y = finalCenter.Y;
            // Only the centre and the flags change here; the rest of the child shape is kept as
            // built in the constructor.
            outCollidable.mCollisionFlags = (THSpriteCollisionFlags)(collision.mCollisionFlags);
            mWorldCollisionBounds.SetChildCollision(index, outCollidable);
        }

        /// <summary>
        /// Places the muzzle position the same way ApplyCollisionTransform places a centre, and
        /// also turns the authored angle into a world angle.
        /// </summary>
        internal void ApplyMuzzleTransform(int index, Matrix parentTransform, float parentRotation, SpriteEffects flip)
        {
            THMSMuzzleData muzzleData = mMuzzleData[index];
            THMSMuzzleData outData = mOutMuzzles[index];

            // Apply transform to local position.
            Vector3 muzzlePosition = new Vector3(muzzleData.mX, muzzleData.mY, 0.0f);
            float muzzleRotation = muzzleData.mAngle;

            if ((flip & SpriteEffects.FlipHorizontally) != 0)
            {
                muzzlePosition.X = -muzzlePosition.X;

                // A horizontal flip mirrors the direction about the vertical axis. After wrapping
                // into [-π, π], θ becomes π − θ or −π − θ, which stays in range. Example: π/6
                // (30°) becomes 5π/6 (150°), and −π/6 becomes −5π/6.
                muzzleRotation = MathHelper.WrapAngle(muzzleRotation);

                if (muzzleRotation >= 0.0f)
                {
                    muzzleRotation = MathHelper.Pi - muzzleRotation;
                }
                else
                {
                    muzzleRotation = -MathHelper.Pi - muzzleRotation;
                }
            }

            // parentRotation is added after any mirroring, and the sum is not wrapped, so mAngle
            // can fall outside [-π, π].
            outData.mAngle = muzzleRotation + parentRotation;
            Matrix u = Matrix.CreateTranslation(muzzlePosition) * parentTransform;
            Vector3 finalPos = u.Translation;

            outData.mX = finalPos.X;
            outData.mY = finalPos.Y;
        }

        internal void AddHierarchyLayer(THMSHierarchyLayer layer)
        {
            mHierarchyLayers.Add(layer);

            if (!string.IsNullOrEmpty(layer.GetName()))
            {
                mHierarchyDictionary[layer.GetName()] = layer;
            }
        }

        internal void AddRenderLayer(THMSHierarchyLayer layer)
        {
            // Keyed by mAnimationIndex, so a repeated index keeps the last layer. The list grows
            // here only when there is no draw-order data.
            mRenderLayerDictionary[layer.mAnimationIndex] = layer;
            if (mMultiSpriteData.mDrawOrderData == null ||
                mMultiSpriteData.mDrawOrderData.mLayers == null ||
                mMultiSpriteData.mDrawOrderData.mLayers.Count == 0)
            {
                mRenderLayers.Add(layer);
            }
        }

        internal void AddProxyLayer(THMSHierarchyLayer layer)
        {
            mProxyLayers.Add(layer);
            // With a repeated name, this dictionary keeps the last proxy, while GetProxiesByName
            // and GetSpritesByName still find every proxy with that name.
            mProxyDictionary[layer.GetName()] = layer;
        }

        internal void AddObjectLayer(THMSHierarchyLayer layer)
        {
            mObjectLayers.Add(layer);
        }

        public List<THMSHierarchyLayer> GetObjectLayers()
        {
            return mObjectLayers;
        }

        /// <summary>
        /// Appends every object layer with a matching name to outObjects without clearing the list
        /// first. GetObjectByName returns only the first match, or null.
        /// </summary>
        internal void GetObjectsByName(string name, List<DalviLinObject> outObjects)
        {
            foreach (THMSHierarchyLayer layer in mObjectLayers)
            {
                if (layer.GetName() == name)
                {
                    outObjects.Add(layer.mObject);
                }
            }
        }

        public DalviLinObject GetObjectByName(string name)
        {
            foreach (THMSHierarchyLayer layer in mObjectLayers)
            {
                if (layer.GetName() == name)
                {
                    return layer.mObject;
                }
            }

            return null;
        }

        public THMSHierarchyLayer GetProxyLayer(string name)
        {
            if (mProxyDictionary.ContainsKey(name))
            {
                return mProxyDictionary[name];
            }

            return null;
        }

        internal void GetSpritesByName(string name, List<THSprite> outSprites)
        {
            foreach (THMSHierarchyLayer layer in mProxyLayers)
            {
                if (layer.GetName() == name)
                {
                    outSprites.Add(layer.mSprite);
                }
            }
        }

        internal void GetProxiesByName(string name, List<THMSHierarchyLayer> outProxies)
        {
            foreach (THMSHierarchyLayer layer in mProxyLayers)
            {
                if (layer.GetName() == name)
                {
                    outProxies.Add(layer);
                }
            }
        }

        public int GetLayerCount()
        {
            return mHierarchyLayers.Count;
        }

        /// <summary>
        /// Indexes layers in the order they were added, which the field comment gives as
        /// depth-first. An out-of-range index throws.
        /// </summary>
        public THMSHierarchyLayer GetLayer(int i)
        {
            return mHierarchyLayers[i];
        }

        public THMSHierarchyLayer GetLayer(string name)
        {
            if (mHierarchyDictionary.ContainsKey(name))
            {
                return mHierarchyDictionary[name];
            }

            return null;
        }

        /// <summary>
        /// Attachment points are the transformed muzzles, so each reads zero until
        /// ApplyMuzzleTransform has run for it.
        /// </summary>
        public override int GetNumAttachmentPoints()
        {
            return mOutMuzzles.Count;
        }

        public override Vector2 GetAttachmentPoint(int index)
        {
            THMSMuzzleData muzzleData = mOutMuzzles[index];
            return new Vector2(muzzleData.mX, muzzleData.mY);
        }

        /// <summary>
        /// An unknown name makes the dictionary indexer throw KeyNotFoundException, unlike the
        /// collision, layer and proxy lookups, which return null. GetMuzzle behaves the same way.
        /// </summary>
        internal override Vector2 GetAttachmentPoint(string name)
        {
            THMSMuzzleData muzzleData = mMuzzleDictionary[name];
            return new Vector2(muzzleData.mX, muzzleData.mY);
        }

        public THMSMuzzleData GetMuzzle(string name)
        {
            return mMuzzleDictionary[name];
        }

        public override THCollidable GetWorldCollisionBounds()
        {
            return mWorldCollisionBounds;
        }

        /// <summary>
        /// Copies the shared world collidable and shifts it by −mPosition so the shapes are
        /// relative to the sprite; the shared bounds themselves are left as they were.
        /// </summary>
        public override THCollidable GetLocalCollisionBounds()
        {
            THCollidable localCollidable = new THCollidable(THCollidableType.MULTI);
            localCollidable.CopyFrom(mWorldCollisionBounds);
            localCollidable.Translate(mPosition * -1.0f);
            return localCollidable;
        }

        /// <summary>
        /// Reports the camera's pixel bounds instead of the sprite's own extent.
        /// </summary>
        public override RectangleF GetVisualBounds()
        {
            return (RectangleF)DalviLin.GetGameplay().GetCamera().GetPixelBounds();
        }

        public float GetPreviousFrame() { return mCurrentAnimationState.mPreviousFrameCount; }
        /// <summary>
        /// Hides the base GetCurrentFrame with a different return type, so a call through a
        /// THBaseSprite reference gets the base version, which returns null. It returns the
        /// fractional frame count, while GetKeyFrameIndex truncates it.
        /// </summary>
        public new float GetCurrentFrame() { return mCurrentAnimationState.mFrameCount; }
        internal void SetPauseTransformAnimation(bool onoff) { mPauseTransformAnimation = onoff; }
        public bool GetPauseTransformAnimation() { return mPauseTransformAnimation; }
        internal void SetPauseProxyAnimation(bool onoff) { mPauseProxyAnimation = onoff; }
        public bool GetPauseProxyAnimation() { return mPauseProxyAnimation; }

        public override int GetKeyFrameIndex()
        {
            return (int)mCurrentAnimationState.mFrameCount;
        }

        public override int GetPreviousFrameIndex()
        {
            return (int)mCurrentAnimationState.mPreviousFrameCount;
        }

        internal void EnableScaleRandomization(bool onoff)
        {
            mEnableScaleRandomization = onoff;
        }

        public bool GetScaleRandomizationEnabled()
        {
            return mEnableScaleRandomization;
        }

        /// <summary>
        /// Starts a blended switch: the old state keeps playing for blendFrames stretched frames
        /// while the mix moves to the new animation. The two-argument overload leaves any running
        /// blend counters as they are.
        /// </summary>
        internal void PlayAnimation(string name, bool restart, float blendFrames)
        {
            mTotalBlendFrames = blendFrames;
            mCurrentBlendFrames = blendFrames;
            PlayAnimation(name, restart);
        }

        /// <summary>
        /// Copies the current state into mPreviousAnimationState before switching, so a blend
        /// starts from the old pose. Without restart the frame count carries over into the new
        /// animation; with restart it starts at 0, or at the end when mReverse is set. Unknown
        /// names throw.
        /// </summary>
        public override void PlayAnimation(string name, bool restart)
        {
            if (mAnimationDictionary.ContainsKey(name))
            {
                mPreviousAnimationState = mCurrentAnimationState;
                mCurrentAnimationState.mAnimation = mAnimationDictionary[name];

                mCurrentAnimationState.mIsFinished = false;
                mIsFinished = false;

                if (restart == true)
                {
                    if (mReverse == false)
                    {
                        mCurrentAnimationState.mFrameCount = 0.0f;
                    }
                    else
                    {
                        mCurrentAnimationState.mFrameCount = mCurrentAnimationState.mAnimation.GetDuration();
                    }
                }
            }
            else
            {
                throw new Exception(string.Format("The animation {0} is not found.", name));
            }
        }

        internal void SetLooping(bool onoff)
        {
            mCurrentAnimationState.mAnimation.SetLooping(onoff);
        }

        public float GetFrameRate()
        {
            return mFPS;
        }

        public override float GetDuration()
        {
            return mCurrentAnimationState.mAnimation.GetDuration();
        }

        /// <summary>
        /// Pauses the sprite, so Update returns early and this pose holds until SetPaused(false).
        /// The pose is applied without blending and without proxy updates, and both frame counts
        /// are set so GetPreviousFrame reports where playback was.
        /// </summary>
        internal void GoToFrame(float frame)
        {
            SetPaused(true);

            mCurrentAnimationState.mAnimation.EvaluateAnimation(frame);

            mCurrentAnimationState.mPreviousFrameCount = mCurrentAnimationState.mFrameCount;
            mCurrentAnimationState.mFrameCount = frame;

            Matrix parentTransformation = Matrix.CreateTranslation(new Vector3(mPosition, 0.0f));
            mHierarchyRoot.UpdateTransforms(parentTransformation, mCurrentAnimationState.mAnimation, mFlip);

            mWorldCollisionBounds.UpdateMultiCollidableBounds();
        }

        public override void Update(float elapsedFrames)
        {
            // Early out if we're paused.
            if (mPaused == true) { return; }

            // Create the parent transformation.
            Matrix parentTransformation = Matrix.CreateTranslation(new Vector3(mPosition, 0.0f));

            // Apply time scalar.
            mFrameAccumulator += elapsedFrames;
            elapsedFrames = 0.0f;
            // Moves time out in whole mFramesPerUpdate steps. Example with a step of 1: an
            // accumulator of 0.3 plus 1.5 elapsed gives 1.8, so one frame passes and 0.8 stays
            // behind.
            while (mFrameAccumulator >= mFramesPerUpdate)
            {
                elapsedFrames += mFramesPerUpdate;
                mFrameAccumulator -= mFramesPerUpdate;
            }

            float nativeFPSScalar = mFPS / 60.0f; // Artist exports at 60FPS, so use it as a ratio.
            // Example: an mFPS of 30 gives a scalar of 0.5. With one elapsed frame and an
            // mTimeStretch of 2, the animation advances 1 / 2 × 0.5 = 0.25 frames.
            elapsedFrames = elapsedFrames / mTimeStretch;

            // Update the animations.
            if (mPauseTransformAnimation == false)
            {
                mCurrentAnimationState.Update(elapsedFrames * nativeFPSScalar, mReverse);
                // The blend counter uses stretched frames without the FPS scalar, so the blend
                // length is counted in stretched update frames, not animation frames.
                mCurrentBlendFrames -= elapsedFrames;

                if (mCurrentBlendFrames > 0)
                {
                    mPreviousAnimationState.Update(elapsedFrames * nativeFPSScalar, mReverse);
                }
                else
                {
                    mCurrentBlendFrames = 0.0f;
                }
            }

            // we're not finished, but we're supposed to be (came from a freeze).
            if (!mIsFinished &&
                mCurrentAnimationState.mIsFinished)
            {
                OnFinished(null);
            }


            // Copied after the check above, so the callback fires once, on the update where the
            // state first turns finished. PlayAnimation clears both flags.
            mIsFinished = mCurrentAnimationState.mIsFinished;


            // Evaluated after the state update, so the pose matches the new frame count.
            mCurrentAnimationState.mAnimation.EvaluateAnimation(mCurrentAnimationState.mFrameCount);

            // Apply the transformations to the hierarchy.
            if (mCurrentBlendFrames > 0)
            {
                mPreviousAnimationState.mAnimation.EvaluateAnimation(mPreviousAnimationState.mFrameCount);
                // blendAlpha rises from 0 toward 1 as the blend runs out. Example: 10 total blend
                // frames with 4 left gives 1 − 0.4 = 0.6.
                float blendAlpha = 1.0f - MathHelper.Clamp(mCurrentBlendFrames / mTotalBlendFrames, 0.0f, 1.0f);

                mHierarchyRoot.UpdateTransforms(parentTransformation, mPreviousAnimationState.mAnimation, mCurrentAnimationState.mAnimation, blendAlpha, mFlip);
            }
            else
            {
                mHierarchyRoot.UpdateTransforms(parentTransformation, mCurrentAnimationState.mAnimation, mFlip);
            }

            // Update collision bounds.
            mWorldCollisionBounds.UpdateMultiCollidableBounds();

            // Update proxies.
            if (!mPauseProxyAnimation)
            {
                foreach (THMSHierarchyLayer proxy in mProxyLayers)
                {
                    // Proxies get the stretched elapsed frames but not the FPS scalar, and they
                    // keep running while the transform animation is paused.
                    proxy.mSprite.Update(elapsedFrames);
                }
            }
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!mVisible) { return; }

            // The asynchronous draw system groups sprites based on texture, so
            // we can just map each render layer to the sprite's draw function.  End
            // the batch if we move to a different texture or blend mode.
            Texture2D lastTexture = null;
            for (int i = 0; i < mRenderLayers.Count; i++)
            {
                // Each layer receives the previous layer's texture and returns the one now in use,
                // so this method only has to end the final batch.
                lastTexture = mRenderLayers[i].Draw(spriteBatch, lastTexture);
            }

            // There may still be one batch left to finalize.
            if (lastTexture != null)
            {
                spriteBatch.End();

                // The layers leave scale randomization set for their batches; clear it once the
                // last batch has flushed so later draws with the shared effect do not pick it up.
                THGraphics.SetEffectParameter(DalviLin.GetGameplay().GetNPCEffect(), "ScaleRandomization", 0.0f);
            }
        }
    }
}
