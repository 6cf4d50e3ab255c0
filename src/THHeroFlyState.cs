/*
 * Drives the drone's timed flight: a rise that brakes toward a drift, horizontal steering with a
 * capped speed, and collision with the room. Flight lasts until the drone lands, time runs out or
 * Jump is released. Init derives the vertical speeds from a fixed rise time, seeds the horizontal
 * speed from the current motion and starts the fly sound and animations. Update adds to a
 * flight-frame counter stored on the drone, so the count carries over between entries rather than
 * restarting here. GetAcceleration supplies the vertical change each frame, DoLand switches to
 * idle, and OnExit silences the bubbles and the sound.
 */
using Microsoft.Xna.Framework;
using System;
using System.Runtime.CompilerServices;


namespace WelveRex
{
  internal class THHeroFlyState : THHeroState
  {
    internal const float FLY_X_ACCELERATION = 0.25f;

    internal const float FLY_X_DECELERATION = 0.075f;

    private const float FLY_HEIGHT = -32f;

    /// <summary>
    /// True until the vertical velocity first turns downward. It selects the braking rule in
    /// GetAcceleration.
    /// </summary>
    public bool mRising;

    private float mMaxXSpeed;

    private float mMaxYSpeed;

    private float mCurrentXSpeed;

    private float mStartingXSpeed;

    private float mYAcceleration;

    private const float ON_EXCEEDED_MAX_SPEED_DECCELERATION = 0.1f;

    /// <summary>
    /// While the horizontal cap is above this, Update lowers it by
    /// ON_EXCEEDED_MAX_SPEED_DECCELERATION per frame.
    /// </summary>
    private const float PREFERRED_MAX_X_SPEED = 3f;

    private const float PREFERRED_MAX_Y_SPEED = -1f;

    private THDrone mDrone;

    internal THHeroFlyState() : base(THHeroStates.FLY)
    {
      this.mGrounded = false;
    }

    public override THCharacterState Init(THCharacter character)
    {
      base.Init(character);
      // The cast is unconditional, so the character must be a THDrone.
      this.mDrone = (THDrone)character;
      bool lockPosition = this.mHero.GetInput().ActionDown(THInputActions.LockPosition);
      this.mHero.SetGroundNPC(null);
      // The acceleration is chosen so that 90 frames of rise cover 64 units: 64 / 8100 is about
      // 0.0079 per frame squared. That gives a starting rise speed of about -0.71, since negative
      // Y is up.
      float riseFrames = 90f;
      this.mYAcceleration = 64f / (riseFrames * riseFrames);
      this.mMaxYSpeed = -this.mYAcceleration * riseFrames;
      float startYSpeed;
      // Only a fresh flight, with no frames used yet, gets the upward push. Math.Min keeps any
      // faster upward speed the hero already has.
      if (this.mDrone.GetFlightFrames() != 0)
      {
        startYSpeed = 0f;
      }
      else
      {
        startYSpeed = this.mMaxYSpeed;
      }
      Vector2 velocity = this.mHero.GetVelocity();
      velocity.Y = Math.Min(velocity.Y, startYSpeed);
      this.mHero.SetVelocity(velocity);
      this.mRising = true;
      // Holding LockPosition starts the flight with no horizontal speed.
      if (lockPosition)
      {
        this.mCurrentXSpeed = 0f;
      }
      else
      {
        this.mCurrentXSpeed = velocity.X;
      }
      this.mStartingXSpeed = Math.Abs(this.mCurrentXSpeed);
      // The horizontal cap starts at no less than the entry speed, so a fast entry is not cut down
      // at once.
      this.mMaxXSpeed = Math.Max(this.mStartingXSpeed, this.mHero.GetMaxAmbulationSpeed());
      THAimingSprite sprite = (THAimingSprite)this.mHero.mSprite;
      sprite.PlayAnimation("ToFly", true);
      sprite.QueueAnimation("Fly", 0);
      THDrone drone = this.mHero as THDrone;
      if (drone != null)
      {
        drone.EndTurboZipDamage();
      }
      this.mHero.SetIsOnStairs(false, Vector2.Zero);
      DalviLin.mGame.mAudio.mDroneFlySound.Play();
      DalviLin.mGame.mAudio.mDroneFlySound.Resume();
      return this;
    }

    public override void OnExit(THCharacterState newState = null)
    {
      base.OnExit(null);
      THParticleSpawner bubbleSpawner = this.mHero.GetBubbleSpawner();
      if (bubbleSpawner != null)
      {
        bubbleSpawner.SetEmissionScale(0f);
      }
      DalviLin.mGame.mAudio.mDroneFlySound.Stop();
    }

    public THCharacterState DoLand()
    {
      // Holding Down while entering a door from above stays in the fly state instead of landing.
      if (this.mHero.GetInput().ActionDown(THInputActions.Down) && DalviLin.GetGameplay().GetCurrentRoom().EnteredDoorFromAbove(this.mHero))
      {
        return this;
      }
      this.mHero.ComputeFieldAndSurfaceEffects(DalviLin.GetGameplay().GetCurrentRoom(), DalviLin.GetGameplay().GetCurrentTileMapGroup());
      this.mHero.GetCurrentSurfaceEffect().PlayLandingExplosion(this.mHero);
      this.mHero.GetCurrentFieldEffect().PlayLandingExplosion(this.mHero);
      this.mHero.GetSprite().PlayAnimation("StandingLand", true);
      // The LockPosition standing animation is queued only when LockPosition is held and the
      // sprite has that animation; otherwise Idle is queued.
      if (!this.mHero.GetInput().ActionDown(THInputActions.LockPosition) || !this.mHero.GetSprite().HasAnimation("LockPositionStanding"))
      {
        this.mHero.mSprite.QueueAnimation("Idle", 0);
      }
      else
      {
        this.mHero.GetSprite().QueueAnimation("LockPositionStanding", 0);
      }
      THHeroIdleState idleState = this.mHero.SetState(THHeroStates.IDLE) as THHeroIdleState;
      return idleState.Init(this.mHero, false, false);
    }

    /// <summary>
    /// Returns the vertical change per frame; positive values push downward. While rising faster
    /// than 1 upward, it brakes at 0.1, and drag divides the value, so a drag of 0.5 doubles the
    /// braking. Once falling, drag multiplies the value, so the same drag halves the fall
    /// acceleration.
    /// </summary>
    protected float GetAcceleration()
    {
      float yAcceleration = this.mYAcceleration;
      if (this.mRising)
      {
        if (this.mHero.GetVelocity().Y < -1f)
        {
          yAcceleration = 0.1f;
        }
        yAcceleration = yAcceleration / this.mHero.GetCurrentFieldEffect().GetDrag().Y;
      }
      else
      {
        yAcceleration = yAcceleration * this.mHero.GetCurrentFieldEffect().GetDrag().Y;
      }
      return yAcceleration;
    }

    internal override void OnAttackAnimFinished()
    {
      this.mHero.mSprite.PlayAnimation("StandingFall", true);
    }

    public override THCharacterState Update(float elapsedFrames)
    {
      this.mHero.SetGroundNPC(null);
      THSurfaceEffect currentFieldEffect = this.mHero.GetCurrentFieldEffect();
      float flightFrames = this.mDrone.GetFlightFrames();
      flightFrames = flightFrames + elapsedFrames;
      this.mDrone.SetFlightFrames(flightFrames);
      // At 180 total flight frames, or when Jump is released, flight ends as a fall. The jump
      // state is updated in the same frame.
      if (flightFrames >= 180f || !this.mHero.GetInput().ActionDown(THInputActions.Jump))
      {
        THHeroJumpState jumpState = (THHeroJumpState)this.mHero.SetState(THHeroStates.JUMP);
        jumpState.Init(this.mHero, THJumpSubState.FALL, THJumpSourceState.FLYING);
        return jumpState.Update(elapsedFrames);
      }
      bool lockPosition = this.mHero.GetInput().ActionDown(THInputActions.LockPosition);
      Vector2 velocity = this.mHero.GetVelocity();
      // Bubble emission scales with vertical speed relative to the initial jump velocity. Bubbles
      // are emitted only in a field that can drown and only while that ratio is positive.
      float jumpRatio = velocity.Y / this.mHero.GetInitialJumpVelocity();
      THParticleSpawner bubbleSpawner = this.mHero.GetBubbleSpawner();
      if (bubbleSpawner != null)
      {
        if (currentFieldEffect.GetCanDrown() && jumpRatio > 0f)
        {
          THParticleSpawner spawner = bubbleSpawner;
          THCollidable localHurtBounds = this.mHero.GetLocalHurtBounds();
          spawner.SetBounds((Rectangle)localHurtBounds.CreateBoundingRect());
          bubbleSpawner.SetEmissionScale(jumpRatio);
        }
        else
        {
          bubbleSpawner.SetEmissionScale(0f);
        }
      }
      float acceleration = this.GetAcceleration();
      acceleration = acceleration * elapsedFrames;
      velocity.Y = velocity.Y + acceleration;
      // Fall speed is capped at 5 times the field's vertical drag.
      if (velocity.Y > 5f * currentFieldEffect.GetDrag().Y)
      {
        velocity.Y = 5f * currentFieldEffect.GetDrag().Y;
      }
      this.mHero.SetVelocity(velocity);
      float xAcceleration = 0f;
      // A cap raised by a fast entry drops back toward 3 at 0.1 per frame.
      if (this.mMaxXSpeed > 3f)
      {
        this.mMaxXSpeed = this.mMaxXSpeed - (0.1f * elapsedFrames);
      }
      // With no steering, or with LockPosition held, speed falls by 0.075 per frame toward zero
      // and keeps its sign. Paused input stops it at once.
      if (this.mHero.mMovingDir == THFacingDirs.None | lockPosition)
      {
        if (this.mHero.GetInputPaused())
        {
          this.mCurrentXSpeed = 0f;
        }
        float sign = Math.Sign(this.mCurrentXSpeed);
        float speed = Math.Abs(this.mCurrentXSpeed);
        speed = speed - (elapsedFrames * 0.075f);
        speed = MathHelper.Max(speed, 0f);
        speed = speed * sign;
        this.mCurrentXSpeed = speed;
      }
      else
      {
        if (this.mHero.mMovingDir == THFacingDirs.Right)
        {
          xAcceleration = elapsedFrames * 0.25f * this.mHero.GetThrottle();
        }
        else if (this.mHero.mMovingDir == THFacingDirs.Left)
        {
          xAcceleration = -elapsedFrames * 0.25f * this.mHero.GetThrottle();
        }
        // The cap rises to at least the ambulation speed but never past the entry speed plus 1.5.
        // Entering at 2 with an ambulation speed of 4 gives a cap of 3.5.
        this.mMaxXSpeed = Math.Max(this.mMaxXSpeed, this.mHero.GetAmbulationSpeed());
        this.mMaxXSpeed = Math.Min(this.mMaxXSpeed, this.mStartingXSpeed + 1.5f);
        this.mCurrentXSpeed = this.mCurrentXSpeed + xAcceleration;
        this.mCurrentXSpeed = MathHelper.Clamp(this.mCurrentXSpeed, -this.mMaxXSpeed, this.mMaxXSpeed);
      }
      float xSpeed = this.mCurrentXSpeed;
      Vector2 newVelocity = new Vector2(xSpeed, this.mHero.GetVelocity().Y);
      // Drag is applied to X only here, since the Y component already includes drag through
      // GetAcceleration and the fall cap.
      newVelocity.X = newVelocity.X * currentFieldEffect.GetDrag().X;
      Vector2 position = this.mHero.GetPosition();
      // Leaving the room zeroes vertical speed and skips collision for this frame.
      if (DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().ExitRoom(this.mHero, newVelocity, elapsedFrames))
      {
        newVelocity.Y = 0f;
        this.mHero.SetVelocity(newVelocity);
        return this;
      }
      THCollisionResults collision;
      THRectanglePhysics.ComputeCharacterVersusRoomCollision(this.mHero, DalviLin.GetGameplay().GetCurrentRoom(), this.mHero.GetPosition(), this.mHero.GetLocalCollisionBounds(), newVelocity, elapsedFrames, false, false, out collision);
      this.mHero.SetPosition(collision.mNewPosition);
      this.mHero.SetVelocity(collision.mNewVelocity);
      // When the move hits a ceiling and a wall together, it is redone from the starting height
      // with no horizontal speed, so the vertical part of the move is not lost to the corner.
      if ((collision.mCollisionDirs & THCollisionDirs.Top) != THCollisionDirs.None && (collision.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != THCollisionDirs.None)
      {
        newVelocity.X = 0f;
        Vector2 retryPosition = this.mHero.GetPosition();
        retryPosition.Y = position.Y;
        THRectanglePhysics.ComputeCharacterVersusRoomCollision(this.mHero, DalviLin.GetGameplay().GetCurrentRoom(), retryPosition, this.mHero.GetLocalCollisionBounds(), newVelocity, elapsedFrames, false, false, out collision);
        this.mHero.SetPosition(collision.mNewPosition);
        this.mHero.SetVelocity(collision.mNewVelocity);
      }
      // Touching ground while not moving upward lands the drone if ElevateToTerrain finds footing.
      // Otherwise the move is redone from the starting height, using the horizontal speed the
      // collision left.
      if ((collision.mCollisionDirs & THCollisionDirs.Bottom) != THCollisionDirs.None && this.mHero.GetVelocity().Y >= 0f)
      {
        Vector2 groundPosition = this.mHero.GetPosition();
        THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
        THCollidable localCollisionBounds = this.mHero.GetLocalCollisionBounds();
        int terrain = 0;
        if (THRectanglePhysics.ElevateToTerrain(room, ref groundPosition, localCollisionBounds.CreateBoundingRect(), false, false, out terrain, this.mHero))
        {
          this.mHero.SetPosition(groundPosition);
          return this.DoLand();
        }
        newVelocity.X = collision.mNewVelocity.X;
        Vector2 slidePosition = this.mHero.GetPosition();
        slidePosition.Y = position.Y;
        THRectanglePhysics.ComputeCharacterVersusRoomCollision(this.mHero, DalviLin.GetGameplay().GetCurrentRoom(), slidePosition, this.mHero.GetLocalCollisionBounds(), newVelocity, elapsedFrames, false, false, out collision);
        this.mHero.SetPosition(collision.mNewPosition);
        this.mHero.SetVelocity(collision.mNewVelocity);
      }
      // The first time vertical speed turns downward, it is zeroed and the rise ends, which
      // switches GetAcceleration to its falling rule.
      if (this.mRising)
      {
        newVelocity = this.mHero.GetVelocity();
        if (newVelocity.Y > 0f)
        {
          newVelocity.Y = 0f;
          this.mRising = false;
          this.mHero.SetVelocity(newVelocity);
        }
      }
      return this;
    }
  }
}
