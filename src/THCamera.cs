using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// 2D camera in world pixels. The position is the centre of the view; the view size is the
    /// draw buffer size divided by the screen scale, so a scale of 2 shows half the area. Draw
    /// code passes GetTopLeft and GetSize to the shaders as the viewport.
    ///
    /// Each Update the camera moves toward the followed sprite (plus its camera follow offset),
    /// clamped to the current room's camera bounds when asked. Position smoothing is a lag in
    /// frames (0 snaps); a transition pans to the sprite over a fixed number of frames. The
    /// shake offset moves only the view, never GetPosition.
    /// </summary>
    class THCamera
    {
        #region Fields

        private Vector2 mPosition;
        private float mWidth = THGraphics.DEFAULT_DRAW_BUFFER_WIDTH;
        private float mHeight = THGraphics.DEFAULT_DRAW_BUFFER_HEIGHT;

        private THBaseSprite mFollowSprite;
        private bool mClampToCurrentRoom;

        private float mPositionSmoothing;
        private bool mGradualDisablePositionSmooth;

        private float mTransitionFrames;
        private float mTransitionDuration;
        private Vector2 mTransitionStart;

        /// <summary>
        /// The view's top-left is snapped to multiples of this many pixels (2 in the
        /// half-resolution breach world).
        /// </summary>
        private float mPixelClamp = 1.0f;

        private float mScreenScale = 1.0f;
        private float mStartScreenScale = 1.0f;
        private float mTargetScreenScale = 1.0f;
        private float mScreenScaleFrames;
        private float mScreenScaleDuration;

        private bool mShaking;
        private float mShakeWaveLength;
        private float mShakeAmplitude;
        private float mShakeDuration;
        private float mShakeFrames;
        private Vector2 mShakeOffset;

        #endregion

        #region Size And Bounds

        /// <summary>
        /// Sets the unscaled view size in pixels, normally the draw buffer size.
        /// </summary>
        public void SetBounds(float width, float height)
        {
            mWidth = width;
            mHeight = height;
        }

        public Vector2 GetSize()
        {
            return new Vector2(mWidth, mHeight) / mScreenScale;
        }

        /// <summary>
        /// Top-left of the view including shake, snapped to the pixel clamp.
        /// </summary>
        public Vector2 GetTopLeft()
        {
            Vector2 topLeft = mPosition + mShakeOffset - GetSize() * 0.5f;
            topLeft.X = (float)Math.Floor(topLeft.X / mPixelClamp) * mPixelClamp;
            topLeft.Y = (float)Math.Floor(topLeft.Y / mPixelClamp) * mPixelClamp;
            return topLeft;
        }

        /// <summary>
        /// Centre of the view as drawn: the snapped top-left plus half the size.
        /// </summary>
        public Vector2 GetClampedPosition()
        {
            return GetTopLeft() + GetSize() * 0.5f;
        }

        public RectangleF GetFloatBounds()
        {
            Vector2 size = GetSize();
            Vector2 topLeft = mPosition + mShakeOffset - size * 0.5f;
            return new RectangleF(topLeft.X, topLeft.Y, size.X, size.Y);
        }

        public Rectangle GetPixelBounds()
        {
            Vector2 topLeft = GetTopLeft();
            Vector2 size = GetSize();
            return new Rectangle((int)topLeft.X, (int)topLeft.Y, (int)Math.Ceiling(size.X), (int)Math.Ceiling(size.Y));
        }

        /// <summary>
        /// Tiles touched by the view; Right and Bottom are exclusive.
        /// </summary>
        public Rectangle GetTileBounds()
        {
            RectangleF bounds = GetFloatBounds();
            int left = (int)Math.Floor(bounds.Left / THConstants.TILE_WIDTH_PIXELS);
            int top = (int)Math.Floor(bounds.Top / THConstants.TILE_HEIGHT_PIXELS);
            int right = (int)Math.Ceiling(bounds.Right / THConstants.TILE_WIDTH_PIXELS);
            int bottom = (int)Math.Ceiling(bounds.Bottom / THConstants.TILE_HEIGHT_PIXELS);
            return new Rectangle(left, top, right - left, bottom - top);
        }

        #endregion

        #region Position

        public Vector2 GetPosition()
        {
            return mPosition;
        }

        public void SetPosition(Vector2 position)
        {
            mPosition = position;
        }

        public void SetPosition(float x, float y)
        {
            mPosition = new Vector2(x, y);
        }

        public float GetPixelClamp()
        {
            return mPixelClamp;
        }

        public void SetPixelClamp(float pixelClamp)
        {
            mPixelClamp = pixelClamp;
        }

        /// <summary>
        /// Clamps a camera centre so the view stays inside the room's camera bounds. On an axis
        /// where the room is smaller than the view, the view is centred on the room.
        /// </summary>
        public Vector2 ClampToRoomPixels(Vector2 position, THRoom room)
        {
            THCollisionDirs clampedSides;
            return ClampToRoomPixels(position, room, out clampedSides);
        }

        /// <summary>
        /// As above; clampedSides reports which room edges stopped the camera.
        /// </summary>
        public Vector2 ClampToRoomPixels(Vector2 position, THRoom room, out THCollisionDirs clampedSides)
        {
            clampedSides = THCollisionDirs.None;
            Rectangle roomBounds = room.GetCameraBounds();
            Vector2 halfSize = GetSize() * 0.5f;

            if (roomBounds.Width <= halfSize.X * 2.0f)
            {
                position.X = roomBounds.Center.X;
                clampedSides |= THCollisionDirs.Left | THCollisionDirs.Right;
            }
            else if (position.X - halfSize.X <= roomBounds.Left)
            {
                position.X = roomBounds.Left + halfSize.X;
                clampedSides |= THCollisionDirs.Left;
            }
            else if (position.X + halfSize.X >= roomBounds.Right)
            {
                position.X = roomBounds.Right - halfSize.X;
                clampedSides |= THCollisionDirs.Right;
            }

            if (roomBounds.Height <= halfSize.Y * 2.0f)
            {
                position.Y = roomBounds.Center.Y;
                clampedSides |= THCollisionDirs.Top | THCollisionDirs.Bottom;
            }
            else if (position.Y - halfSize.Y <= roomBounds.Top)
            {
                position.Y = roomBounds.Top + halfSize.Y;
                clampedSides |= THCollisionDirs.Top;
            }
            else if (position.Y + halfSize.Y >= roomBounds.Bottom)
            {
                position.Y = roomBounds.Bottom - halfSize.Y;
                clampedSides |= THCollisionDirs.Bottom;
            }

            return position;
        }

        #endregion

        #region Following

        /// <summary>
        /// Follows a sprite. An ongoing transition is cancelled unless endTransition is false,
        /// which lets a sprite be swapped for its replacement mid-pan.
        /// </summary>
        public void Follow(THBaseSprite sprite, bool endTransition = true)
        {
            mFollowSprite = sprite;
            if (endTransition)
            {
                mTransitionDuration = 0;
            }
        }

        public void Detach()
        {
            mFollowSprite = null;
            mTransitionDuration = 0;
        }

        public THBaseSprite GetFollowSprite()
        {
            return mFollowSprite;
        }

        public void SetClampToCurrentRoom(bool onoff)
        {
            mClampToCurrentRoom = onoff;
        }

        /// <summary>
        /// Pans from the current position to the sprite over the given number of frames, then
        /// keeps following it.
        /// </summary>
        public void TransitionTo(THBaseSprite sprite, float frames)
        {
            mFollowSprite = sprite;
            mTransitionStart = mPosition;
            mTransitionFrames = 0;
            mTransitionDuration = frames;
        }

        /// <summary>
        /// Lag in frames while following: each frame the camera covers elapsed/smoothing of the
        /// remaining distance. 0 snaps to the target.
        /// </summary>
        public void SetPositionSmoothing(float smoothing)
        {
            mPositionSmoothing = smoothing;
        }

        public float GetPositionSmoothing()
        {
            return mPositionSmoothing;
        }

        /// <summary>
        /// When on, the smoothing lag shrinks by one per frame until it reaches 0, easing the
        /// camera back to a tight follow.
        /// </summary>
        public void SetGradualDisablePositionSmooth(bool onoff)
        {
            mGradualDisablePositionSmooth = onoff;
        }

        #endregion

        #region Screen Scale

        public void SetScreenScale(float scale)
        {
            mScreenScale = scale;
            mStartScreenScale = scale;
            mTargetScreenScale = scale;
            mScreenScaleDuration = 0;
        }

        /// <summary>
        /// Moves the scale to the new value over the given number of frames.
        /// </summary>
        public void SetScreenScale(float scale, float frames)
        {
            if (frames <= 0)
            {
                SetScreenScale(scale);
                return;
            }
            mStartScreenScale = mScreenScale;
            mTargetScreenScale = scale;
            mScreenScaleFrames = 0;
            mScreenScaleDuration = frames;
        }

        public float GetScreenScale()
        {
            return mScreenScale;
        }

        #endregion

        #region Shake

        /// <summary>
        /// Shakes the view vertically: a sine of the given wavelength (frames) and amplitude
        /// (pixels). A negative duration shakes until EndShake.
        /// </summary>
        public void StartShake(float waveLength, float amplitude, float duration)
        {
            mShaking = true;
            mShakeWaveLength = waveLength;
            mShakeAmplitude = amplitude;
            mShakeDuration = duration;
            mShakeFrames = 0;
        }

        public void SetShakeAmplitude(float amplitude)
        {
            mShakeAmplitude = amplitude;
        }

        public void EndShake()
        {
            mShaking = false;
            mShakeOffset = Vector2.Zero;
        }

        #endregion

        #region Update

        public void Update(float elapsedFrames)
        {
            if (mScreenScaleDuration > 0)
            {
                mScreenScaleFrames += elapsedFrames;
                if (mScreenScaleFrames >= mScreenScaleDuration)
                {
                    SetScreenScale(mTargetScreenScale);
                }
                else
                {
                    mScreenScale = MathHelper.Lerp(mStartScreenScale, mTargetScreenScale, mScreenScaleFrames / mScreenScaleDuration);
                }
            }

            if (mFollowSprite != null)
            {
                Vector2 target = mFollowSprite.GetPosition() + mFollowSprite.GetCameraFollowOffset();
                if (mClampToCurrentRoom && DalviLin.IsGameplay())
                {
                    target = ClampToRoomPixels(target, DalviLin.GetGameplay().GetCurrentRoom());
                }

                if (mTransitionDuration > 0)
                {
                    mTransitionFrames += elapsedFrames;
                    if (mTransitionFrames >= mTransitionDuration)
                    {
                        mTransitionDuration = 0;
                        mPosition = target;
                    }
                    else
                    {
                        mPosition = Vector2.SmoothStep(mTransitionStart, target, mTransitionFrames / mTransitionDuration);
                    }
                }
                else if (mPositionSmoothing > 0)
                {
                    mPosition += (target - mPosition) * Math.Min(elapsedFrames / mPositionSmoothing, 1.0f);
                }
                else
                {
                    mPosition = target;
                }
            }

            if (mGradualDisablePositionSmooth && mPositionSmoothing > 0)
            {
                mPositionSmoothing = Math.Max(mPositionSmoothing - elapsedFrames, 0);
                if (mPositionSmoothing == 0)
                {
                    mGradualDisablePositionSmooth = false;
                }
            }

            if (mShaking)
            {
                mShakeFrames += elapsedFrames;
                if (mShakeDuration >= 0 && mShakeFrames >= mShakeDuration)
                {
                    EndShake();
                }
                else
                {
                    float phase = mShakeWaveLength > 0 ? mShakeFrames / mShakeWaveLength : 0;
                    mShakeOffset = new Vector2(0, (float)Math.Sin(phase * MathHelper.TwoPi) * mShakeAmplitude);
                }
            }
        }

        #endregion
    }
}
