/*
 * A flying enemy that hangs in place until the hero comes within AGGRO_RANGE or it is hit, then
 * chases for good, as nothing here sets mState back to IDLE. Each chasing update steers toward a
 * point above the hero, offset by ComputeWaveMotion, then caps speed and lets tile-map collision
 * settle position and velocity. Knockback replaces steering while it is active.
 */
namespace WelveRex
{
  using System;
  using System.Linq;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Content;
  using Microsoft.Xna.Framework.Graphics;

  [THFactory(typeof(THSpaceBat))]
  class THSpaceBat: THNPC
  {
    private const float WAVE_PER_BEAT_X = 0.5f;
    private const float WAVE_PER_BEAT_Y = 0.5f;
    private const float WAVE_AMPLITUDE_X = 20.0f;
    private const float WAVE_AMPLITUDE_Y = 10.0f;
    private const float MAX_SPEED = 4.0f;
    /// <summary>
    /// Added per elapsed frame along the steering direction, so straight acceleration from rest
    /// needs about 4 / 0.075 ≈ 53 frames to reach MAX_SPEED.
    /// </summary>
    private const float ACCELERATION = 0.075f;
    private const float AGGRO_RANGE = 192.0f;
    private const float MIN_HEIGHT = 16.0f;

    private THSpaceBatState mState;
    /// <summary>
    /// Wave phase clock; it advances in both states but not during knockback, dead or paused
    /// frames.
    /// </summary>
    private float mElapsedFrames;
    private Vector2 mStartingPosition;

    /// <summary>
    /// Adds this NPC to the factory.
    /// </summary>
    new public static void AddToFactory()
    {
      THNPCFactory.AddDelegate("THSpaceBat", Create);
    }

    /// <summary>
    /// Creates this NPC.
    /// </summary>
    new public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
    {
      return new THSpaceBat(content, npcData, position);
    }

    /// <summary>
    /// Switches to ATTRACT with the shriek and fly animation; both callers check the state first,
    /// so the shriek plays once rather than every frame.
    /// </summary>
    internal void DoAttack()
    {
      GetAdditionalSound("Shriek").Play();
      mSprite.PlayAnimation("Fly", true);
      mState = THSpaceBatState.ATTRACT;
    }

    public THSpaceBat(ContentManager content, THNPCData npcData, Vector2 position)
      :base(content, npcData, position, null)
    {
      mSprite.PlayAnimation("Idle", true);
      mPosition = position;
      mSprite.SetPosition(position);
      mStartingPosition = position;

      // Besides the state, the idle loop starts at a frame picked by NPC index so neighbouring
      // bats do not flap in step, e.g. index 5 with 4 key frames starts on frame 1.
      mState = THSpaceBatState.IDLE;
      ((THSprite)mSprite).SetFrameIndex(mNPCIndex % mSprite.GetKeyFrameCount());
    }

    public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
    {
      // Any hit wakes an idle bat even outside AGGRO_RANGE; the damage itself is still applied by
      // the base.
      if (mState != THSpaceBatState.ATTRACT)
        DoAttack();

      return base.TakeDamage(weapon, attacker, ref collisionResults);
    }

    protected override void UpdateInternal(float elapsedFrames)
    {
      if (mIsAlive && !mPaused)
      {
        if (mKnockback)
          UpdateFlyingKnockback(elapsedFrames, false, false);
        else
        {
          mElapsedFrames += elapsedFrames;
          Vector2 heroPos = DalviLin.GetGameplay().GetHero().GetPosition();
          Vector2 vectorToHero = heroPos - mPosition;
          Vector2 waveMotion = ComputeWaveMotion(mElapsedFrames, 0.0f, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
          // ATTRACT begins on this same frame, so the chase step below runs at once.
          if (mState == THSpaceBatState.IDLE && vectorToHero.Length() < AGGRO_RANGE)
          {
            DoAttack();
          }

          if(mState == THSpaceBatState.ATTRACT)
          {
            Vector2 targetPosition = heroPos;
            targetPosition.Y -= MIN_HEIGHT;
            targetPosition += waveMotion;
            Vector2 vectorToDest = targetPosition - mPosition;
            if (vectorToDest != Vector2.Zero)
            {
              Vector2 direction = vectorToDest;
              // Limits steering to 45 degrees from horizontal: (3, -10) becomes (3, -3), and a
              // target straight above or below gives a zero vector, so no thrust is added that
              // frame.
              if (Math.Abs(direction.Y) > Math.Abs(direction.X))
                direction.Y = Math.Abs(direction.X) * Math.Sign(direction.Y);
              if (direction != Vector2.Zero)
                direction.Normalize();

              Vector2 acceleration = direction * ACCELERATION * elapsedFrames;
              mVelocity += acceleration;
              // Keeps the direction but rescales the length to at most MAX_SPEED, e.g. a length of
              // 4.3 becomes 4.
              float speed = MathHelper.Min(MAX_SPEED, mVelocity.Length());
              
              if(speed != 0.0f)
              {
                Vector2 dir = Vector2.Normalize(mVelocity);
                mVelocity = dir * speed;
              }
            }
            else
              mVelocity = Vector2.Zero;

            THCollisionResults collisionResults;
            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, true, out collisionResults);

            mPosition = collisionResults.mNewPosition;
            mVelocity = collisionResults.mNewVelocity;

            // Zero horizontal velocity counts as moving left, so the sprite is flipped.
            if (mVelocity.X > 0.0f)
              mSprite.SetFlip(SpriteEffects.None);
            else
              mSprite.SetFlip(SpriteEffects.FlipHorizontally);

            mSprite.SetPosition(mPosition);
          }
        }
      }

      base.UpdateInternal(elapsedFrames);
    }

    enum THSpaceBatState
    {
      IDLE,
      ATTRACT
    }
  }
}
