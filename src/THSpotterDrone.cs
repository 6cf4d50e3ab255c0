/*
 * A hovering drone that bobs around its spawn point and sweeps a separate lens sprite between
 * LENS_ARC_MIN and LENS_ARC_MAX. When the AI component's target is seen this frame, the lens aims
 * toward the hero instead. Each update blends the eye angle toward its target and places the lens
 * LENS_OFFSET from the drone along it, and the eye overrides and Draw expose and render that lens.
 */
namespace WelveRex
{
  using System;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Content;
  using Microsoft.Xna.Framework.Graphics;

  [THFactory(typeof(THSpotterDrone))]
  class THSpotterDrone: THAINPC
  {
    const float WAVE_PER_BEAT_X = 0.5f;
    const float WAVE_PER_BEAT_Y = 0.5f;
    const float WAVE_AMPLITUDE_X = 4.0f;
    const float WAVE_AMPLITUDE_Y = 4.0f;

    const float SPOTTING_RANGE = 128.0f;
    const float ALERT_TICKS = 90.0f;
    const float LENS_OFFSET = 3.0f;
    const float LENS_ARC = (float)(Math.PI * .25f);
    const float CENTER_ANGLE = (float)(Math.PI * 0.5f);
    const float LENS_ARC_MIN = CENTER_ANGLE - LENS_ARC;
    const float LENS_ARC_MAX = CENTER_ANGLE + LENS_ARC;

    const float LENS_PERIOD = 180.0f;
    const float LENS_RADIANS_PER_FRAME = (float)(Math.PI * 2.0f) / LENS_PERIOD;
    const float LENS_SMOOTH_FRAMES = 10.0f;

    private float mElapsedFrames;
    private float mBeatOffset;
    private Vector2 mGeneralPosition;

    private THSprite mLensSprite;
    private Vector2 mAimingDir;

    private float mSwingAngle;
    private float mPreviousAimingAngle;
    
    private float mTotalSwingRadians;

    new public static void AddToFactory()
    {
      THNPCFactory.AddDelegate("SpotterDrone", Create);
    }

    /// <summary>
    /// Creates this NPC.
    /// </summary>
    new public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
    {
      return new THSpotterDrone(content, npcData, position, mapObject);
    }

    public THSpotterDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
      : base(content, npcData, position, mapObject)
    {
      mGeneralPosition = position;
      mSprite.PlayAnimation("Idle", true);
      mLensSprite = new THSprite(((THSprite)mSprite).GetSpriteData(), ((THSprite)mSprite).GetTexture());
      mLensSprite.PlayAnimation("Lens", true);
      mPosition = position;
      mSprite.SetPosition(position);
      mLensSprite.SetPosition(position);
      mVelocity = Vector2.Zero;
      if (mapObject != null)
      {
        if (mapObject.mFlipH)
          mFacing = THFacingDirs.Right;
        else
          mFacing = THFacingDirs.Left;
      }
      // Shifts the bob phase by half a beat per count of mNPCsSpawnedInRoom, so drones in one room
      // bob out of step.
      mBeatOffset = mNPCsSpawnedInRoom * 0.5f;
    }

    float mEyeAngle = CENTER_ANGLE;

    protected override void UpdateInternal(float elapsedFrames)
    {
      if (mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
      {
        Vector2 heroPos = DalviLin.GetGameplay().GetHero().GetPosition();
        mElapsedFrames += elapsedFrames;

        // Bobbing is absolute around mGeneralPosition, so the drone never drifts from its spawn
        // point.
        mPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, mBeatOffset, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
        Vector2 p = mPosition;
        p.X = (int)p.X;
        p.Y = (int)p.Y;

        THOpponentInfo opponent = mAIComponent.TargetEnemy;

        // The swing is a triangle wave: the total grows about 0.035 rad per frame, its remainder
        // over π/2 is folded back past π/4, and SmoothStep maps it onto the arc. At 30 frames the
        // total is about 1.047, folds to 0.524, t = 0.667, and the angle is about 1.95; a sweep
        // out and back takes 45 frames.
        mTotalSwingRadians = mTotalSwingRadians + (elapsedFrames * LENS_RADIANS_PER_FRAME);
        mSwingAngle = mTotalSwingRadians % CENTER_ANGLE;
        if (mSwingAngle >= LENS_ARC)
          mSwingAngle = CENTER_ANGLE - mSwingAngle;
        float t = mSwingAngle / (LENS_ARC);
        mSwingAngle = MathHelper.SmoothStep(LENS_ARC_MIN, LENS_ARC_MAX, t);
        float targetEyeAngle = mSwingAngle;

        if (opponent != null && opponent.mSeenThisFrame)
        {
          // Aims from the anchor rather than the bobbing position, so the aim does not wobble with
          // the bob.
          mAimingDir = Vector2.Normalize(heroPos - mGeneralPosition);
          targetEyeAngle = THUtil.GetAngleFromVector(mAimingDir);
        }

        // With one elapsed frame per update the eye moves 10% of the way to its target each frame;
        // mPreviousAimingAngle starts at zero, so the eye first eases up from zero.
        float percenToTarget = elapsedFrames / LENS_SMOOTH_FRAMES;
        float percentPrevious = 1.0f - percenToTarget;

        mEyeAngle = (targetEyeAngle * percenToTarget) + (mPreviousAimingAngle * percentPrevious);
        mPreviousAimingAngle = mEyeAngle;

        mAimingDir = THUtil.GetVectorFromAngle(mEyeAngle);
        mLensSprite.SetPosition(p + (mAimingDir * LENS_OFFSET));

        mLensSprite.Update(elapsedFrames);
      }

      base.UpdateInternal(elapsedFrames);
    }

    /// <summary>
    /// These return the drone's own position and a zero offset when the lens sprite is null.
    /// </summary>
    internal override Vector2 GetEyePosition()
    {
      if (mLensSprite != null)
        return mLensSprite.GetPosition();

      return mPosition;
    }

    internal override Vector2 GetEyeOffset()
    {
      if (mLensSprite != null)
        return mLensSprite.GetPosition() - mPosition;

      return Vector2.Zero;
    }

    internal override float GetEyeAngle()
    {
      return mEyeAngle;
    }

    public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
    {
      base.Draw(spriteBatch, camera, effect);

      spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);

      // The lens is drawn in its own immediate batch after the body, once per pass of the current
      // technique.
      foreach (EffectPass pass in effect.CurrentTechnique.Passes)
      {
        mLensSprite.Draw(spriteBatch);

        pass.Apply();
      }

      spriteBatch.End();    
    }
  }
}
