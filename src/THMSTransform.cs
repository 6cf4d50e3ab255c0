using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// One layer's transform in a multi-sprite animation, sampled at a frame.
    /// </summary>
    struct THMSTransform
    {
        public Vector2 mTranslate;
        public Vector2 mOrigin;
        public float mRotate;
        public Vector2 mScale;
        public bool mFlipH;
        public bool mFlipV;
        public bool mVisibility;
        /// <summary>
        /// Animation the layer's sprite plays while this transform applies; null or empty for none.
        /// </summary>
        public string mProxyAnimation;
    }
}
