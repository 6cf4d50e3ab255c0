/*
 * Defines the abstract base for sprite types: it holds the transform, look and playback state they
 * share, and gives do-nothing or fallback versions of the animation, attachment and collision
 * queries. Setters and getters here only store and return fields. Subclasses such as THMultiSprite
 * override Update, Draw, PlayAnimation and the bounds and attachment calls, and read the shared
 * fields (position, flip, pause, reverse, time stretch, finished flag) inside them. Callbacks are
 * registered with SetOnFinishDelegate and SetOnEventDelegate and fired through OnFinished and
 * OnEvent. Fallback queries report a zero-size shape at mPosition, the sprite's own angle, zero
 * counts or null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace WelveRex
{
  /// <summary>
  /// Cannot be instantiated. Every virtual member has a working default, so a subclass overrides
  /// only what it supports.
  /// </summary>
  abstract class THBaseSprite
  {
    protected Vector2 mPosition;
    protected float mAngle;

    /// <summary>
    /// Added to mPosition only by GetVisualPosition. The collision and attachment defaults use the
    /// unoffset mPosition.
    /// </summary>
    protected Vector2 mVisualOffset;
    /// <summary>
    /// Stored and returned as is; nothing in this class applies it to mPosition.
    /// </summary>
    protected Vector2 mCameraFollowOffset;

    /// <summary>
    /// GetFacing reads only an exact FlipHorizontally. THMultiSprite passes this value on to its
    /// hierarchy transforms.
    /// </summary>
    protected SpriteEffects mFlip;
    protected bool mVisible = true;
    protected Color mTint = Color.White;
    /// <summary>
    /// Divisor for elapsed frames in THMultiSprite.Update, so it must not be zero: 2.0 plays at
    /// half speed and 0.5 at double speed.
    /// </summary>
    protected float mTimeStretch = 1.0f;
    protected Vector2 mScale = new Vector2(1.0f, 1.0f);

    protected bool mPaused;
    /// <summary>
    /// Cleared by THMultiSprite.PlayAnimation and copied from its animation state on each Update.
    /// Read through IsFinished.
    /// </summary>
    protected bool mIsFinished;
    /// <summary>
    /// When set, THMultiSprite runs its animation state backward, and a restarting PlayAnimation
    /// starts at the last frame instead of frame 0.
    /// </summary>
    protected bool mReverse;

    /// <summary>
    /// Both callbacks receive this sprite and a name, which may be null. An unset delegate makes
    /// OnFinished or OnEvent a no-op.
    /// </summary>
    protected THSpriteDelegate mOnFinishedDelegate;
    protected THSpriteDelegate mOnEventDelegate;

    /// <summary>
    /// Stored and returned only; nothing in this class reads them for timing.
    /// </summary>
    protected bool mLockToBeat;
    protected float mBeatOffset;

    protected string mCurrentAnimationName;

    /// <summary>
    /// Set by QueueAnimation. The base PlayQueuedAnimation does not consume it.
    /// </summary>
    protected string mQueuedAnimationName;
    protected int mQueuedAnimationFrame;

    public THBaseSprite()
    {
        mCurrentAnimationName = null;

        mQueuedAnimationName = null;
    }

    ///////////////////////////////////////////////////////////////////////////////
    // Simple leaf functions.
    ///////////////////////////////////////////////////////////////////////////////
    public virtual void SetTimeStretch(float stretch)
    {
        mTimeStretch = stretch;
    }

    internal virtual bool IsFinished()
    {
        return mIsFinished;
    }

    public void SetOnFinishDelegate(THSpriteDelegate functor)
    {
        mOnFinishedDelegate = functor;
    }

    public void SetOnEventDelegate(THSpriteDelegate functor)
    {
        mOnEventDelegate = functor;
    }

    /// <summary>
    /// THMultiSprite.Update calls this with a null name on the update where its current animation
    /// state first turns finished.
    /// </summary>
    internal void OnFinished(string animationName = null)
    {
        if (mOnFinishedDelegate != null)
        {
            mOnFinishedDelegate(this, animationName);
        }
    }

    internal void OnEvent(string eventName = null)
    {
        if (mOnEventDelegate != null)
        {
            mOnEventDelegate(this, eventName);
        }
    }

    public virtual Vector2 GetOrigin()
    {
        return Vector2.Zero;
    }

    internal virtual Texture2D GetTexture()
    {
        return null;
    }

    public Vector2 GetCameraFollowOffset()
    {
        return mCameraFollowOffset;
    }

    internal void SetCameraFollowOffset(Vector2 offset)
    {
        mCameraFollowOffset = offset;
    }

    /// <summary>
    /// Returns an empty rectangle moved to mPosition, that is, a zero-size box at the sprite's
    /// position. THMultiSprite returns the camera's pixel bounds instead.
    /// </summary>
    public virtual RectangleF GetVisualBounds()
    {
        RectangleF bounds = new RectangleF();
        bounds.Offset(mPosition.X, mPosition.Y);
        return bounds;
    }
    public virtual RectangleF GetLocalVisualBounds() { return new RectangleF(); }

    /// <summary>
    /// The fallback world shapes are zero-size at mPosition and the local ones are
    /// default-constructed. Sprite types with real bounds override these.
    /// </summary>
    public virtual THCollidable GetWorldCollisionBounds()
    {
        THCollidable worldCollidable = new THCollidable(mPosition, Vector2.Zero);
        return worldCollidable;
    }
    public virtual THCollidable GetLocalCollisionBounds() { return new THCollidable(); }

    /// <summary>
    /// The Use and Has flags default to false, so callers see no hit or hurt shapes unless a
    /// subclass opts in.
    /// </summary>
    internal virtual bool UseHitBounds() { return false; }
    public virtual THCollidable GetWorldHitBounds()
    {
        THCollidable worldCollidable = new THCollidable(mPosition, Vector2.Zero);
        return worldCollidable;
    }
    public virtual THCollidable GetLocalHitBounds() { return new THCollidable(); }
    internal virtual bool HasHitBounds() { return false; }

    internal virtual bool UseHurtBounds() { return false; }
    public virtual THCollidable GetWorldHurtBounds()
    {
        THCollidable worldCollidable = new THCollidable(mPosition, Vector2.Zero);
        return worldCollidable;
    }
    public virtual THCollidable GetLocalHurtBounds() { return new THCollidable(); }
    internal virtual bool HasHurtBounds() { return false; }

    public virtual void SetSpriteCollisionFlags(THSpriteCollisionFlags flags) { }
    
    public virtual int GetNumAttachmentPoints()
    {
        return 0;
    }

    /// <summary>
    /// The attachment defaults fall back to the sprite itself for any index or name: zero offset,
    /// mPosition as the point, mAngle as the angle, and index 0 for any name.
    /// </summary>
    public virtual Vector2 GetAttachmentOffset(int index)
    {
      return Vector2.Zero;
    }

    public virtual Vector2 GetAttachmentOffset(string name)
    { 
      return Vector2.Zero; 
    }

    internal virtual float GetAttachmentAngle(string name)
    {
        return mAngle;
    }

    internal virtual float GetAttachmentAngle(int index)
    {
        return mAngle;
    }

    public virtual Vector2 GetAttachmentPoint(int index)
    {
      return mPosition;
    }

    public virtual int GetAttachmentIndex(string name)
    {
        return 0;
    }

    internal virtual Vector2 GetAttachmentPoint(string aName)
    {
        return mPosition;
    }

    internal virtual void GetAttachmentPointAndAngle(string name, out Vector2 point, out float angle)
    {
        point = mPosition;
        angle = mAngle;
    }

    public virtual THAttachmentPointData GetAttachment(string name)
    {
        return null;
    }

    public virtual int GetNumAttachedSprites()
    {
        return 0;
    }

    public virtual THBaseSprite GetAttachedSprite(int index)
    {
        return null;
    }

    public virtual void DetachSprites()
    {
    }

    public virtual void SetPosition(Vector2 position)
    {
        mPosition = position;
    }

    public Vector2 GetPosition()
    {
        return mPosition;
    }

    internal void SetVisualOffset(Vector2 visualOffset)
    {
        mVisualOffset = visualOffset;
    }

    public Vector2 GetVisualPosition()
    {
        // Returns the position with mVisualOffset applied.
        return mPosition + mVisualOffset;
    }

    public virtual void SetAngle(float radians)
    {
      mAngle = radians;
    }

    public float GetAngle()
    {
        return mAngle;
    }

    public virtual THAimingDirs GetEffectiveAimingDir()
    {
        return THAimingDirs.H;
    }

    public virtual void SetFlip(SpriteEffects flip)
    {
      mFlip = flip;
    }

    internal virtual SpriteEffects GetFlip()
    {
      return mFlip;
    }

    /// <summary>
    /// Only Right clears flipping. Every other facing sets FlipHorizontally, which replaces any
    /// vertical flip already held in mFlip.
    /// </summary>
    internal virtual void SetFacing(THFacingDirs aFacing)
    {
        if (aFacing == THFacingDirs.Right)
        {
            SetFlip(SpriteEffects.None);
        }
        else
        {
            SetFlip(SpriteEffects.FlipHorizontally);
        }
    }

    /// <summary>
    /// Only an exact FlipHorizontally counts as Left. No flip, or a combined horizontal and
    /// vertical flip, reports Right.
    /// </summary>
    internal virtual THFacingDirs GetFacing()
    {
        if (mFlip == SpriteEffects.FlipHorizontally)
        {
            return THFacingDirs.Left;
        }
        else
        {
            return THFacingDirs.Right;
        }
    }

    public virtual THRenderType GetRenderType()
    {
      return THRenderType.Alpha;
    }

    internal void SetVisible(bool visible)
    {
      mVisible = visible;
    }

    public bool GetVisible()
    {
      return mVisible;
    }

    /// <summary>
    /// The XNA Color constructor reads the Vector4 as red, green, blue and alpha, each in the 0 to
    /// 1 range.
    /// </summary>
    public virtual void SetTint(Vector4 tint)
    {
      mTint = new Color(tint);
    }

    public virtual void SetTint(Color color)
    {
        mTint = color;
    }

    /// <summary>
    /// Changes only the alpha byte and keeps the tint's colour. Alpha is expected in the 0 to 1
    /// range and is scaled then truncated, so 0.5 gives 127 (127.5 cut down).
    /// </summary>
    internal virtual void SetAlpha(float alpha)
    {
      mTint.A = (byte)(255.0f * alpha);
    }

    public Color GetTint()
    {
      return mTint;
    }

    public virtual void SetScale(Vector2 scale)
    {
      mScale = scale;
    }

    internal virtual Vector2 GetScale()
    {
      return mScale;
    }

    internal void SetPaused(bool onoff)
    {
      mPaused = onoff;
    }

    public bool GetPaused()
    {
      return mPaused;
    }

    public virtual void SetLockToBeat(bool onoff)
    {
      mLockToBeat = onoff;
    }

    public bool GetLockToBeat()
    {
      return mLockToBeat;
    }

    internal void SetBeatOffset(float offset)
    {
      mBeatOffset = offset;
    }

    public string GetCurrentAnimationName()
    {
        return mCurrentAnimationName;
    }

    public virtual bool HasAnimation( string rootName)
    {
        return false;
    }

    /// <summary>
    /// Only records the name. Overrides that load real animations replace this behaviour.
    /// </summary>
    public virtual void PlayAnimation(string rootName, bool restart = false)
    {
      mCurrentAnimationName = rootName;
    }

    internal virtual void PlayQueuedAnimation()
    {
    }

    public virtual void RestartAnimation()
    {
    }

    public virtual int GetKeyFrameIndex()
    {
      return 0;
    }

    public virtual void SetFrameIndex(int index)
    {
    }

    internal virtual float GetFrameCount()
    {
        return 0.0f;
    }

    internal virtual void SetFrameCount(float frameCount)
    {
    }

    public virtual int GetKeyFrameCount()
    {
      return 0;
    }

    public virtual float GetDuration()
    {
      return 0;
    }

    public virtual int GetPreviousFrameIndex()
    {
      return 0;
    }

    // Frame, animation, sprite-data and attachment access exist only on THSprite; the other
    // sprite types have none.
    public virtual THSpriteData GetSpriteData()
    {
      return null;
    }

    public virtual THFrameData GetCurrentFrame()
    {
      return null;
    }

    public virtual THSpriteAnimation GetCurrentAnimation()
    {
      return null;
    }

    public virtual THSpriteAnimation GetAnimation(string rootName)
    {
      return null;
    }

    internal virtual void AttachSprite(THBaseSprite sprite, int index)
    {
    }

    internal virtual bool IsNewFrame()
    {
      return false;
    }

    /// <summary>
    /// Records the name and start frame for a later PlayQueuedAnimation, which does nothing in this
    /// base class. A new call overwrites the earlier queue.
    /// </summary>
    internal virtual void QueueAnimation(string rootName, int frame = 0)
    {
       mQueuedAnimationName = rootName;
       mQueuedAnimationFrame = frame;
    }

    public string GetQueuedAnimationName()
    {
        return mQueuedAnimationName;
    }

    public int GetQueuedAnimationFrame()
    {
        return mQueuedAnimationFrame;
    }

    internal virtual void SetReverse(bool onoff = true)
    {
      mReverse = onoff;
    }

    public bool GetReverse()
    {
      return mReverse;
    }

    /// <summary>
    /// A current name must have been set first, because CompareTo is called on
    /// mCurrentAnimationName. string.CompareTo is culture-sensitive, and a null argument compares
    /// as unequal.
    /// </summary>
    public bool IsPlaying(string name)
    {
        return (mCurrentAnimationName.CompareTo(name) == 0);
    }

    ///////////////////////////////////////////////////////////////////////////////
    // Update and Draw.
    ///////////////////////////////////////////////////////////////////////////////
    public virtual void Update(float elapsedFrames)
    {
    }

    /// <summary>
    /// Base sprites neither advance nor draw; THMultiSprite overrides both.
    /// </summary>
    public virtual void Draw(SpriteBatch spriteBatch)
    {
    }

    internal virtual void UpdateCollisionBounds()
    {
    }
  }
}
