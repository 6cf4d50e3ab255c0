/*
 * A piston platform that cycles through IDLE, RISE, LINGER and FALL. From a start point
 * SPRING_HEIGHT above its spawn, it waits out a counter, launches up at STROKE_SPEED slowed by
 * GRAVITY until it reaches a point another SPRING_HEIGHT higher, holds for LINGER_DURATION, then
 * falls with room collision toward the start. A barrel sprite stays at the spawn point, puffs on
 * launch and is drawn after the body.
 */
namespace WelveRex
{
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Content;
  using Microsoft.Xna.Framework.Graphics;

  [THFactory(typeof(THSpringBoard))]
  class THSpringBoard: THNPC
  {
    const float STROKE_SPEED = 4.0f;
    const float SPRING_HEIGHT = 80.0f;
    const float LINGER_DURATION = 60.0f;
    const float COOLDOWN = 120.0f;
    const float GRAVITY = 0.05f;
    enum SpringBoardState
    {
      IDLE, RISE, LINGER, FALL
    }
    private Vector2 mStartingPosition;
    private Vector2 mEndPosition;
    private SpringBoardState mState;
    private THSprite mBarrelSprite;
    private float mCounter = COOLDOWN;

    /// <summary>
    /// Adds this NPC to the factory.
    /// </summary>
    new public static void AddToFactory()
    {
      THNPCFactory.AddDelegate("THSpringBoard", Create);
    }

    /// <summary>
    /// Creates this NPC.
    /// </summary>
    new public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
    {
      return new THSpringBoard(content, npcData, position);
    }

    public THSpringBoard(ContentManager content, THNPCData npcData, Vector2 position)
      :base(content, npcData, position, null)
    {
      mSprite.PlayAnimation("Piston", true);
      mBarrelSprite = new THSprite(((THSprite)mSprite).GetSpriteData(), ((THSprite)mSprite).GetTexture());
      mBarrelSprite.PlayAnimation("BarrelIdle", true);
      mBarrelSprite.SetPosition(position);
      mPosition = position;
      mPosition.Y -= SPRING_HEIGHT;
      mStartingPosition = mPosition;
      mEndPosition = mPosition;
      mEndPosition.Y -= SPRING_HEIGHT;
      mSprite.SetPosition(mStartingPosition);
      mVelocity = Vector2.Zero;
      mFacing = THFacingDirs.Right;

      // Staggers the first launches by NPC index: indices 0, 1 and 2 wait 40, 80 and 120 frames,
      // then the pattern repeats.
      float scalar = (mNPCIndex % 3) + 1;

      mCounter =  COOLDOWN * (scalar / 3.0f);
    }

    public override void Die()
    {
      base.Die();
    }

    protected override void UpdateInternal(float elapsedFrames)
    {
      if(mIsAlive && !mPaused)
      {
        switch(mState)
        {
          case SpringBoardState.IDLE:
            mCounter -= elapsedFrames;
            // The test is strictly below zero here, while LINGER ends at zero or below.
            if(mCounter < 0.0f)
            {
              mState = SpringBoardState.RISE;
              mVelocity.Y = -STROKE_SPEED;
              mVelocity.X = 0.0f;
              mBarrelSprite.PlayAnimation("BarrelPuff", true);
              PlayAdditionalSound("Steam", mPosition, 0.7f);
            }
            break;

          case SpringBoardState.RISE:
            mVelocity.Y += GRAVITY * elapsedFrames;
            mPosition += mVelocity * elapsedFrames;
            // Any overshoot past the end point is snapped back; at one elapsed frame per update
            // the velocity runs -3.95, -3.90 and so on, and the 80 units are covered on the 24th
            // frame.
            if(mPosition.Y <= mEndPosition.Y)
            {
              mState = SpringBoardState.LINGER;
              mCounter = LINGER_DURATION;
              mBarrelSprite.PlayAnimation("BarrelIdle", true);
              mPosition = mEndPosition;
            }
            break;

          case SpringBoardState.LINGER:
            mCounter -= elapsedFrames;
            if(mCounter <= 0.0f)
            {
              mCounter = 0.0f;
              mState = SpringBoardState.FALL;
            }
            break;

          case SpringBoardState.FALL:
            mVelocity.Y += GRAVITY * elapsedFrames;
            // Clamping drops the upward velocity left from the rise, so the fall starts from rest
            // and reaches 1 unit per frame about 20 frames later; 80 unblocked units take about 90
            // frames.
            mVelocity.Y = MathHelper.Clamp(mVelocity.Y, 0.0f, 1.0f);

            THCollidable bounds = GetLocalCollisionBounds();
            THCollisionResults results;
            THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), mPosition, bounds, mVelocity, elapsedFrames, false, out results);
            // Only the vertical result is taken; horizontal position and velocity are left as they
            // were.
            mPosition.Y = results.mNewPosition.Y;
            mVelocity.Y = results.mNewVelocity.Y;

            if(mPosition.Y >= mStartingPosition.Y)
            {
              mState = SpringBoardState.IDLE;
              mCounter = COOLDOWN;
              mVelocity = Vector2.Zero;
              mPosition = mStartingPosition;
            }

            break;
        }
      }

      // The barrel animates even while the board is dead or paused.
      mBarrelSprite.Update(elapsedFrames);

      base.UpdateInternal(elapsedFrames);
    }

    public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
    {
      base.Draw(spriteBatch, camera, effect);

      // The barrel is drawn only while alive and visible, inside the NPC draw begin/end pair, once
      // per effect pass.
      if (mIsAlive && mSprite != null && mBarrelSprite.GetVisible() == true)
      {
        BeginNPCDraw(effect);

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);

        foreach (EffectPass pass in effect.CurrentTechnique.Passes)
        {
          mBarrelSprite.Draw(spriteBatch);
        }

        spriteBatch.End();

        EndNPCDraw();
      }
    }
  }
}
