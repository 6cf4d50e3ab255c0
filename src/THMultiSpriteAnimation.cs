/*
 * Loads multi-part sprite rigs from XML-serialized data and drives them every frame.
 * THMSAnimationData holds keyframe channels per layer. THMultiSpriteAnimation samples every layer
 * at a given frame into a THMSTransform array, re-basing layer 0 against its own frame-0
 * translation, and LerpTransform blends two such arrays. THMSHierarchyLayer builds a tree from
 * THMSHierarchyLayerData, giving each node a texture, a proxy sprite or a spawned NPC and
 * registering it with the owning THMultiSprite. UpdateTransforms walks that tree parent-first and
 * reads each node's transform by mAnimationIndex, so the animations must be evaluated first. Draw
 * renders one node and passes on the last bound texture, so a SpriteBatch is restarted only when
 * the texture changes.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace WelveRex
{
    /// <summary>
    /// Container for animation data
    /// </summary>
    public class THMSAnimationData
    {
        [XmlAttribute("mName")]
        public String mName;

        [XmlAttribute("mDuration")]
        public float mDuration;

        [XmlAttribute("mPosX")]
        public float mPosX;

        [XmlAttribute("mPosY")]
        public float mPosY;

        /// <summary>
        /// Each repeated &lt;Layer&gt; child element becomes one list entry, with no wrapper
        /// element; entry 0 is treated as the root layer by THMultiSpriteAnimation.
        /// </summary>
        [XmlElement("Layer")]
        public List<THMSAnimationLayerData> mLayers;
    }

    /// <summary>
    /// Samples one THMSAnimationData into per-layer transforms that hierarchy layers read back by
    /// index.
    /// </summary>
    internal class THMultiSpriteAnimation
    {
        private THMSAnimationData mAnimationData = null;
        private THMultiSprite mMultiSprite = null;
        /// <summary>
        /// One slot per animation layer, in the same order as mAnimationData.mLayers; filled by
        /// EvaluateAnimation(float) and read by GetTransform.
        /// </summary>
        private THMSTransform[] mTransforms = null;
        private bool mIsLooping = true;

        private const float ANIM_FRAME_RATE = 15.0f;

        private const float FRAMES_PER_UPDATE = 4.0f;


        public THMultiSpriteAnimation(THMultiSprite owner, THMSAnimationData animationData)
        {
            mMultiSprite = owner;
            mAnimationData = animationData;
            // The array size follows the layer count; EvaluateAnimation and GetTopLayerOffset
            // index layer 0, so the data needs at least one layer.
            mTransforms = new THMSTransform[animationData.mLayers.Count];

        }

        internal void SetLooping( bool onoff )
        {
            mIsLooping = onoff;
        }

        public bool GetLooping()
        {
            return mIsLooping;
        }

        /// <summary>
        /// Root translation at frame 0, subtracted from the root every frame so the rig is drawn
        /// relative to where its motion path starts.
        /// </summary>
        public Vector2 GetTopLayerOffset()
        {
            return THVector2Channel.Evaluate(0.0f, mAnimationData.mLayers[0].mTranslationKeys);
        }

        /// <summary>
        /// Builds one layer's transform at a frame; channels with no keys fall back to scale (1,1),
        /// no flips and visible, while translation and rotation are always sampled.
        /// </summary>
        private THMSTransform EvaluateAnimation( THMSAnimationLayerData layer, float inFrame )
        {
            float frame = inFrame;

            THMSTransform result = new THMSTransform();

            // reset the origin
            result.mOrigin = layer.mOrigin;

            // evaluate all transform channels
            result.mTranslate = THVector2Channel.Evaluate(frame, layer.mTranslationKeys);
            result.mRotate = THFloatChannel.Evaluate(frame, layer.mRotationKeys);
            result.mScale = layer.mScaleKeys.Count > 0 ? THVector2Channel.Evaluate(frame, layer.mScaleKeys) : new Vector2(1.0f, 1.0f);
            result.mFlipH = layer.mFlipHKeys.Count > 0 ? THBoolChannel.Evaluate(frame, layer.mFlipHKeys) : false;
            result.mFlipV = layer.mFlipVKeys.Count > 0 ? THBoolChannel.Evaluate(frame, layer.mFlipVKeys) : false;
            result.mVisibility = layer.mVisibilityKeys.Count > 0 ? THBoolChannel.Evaluate(frame, layer.mVisibilityKeys) : true;

            result.mProxyAnimation = layer.mProxyName;

            return result;
        }


        /// <summary>
        /// Fills mTransforms for a single frame; GetTransform and LerpTransform return stale or
        /// default values until this has run.
        /// </summary>
        internal void EvaluateAnimation(float frame)
        {
            // start at 1, because [0] is always the parent,
            // which is evaluated separately below
            for (int i = 1; i < mAnimationData.mLayers.Count; i++)
            {
                THMSAnimationLayerData layer = mAnimationData.mLayers[i];
                mTransforms[i] = EvaluateAnimation(layer, frame);
            }

            // Example: root translation (10,5) at frame 0 and (30,5) at the current frame gives
            // the parent a translation of (20,0).
            THMSTransform parent = EvaluateAnimation(mAnimationData.mLayers[0], frame);

            // visually translate the sprite relative to its motion path
            parent.mTranslate = parent.mTranslate - GetTopLayerOffset();

            mTransforms[0] = parent;
        }


        public THMSTransform GetTransform( int index )
        {
            return mTransforms[index];
        }

        /// <summary>
        /// An exact 0 or 1 returns one animation's transform without reading the other, so the
        /// unused animation may be null; the single-animation UpdateTransforms overload relies on
        /// this by passing null with 1.
        /// </summary>
        public static THMSTransform LerpTransform( int index, THMultiSpriteAnimation anim1, THMultiSpriteAnimation anim2, float lerpVal )
        {
            if ( lerpVal == 0.0f )
            {
                return anim1.GetTransform(index);
            }

            if ( lerpVal == 1.0f )
            {
                return anim2.GetTransform(index);
            }

            THMSTransform pre = anim1.GetTransform(index);
            THMSTransform post = anim2.GetTransform(index);
            // Left unassigned; every field is set below before it is returned.
            THMSTransform result;

            // interpolate the transform origin
            result.mOrigin = Vector2.Lerp(pre.mOrigin, post.mOrigin, lerpVal);

            // interpolate the translation
            result.mTranslate = Vector2.Lerp(pre.mTranslate, post.mTranslate, lerpVal);

            // interpolate the rotation
            result.mRotate = MathHelper.Lerp(pre.mRotate, post.mRotate, lerpVal);

            // interpolate the scale
            result.mScale = Vector2.Lerp(pre.mScale, post.mScale, lerpVal);

            // take the flip from the target animation
            result.mFlipH = post.mFlipH;
            result.mFlipV = post.mFlipV;

            // do not allow invisibility to handoff
            result.mVisibility = post.mVisibility;

            result.mProxyAnimation = post.mProxyAnimation;

            return result;
        }

        public float GetDuration()
        {
            return mAnimationData.mDuration;
        }

    }


    // hierarchical xml load structs
    public class THMSHierarchyLayerData
    {
        [XmlAttribute("mGroupName")]
        public String mGroupName;

        [XmlAttribute("mFileName")]
        public String mFileName;

        [XmlAttribute("mProxyName")]
        public String mProxyName;

        [XmlAttribute("mObjName")]
        public String mObjName;

        /// <summary>
        /// Index into the animation layers that drives this node; -1, the value kept when the
        /// attribute is missing, means the node is not animated.
        /// </summary>
        [XmlAttribute("mAnimationIndex")]
        public int mAnimationIndex = -1;

        /// <summary>
        /// Collision slot updated from this node's parent transform; -1 means none.
        /// </summary>
        [XmlAttribute("mCollisionIndex")]
        public int mCollisionIndex = -1;

        /// <summary>
        /// Muzzle slot updated from this node's parent transform; -1 means none.
        /// </summary>
        [XmlAttribute("mMuzzleIndex")]
        public int mMuzzleIndex = -1;

        [XmlElement("Layer")]
        public List<THMSHierarchyLayerData> mLayers;
    }

    public class THMSHierarchyData
    {
        [XmlAttribute("mName")]
        public String mName;

        [XmlElement("Layer")]
        public List<THMSHierarchyLayerData> mLayers;
    }

    public class THMSDrawOrderLayerData
    {
        /// <summary>
        /// Animation layer index for one draw-order entry; -1 when the attribute is missing.
        /// </summary>
        [XmlAttribute("mAnimationIndex")]
        public int mAnimationIndex = -1;
    }

    public class THMSDrawOrderData
    {
        [XmlElement("Layer")]
        public List<THMSDrawOrderLayerData> mLayers;
    }

    /// <summary>
    /// Runtime node of the rig tree, holding world-space results that UpdateTransforms computes and
    /// Draw consumes.
    /// </summary>
    internal class THMSHierarchyLayer
    {
        public Microsoft.Xna.Framework.Graphics.Texture2D mTexture = null;
        public THSprite mSprite = null;
        public DalviLinObject mObject = null;

        /// <summary>
        /// Dereferenced in UpdateTransforms for nodes with mAnimationIndex of 1 or more and for
        /// muzzle nodes, so those nodes need a parent.
        /// </summary>
        private THMSHierarchyLayer mParent = null;
        private THMultiSprite mMultiSprite = null;
        private Vector2 mOrigin = Vector2.Zero;
        /// <summary>
        /// World position after UpdateTransforms; Draw uses it as the draw position and as the
        /// ObjectPosition effect parameter.
        /// </summary>
        private Vector2 mPosition = Vector2.Zero;
        private float mRotation = 0.0f;
        private Vector2 mScale = Vector2.One;
        private bool mFlipH = false;
        private bool mFlipV = false;
        private bool mVisible = true;
        private String mName = null;
        /// <summary>
        /// When true, UpdateTransforms still positions the proxy sprite but no longer switches its
        /// animation.
        /// </summary>
        private bool mManualSpriteControl = false;

        public List<THMSHierarchyLayer> mLayers = null;

        public int mAnimationIndex = -1;
        public int mCollisionIndex = -1;
        public int mMuzzleIndex = -1;

        public THMSHierarchyLayer( THMultiSprite owner, THMSHierarchyLayer parent, Microsoft.Xna.Framework.Content.ContentManager content, String texturePath,
            THMSHierarchyLayerData layerData, THSpriteData proxySpriteData, Microsoft.Xna.Framework.Graphics.Texture2D proxyTexture )
        {
            String pathFile = layerData.mFileName;
            String pathProxyName = layerData.mProxyName;
            String pathObjName = layerData.mObjName;
            String pathGroup = layerData.mGroupName;

            mMultiSprite = owner;
            mParent = parent;

            mAnimationIndex = layerData.mAnimationIndex;
            mCollisionIndex = layerData.mCollisionIndex;
            mMuzzleIndex = layerData.mMuzzleIndex;

            // Checks run in a fixed order, so a node naming both a file and a proxy gets only the
            // texture.
            if ( !String.IsNullOrEmpty(pathFile) )
            {
                mName = layerData.mFileName;
                // The asset name is the texture folder plus the file name with its extension
                // removed.
                mTexture = content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>(texturePath + @"\" + System.IO.Path.GetFileNameWithoutExtension(pathFile));
                // Render layers are registered in construction order, so a parent registers before
                // its children.
                owner.AddRenderLayer(this);
            }
            else if (!String.IsNullOrEmpty(pathProxyName))
            {
                mName = layerData.mProxyName;
                mSprite = new THSprite(proxySpriteData, proxyTexture);
                // Proxy nodes register both as proxy layers and as render layers.
                owner.AddProxyLayer(this);
                owner.AddRenderLayer(this);
            }
            else if (!String.IsNullOrEmpty(pathObjName))
            {
                mName = layerData.mObjName;
                // Spawns the NPC through the gameplay factory and adds it to the current room; its
                // drawing goes through CustomDraw in this layer's Draw.
                mObject = DalviLin.GetGameplay().GetNPCFactory().Create(content, null, mName, Vector2.Zero, false, false);
                mObject.SetUseCustomDraw(true);
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mObject);
                owner.AddObjectLayer(this);
                owner.AddRenderLayer(this);
            }
            else if (!String.IsNullOrEmpty(pathGroup))
            {
                // Group nodes carry only a name; they load nothing and are not render layers, but
                // can still be animated and pass transforms to children.
                mName = layerData.mGroupName;
            }
            
            if ( mAnimationIndex >= 0 )
            {
                owner.AddHierarchyLayer(this);
            }

            if ( layerData.mLayers != null )
            {
                mLayers = new List<THMSHierarchyLayer>();

                // build layers in RENDER ORDER, not transform order
                for (int i = layerData.mLayers.Count - 1; i >= 0; --i)
                {
                    THMSHierarchyLayerData data = layerData.mLayers[i];
                    THMSHierarchyLayer layer = new THMSHierarchyLayer(owner, this, content, texturePath, data, proxySpriteData, proxyTexture);
                    mLayers.Add(layer);
                }
            }
            
        }

        public String GetName()
        {
            return mName;
        }

        public Vector2 GetPosition()
        {
            return mPosition;
        }

        public float GetRotation()
        {
            return mRotation;
        }

        public Vector2 GetScale()
        {
            return mScale;
        }

        public bool GetFlipH()
        {
            return mFlipH;
        }

        public bool GetFlipV()
        {
            return mFlipV;
        }

        public bool GetVisiblity()
        {
            return mVisible;
        }

        public Vector2 GetOrigin()
        {
            return mOrigin;
        }

        internal void SetManualSpriteControl( bool onoff )
        {
            mManualSpriteControl = onoff;
        }

        public bool GetManualSpriteControl()
        {
            return mManualSpriteControl;
        }

        /// <summary>
        /// Recurses parent-first: each animated node updates its own state, then hands its matrix
        /// to its children; unanimated nodes pass parentTransform through unchanged.
        /// </summary>
        internal void UpdateTransforms(Matrix parentTransform, THMultiSpriteAnimation previousAnimation, THMultiSpriteAnimation currentAnimation, float blendLerp,
            Microsoft.Xna.Framework.Graphics.SpriteEffects flip )
        {
            Matrix transform = parentTransform;

            if ( mAnimationIndex >= 0 )
            {
                THMSTransform xform = THMultiSpriteAnimation.LerpTransform(mAnimationIndex, previousAnimation, currentAnimation, blendLerp);

                // Mirrors the node for a horizontally flipped rig: a translation of (12,3) and a
                // rotation of 0.5 become (-12,3) and -0.5, the origin X is negated and flipH is
                // toggled.
                if ( ( flip & Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally ) != 0 )
                {
                    xform.mFlipH = !xform.mFlipH;
                    xform.mOrigin.X = -xform.mOrigin.X;
                    xform.mTranslate.X = -xform.mTranslate.X;
                    xform.mRotate *= -1.0f;
                }

                // transfer data
                mOrigin = xform.mOrigin;
                mRotation = xform.mRotate;
                mScale = xform.mScale;
                mFlipH = xform.mFlipH;
                mFlipV = xform.mFlipV;
                mVisible = xform.mVisibility;

                // if this is the root, the root inherits the parent transform (i.e. the multisprite transform)
                if (mAnimationIndex == 0)
                {
                    mPosition.X = parentTransform.Translation.X;
                    mPosition.Y = parentTransform.Translation.Y;

                    mPosition += xform.mTranslate;
                    mPosition -= mOrigin;

                    Matrix toOrigin = Matrix.CreateTranslation(-mOrigin.X, -mOrigin.Y, 0.0f);
                    Matrix fromOrigin = Matrix.CreateTranslation(mOrigin.X, mOrigin.Y, 0.0f);

                    // XNA multiplies row vectors, so the leftmost factor applies first: scale and
                    // rotate about the origin, offset by translation minus origin, then the rig
                    // transform.
                    transform = toOrigin * Matrix.CreateScale(xform.mScale.X, xform.mScale.Y, 1.0f) * Matrix.CreateRotationZ(xform.mRotate) * fromOrigin *
                        Matrix.CreateTranslation(xform.mTranslate.X - mOrigin.X, xform.mTranslate.Y - mOrigin.Y, 0.0f) *
                        parentTransform;
                }
                else if ( 1 <= mAnimationIndex )
                {
                    // Non-root: translation plus origin is taken through the parent's matrix;
                    // rotation and scale then add to the parent's values, which were already
                    // updated this pass.
                    mPosition = Vector2.Transform(xform.mTranslate + xform.mOrigin, parentTransform);

                    mRotation += mParent.GetRotation();
                    mScale *= mParent.GetScale();
                    // Visibility is ANDed with the parent, so hiding a node hides all of its
                    // descendants.
                    mVisible &= mParent.GetVisiblity();

                    // Both flips can be combined here and given to proxy sprites and objects.
                    Microsoft.Xna.Framework.Graphics.SpriteEffects spriteFlip = 0;

                    if (mFlipH)
                    {
                        spriteFlip |= Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally;
                    }

                    if (mFlipV)
                    {
                        spriteFlip |= Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipVertically;
                    }

                    // update the sprite as well
                    if (mSprite != null)
                    {
                        // Switches the proxy animation only when automatic control is on, a name
                        // is given, transform animation is not paused and the name differs, so the
                        // current animation is not restarted every frame.
                        if ( !mManualSpriteControl && !String.IsNullOrEmpty(xform.mProxyAnimation) && !mMultiSprite.GetPauseTransformAnimation() &&
                            mSprite.GetCurrentAnimationName() != xform.mProxyAnimation )
                        {
                            mSprite.PlayAnimation(xform.mProxyAnimation, true);
                        }
                        mSprite.SetPosition(mPosition);
                        mSprite.SetAngle(mRotation);
                        mSprite.SetScale(mScale);
                        mSprite.SetFlip(spriteFlip);
                        mSprite.SetVisible(mVisible);
                    }
                    else if ( mObject != null )
                    {
                        // Objects receive position, flip and visibility only, not rotation or
                        // scale.
                        mObject.SetPosition(mPosition);
                        mObject.GetSprite().SetFlip(spriteFlip);
                        mObject.GetSprite().SetVisible(mVisible);
                    }

                    // Only nodes with children build a new matrix; unlike the root, the
                    // translation here is not reduced by the origin.
                    if (mLayers != null && mLayers.Count > 0)
                    {
                        Matrix toOrigin = Matrix.CreateTranslation(-mOrigin.X, -mOrigin.Y, 0.0f);
                        Matrix fromOrigin = Matrix.CreateTranslation(mOrigin.X, mOrigin.Y, 0.0f);

                        transform = toOrigin * Matrix.CreateScale(xform.mScale.X, xform.mScale.Y, 1.0f) * Matrix.CreateRotationZ(xform.mRotate) *
                            fromOrigin * Matrix.CreateTranslation(xform.mTranslate.X, xform.mTranslate.Y, 0.0f) * parentTransform;
                    }
                }


            }


            if ( mCollisionIndex >= 0 )
            {
                // Uses the parent's matrix, not this node's, and runs whether or not the node is
                // animated.
                mMultiSprite.ApplyCollisionTransform(mCollisionIndex, parentTransform, flip);
            }

            if (mMuzzleIndex >= 0)
            {
                // Passes the parent's accumulated rotation along with the parent's matrix.
                mMultiSprite.ApplyMuzzleTransform(mMuzzleIndex, parentTransform, mParent.GetRotation(), flip);
            }


            if (mLayers != null )
            {
                foreach (THMSHierarchyLayer layer in mLayers)
                {
                    layer.UpdateTransforms(transform, previousAnimation, currentAnimation, blendLerp, flip);
                }
            }           
        }

        internal void UpdateTransforms(Matrix parentTransform, THMultiSpriteAnimation animation,
            Microsoft.Xna.Framework.Graphics.SpriteEffects flip )
        {
            // A blend of 1 makes LerpTransform return the current animation's transform and never
            // read the null previous animation.
            UpdateTransforms(parentTransform, null, animation, 1.0f, flip);
        }

        /// <summary>
        /// lastTexture is the texture of the open batch, or null when no batch is open; the return
        /// value gives the new state, and any non-null result still needs an End from the caller.
        /// </summary>
        internal Microsoft.Xna.Framework.Graphics.Texture2D Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch,
            Microsoft.Xna.Framework.Graphics.Texture2D lastTexture)
        {
            if (mVisible)
            {
                Microsoft.Xna.Framework.Graphics.Effect effect = DalviLin.GetGameplay().GetNPCEffect();

                bool usesScaleRandomization = mMultiSprite.GetScaleRandomizationEnabled();
                // Holding G inverts the scale randomization setting for this draw.
                if (Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.G))
                {
                    usesScaleRandomization = !usesScaleRandomization;
                }

                if (mTexture != null)
                {
                    Vector2 pos = mPosition;
                    // Texture centre plus the animated origin in texture pixels: a 64x32 texture
                    // with origin (4,-2) gives (36,14).
                    Vector2 originOffset = new Vector2((float)mTexture.Width, (float)mTexture.Height) * 0.5f + mOrigin;
                    Vector2 drawPos = pos;
                    Microsoft.Xna.Framework.Graphics.SpriteEffects flip = 0;

                    // Only one flag is passed: horizontal wins when both are set.
                    if (mFlipH)
                    {
                        flip = Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally;
                    }
                    else if (mFlipV)
                    {
                        flip = Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipVertically;
                    }

                    // A texture change ends the open batch, sets the effect parameters for the new
                    // texture and begins a new batch with the NPC effect.
                    if (mTexture != lastTexture)
                    {
                        if (lastTexture != null)
                        {
                            spriteBatch.End();
                        }
                        lastTexture = mTexture;

                        THGraphics.SetEffectParameter(effect, "NPCTextureSize", new Vector2((float)mTexture.Width, (float)mTexture.Height));
                        THGraphics.SetEffectParameter(effect, "ObjectPosition", mPosition);
                        THGraphics.SetEffectParameter(effect, "ScaleRandomization", usesScaleRandomization ? 1.0f : 0.0f);

                        // draw just the frame
                        spriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred, Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied,
                            Microsoft.Xna.Framework.Graphics.SamplerState.PointWrap, Microsoft.Xna.Framework.Graphics.DepthStencilState.None,
                            Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone, effect);
                    }

                    spriteBatch.Draw(mTexture, drawPos, null, mMultiSprite.GetTint(), mRotation, originOffset, mScale, flip, 0.0f);
                }

                if (mSprite != null)
                {
                    Microsoft.Xna.Framework.Graphics.Texture2D spriteTexture = mSprite.GetTexture();
                    if (spriteTexture != lastTexture)
                    {

                        if (lastTexture != null)
                        {
                            spriteBatch.End();
                        }
                        lastTexture = spriteTexture;

                        THGraphics.SetEffectParameter(effect, "NPCTextureSize", new Vector2((float)spriteTexture.Width, (float)spriteTexture.Height));
                        THGraphics.SetEffectParameter(effect, "ObjectPosition", mPosition);
                        THGraphics.SetEffectParameter(effect, "ScaleRandomization", usesScaleRandomization ? 1.0f : 0.0f);

                        spriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred, Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied,
                            Microsoft.Xna.Framework.Graphics.SamplerState.PointWrap, Microsoft.Xna.Framework.Graphics.DepthStencilState.None,
                            Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone, effect);
                    }


                    // Tint is copied on every draw so the proxy follows the rig tint.
                    mSprite.SetTint(mMultiSprite.GetTint());
                    mSprite.Draw(spriteBatch);
                }
                else if ( mObject != null )
                {
                    // object has begin/end after every object, so don't call it here

                    if (lastTexture != null)
                    {
                        spriteBatch.End();
                        lastTexture = null;
                    }

                    // The technique and two parameters are saved here because CustomDraw may
                    // change them; they are restored after it.
                    Microsoft.Xna.Framework.Graphics.EffectTechnique technique = effect.CurrentTechnique;
                    Vector4 npcGlitch = effect.Parameters["Static_Heat_Glitch_W"].GetValueVector4();
                    Vector4 npcPulse = effect.Parameters["PulseColor"].GetValueVector4();

                    THGraphics.SetEffectParameter(effect, "ScaleRandomization", usesScaleRandomization ? 1.0f : 0.0f);

                    mObject.CustomDraw(spriteBatch, DalviLin.GetGameplay().GetCamera(), effect);

                    // restore the effect state the object's draw may have changed
                    effect.CurrentTechnique = technique;
                    THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", npcGlitch);
                    THGraphics.SetEffectParameter(effect, "PulseColor", npcPulse);

                    // Reset after the object's own draw so randomization does not leak into later draws.
                    THGraphics.SetEffectParameter(effect, "ScaleRandomization", 0.0f);
                }
            }

            // Hands the current batch state to the next node's Draw.
            return lastTexture;
        }
    }
}
